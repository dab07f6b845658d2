/*
 * Where a source came from, as eight values from None 0 to Mms 7. Every later name is an alias, so
 * OneDrive, HeiPan and TVBox all equal CloudStorage 6.
 */
namespace Elravex.MediaEngine.Primitives
{
    public enum MediaSourceSubType
    {
        None = 0,
        Upnp = 1,
        Samba = 2,
        Browser = 3,
        Broadcast = 4,
        Weibo = 5,
        CloudStorage = 6,
        Mms = 7,

        UPNP = Upnp,
        Online = Broadcast,
        OneDrive = CloudStorage,
        BaiduPanWebview = CloudStorage,
        HeiPan = CloudStorage,
        TVBox = CloudStorage,
        JS = Broadcast,
        DEC = Browser,
        WeiPan = CloudStorage,
        Weipan = CloudStorage,
        Autidetect = None,
        WeiboVideo = Weibo,

        SOURCE_SUBTYPE_HTTP = Upnp
    }
}
