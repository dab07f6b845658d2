/*
 * Defines the WeChat share scenes and maps an account type to the provider instance returned by
 * that provider's GetInstance.
 */
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo
{
    /// <summary>
    /// WeChatMessageSender casts these values directly to WeChat scene numbers. Every alias shares
    /// value 1 (session) or 2 (timeline).
    /// </summary>
    public enum ReqType
    {
        WxSceneChooseByUser = 0,
        WxSceneSession = 1,
        WxSceneTimeline = 2,

        WXSceneSession = WxSceneSession,
        WXSceneTimeline = WxSceneTimeline,
        Session = WxSceneSession,
        ShareToSession = WxSceneSession,
        SingalMessage = WxSceneSession,
        WXWebpage = WxSceneSession,
        Timeline = WxSceneTimeline,
        ShareToTimeLine = WxSceneTimeline
    }

    public class WeiboFactory
    {
        public static BaseWeibo GetInstance(WeiboAccountType type)
        {
            switch (type)
            {
                case WeiboAccountType.Sina: { return SinaWeibo.GetInstance(); }
                case WeiboAccountType.Tencent: { return TencentWeibo.GetInstance(); }
                case WeiboAccountType.Facebook: { return FacebookWeibo.GetInstance(); }
                case WeiboAccountType.Twitter: { return TwitterWeibo.GetInstance(); }
                // Unlisted values, such as (WeiboAccountType)0, return null, so callers must check
                // the result. SinaWeibo has the same value as Sina and takes the Sina case.
                default: { return null; }
            }
        }
    }
}
