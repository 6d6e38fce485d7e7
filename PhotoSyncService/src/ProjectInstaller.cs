using System;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;
using System.ServiceProcess;
using PhotoSyncServiceSettings;

namespace PhotoSyncService
{
    /// <summary>
    /// This class will be instantiated by installutil.exe and will call the installer's Install() method
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// constructor. initialize all the stuff that needs to be initialized
        /// </summary>
        public ProjectInstaller()
            : base()
        {
            // fix registry settings
            this.backupRegistry();

            // initialize installer

            this.InitializeComponent();

            // set description
            this.serviceInstaller1.Description = Strings.ServiceDescription;

            // set name
            this.serviceInstaller1.ServiceName = Strings.ServiceName;
        }

        /// <summary>
        /// backup registry
        /// </summary>
        protected void backupRegistry()
        {
            // Runs from the constructor, so it runs every time the installer is created and before
            // InitializeComponent. Any failure is swallowed, so the install itself still goes on.
            try
            {
                // make sure the vendor registry settings backup exists

                // check if the vendor key exists
                RegistryHelper registryHelper = new RegistryHelper();
                // The copy happens only when the vendor key is found. The backup sits beside it
                // under HKLM\Software, with "_backup" appended to the name.
                if (registryHelper.CheckRegistry(@"Software\zalvomex GmbH"))
                {
                    // copy the vendor registry settings to the backup key
                    using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
                    {
                        RegistryHelper.CopyKey(software, "zalvomex GmbH", "zalvomex GmbH_backup");
                    }
                }
            }
            catch (Exception)
            {
                // ignore any exceptions during registry backup
            }
        }

        /// <summary>
        /// start PhotoSync Service after installation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // A null sender passes this cast and is handled below. A sender of any other type
            // throws here instead.
            ServiceInstaller sender_installer = (ServiceInstaller)sender;
            if (sender_installer != null)
            {
                if (sender_installer.StartType == ServiceStartMode.Automatic)
                {
                    System.ServiceProcess.ServiceController controller = null;

                    // ServiceName holds the resource value set in the constructor, not the
                    // designer's, so this starts the service under the name it was installed with.
                    controller = new System.ServiceProcess.ServiceController(sender_installer.ServiceName);
                    controller.Start();
                }
            }
        }

    }
}
