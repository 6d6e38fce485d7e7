using System.ServiceProcess;

namespace PhotoSyncService
{
    /// <summary>
    /// service entry point, hosted by the service manager or mono-service
    /// </summary>
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceMain());
        }
    }
}
