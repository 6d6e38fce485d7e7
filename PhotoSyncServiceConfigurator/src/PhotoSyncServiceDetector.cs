using System;
using System.Threading;

namespace PhotoSyncServiceConfigurator
{
    /// <summary>
    /// Polls the status of the PhotoSync service about once a second and reports it to the configurator.
    /// </summary>
    public class PhotoSyncServiceDetector
    {
        private PhotoSyncServiceConfigurator form;
        private volatile bool shouldStop = false;

        public PhotoSyncServiceDetector(PhotoSyncServiceConfigurator form)
        {
            this.form = form;
        }

        /// <summary>
        /// Polls until RequestStop is called; the thread does not keep the process alive.
        /// </summary>
        public void DoWork()
        {
            Thread.CurrentThread.IsBackground = true;
            while (!shouldStop)
            {
                try
                {
                    form.photoSyncServiceController.Refresh();
                    form.serviceStatus(form.photoSyncServiceController.Status.ToString().ToLower());
                }
                catch (Exception)
                {
                    // the service controller may fail (e.g. not implemented under Mono): poll on
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Asks the polling loop to end.
        /// </summary>
        public void RequestStop()
        {
            shouldStop = true;
        }
    }
}
