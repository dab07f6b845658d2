// Stand-in for the phone's Windows.Networking and Windows.Networking.Connectivity: the host names
// of this machine are the addresses of its links that are up, loopback left out, IPv4 ones first,
// each with its link's adapter type.
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using SystemNet = System.Net.NetworkInformation;
using Windows.Networking;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }

        public string CanonicalName { get; private set; }

        public string DisplayName
        {
            get { return CanonicalName; }
        }

        /// <summary>
        /// The link of an address of this machine; null for a name made from a string.
        /// </summary>
        public Windows.Networking.Connectivity.IPInformation IPInformation { get; internal set; }
    }
}

namespace Windows.Networking.Connectivity
{
    public static class NetworkInformation
    {
        public static IReadOnlyList<HostName> GetHostNames()
        {
            return SystemNet.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == SystemNet.OperationalStatus.Up && n.NetworkInterfaceType != SystemNet.NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => new { Link = n, a.Address }))
                .OrderBy(a => a.Address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .Select(a => new HostName(a.Address.ToString()) { IPInformation = new IPInformation(a.Link) })
                .ToList();
        }
    }

    public sealed class IPInformation
    {
        internal IPInformation(SystemNet.NetworkInterface link)
        {
            NetworkAdapter = new NetworkAdapter(link);
        }

        public NetworkAdapter NetworkAdapter { get; private set; }
    }

    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(SystemNet.NetworkInterface link)
        {
            // .NET's interface types are the IANA numbers; a wired LAN link counts as the phone's
            // Wi-Fi (71), as in DeviceNetworkInformation.
            var kind = Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.Kind(link.NetworkInterfaceType);
            bool lan = kind == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                || kind == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Wireless80211;
            IanaInterfaceType = lan ? 71u : (uint)link.NetworkInterfaceType;
        }

        public uint IanaInterfaceType { get; private set; }
    }
}
