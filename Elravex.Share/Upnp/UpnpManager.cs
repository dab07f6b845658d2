/*
 * Runs the app's UPnP control point on top of a native library. It owns one UpnpLib, registers
 * itself as that library's callback, and passes the servers and items the library reports on to a
 * UpnpControlPoint. Start and Stop run the control point's blocking start and stop on worker
 * threads. A network-availability handler uses the UI dispatcher to stop on disconnect and to
 * reset (stop, then start) on reconnect. The shared _isStarting flag makes network events that
 * arrive during a start or stop get ignored, and the internal methods let UpnpControlPoint reach
 * the native handle-based calls.
 */
using Microsoft.Phone.Net.NetworkInformation;
using Elravex.MediaEngine.Common;
using Elravex.Model;
using Elravex.Upnp;
using Elravex.Utils;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace Elravex.Share.Upnp
{
    public class UpnpManager : Singleton<UpnpManager>, IUPnPServiceCallback, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor; every handle-based native call in this class goes
        /// through it.
        /// </summary>
        internal UpnpLib NativeLib;
        /// <summary>
        /// Set while Start or Stop is in progress; Start returns at once when it is set, and the
        /// network handler skips its stop or reset.
        /// </summary>
        private bool _isStarting = false;

        public UpnpControlPoint ControlPoint { get; private set; }
        /// <summary>
        /// Read live from ControlPoint; bindings learn of changes only through the notifications
        /// raised after Start and Stop.
        /// </summary>
        public bool ControlPointRunning { get { return ControlPoint.IsServerRunning; } }

        public UpnpManager()
        {
            Log.Instance.WriteLog("-- UpnpManager create native UpnpLib.");
            this.NativeLib = new UpnpLib();
            this.NativeLib.SetCallback(this);
            ControlPoint = new UpnpControlPoint();
            // A static event, so network changes reach this instance for as long as the
            // subscription stands.
            Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.NetworkAvailabilityChanged += DeviceNetworkChangeDetected;
        }

        #region Nerwork Change
        private void DeviceNetworkChangeDetected(object sender, NetworkNotificationEventArgs e)
        {
            string eventType = "Unknown change with ";
            // Only connect and disconnect act on the control point; a characteristic update is
            // just logged.
            switch (e.NotificationType)
            {
                case NetworkNotificationType.InterfaceConnected:
                    eventType = "Connected to ";
                    // Checked when the event fires; the queued Reset runs later on the dispatcher,
                    // and Start checks the flag again there.
                    if (!_isStarting)
                        Deployment.Current.Dispatcher.BeginInvoke(async () =>
                        {
                            await Reset();
                        });
                    break;
                case NetworkNotificationType.InterfaceDisconnected:
                    eventType = "Disconnected from ";
                    if (!_isStarting)
                        Deployment.Current.Dispatcher.BeginInvoke(async () =>
                        {
                            await Stop();
                        });
                    break;
                case NetworkNotificationType.CharacteristicUpdate:
                    eventType = "Characteristics changed for ";
                    break;
            }

            string msg = string.Format("---- {0} {1} {2} ({3})",
                System.DateTime.Now, eventType,
                e.NetworkInterface.InterfaceName,
                e.NetworkInterface.InterfaceType);

            Log.Instance.WriteLog(msg);
        }
        #endregion

        #region Controller
        public async Task Start()
        {
            // With UPnP disabled, nothing starts and no property change is raised.
            if (AppSetting.Instance.IsUpnpEnable == false)
                return;
            // Re-entry guard, so a second Start while one is running returns without doing
            // anything.
            if (_isStarting) return;
            Log.Instance.WriteLog("-- upnp manager is staring ...");
            _isStarting = true;
            try
            {
            string ip = UpnpConfig.DeviceIP;
            // A null address skips the whole start, and so does a server that is already running;
            // in either case no notification is raised.
            if (ip != null && !ControlPoint.IsServerRunning)
            {
                await Task.Run(() =>
                {
                    ControlPoint.Start(ip);
                });

                // Searching only makes sense once the server actually came up.
                if (ControlPoint.IsServerRunning)
                {
                    await Task.Run(() =>
                    {
                        SearchDevice(ControlPoint);
                    });
                }

                // Raised even if the start failed, so bound views read the real running state.
                NotifyPropertyChanged("ControlPointRunning");
            }
            }
            finally
            {
                // Cleared in finally so an exception during start does not block every later
                // Start.
                _isStarting = false;
            }

            return;
        }
        private void SearchDevice(UpnpControlPoint ctrlPoint)
        {
            // Asks the native side to search for media servers.
            ControlPoint.SearchDevice(DeviceType.UPNP_MEDIASERVER);
        }

        public async Task Stop()
        {
            // Set without checking first, so network events arriving while the stop runs are
            // ignored.
            _isStarting = true;
            try
            {
                await Task.Run(() =>
                {
                    ControlPoint.Stop();
                });
            }
            finally
            {
                _isStarting = false;
            }

            NotifyPropertyChanged("ControlPointRunning");
            Log.Instance.WriteLog("-- upnp manager is stoped.");
        }
        public async Task Reset()
        {
            // Stop must come first: Start does nothing while the server is still running, so a
            // reset without it would not restart.
            await Stop();
            await Start();
        }
        #endregion

        #region Callbacks

        /// <summary>
        /// Called by the native library; the returned object is handed back to it.
        /// </summary>
        public object AddServer(string title, string udn, string baseURL)
        {
            Log.LogValue = "AddServer " + title;
            return ControlPoint.AddServer(title, udn, baseURL);
        }

        public void AddRenderer(string title, string udn)
        {
        }

        public object AddServerItem(object parent, string title, string objectid, string res, int upnptype, string protocol, string time)
        {
            // Exceptions are logged and turned into null so they never escape into the native
            // caller.
            try { return ControlPoint.AddServerItem(parent, title, objectid, res, upnptype, protocol, time); }
            catch (Exception e) { Log.Instance.WriteLog("-- upnp manager AddServerItem Failed {0}", e);return null; }
        }

        public string GetContentRoot()
        {
            // The native library pulls its configuration through these getters.
            return UpnpConfig.ContentRoot;
        }

        public string GetServerName()
        {
            return UpnpConfig.DeviceName;
        }

        public string GetUDN()
        {
            return UpnpConfig.DeviceUDN;
        }

        public void LogMessage(string msg)
        {
            Log.Instance.WriteLog(msg);
        }

        public void RemoveRenderer(string title, string udn)
        {
        }

        public void RemoveServer(string title, string udn)
        {
            ControlPoint.RemoveServer(title, udn);
        }

        public void RenderingTransportState(int state)
        {
            Log.Instance.WriteLog("RenderingTransportState {0}", state);
        }

        #region 让UpnpControlPoint访问 
        internal void RefreshServerList(int ctrlpt_handle, string udn, string objId, UpnpDeviceContent devceContent)
        {
            NativeLib.RefreshServerList(ctrlpt_handle, udn, objId, devceContent);
        }

        internal int OpenControlPoint(string ip)
        {
            Log.Instance.WriteLog("OpenControlPoint " + ip);
            try
            {
                // Returns the native handle that the control point passes to the other internal
                // calls.
                return NativeLib.OpenControlPoint(ip, 0);
            }
            catch (Exception)
            {
                // Breaks only under a debugger; otherwise the handle of no control point is returned.
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                return UpnpControlPoint.UNKOWN_CONTROL_POINT;
            }
        }

        internal void CloseControlPoint(int ctrlpt_handle)
        {
            Log.Instance.WriteLog("CloseControlPoint");
            NativeLib.CloseControlPoint(ctrlpt_handle);
            ctrlpt_handle = 0;
        }

        internal void SearchDevice(int ctrlpt_handle, DeviceType type)
        {
            NativeLib.SearchDevice(ctrlpt_handle, (int)type);
        }
        #endregion 
        #endregion
        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copied to a local first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        internal void RefreshDeviceList(int ctrlpt_handle, int timeOut, DeviceType deviceType)
        {
            // The device type is passed to the native side as its integer value.
            NativeLib.RefreshDeviceList(ctrlpt_handle, timeOut, (int)deviceType);
        }
    }
}
