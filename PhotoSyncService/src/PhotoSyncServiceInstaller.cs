using System;
using System.IO;       
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;      
using System.Collections.Specialized;
using System.ServiceProcess;
using Microsoft.Win32;

namespace PhotoSyncService
{
	/// <summary>
	/// Not run by InstallUtil: ProjectInstaller installs the same service, and running both would
	/// have one fail or remove the service that the other installed.
	/// </summary>
	[RunInstaller(false)]
    public class PhotoSyncServiceInstaller : Installer
    {
        /// <summary>
        /// The backup runs when the installer is constructed, before Install or Uninstall. An
        /// uninstall with no later install therefore leaves the backup key in place until the
        /// service restores it.
        /// </summary>
        public PhotoSyncServiceInstaller()
        {
            this.backupRegistry();
        }

        /// <summary>
        /// Any custom install logic that requires running the service.
        /// </summary>
        /// <param name="stateSaver">An IDictionary used to store work state information.</param>
        public override void Install(IDictionary stateSaver)
        {
            // Removes any existing service first, so that a reinstall does not fail with an error
            // saying the service already exists.
            this.UninstallService(stateSaver);
            
            //Set the way the service process should be run
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            // Runs as LocalSystem, which the service needs to write under HKEY_LOCAL_MACHINE and
            // into any receive folder.
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;
            
            //Set the way the service should be installed
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = "PhotoSync Service";
            serviceInstaller.Description = "PhotoSync service receives photos and videos from iOS and Android devices with PhotoSync installed.";
            serviceInstaller.DisplayName = "PhotoSync Service";
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            serviceInstaller.Parent = processInstaller;
            
            //Must pass the path due to note listed in InstallContext.  As found on MSDN:
            //    Because the user interface aspect of setup applications 
            //    is hosted outside of InstallUtil.exe, arguments following the options 
            //    in the command line are not passed to the setup application.  
            string targetdir = base.Context.Parameters["targetdir"];
            string pathToEXE = Path.Combine(targetdir, "PhotoSyncService.exe");
            string assemblyPath = String.Format(@"/assemblypath={0}", pathToEXE);
            string[] cmdline = { assemblyPath };
            
            //Create a temp log file as it's required for the Install Context but will 
            //pass nothing so the log file does not get created
            string logFile = Path.Combine(Path.GetTempPath(), "PhotoSyncInstall.log");
            // The service installer gets its own context, so the /assemblypath parameter becomes
            // the service's binary path.
            serviceInstaller.Context = new InstallContext(logFile, cmdline);

            // A separate state dictionary, so this service install is not recorded in stateSaver
            // for rollback.
            IDictionary state = new ListDictionary();
            serviceInstaller.Install(state);

            //Call base installer
            base.Install(stateSaver);
        }

        /// <summary>
        /// Take care of any tasks that need to be completed prior to the
        /// installation.
        /// </summary>
        /// <param name="savedState">
        /// An IDictionary that can be used to store arbitrary information that needs 
        /// to be shared among all the installer actions.
        /// </param>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        protected void backupRegistry()
        {
            try
            {
                RegistryHelper regHelper = new RegistryHelper();
                if(regHelper.CheckRegistry(@"Software\zalvomex GmbH"))
                {
                    using (RegistryKey software = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", true))
                    {
                        RegistryHelper.CopyKey(software, "zalvomex GmbH", "zalvomex GmbH_backup");
                    }
                }
            }
            catch (Exception)
            {

            }
        }
                      
        /// <summary>
        /// Any custom uninstall logic that requires running the service.
        /// </summary>
        /// <param name="savedState">An IDictionary used to store work state information.</param>
        public override void Uninstall(IDictionary savedState)
        {            
            this.UninstallService(savedState);
            base.Uninstall(savedState);
        }
        
        /// <summary>
        /// Stops the service if it is running and uninstalls it.
        /// </summary>
        /// <param name="savedState">An IDictionary used to store work state information.</param>
        protected void UninstallService(IDictionary savedState)
        {
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = "PhotoSync Service";
            
            ServiceController serviceController = new ServiceController(serviceInstaller.ServiceName);

            // A new ServiceController is never null. The Status call throws
            // InvalidOperationException if the service does not exist, and the catch turns that
            // into a no-op; any other failure is thrown on.
            if (serviceController != null)
            {
                try
                {
                    if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running
                        || serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                    {
                        //Stop the service before uninstalling
                        serviceController.Stop();
                        // If the service does not stop within 15 seconds, the wait throws and so
                        // does the uninstall.
                        serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 15));
                        serviceController.Close();
                    }

                    //Must pass the path due to note listed in InstallContext.  As found on MSDN:
                    //    Because the user interface aspect of setup applications 
                    //    is hosted outside of InstallUtil.exe, arguments following the options 
                    //    in the command line are not passed to the setup application.  
                    string targetdir = base.Context.Parameters["targetdir"];
                    string pathToEXE = Path.Combine(targetdir, "PhotoSyncService.exe");
                    string assemblyPath = String.Format(@"/assemblypath={0}", pathToEXE);
                    string[] cmdline = { assemblyPath };

                    //Create a temp log file as it's required for the Install Context but will 
                    //pass nothing so the log file does not get created
                    string logFile = Path.Combine(Path.GetTempPath(), "PhotoSyncInstall.log");
                    serviceInstaller.Context = new InstallContext(logFile, cmdline);

                    // Passing null as the saved state works here because no state from the install
                    // was saved.
                    serviceInstaller.Uninstall(null);
                }
                catch (InvalidOperationException)
                {

                }
                finally
                {
                    serviceController.Close();
                }
            }
        }
	}

}
