/*
 * Serves a small JSON file-management API over the HTTP server. HandleRequest reads the query
 * parameters and dispatches either a listing of a folder under the configured root or a deletion
 * of one or more files. Deletion runs on the UI dispatcher while the request thread waits, then
 * replies with a fresh listing of the folder that held the last deleted file. Both paths check
 * relative paths with IsInsideRoot before combining them with the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using Elravex.HttpServer;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.Utils;
using Newtonsoft.Json;

namespace Elravex.LanreLin.transfer
{
    public class FileManagerHandler : IRequestHandler
    {
        /// <summary>
        /// Matched with Contains, so the prefix may appear anywhere in the path, not only at its
        /// start.
        /// </summary>
        private const string mHandlePath = "/web/api/";

        private const string API_METHOD_KEY = "opt";
        private const string API_METHOD_LIST = "list";
        private const string API_METHOD_DEL = "del";
        private const string API_AJAX_PRA_JSON = "json";

        /// <summary>
        /// Absolute directory that every relative path from a request is combined with; set once by
        /// the constructor.
        /// </summary>
        private string mFileRoot;

        public FileManagerHandler(string fileRoot)
        {
            mFileRoot = fileRoot;
        }

        /// <summary>
        /// Claims a path containing the API prefix when it names a known operation; any other is
        /// left to the later handlers.
        /// </summary>
        public bool HandleRequest(HttpRequest request, Socket socket)
        {
            bool handled = false;

            string p = request.Path;

            if (p.Contains(mHandlePath))
            {
                Dictionary<string, string> urlVariables = request.UrlParameters;
                if (urlVariables.ContainsKey(API_METHOD_KEY))
                {
                    string method = urlVariables[API_METHOD_KEY];

                    // A file parameter takes precedence: when it is present only opt=del is
                    // claimed, so opt=list with a file parameter is left unhandled even if folder
                    // is also given.
                    if (urlVariables.ContainsKey("file"))
                    {
                        if (method.Equals(API_METHOD_DEL))
                        {
                            handled = true;
                            DeleteFile(urlVariables["file"], request, socket);
                        }
                    }
                    else
                    {
                        if (urlVariables.ContainsKey("folder"))
                        {
                            if (method.Equals(API_METHOD_LIST))
                            {
                                handled = true;
                                ListAllFilesInFolder(urlVariables["folder"], request, socket);
                            }
                        }
                    }
                }
            }

            return handled;
        }

        /// <summary>
        /// Builds {"folders":[...],"files":[...],"ftp":[...]} by hand; an empty folder means the
        /// root and is the only case that lists subfolders, a subfolder gets an empty folders
        /// array, and a path failing IsInsideRoot leaves fullPath null so both arrays come back
        /// empty.
        /// </summary>
        private void ListAllFilesInFolder(string relativeFolder, HttpRequest request, Socket socket)
        {
            Singleton<Log>.Instance.WriteLog("-- try  to list folder {0}", relativeFolder);

            StringBuilder res = new StringBuilder();

            res.Append("{");
            string fullPath = null;

            //folders
            res.Append("\"folders\": [");
            if (relativeFolder == string.Empty)
            {
                fullPath = mFileRoot;

                DirectoryInfo directoryInfo = new DirectoryInfo(fullPath);
                DirectoryInfo[] directories = directoryInfo.GetDirectories();

                // Hidden entries are skipped, so this flag, not the loop index, decides that a
                // comma goes before every written entry except the first.
                bool addSplit = true;
                foreach (DirectoryInfo p in directories)
                {
                    if (((p.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden))
                    {
                        if (addSplit)
                        {
                            addSplit = false;
                        }
                        else
                        {
                            res.Append(",");
                        }

                        // JsonConvert.ToString adds the surrounding quotes and escapes the name,
                        // so a quote inside it cannot break the JSON.
                        res.AppendFormat("{{\"name\":{0}}}", JsonConvert.ToString(p.Name));
                    }
                }
            }
            else if (IsInsideRoot(relativeFolder))
            {
                fullPath = Path.Combine(mFileRoot, relativeFolder);
            }

            DirectoryInfo theFolder = fullPath != null ? new DirectoryInfo(fullPath) : null;
            res.Append("],");
            //files
            res.Append("\"files\": [");
            {
                // A folder that does not exist yields an empty files array rather than an error.
                if (theFolder != null && theFolder.Exists)
                {
                    List<FileInfo> files = theFolder.GetFiles().ToList();
                    if (files.Count > 0)
                    {
                        bool addFileSplit = true;
                        for (int i = 0; i < files.Count; i++)
                        {
                            // Files are filtered on both Hidden and System, whereas folders above
                            // are filtered on Hidden alone.
                            if (((files[i].Attributes & FileAttributes.Hidden) != FileAttributes.Hidden) && ((files[i].Attributes & FileAttributes.System) != FileAttributes.System))
                            {
                                if (addFileSplit)
                                {
                                    addFileSplit = false;
                                }
                                else
                                {
                                    res.Append(",");
                                }

                                res.AppendFormat("{{\"name\":{0}}}", JsonConvert.ToString(files[i].Name));
                            }
                        }
                    }
                }

            }

            res.Append("],");
            // A fixed trailing entry, the same in every reply.
            res.Append("\"ftp\":[{\"ftp\":\"2021\"}]");

            res.Append("}");
            ResponseHelper.sendString(request, socket, res.ToString());
        }

        /// <summary>
        /// fileList holds colon-separated paths relative to the root, each possibly starting with
        /// '/'.
        /// </summary>
        private void DeleteFile(string fileList, HttpRequest request, Socket socket)
        {
            string[] files = fileList.Split(':');

            if (files.Length == 0)
            {
                return;
            }

            string folderPath = String.Empty;

            // The deletions are queued on the UI dispatcher; this handle blocks the request thread
            // until that work signals it, so folderPath is final before the listing is sent.
            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {

                foreach (string p in files)
                {
                    if (!p.Equals("/"))
                    {
                        // Example: "/movies/a.mp4" loses its leading slash and, with '\' as
                        // separator, becomes movies\a.mp4 before the root check.
                        string file = p.IndexOf('/') == 0 ? p.Substring(1) : p;
                        file = file.Replace('/', Path.DirectorySeparatorChar);
                        if (!IsInsideRoot(file))
                        {
                            continue;
                        }
                        string filePath = Path.Combine(mFileRoot, file);
                        // Files that DataManager returns as a VideoFile are handed to
                        // DataManager.Delete; any other file is removed directly with File.Delete.
                        VideoFile deletedFile = DataManager.GetVideoFile(filePath);
                        if (deletedFile != null)
                        {
                            List<VideoFile> deletedFileInfo = new List<VideoFile>();
                            deletedFileInfo.Add(deletedFile);
                            DataManager.Delete(deletedFileInfo, true);
                        }
                        else
                        {
                            System.IO.File.Delete(filePath);
                        }

                        // Overwritten for each entry, so the reply lists the folder of the last
                        // path processed: movies\a.mp4 gives movies, and a file directly in the
                        // root gives the empty string, which lists the root.
                        folderPath = Path.GetDirectoryName(filePath);
                        if (folderPath.Equals(mFileRoot))
                        {
                            folderPath = String.Empty;
                        }
                        else
                        {
                            // Taken from the relative path rather than the combined one, so
                            // the reply path never exposes the absolute root.
                            folderPath = Path.GetDirectoryName(file); // make sure there is not the full path
                        }
                    }
                }

                wait.Set();

            });
            wait.WaitOne();

            ListAllFilesInFolder(folderPath, request, socket);
        }

        /// <summary>
        /// True when the path is relative and no segment, split on either slash, trims to "..";
        /// docs/a.mp4 passes while docs/../x and C:\x fail.
        /// </summary>
        private static bool IsInsideRoot(string relativePath)
        {
            if (Path.IsPathRooted(relativePath))
            {
                return false;
            }

            foreach (string part in relativePath.Split('/', '\\'))
            {
                if (part.Trim() == "..")
                {
                    return false;
                }
            }

            return true;
        }
    }
}
