using System;
using System.Data;
using Microsoft.Win32;

namespace PhotoSyncService
{
    /// <summary>
    /// main service entry point
    /// </summary>
    public partial class ServiceMain : System.ServiceProcess.ServiceBase
    {
        private Mono.Zeroconf.Providers.Bonjour.RegisterService bonjourServiceMono = null;

        /// <summary>
        /// True only from a successful registration Response until stopPhotoSyncService releases
        /// the registration.
        /// </summary>
        public bool photoSyncServiceIsRunning = false;
        private bool isPublishingService = false;

        private Worker workerObject = null;
        private System.Threading.Thread workerThread = null;

        private System.Diagnostics.EventLog photoSyncLog;


        /// <summary>
        /// contructor. set service properties.
        /// </summary>
        public ServiceMain()
        {
            this.InitializeComponent();

            // create event source if it doesn't already exist
            if(!System.Diagnostics.EventLog.SourceExists("PhotoSync"))
            {
                // The source and the log share the name "PhotoSync". The WriteEntry at the end of
                // this constructor needs the source to exist already.
                System.Diagnostics.EventLog.CreateEventSource("PhotoSync", "PhotoSync");
            }

            // create logger, set event source
            photoSyncLog = new System.Diagnostics.EventLog();
            photoSyncLog.Source = "PhotoSync";

            photoSyncLog.WriteEntry("Initialize PhotoSync service.");
        }

        /// <summary>
        /// enter debug mode
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugMode()
        {
            // The Conditional attribute drops every call to this method unless DEBUG is defined.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Launch();
            }

            // break to stop events
            System.Diagnostics.Debugger.Break();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            photoSyncLog.WriteEntry("call OnStart");

            // update the firewall if necessary
            photoSyncLog.WriteEntry("Update firewall.");
            // Runs before the folder check, so the firewall is updated even when the service then
            // announces nothing.
            this.updateFirewallIfNecessary();

            // check if at least one receive folder is defined
            if (PhotoSyncProperties.Instance.getReceiveFolderCount() == 0)
            {
                // With no receive folder, OnStart neither announces nor starts the worker, and the
                // service keeps running idle.
                photoSyncLog.WriteEntry("There are no folders defined to store photos and videos. Please open PhotoSync Configurator to define at least one target folder.");
            }
            else {
                // annouce service
                photoSyncLog.WriteEntry("announce PhotoSync service.");

                /// announce photo sync service
                this.announcePhotoSyncService();
            }
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// </summary>
        protected override void OnStop()
        {
            // stop PhotoSync Service
            photoSyncLog.WriteEntry("call OnStop");

            /// stop PhotoSync service
            this.stopPhotoSyncService();
            this.stopWorker();
        }

        /// <summary>
        /// advertise PhotoSync Bonjour service
        /// </summary>
        public void announcePhotoSyncService()
        {
            photoSyncLog.WriteEntry("call announcePhotoSyncService");

            // Skips when the service is already published or a registration is still waiting for
            // its Response, so a second call does not stack registrations.
            if (photoSyncServiceIsRunning == false && isPublishingService == false )
            {
                // close bonjour advertisment, such as one left by a name conflict, while the flag
                // below still lets stopPhotoSyncService release it
                this.stopPhotoSyncService();

                // Set before anything else can throw. It is cleared by the Response handler or by
                // the catch below.
                isPublishingService = true;

                try
                {
                    photoSyncLog.WriteEntry("Annonuncing PhotoSync Bonjour service");

                    photoSyncLog.WriteEntry(PhotoSyncProperties.Instance.machineName());
                    photoSyncLog.WriteEntry("Create new NetService instance for " + PhotoSyncProperties.Instance.machineName() + " and port " + PhotoSyncProperties.Instance.port());

                    bonjourServiceMono = new Mono.Zeroconf.Providers.Bonjour.RegisterService();
                    bonjourServiceMono.Name = PhotoSyncProperties.Instance.machineName();
                    // Clients browse for this service type in the "local." domain, so these values
                    // must match what they look for.
                    bonjourServiceMono.RegType = "_photosync._tcp";
                    bonjourServiceMono.ReplyDomain = "local.";
                    bonjourServiceMono.UPort = PhotoSyncProperties.Instance.port();

                    Mono.Zeroconf.Providers.Bonjour.TxtRecord txtRecord = new Mono.Zeroconf.Providers.Bonjour.TxtRecord();
                    string deviceUUID = null;

                    // MachineGuid keeps the "device" value the same across restarts. The random
                    // fallback differs on every announcement.
                    RegistryKey cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (cryptography != null)
                    {
                        if (cryptography.GetValue("MachineGuid") != null)
                        {
                            deviceUUID = cryptography.GetValue("MachineGuid").ToString();
                        }
                        cryptography.Close();
                    }

                    // if no device id generate pseudo UUID
                    if (deviceUUID == null)
                    {
                        deviceUUID = Guid.NewGuid().ToString();
                    }

                    // These two TXT keys make up the published record, so renaming them changes
                    // what clients receive.
                    txtRecord.Add("device", deviceUUID);
                    txtRecord.Add("system", "win");

                    bonjourServiceMono.TxtRecord = txtRecord;

                    // The outcome arrives later in bonjourServiceMono_Response, and that handler
                    // is what starts the worker.
                    bonjourServiceMono.Response += new Mono.Zeroconf.RegisterServiceEventHandler(bonjourServiceMono_Response);
                    bonjourServiceMono.Register();

                }
                catch ( Exception e )
                {
                    photoSyncLog.WriteEntry("Errror annonuncing PhotoSync Bonjour service: " + e.Message);

                    // close bonjour advertisment after error
                    this.stopPhotoSyncService();

                    isPublishingService = false;
                }
            }

        }

        /// <summary>
        /// NetService is published
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        void bonjourServiceMono_Response(object o, Mono.Zeroconf.RegisterServiceEventArgs args)
        {
            photoSyncLog.WriteEntry("call bonjourServiceMono_Response");

            // Cleared for every outcome, so a later announce can try again after a name conflict
            // or an error. photoSyncServiceIsRunning stays false in those cases.
            isPublishingService = false;

            switch (args.ServiceError)
            {
                case Mono.Zeroconf.ServiceErrorCode.None:
                    photoSyncServiceIsRunning = true;

                    // The worker is started once. Later successful Responses leave a running
                    // worker alone.
                    if ( workerObject == null )
                    {
                        startWorker();
                    }

                    photoSyncLog.WriteEntry("PhotoSync Bonjour service was published *** Registered name = '" + args.Service.Name + "'");
                    break;
                case Mono.Zeroconf.ServiceErrorCode.NameConflict:
                    photoSyncLog.WriteEntry("*** Name Collision! '" + args.Service.Name + "' is already registered");
                    break;
                case Mono.Zeroconf.ServiceErrorCode.Unknown:
                    photoSyncLog.WriteEntry("*** Error registering name = '" + args.Service.Name + "'");
                    break;
            }
        }

        /// <summary>
        /// close PhotoSync Bonjour service
        /// </summary>
        public void stopPhotoSyncService()
        {
            photoSyncLog.WriteEntry("call stopPhotoSyncService");
            photoSyncLog.WriteEntry("Stop PhotoSync Bonjour announcement");

            // A registration still waiting for its Response is left in place.
            if ((bonjourServiceMono != null) && isPublishingService == false )
            {
                // A fresh delegate removes the earlier handler because delegates compare equal by
                // target and method.
                bonjourServiceMono.Response -= new Mono.Zeroconf.RegisterServiceEventHandler(bonjourServiceMono_Response);
                bonjourServiceMono.Dispose();
                bonjourServiceMono = null;

                photoSyncServiceIsRunning = false;
            }
        }

        /// <summary>
        /// get save path
        /// </summary>
        /// <returns></returns>
        public string getSavePath()
        {
            photoSyncLog.WriteEntry("call getSavePath");

            // return the path of the active receive folder, or null if none is set
            if (PhotoSyncProperties.Instance.receiveFolders() != null
                && PhotoSyncProperties.Instance.receiveFolders().getActiveFolder() != null)
            {
                return PhotoSyncProperties.Instance.receiveFolders().getActiveFolder().path;
            }
            else
            {
                // Null when there are no folders or none is active. The value goes to the Worker
                // unchanged.
                return null;
            }
        }
        #region Server side functions
        /// <summary>
        /// start worker thread
        /// </summary>
        private void startWorker()
        {
            photoSyncLog.WriteEntry("call startWorker");

            // stop old worker if exsists
            this.stopWorker();

            try
            {
                // set save path in worker thread
                workerObject = new Worker(this.getSavePath());

                // start worker thread
                workerThread = new System.Threading.Thread(workerObject.DoWork);
                workerThread.Start();

                // make sure server started
                while (! (workerThread.IsAlive)){}


            }
                // call method exception
            catch (Exception e)
            {
                photoSyncLog.WriteEntry("Exception starting the PhotoSync worker thread: " + e.Message);
            }
        }

        /// <summary>
        /// stop worker thread
        /// </summary>
        private void stopWorker()
        {
            photoSyncLog.WriteEntry("call stopWorker");

            // Does nothing when no worker was started.
            if (workerObject != null)
            {
                try
                {
                    // asking the worker to stop - in case it is not asleep
                    workerObject.RequestStop();
                    // Waits for the thread to stop. Meaning that the worker finishes the
                    // current job and destroyes itself
                    while (workerThread.IsAlive){}
                }
                catch ( Exception)
                {
                    // dont throw on error because worker may not be alive
                }

                // Both references are cleared even when stopping threw, so the next startWorker
                // begins fresh.
                workerThread = null;
                workerObject = null;
            }
        }
        #endregion

        #region Firewall configuration functions

        /// <summary>
        /// check, if firewall is on and if permissions are setup ok
        /// </summary>
        private void updateFirewallIfNecessary()
        {
            photoSyncLog.WriteEntry("call updateFirewallIfNecessary");

                bool firewallPermissionsConfigured = false;

                // When the firewall is off, nothing is checked or added.
                if (PhotoSyncServiceSettings.PermissionChecker.IsWindowsFirewallOn == true)
                {
                    photoSyncLog.WriteEntry("check firewall permissions for PhotoSync service");

                    // get manager
                    NetFwTypeLib.INetFwMgr fwMgr = PhotoSyncServiceSettings.PermissionChecker.GetFirewallManager();

                    NetFwTypeLib.INetFwOpenPort openPort = null;
                    
                    try
                    {
                        // check globalopenports
                        if (fwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Count > 0)
                        {
                            // If this lookup or the rule scan throws, the catch leaves openPort
                            // null and keeps firewallPermissionsConfigured as found so far, so the
                            // decision below still runs.
                            openPort = fwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Item(PhotoSyncProperties.Instance.port(), NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                        }

                        // check AuthorizedApplications
                        if (fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Count > 0)
                        {
                            // loop through existing rules
                            foreach (NetFwTypeLib.INetFwAuthorizedApplication rule in fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications)
                            {
                                // check if current rule has the service name
                                if (rule.Name.ToLower().Equals(Strings.ServiceName.ToLower()))
                                {
                                    // This match ignores case, while the open-port name check
                                    // below is case-sensitive.
                                    firewallPermissionsConfigured = true;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // catch exception if firewall is not running
                    }

                    if (firewallPermissionsConfigured == false)
                    {
                        // A rule is added only if no authorized application carries the service
                        // name and the configured TCP port is not already open under exactly that
                        // name. For example, an open entry for the configured port under any other
                        // name still leads to adding the rule.
                        if (openPort == null || openPort.Name != Strings.ServiceName)
                        {
                            // add firewall rule for service
                            photoSyncLog.WriteEntry("Add firewall permissions for " + Strings.ServiceName + " and port " + PhotoSyncProperties.Instance.port().ToString());

                            new PhotoSyncServiceSettings.PermissionChecker(Strings.ServiceName, PhotoSyncProperties.Instance.port());
                        }
                    }
                }
        }
        #endregion

    }
}
