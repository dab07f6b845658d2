/*
 * Maps file-association launches to pages. It takes the shared file token from the URI and picks a
 * page from the shared file's extension.
 */
using System;
using System.Linq;
using Microsoft.Phone.Shell;
using Elravex.Utils;
using Windows.Phone.Storage.SharedAccess;

namespace Elravex.LanreLin
{
    class FileExtensionMap:IUriMapHandler
    {
        public bool IsHandled(string url)
        {
            return url.Contains("/FileTypeAssociation");
        }

        public Uri GetMapedUri(string orignalUrl)
        {
            // The 10 is the length of "fileToken=", and everything after it is taken as the token.
            int start = orignalUrl.IndexOf("fileToken=") + 10;
            var fileToken = orignalUrl.Substring(start);
            var fileName = SharedStorageAccessManager.GetSharedFileName(fileToken);
            // The extension is the text after the last dot, lowercased: "Clip.MP4" gives "mp4",
            // and a name with no dot gives the whole name, since -1 + 1 is 0.
            int last = fileName.LastIndexOf('.') + 1;
            string extension = fileName.Substring(last).ToLower();
            switch (extension)
            {
                // WeChat's response, in a file named for the app id, goes to the WeChat callback
                // page with its token.
                case "your_wechat_app_id":
                    return new Uri("/WeChatCallbackPage.xaml?fileToken=" + fileToken, UriKind.Relative);
                default:
                    // Any other extension opens the main page with the token passed as assoc.
                    return new Uri("/MainPage.xaml?assoc=" + fileToken, UriKind.Relative);
            }
        }
    }
}
