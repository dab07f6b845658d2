// Stand-in for the phone's Windows.Networking and Windows.Networking.Connectivity: the host names
// of this machine are the addresses of its links that are up, loopback left out, IPv4 ones first.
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
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .Select(a => new HostName(a.ToString()))
                .ToList();
        }
    }
}
