using NetFwTypeLib;

namespace PhotoSyncServiceSettings
{
    /// <summary>
    /// Reads the Windows Firewall and grants the service access through it.
    /// </summary>
    public class PermissionChecker
    {
        /// <summary>
        /// whether the firewall's current profile is enabled
        /// </summary>
        public static bool IsWindowsFirewallOn
        {
            get { return GetFirewallManager().LocalPolicy.CurrentProfile.FirewallEnabled; }
        }

        /// <summary>
        /// the firewall manager. COM ProgIDs do not resolve under Mono, so the class is created directly.
        /// </summary>
        public static INetFwMgr GetFirewallManager()
        {
            return new NetFwMgr();
        }

        /// <summary>
        /// authorize the running executable under name, and open TCP port globally under name
        /// </summary>
        public PermissionChecker(string name, ushort port)
        {
            NetFwProfile profile = GetFirewallManager().LocalPolicy.CurrentProfile;

            INetFwAuthorizedApplication application = new NetFwAuthorizedApplication();
            application.Name = name;
            application.ProcessImageFileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            profile.AuthorizedApplications.Add(application);

            INetFwOpenPort openPort = new NetFwOpenPort();
            openPort.Name = name;
            openPort.Port = port;
            openPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            profile.GloballyOpenPorts.Add(openPort);
        }
    }
}
