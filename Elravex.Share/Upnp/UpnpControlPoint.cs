/*
 * Wraps a native UPnP control point handle from UpnpManager and keeps the media servers and
 * renderers it reports. Start opens the handle, and SearchDevice and RefreshDeviceList ask the
 * manager to discover devices. AddServer, RemoveServer and AddServerItem record servers and their
 * content as they are reported. A server enters AllServerList at once, but joins the visible
 * ServerList only once an item under its root arrives. A handle of 0 means not running, and Stop
 * closes the handle and empties all three lists.
 */
using Elravex.Model;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elravex.Share.Upnp
{
    public class UpnpControlPoint
    {
        public const int UNKOWN_CONTROL_POINT = 0;
        public const int DEFAULT_TIMEOUT = 5;
        private int mNativeHandler;
        /// <summary>
        /// The lock is static, so calls are serialized across every control point instance, not per
        /// instance.
        /// </summary>
        private static object _lockobj = new object();

        public List<UpnpDevice> AllServerList { get; private set; }

        public ObservableCollectionThreadSafe<UpnpDevice> ServerList
        {
            get;
            private set;
        }

        public ObservableCollectionThreadSafe<UpnpDevice> RenderList
        {
            get;
            private set;
        }

        public UpnpControlPoint()
        {
            mNativeHandler = UpnpControlPoint.UNKOWN_CONTROL_POINT;
            ServerList = new ObservableCollectionThreadSafe<UpnpDevice>();
            RenderList = new ObservableCollectionThreadSafe<UpnpDevice>();
            AllServerList = new List<UpnpDevice>();
        }

        internal bool Start(string ip)
        {
            lock (UpnpControlPoint._lockobj)
            {
                this.mNativeHandler = Singleton<UpnpManager>.Instance.OpenControlPoint(ip);
                // A return of 0 means the open failed; the handle is stored anyway, leaving
                // IsServerRunning false.
                return this.mNativeHandler != 0;
            }
        }

        internal void Stop()
        {
            lock (UpnpControlPoint._lockobj)
            {
                // Zeroing the handle after closing it makes a second Stop skip the native close.
                if (this.mNativeHandler != 0)
                {
                    Singleton<UpnpManager>.Instance.CloseControlPoint(this.mNativeHandler);
                    this.mNativeHandler = 0;
                }

                if (null != AllServerList)
                {
                    AllServerList.Clear();
                }

                if (null != ServerList)
                {
                    ServerList.Clear();
                }

                if (null != RenderList)
                {
                    RenderList.Clear();
                }
            }
        }

        internal void SearchDevice(Elravex.Share.DeviceType type)
        {
            lock (_lockobj)
            {
                if (mNativeHandler == 0)
                    return;

                // Any request whose flags include SAMBA_SERVER is dropped whole, even when UPnP
                // flags are set alongside it.
                if ((type & DeviceType.SAMBA_SERVER) == DeviceType.SAMBA_SERVER)
                    return;

                Singleton<UpnpManager>.Instance.SearchDevice(mNativeHandler, type);
            }
        }

        public bool IsServerRunning
        {
            get
            {
                return mNativeHandler != 0;
            }
        }

        public void RefreshAllDevice()
        {
            lock (UpnpControlPoint._lockobj)
            {
                // assume that CP will keep running. as we will create it at the application startup
                if (this.mNativeHandler == 0)
                {
                    return;
                }
                RefreshDeviceList(DeviceType.UPNP_MEDIASERVER);
                RefreshDeviceList(DeviceType.UPNP_RENDERSERVER);
            }
        }

        public void RefreshDeviceList(DeviceType deviceType)
        {
            // DeviceType works as bit flags, so one call with both UPnP flags set clears all three
            // lists before a single refresh request.
            if ((deviceType & DeviceType.UPNP_RENDERSERVER) == DeviceType.UPNP_RENDERSERVER)
            {
                RenderList.Clear();
            }

            if ((DeviceType.UPNP_MEDIASERVER & deviceType) == DeviceType.UPNP_MEDIASERVER)
            {
                ServerList.Clear();
                AllServerList.Clear();
            }

            // Called from RefreshAllDevice this runs under the lock after the handle check; direct
            // callers get neither.
            Singleton<UpnpManager>.Instance.RefreshDeviceList(this.mNativeHandler, UpnpControlPoint.DEFAULT_TIMEOUT, deviceType);
        }

        internal object AddServer(string title, string udn, string baseURL)
        {
            // SingleOrDefault throws if two entries share a UDN; the add below keeps UDNs unique,
            // so a repeat announcement returns the existing root without fetching again.
            MediaServer s = AllServerList.SingleOrDefault(item => { return item.UDN.Equals(udn); }) as MediaServer;
            if (null == s)
            {

                s = new MediaServer(udn, title, mNativeHandler);
                s.BaseURL = baseURL;
                AllServerList.Add(s);
                // Root content is requested right away; the server stays out of ServerList until
                // AddServerItem sees an item under this root.
                FectchServerContent(s.ContentRoot.ObejctId, s.ContentRoot);

            }

            return s.ContentRoot;
        }

        internal void RemoveServer(string title, string udn)
        {
            var _s = AllServerList.SingleOrDefault(s => { return s.UDN.Equals(udn); });
            if (null != _s)
            {

                AllServerList.Remove(_s);
                ServerList.Remove(_s);
            }
        }

        internal void FectchServerContent(string ObjectId, UpnpDeviceContent devceContent)
        {
            lock (UpnpControlPoint._lockobj)
            {
                if (mNativeHandler == 0)
                    return;

                // The id sent is the content's own ObejctId, and the content object is passed
                // along as the target for the results.
                Singleton<UpnpManager>.Instance.RefreshServerList(mNativeHandler, devceContent.ServerUDN,
                     devceContent.ObejctId, devceContent);
            }
        }

        internal object AddServerItem(object obj, string title, string objectid, string res, int upnptype, string protocol, string time)
        {
            /*
             * For UPNP CDS Object Type Item, according to http://upnp.org/specs/av/UPnP-av-ContentDirectory-v2-Service.pdf
             * For all item objects, the res element must contain at least one child result element that identifies the bits that
             * can be used to render or otherwise consume the content, including a protocolInfo element describing the associated protocol.
             * 
            */

            switch (upnptype)
            {
                // Image items are skipped: null is returned and nothing is added to the tree.
                case UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_IMAGE:
                    return null;
                default:
                    break;
            }

            UpnpDeviceContent udc = obj as UpnpDeviceContent;
            UpnpDeviceContent e;
            if (null != udc)
            {
                /* the ParentPath is not used for UPNP */
                e = udc.CreateChild(title,objectid);
                e.ResourceURL = res;
                e.UpnpType = upnptype;
                // Only containers become folders; video, audio, text and any-type items become
                // files. Example: upnptype 1 gives a folder, 3 gives a file marked as music.
                e.ContentType = upnptype == UpnpDeviceContent.CDS_OBJECT_TYPE_CONTAINER ? DeviceContentType.DEVICE_CONTENT_FOLDER : DeviceContentType.DEVICE_CONTENT_FILE;
                e.IsMusic = upnptype == UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_AUDIO; /* music or not */
                e.Protocol = protocol;
                e.Time = time;
                // The root is created with an empty ParentPath, so items under it make their
                // server visible; the first adds it and the Contains check skips later ones.
                if (string.IsNullOrEmpty(udc.ParentPath))
                {
                    /* Add the server to the visible server list once its root content arrives */
                    UpnpDevice ud = AllServerList.SingleOrDefault(s => { return s.UDN.Equals(udc.ServerUDN); });
                    if (null != ud && false == ServerList.Contains(ud))
                    {
                        ServerList.Add(ud);
                    }
                }

                return e;
            }


            return null;

        }

    }
}
