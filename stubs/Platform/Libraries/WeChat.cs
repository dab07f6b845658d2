// Stand-in for the WeChat SDK (MicroMsg.sdk, assembly MicroMsgSDK); the WeChat app it hands
// messages to is a host. Each request sent is kept in WeChatApp.Received, as WeChat would receive
// it, for tests to read, and told as the WeChat app shown (the launcher prints it). A message
// without its content is refused with WXException. WeChat then answers as on the phone: it opens
// a response file named for the app id with the app (file association,
// /FileTypeAssociation?fileToken=…), and the app's page derived from WXEntryBasePage hears it in
// On_SendMessageToWX_Response.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Windows.Phone.Storage.SharedAccess;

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
        public string ImageUrl { get; set; }

        internal override string Content { get { return ImageData != null ? "image of " + ImageData.Length + " bytes" : "image at " + ImageUrl; } }
        internal override bool HasContent { get { return (ImageData != null && ImageData.Length > 0) || !string.IsNullOrEmpty(ImageUrl); } }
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

        /// <summary>
        /// WeChat's answer to a request sent.
        /// </summary>
        public class Resp
        {
            internal Resp()
            {
            }
        }
    }

    /// <summary>
    /// The app's page that WeChat's answer opens: a new visit whose file token names a response
    /// of WeChat's is told to On_SendMessageToWX_Response.
    /// </summary>
    public class WXEntryBasePage : PhoneApplicationPage
    {
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            string token;
            if (e.NavigationMode == NavigationMode.New && NavigationContext.QueryString.TryGetValue("fileToken", out token)
                && WeChatApp.IsResponse(token))
                On_SendMessageToWX_Response(new SendMessageToWX.Resp());
        }

        public virtual void On_SendMessageToWX_Response(SendMessageToWX.Resp response)
        {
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

        static readonly ConcurrentDictionary<string, string> Responses = new ConcurrentDictionary<string, string>();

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
            Platform.TaskHost.Show("WeChat " + request);
            Answer(request);
        }

        /// <summary>
        /// Opens WeChat's response file, named for the app id, with the app running in the frame.
        /// </summary>
        void Answer(SendMessageToWX.Req request)
        {
            var frame = Application.Current == null ? null : Application.Current.RootVisual as PhoneApplicationFrame;
            if (frame == null)
                return;
            string file = Path.Combine(Platform.PhoneStorage.Folder("WeChat"), "response" + (Responses.Count + 1) + "." + _appId);
            File.WriteAllText(file, request.ToString());
            string token = SharedStorageAccessManager.AddFile(file);
            Responses[token] = file;
            Deployment.Current.Dispatcher.BeginInvoke(() => frame.Navigate(new Uri("/FileTypeAssociation?fileToken=" + token, UriKind.Relative)));
        }

        internal static bool IsResponse(string token)
        {
            return Responses.ContainsKey(token);
        }
    }
}
