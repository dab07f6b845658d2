// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation: the network state of this
// machine. A wired or wireless LAN link that is up counts as the phone's Wi-Fi, a PPP or mobile
// broadband link that is up as its cellular data.
using System;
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

        static EventHandler<NetworkNotificationEventArgs> _networkAvailabilityChanged;

        /// <summary>
        /// Raised when this machine's network comes or goes, for its first LAN or broadband link.
        /// </summary>
        public static event EventHandler<NetworkNotificationEventArgs> NetworkAvailabilityChanged
        {
            add
            {
                if (_networkAvailabilityChanged == null)
                    SystemNet.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                _networkAvailabilityChanged += value;
            }
            remove { _networkAvailabilityChanged -= value; }
        }

        static void OnNetworkAvailabilityChanged(object sender, SystemNet.NetworkAvailabilityEventArgs e)
        {
            var link = SystemNet.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => Kind(n.NetworkInterfaceType) != NetworkInterfaceType.None);
            var handler = _networkAvailabilityChanged;
            if (handler != null && link != null)
                handler(null, new NetworkNotificationEventArgs(
                    e.IsAvailable ? NetworkNotificationType.InterfaceConnected : NetworkNotificationType.InterfaceDisconnected,
                    new NetworkInterfaceInfo(link.Name, Kind(link.NetworkInterfaceType))));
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

    public enum NetworkNotificationType
    {
        InterfaceConnected,
        InterfaceDisconnected,
        CharacteristicUpdate
    }

    public class NetworkInterfaceInfo
    {
        internal NetworkInterfaceInfo(string name, NetworkInterfaceType type)
        {
            InterfaceName = name;
            InterfaceType = type;
        }

        public string InterfaceName { get; private set; }
        public NetworkInterfaceType InterfaceType { get; private set; }
    }

    public class NetworkNotificationEventArgs : EventArgs
    {
        internal NetworkNotificationEventArgs(NetworkNotificationType type, NetworkInterfaceInfo link)
        {
            NotificationType = type;
            NetworkInterface = link;
        }

        public NetworkNotificationType NotificationType { get; private set; }
        public NetworkInterfaceInfo NetworkInterface { get; private set; }
    }
}
