/*
 * Models one discovered UPnP media server by its UDN, title and control point handle, and owns a
 * content tree whose root has object id "0". Any change reported by that tree raises a HasContent
 * property notification. getContent maps a requested folder onto the tree: null or the root itself
 * gives the root, other UPnP content is searched for under the root, and anything else gives null.
 */
using Elravex.Model;
using System;

namespace Elravex.Share.Upnp
{
    public class MediaServer : UpnpDevice, INetShareDevice
    {
        public UpnpDeviceContent ContentRoot
        {
            get;
            private set;
        }

        public MediaServer(string udn, string title, int cp)
            : base()
        {
            this.UDN = udn;
            this.Title = title;
            this.CPhandler = cp;
            DeviceType = Elravex.Share.DeviceType.UPNP_MEDIASERVER;
            ContentRoot = new UpnpDeviceContent(this)
            {
                ServerUDN = this.UDN,
                Title = this.Title,
                ObejctId = "0", ParentPath = ""
            };
            // Every change under the root makes bound listeners re-read HasContent.
            ContentRoot.DeviceContentChanged += new EventHandler<DeviceContentChangedArgs>(ContentRoot_DeviceContentChanged);
        }

        void ContentRoot_DeviceContentChanged(object sender, DeviceContentChangedArgs e)
        {
            NotifyPropertyChanged("HasContent");
        } 

        public bool HasContent
        {
            get
            {
                return ContentRoot.Child.Count > 0;
            }
        }

        public DeviceContent getContent(DeviceContent root)
        {
            if (null == root)
            {
                return ContentRoot;
            }

            UpnpDeviceContent udc = root as UpnpDeviceContent;
            if (null != udc)
            {
                if (udc.IsEqualTo(ContentRoot))
                {
                    /* 
                     * The parent folder of the root is the root itself.
                     */
                    return ContentRoot;
                }

                // Non-root UPnP content is located by searching below the root.
                return ContentRoot.FindChild(udc);
            }

            return null;
        }

        public bool EqualTo(object obj)
        {
            MediaServer _s = obj as MediaServer;
            if (null != _s)
            {
                // Servers match on UDN alone; title and handle are not compared.
                return _s.UDN.Equals(this.UDN);
            }

            return false;
        }

    }
}
