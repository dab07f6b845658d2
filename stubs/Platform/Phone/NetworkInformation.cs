// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation: the network state of this
// machine. A wired or wireless LAN link that is up counts as the phone's Wi-Fi, a PPP or mobile
// broadband link that is up as its cellular data. A change of this machine's links is reported
// as the phone reports one; a test may instead name the links that are up.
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

    public enum NetworkNotificationType
    {
        InterfaceConnected,
        InterfaceDisconnected,
        CharacteristicUpdate
    }

    public sealed class NetworkInterfaceInfo
    {
        public string InterfaceName { get; internal set; }
        public NetworkInterfaceType InterfaceType { get; internal set; }
    }

    public sealed class NetworkNotificationEventArgs : EventArgs
    {
        public NetworkNotificationType NotificationType { get; internal set; }
        public NetworkInterfaceInfo NetworkInterface { get; internal set; }
    }

    public static class DeviceNetworkInformation
    {
        public static event EventHandler<NetworkNotificationEventArgs> NetworkAvailabilityChanged;

        static IList<NetworkInterfaceType> _simulatedLinks;

        static DeviceNetworkInformation()
        {
            SystemNet.NetworkChange.NetworkAddressChanged += (sender, e) =>
                Raise(NetworkNotificationType.CharacteristicUpdate, LinksUp().FirstOrDefault());
        }

        /// <summary>
        /// A test's own call: the links that count as up from now on (null: this machine's),
        /// each link that comes or goes reported.
        /// </summary>
        internal static void SimulateLinks(IList<NetworkInterfaceType> links)
        {
            var before = LinksUp().ToList();
            _simulatedLinks = links;
            var after = LinksUp().ToList();
            foreach (var gone in before.Except(after))
                Raise(NetworkNotificationType.InterfaceDisconnected, gone);
            foreach (var come in after.Except(before))
                Raise(NetworkNotificationType.InterfaceConnected, come);
        }

        static void Raise(NetworkNotificationType type, NetworkInterfaceType link)
        {
            var handler = NetworkAvailabilityChanged;
            if (handler != null)
                handler(null, new NetworkNotificationEventArgs
                {
                    NotificationType = type,
                    NetworkInterface = new NetworkInterfaceInfo { InterfaceName = link.ToString(), InterfaceType = link }
                });
        }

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
            if (_simulatedLinks != null)
                return _simulatedLinks;
            return SystemNet.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == SystemNet.OperationalStatus.Up)
                .Select(n => Kind(n.NetworkInterfaceType))
                .Where(t => t != NetworkInterfaceType.None);
        }

        internal static NetworkInterfaceType Kind(SystemNet.NetworkInterfaceType type)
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
