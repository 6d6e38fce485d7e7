using System;
using System.Windows.Forms;

namespace PhotoSyncServiceConfigurator
{
    static class Program
    {
        /// <summary>
        /// The main entry point of the configurator.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new PhotoSyncServiceConfigurator());
        }
    }
}
