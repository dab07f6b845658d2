/*
 * Reports whether the phone has a Wi-Fi or cellular connection, trusting the device's enabled
 * flags first and otherwise falling back to the type of the current network interface. Each kind
 * caches its fallback result until its enabled flag is next seen true. IsNetworkConnect applies
 * the app setting that limits web use to Wi-Fi, while IsRealNetworkConnect ignores that setting.
 * The async variants run the same checks through Task.Run.
 */
using Microsoft.Phone.Net.NetworkInformation;
using Elravex.Utils;
using System.Threading.Tasks;

namespace Elravex.Net.Utils
{
    public class Reachability
    {
        #region Fields

        /// <summary>
        /// Null means no fallback result is cached. A value is stored on the first check made while
        /// the flag is off, and it is cleared when the flag reads true.
        /// </summary>
        private static bool? _isWifiEnabled = null;
        private static bool? _isCellularEnable = null;

        #endregion Fields

        #region API

        public static bool IsWifiConnect()
        {
            if (DeviceNetworkInformation.IsWiFiEnabled)
            {
                _isWifiEnabled = null;
                return true;
            }
            else 
            {
                // Example: with Wi-Fi disabled and the interface type Wireless80211, the first
                // call caches true, and later calls return true without querying the interface
                // again.
                if (_isWifiEnabled == null)
                {
                    _isWifiEnabled = NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Wireless80211;
                }
                return _isWifiEnabled.Value;
            }
        }

        public static bool IsCellularConnect()
        {
            if (DeviceNetworkInformation.IsCellularDataEnabled)
            {
                _isCellularEnable = null;
                return true;
            }
            else
            {
                if (_isCellularEnable == null)
                {
                    _isCellularEnable = NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.MobileBroadbandGsm
                        || NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.MobileBroadbandCdma;
                }
                return _isCellularEnable.Value;
            }
        }

        public static bool IsNetworkConnect()
        {
            // With the restriction on, a cellular connection alone counts as no network.
            if (AppSetting.Instance.IsRestrictWebWhenNoWifi)
            {
                return IsWifiConnect();
            }
            else
            {
                return IsWifiConnect() || IsCellularConnect();
            }
        }

        public static bool IsRealNetworkConnect()
        {
            return IsWifiConnect() || IsCellularConnect();
        }

        public static async Task<bool> IsWifiConnectAsync()
        {
            return await Task.Run<bool>(() => IsWifiConnect());
        }

        public static async Task<bool> IsCellularConnectAsync()
        {
            return await Task.Run(() => IsCellularConnect());
        }

        public static async Task<bool> IsNetworkConnectAsync()
        {
            return await Task.Run(() => IsNetworkConnect());
        }

        #endregion API
    }
}
