// Stand-in for NetFwTypeLib, the COM API of the Windows Firewall, which is part of Windows and
// missing here. One firewall per process, switched on, keeps the added ports and applications in
// memory. Only the members that the service calls are here.
using System.Collections.Generic;
using System.IO;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17
    }

    public interface INetFwMgr
    {
        NetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwOpenPort
    {
        string Name { get; set; }
        int Port { get; set; }
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
    }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }
        string ProcessImageFileName { get; set; }
    }

    public class NetFwMgr : INetFwMgr
    {
        private static readonly NetFwPolicy policy = new NetFwPolicy();

        public NetFwPolicy LocalPolicy
        {
            get { return policy; }
        }
    }

    public class NetFwPolicy
    {
        private readonly NetFwProfile profile = new NetFwProfile();

        public NetFwProfile CurrentProfile
        {
            get { return profile; }
        }
    }

    public class NetFwProfile
    {
        public bool FirewallEnabled = true;
        public readonly NetFwOpenPorts GloballyOpenPorts = new NetFwOpenPorts();
        public readonly List<INetFwAuthorizedApplication> AuthorizedApplications = new List<INetFwAuthorizedApplication>();
    }

    public class NetFwOpenPorts : List<INetFwOpenPort>
    {
        /// <summary>
        /// The open port with this number and protocol. Throws when there is none, as the COM API does.
        /// </summary>
        public INetFwOpenPort Item(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol)
        {
            INetFwOpenPort port = Find(p => p.Port == portNumber && p.Protocol == ipProtocol);
            if (port == null)
            {
                throw new FileNotFoundException("No open port " + portNumber);
            }
            return port;
        }
    }

    public class NetFwOpenPort : INetFwOpenPort
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public NET_FW_IP_PROTOCOL_ Protocol { get; set; }
    }

    public class NetFwAuthorizedApplication : INetFwAuthorizedApplication
    {
        public string Name { get; set; }
        public string ProcessImageFileName { get; set; }
    }
}
