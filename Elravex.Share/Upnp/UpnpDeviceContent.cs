using Elravex.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Elravex.Share.Upnp
{
    public class UpnpDeviceContent : DeviceContent
    {
        public const int CDS_OBJECT_TYPE_CONTAINER = 1;
        public const int CDS_OBJECT_TYPE_ITEM_VIDEO = 2;
        public const int CDS_OBJECT_TYPE_ITEM_AUDIO = 3;
        public const int CDS_OBJECT_TYPE_ITEM_IMAGE = 4;
        public const int CDS_OBJECT_TYPE_ITEM_TEXT = 5;
        public const int CDS_OBJECT_TYPE_ITEM_ANY = 6;

        public const string DEFAULT_VIDEO_PROTOCOL_INFO = "http-get:*:video/mp4:*";
        public const string DEFAULT_TIME_STRING = "2012-01-01T00:00:00";

        /// <summary>
        /// Held weakly so content trees do not keep a removed server alive.
        /// </summary>
        System.WeakReference<MediaServer> mServerHost;
        /*
         * UPNP's ObjectId is not like SMB, it is hash key string 
         * The root is "0", others are dynamic generated.
         */
        public string ObejctId { get; set; }

        /* UPNP's Protocol */
        public string Protocol { get; set; }

        /* UPNP's time */
        public string Time { get; set; }

        /* The identifier of server where file res is loaded from  */
        public string ServerUDN { get; set; }

        /* 
         * The upnp type of this DeviceContent 
         */
        public int UpnpType { get; set; }

        public override void FetchChild()
        {
            // Fetching is skipped silently while no control point runs; no children will arrive
            // until it does.
            if (false == Singleton<UpnpManager>.Instance.ControlPointRunning)
                return;
            // The native browse runs off the calling thread, so children appear later through the
            // tree's change events.
            Task.Run(() =>
           {
               Singleton<UpnpManager>.Instance.ControlPoint.FectchServerContent(ObejctId, this);
           });
        }

        public override bool IsEqualTo(DeviceContent dc)
        {
            UpnpDeviceContent udc = dc as UpnpDeviceContent;
            if (null != udc)
            {
                // Object ids are only unique within one server, so the server UDN and title are
                // compared as well; a null id or UDN here would throw, a null title matches a null one.
                return udc.ObejctId.Equals(this.ObejctId) && udc.ServerUDN.Equals(this.ServerUDN) && string.Equals(udc.Title, this.Title);
            }

            return false;
        }

        public UpnpDeviceContent(MediaServer server)
            : base()
        {
            this.mServerHost = new WeakReference<MediaServer>(server);
        }

        /// <summary>
        /// Children share the parent's weak reference, so the whole tree points at the same server.
        /// </summary>
        UpnpDeviceContent(WeakReference<MediaServer> weakServerRef) : base()
        {
            this.mServerHost = weakServerRef;
        }

        /// <summary>
        /// The child inherits the server UDN, which IsEqualTo and server lookup in AddServerItem
        /// rely on.
        /// </summary>
        public UpnpDeviceContent CreateChild(String title, String objectId)
        {
            UpnpDeviceContent c = new UpnpDeviceContent(this.mServerHost);
            c.ServerUDN = this.ServerUDN;
            c.Title = title;
            c.ObejctId = objectId;
            AddChild(c);
            return c;
        }
    }
}
