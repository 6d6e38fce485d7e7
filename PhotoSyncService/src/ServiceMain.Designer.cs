using System.ComponentModel;
using Microsoft.Win32;

namespace PhotoSyncService
{
    /// <summary>
    /// main service entry point
    /// </summary>
    public partial class ServiceMain : System.ServiceProcess.ServiceBase
    {
        #region Component Designer Code

        /// <summary>
        /// container
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// clean up resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// initialize doo-hicky
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // ServiceMain
            // 
            this.ServiceName = "PhotoSyncService";
        }

        #endregion

    }
}
