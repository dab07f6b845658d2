/*
 * Holds the shared identity and status of a discovered UPnP device and reports changes through
 * PropertyChanged, so observers can refresh. Only derived classes can set UDN, DeviceType and
 * DeviceState, while Title and BaseURL are public. HostName is recomputed from BaseURL on each
 * read.
 */
using System;
using System.ComponentModel;

namespace Elravex.Share.Upnp
{
    /// <summary>
    /// Shared base for discovered devices. Every setter raises PropertyChanged, even when the value
    /// is unchanged.
    /// </summary>
    public abstract class UpnpDevice : IDevice, INotifyPropertyChanged
    {
        private string _udn;
        public string UDN
        {
            get { return _udn; }
            protected set { _udn = value; NotifyPropertyChanged("UDN"); }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set { _title = value; NotifyPropertyChanged("Title"); }
        }

        private DeviceType _deviceType;
        public DeviceType DeviceType
        {
            get { return _deviceType; }
            protected set { _deviceType = value; NotifyPropertyChanged("DeviceType"); }
        }

        private DeviceState _deviceState;
        public DeviceState DeviceState
        {
            get { return _deviceState; }
            protected set { _deviceState = value; NotifyPropertyChanged("DeviceState"); }
        }

        private string _baseURL;
        public string BaseURL 
        {
            get { return _baseURL; }
            set { _baseURL = value; NotifyPropertyChanged("BaseURL"); }
        }

        public string HostName 
        {
            get 
            {
                if (!string.IsNullOrEmpty(_baseURL))
                {
                    try
                    {
                        Uri uri = new Uri(_baseURL);
                        return uri.Host;
                    }
                    catch { }
                }

                return string.Empty;
            } 
        }

        /// <summary>
        /// This is an auto-property, so assigning it raises no PropertyChanged.
        /// </summary>
        public int CPhandler { get; set; }


        #region Constructor

        /// <summary>
        /// New devices start online with a CPhandler of 0. No handler can be attached yet, so these
        /// setters notify no one.
        /// </summary>
        protected UpnpDevice()
        {
            DeviceState = DeviceState.DEVICE_ONLINE;
            CPhandler = 0;
        }

        #endregion

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            // Copying the delegate to a local means a subscriber removed after the null check
            // cannot turn the invocation into a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
