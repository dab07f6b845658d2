// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation: the network state of this
// machine. A wired or wireless LAN link that is up counts as the phone's Wi-Fi, a PPP or mobile
// broadband link that is up as its cellular data.
using System.Collections.Generic;
using System.Linq;
using SystemNet = System.Net.NetworkInformation;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None,
        Ethernet,
        Wireless80211,
        MobileBroadbandGsm,
        MobileBroadbandCdma
    }

    public static class DeviceNetworkInformation
    {
        public static bool IsWiFiEnabled
        {
            get { return LinksUp().Any(t => t == NetworkInterfaceType.Ethernet || t == NetworkInterfaceType.Wireless80211); }
        }

        public static bool IsCellularDataEnabled
        {
            get { return LinksUp().Any(t => t == NetworkInterfaceType.MobileBroadbandGsm || t == NetworkInterfaceType.MobileBroadbandCdma); }
        }

        internal static IEnumerable<NetworkInterfaceType> LinksUp()
        {
            return SystemNet.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == SystemNet.OperationalStatus.Up)
                .Select(n => Kind(n.NetworkInterfaceType))
                .Where(t => t != NetworkInterfaceType.None);
        }

        static NetworkInterfaceType Kind(SystemNet.NetworkInterfaceType type)
        {
            switch (type)
            {
                case SystemNet.NetworkInterfaceType.Ethernet:
                case SystemNet.NetworkInterfaceType.GigabitEthernet:
                case SystemNet.NetworkInterfaceType.FastEthernetT:
                case SystemNet.NetworkInterfaceType.FastEthernetFx:
                    return NetworkInterfaceType.Ethernet;
                case SystemNet.NetworkInterfaceType.Wireless80211:
                    return NetworkInterfaceType.Wireless80211;
                case SystemNet.NetworkInterfaceType.Ppp:
                case SystemNet.NetworkInterfaceType.Wwanpp:
                    return NetworkInterfaceType.MobileBroadbandGsm;
                case SystemNet.NetworkInterfaceType.Wwanpp2:
                    return NetworkInterfaceType.MobileBroadbandCdma;
                default:
                    return NetworkInterfaceType.None;
            }
        }
    }

    public static class NetworkInterface
    {
        /// <summary>
        /// The kind of the first link that is up; None when none is.
        /// </summary>
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return DeviceNetworkInformation.LinksUp().FirstOrDefault(); }
        }
    }
}
