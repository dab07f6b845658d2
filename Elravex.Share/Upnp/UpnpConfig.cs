/*
 * Static accessors for this device's UPnP identity: a UDN generated once and persisted in app
 * settings, the media root folder from the file manager, and the display and canonical names of
 * the first host name the network layer reports.
 */
using Elravex.Utils;
using System;
using Windows.Networking.Connectivity;

namespace Elravex.Share.Upnp
{
    public static class UpnpConfig
    { 
        public static string DeviceUDN
        {
            get
            {
                String udn = AppSetting.Instance.DeviceUDN;
                // The first read makes a GUID and stores it, so every later read returns the same one.
                if (String.IsNullOrEmpty(udn))
                {
                    udn = Guid.NewGuid().ToString();
                    AppSetting.Instance.DeviceUDN = udn;
                }
                return udn;
            }
        }

        public static string ContentRoot
        {
            get
            {
                return Singleton<FileManager>.Instance.MediaRoot;
            }
        }

        public static string DeviceName
        {
            get
            {
                // only return the DisplayName.
                var names = NetworkInformation.GetHostNames();
                if (names.Count > 0)
                {
                    // Only the first reported host name is used, so with several adapters the
                    // result depends on the order GetHostNames returns.
                    return names[0].DisplayName;
                }
                return string.Empty;
            }
        }

        public static string DeviceIP
        {
            get
            {
                var names = NetworkInformation.GetHostNames();
                if (names.Count > 0)
                {
                    return names[0].CanonicalName;
                }
                // Unlike DeviceName, having no host names yields null here, not an empty string.
                return null;
            }
        }
    }
}
