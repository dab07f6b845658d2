/*
 * Static helpers that send text, a web page or an image to WeChat through the MicroMsg SDK. Each
 * helper builds its message type, casts the ReqType to the scene number the request takes, creates
 * an API object from the app ID string and sends the request. A WXException is caught, and the
 * helper breaks into the debugger only if one is attached. Otherwise it returns normally, so
 * callers get no sign that the send failed.
 */
using System;
using System.Diagnostics;
using MicroMsg.sdk;

namespace Elravex.Social.Weibo
{
    public class WeChatMessageSender
    {
        public static void SendTextMessage(ReqType reqType, string title, string text, byte[] thumData)
        {
            // The cast relies on the ReqType values matching the scenes: 0 lets the user choose, 1
            // is a chat session and 2 is the timeline. Aliases such as Timeline give the same
            // numbers.
            int scene = (int)reqType;

            // The text is sent both as Description and as Text.
            var textMessage = new WXTextMessage() { Title = title, Description = text, ThumbData = thumData, Text = text };
            try
            {
                SendMessageToWX.Req req1 = new SendMessageToWX.Req(textMessage, scene);
                IWXAPI wxApi = WXAPIFactory.CreateWXAPI("YOUR_WECHAT_APP_ID");
                wxApi.SendReq(req1, "wechat");
            }
            catch (WXException)
            {
                // Without a debugger attached, the failure is dropped and the method returns as if
                // it had succeeded.
                if (Debugger.IsAttached) { Debugger.Break(); }
            }
        }

        public static void SendPageMessage(ReqType reqType, string title, string desc, byte[] thumData, string webUrl)
        {
            int scene = (int)reqType;

            var webPageMsg = new WXWebpageMessage() { Title = title, Description = desc, ThumbData = thumData, WebpageUrl = webUrl };
            try
            {
                SendMessageToWX.Req req1 = new SendMessageToWX.Req(webPageMsg, scene);
                IWXAPI wxApi = WXAPIFactory.CreateWXAPI("YOUR_WECHAT_APP_ID");
                wxApi.SendReq(req1, "wechat");
            }
            catch (WXException)
            {
                if (Debugger.IsAttached) { Debugger.Break(); }
            }
        }

        public static void SendImageMessage(ReqType reqType, string title, string desc, byte[] thumData, byte[] imageData, string webImgUrl = null)
        {
            // Exactly one image source is allowed. If both are null, or both are set, an
            // ArgumentException is thrown before any request is built.
            if ((imageData == null && webImgUrl == null) || (imageData != null && webImgUrl != null))
            {
                throw new ArgumentException("imageData & webImgUrl , JUST ONLY ONE");
            }

            int scene = (int)reqType;

            // Whichever of imageData or webImgUrl was given is put on the message.
            var imgMessage = new WXImageMessage() { Title = title, Description = desc, ThumbData = thumData, ImageData = imageData, ImageUrl = webImgUrl };
            try
            {
                SendMessageToWX.Req req1 = new SendMessageToWX.Req(imgMessage, scene);
                IWXAPI wxApi = WXAPIFactory.CreateWXAPI("YOUR_WECHAT_APP_ID");
                wxApi.SendReq(req1, "wechat");
            }
            catch (WXException)
            {
                if (Debugger.IsAttached) { Debugger.Break(); }
            }
        }
    }
}
