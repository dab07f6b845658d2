/*
 * Serves files for GET requests whose path contains /web/, mapping the rest of the path below the
 * web root after rejecting rooted names and dot-only segments.
 */
using Elravex.HttpServer;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace Elravex.LanreLin.transfer
{
    public class WebFileHandler : IRequestHandler
    {
        private const String mHandlePath = "/web/";
        private string mWebRoot;
        public WebFileHandler(String webroot)
        {
            mWebRoot = webroot;
        }

        public bool HandleRequest(HttpRequest request, Socket socket)
        {
            bool isHandled = false;
            String requestPath = request.Path;
            if (requestPath.Contains(mHandlePath) && request.Method == HttpMethod.GET)
            {
                isHandled = true;
                int pos = requestPath.IndexOf(mHandlePath);
                // For /app/web/css/site.css, the text after the first /web/ is css/site.css, with
                // / turned into the platform separator.
                String subPath = requestPath.Substring(pos + mHandlePath.Length).Replace('/', Path.DirectorySeparatorChar);
                if (!isRelativeInsideRoot(subPath))
                {
                    // A rejected path gets an internal-error response but still counts as handled.
                    ResponseHelper.sendInternalErrorResp(request, socket, new ArgumentException("invalid path"));
                    return isHandled;
                }
                String filePath = Path.Combine(mWebRoot, subPath);
                ResponseHelper.sendFile(request, socket, filePath);
            }
            return isHandled;
        }

        /// <summary>
        /// Same rule as in UploadHandler: rooted names and segments of two or more dots, such as
        /// .., fail.
        /// </summary>
        private static bool isRelativeInsideRoot(string name)
        {
            if (name == null || Path.IsPathRooted(name))
                return false;
            foreach (var part in name.Split('/', '\\'))
            {
                var p = part.Trim();
                if (p.Length > 1 && p.Trim('.').Length == 0)
                    return false;
            }
            return true;
        }
    }
}
