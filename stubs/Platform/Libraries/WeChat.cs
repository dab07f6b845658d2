// Stand-in for the WeChat SDK (MicroMsg.sdk, assembly MicroMsgSDK); the WeChat app it hands
// messages to is a host. Each request sent is kept in WeChatApp.Received, as WeChat would receive
// it, for the launcher and tests to read. A message without its content is refused with
// WXException.
using System.Collections.Concurrent;

namespace MicroMsg.sdk
{
    public class WXException : System.Exception
    {
        public WXException(string message) : base(message)
        {
        }
    }

    public abstract class WXBaseMessage
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public byte[] ThumbData { get; set; }

        internal abstract string Content { get; }
        internal abstract bool HasContent { get; }
    }

    public class WXTextMessage : WXBaseMessage
    {
        public string Text { get; set; }

        internal override string Content { get { return "text \"" + Text + "\""; } }
        internal override bool HasContent { get { return !string.IsNullOrEmpty(Text); } }
    }

    public class WXWebpageMessage : WXBaseMessage
    {
        public string WebpageUrl { get; set; }

        internal override string Content { get { return "web page " + WebpageUrl; } }
        internal override bool HasContent { get { return !string.IsNullOrEmpty(WebpageUrl); } }
    }

    public class WXImageMessage : WXBaseMessage
    {
        public byte[] ImageData { get; set; }

        internal override string Content { get { return "image of " + ImageData.Length + " bytes"; } }
        internal override bool HasContent { get { return ImageData != null && ImageData.Length > 0; } }
    }

    public static class SendMessageToWX
    {
        public class Req
        {
            public Req(WXBaseMessage message, int scene)
            {
                Message = message;
                Scene = scene;
            }

            public WXBaseMessage Message { get; private set; }

            /// <summary>
            /// 0: the user chooses, 1: a chat, 2: the timeline.
            /// </summary>
            public int Scene { get; private set; }

            public override string ToString()
            {
                return "scene " + Scene + ": " + Message.Content + ", title \"" + Message.Title + "\", description \""
                    + Message.Description + "\", thumbnail of " + (Message.ThumbData == null ? 0 : Message.ThumbData.Length) + " bytes";
            }
        }
    }

    public interface IWXAPI
    {
        void SendReq(SendMessageToWX.Req request, string target);
    }

    public static class WXAPIFactory
    {
        public static IWXAPI CreateWXAPI(string appId)
        {
            return new WeChatApp(appId);
        }
    }

    /// <summary>
    /// The WeChat app on this phone.
    /// </summary>
    public sealed class WeChatApp : IWXAPI
    {
        public static readonly ConcurrentQueue<SendMessageToWX.Req> Received = new ConcurrentQueue<SendMessageToWX.Req>();

        readonly string _appId;

        internal WeChatApp(string appId)
        {
            _appId = appId;
        }

        public void SendReq(SendMessageToWX.Req request, string target)
        {
            if (string.IsNullOrEmpty(_appId) || request.Message == null || !request.Message.HasContent)
                throw new WXException("The message has no content.");
            Received.Enqueue(request);
        }
    }
}
