/*
 * Routed event data naming the content operation, the affected item and its parent; only this
 * assembly can set them.
 */
using Elravex.Share.Upnp;
using System.Windows;

namespace Elravex.Share
{
    public class DeviceContentChangedArgs : RoutedEventArgs
    {
        public DeviceContentOperation Operation { get; internal set; }
        public DeviceContent Item { get; internal set; }
        public DeviceContent Parent { get; internal set; }
    }
}
