/*
 * Routes each HTTP request through registered handlers in the order they were added, and the first
 * handler that returns true ends the search. A handler exception ends the dispatch at once with a
 * 501, 404 or 500 page built from the Templates/Error.htm resource. An unhandled request for "/"
 * is redirected to the index page, and any other unhandled request gets a 501. ResponseHelper also
 * sends plain strings and streams whole files over the socket in chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Resources;
using Elravex.HttpServer;
using Elravex.Utils;
using FileSystem;
using System.Threading;

namespace Elravex.LanreLin.transfer
{
    public class ElravexWebServerHandler
    {

        List<IRequestHandler> requesthandler = new List<IRequestHandler>();
        public ElravexWebServerHandler()
        {

        }
        private String mIndexPath = "/web/index.htm";
        /// <summary>
        /// The getter appends the current resource language on every read, so setting "/web/a.htm"
        /// reads back as "/web/a.htm?lang=" followed by that language.
        /// </summary>
        public String indexPath
        {
            get { return mIndexPath + "?lang=" + Elravex.Utils.Utility.ResourceLanguage; }
            set
            {
                mIndexPath = value;
            }
        }


        public void addHandler(IRequestHandler handler)
        {
            requesthandler.Add(handler);
        }
        public void removeHandler(IRequestHandler handler)
        {
            requesthandler.Remove(handler);
        }

        /// <summary>
        /// The catch order matters: the specific NotImplementedException and FileNotFoundException
        /// must precede the general Exception to get 501 and 404 instead of 500. After any
        /// exception, the remaining handlers are not tried.
        /// </summary>
        public virtual void ServiceRequest(HttpRequest req, Socket sock)
        {
            bool findHandleFalg = false;
            foreach (IRequestHandler handler in requesthandler)
            {
                try
                {
                    findHandleFalg = handler.HandleRequest(req, sock);
                    if (findHandleFalg == true)
                    {
                        break;
                    }
                }
                catch (NotImplementedException notimplementEx)
                {
                    ResponseHelper.sendNotImplementedResp(req, sock, notimplementEx);
                    return;
                }
                catch (FileNotFoundException notfoundEx)
                {
                    ResponseHelper.sendNotFoundResp(req, sock, notfoundEx);
                    return;
                }
                catch (Exception ex)
                {
                    Singleton<Log>.Instance.WriteLog(ex.ToString());
                    ResponseHelper.sendInternalErrorResp(req, sock, ex);
                    return;

                }
            }
            // The flag holds the last handler's result, so it is true only if the loop broke on a
            // handler that accepted the request.
            if (req.Path.Equals("/") && findHandleFalg == false)
            {
                HttpResponse.Redirect(sock, new Uri(indexPath, UriKind.Relative), req.Version);
            }
            else if (findHandleFalg == false)
            {
                Singleton<Log>.Instance.WriteLog("no handler can handle request {0}",req.Path);
                ResponseHelper.sendNotImplementedResp(req, sock, new NotImplementedException());
            }
        }
    }

    public class ResponseHelper
    {
        /// <summary>
        /// The three error senders differ only in status code. {ERROR} becomes the number and enum
        /// name, for example "404 NotFound". The path and exception text are HTML-encoded into
        /// {CONTENT} so they appear as text, not markup.
        /// </summary>
        public static void sendInternalErrorResp(HttpRequest req, Socket sock, Exception ex)
        {
            //send back error note that we didn't understand the request
            HttpStatusCode code = HttpStatusCode.InternalServerError;
            StringBuilder msg = readFile("Templates/Error.htm");

            msg.Replace("{ERROR}", ((int)code) + " " + code.ToString());
            msg.Replace("{CONTENT}", "Unable to find the page \"" + System.Net.HttpUtility.HtmlEncode(req.Path) + "\"<p>Exception info:<br />" + System.Net.HttpUtility.HtmlEncode(ex.ToString()) + "</p>");

            HttpResponse response = new HttpResponse(sock, code, Elravex.HttpServer.Utility.CONTENT_TYPES[0], msg.ToString(), req.Version);
            response.Send();
            GC.Collect();
        }

        public static void sendNotFoundResp(HttpRequest req, Socket sock, Exception ex)
        {
            //send back error note that we didn't understand the request
            HttpStatusCode code = HttpStatusCode.NotFound;
            StringBuilder msg = readFile("Templates/Error.htm");

            msg.Replace("{ERROR}", ((int)code) + " " + code.ToString());
            msg.Replace("{CONTENT}", "Unable to find the page \"" + System.Net.HttpUtility.HtmlEncode(req.Path) + "\"<p>Exception info:<br />" + System.Net.HttpUtility.HtmlEncode(ex.ToString()) + "</p>");

            HttpResponse response = new HttpResponse(sock, code, Elravex.HttpServer.Utility.CONTENT_TYPES[0], msg.ToString(), req.Version);
            response.Send();
            GC.Collect();
        }

        public static void sendNotImplementedResp(HttpRequest req, Socket sock, Exception ex)
        {
            //send back error note that we didn't understand the request
            HttpStatusCode code = HttpStatusCode.NotImplemented;
            StringBuilder msg = readFile("Templates/Error.htm");

            msg.Replace("{ERROR}", ((int)code) + " " + code.ToString());
            msg.Replace("{CONTENT}", "Unable to find the page \"" + System.Net.HttpUtility.HtmlEncode(req.Path) + "\"<p>Exception info:<br />" + System.Net.HttpUtility.HtmlEncode(ex.ToString()) + "</p>");

            HttpResponse response = new HttpResponse(sock, code, Elravex.HttpServer.Utility.CONTENT_TYPES[0], msg.ToString(), req.Version);
            response.Send();
            GC.Collect();
        }

        /// <summary>
        /// send single file
        /// </summary>
        /// <param name="req"></param>
        /// <param name="sock"></param>
        /// <param name="filePath"></param>
        public static void sendFile(HttpRequest req, Socket sock, string filePath)
        {
            HttpStatusCode code = HttpStatusCode.OK;
            NativeFileSystem sys = new NativeFileSystem();
            string fileName = System.IO.Path.GetFileName(filePath);
            if(!System.IO.File.Exists(filePath))
            {
                throw new FileNotFoundException();
            }
            FileSystem.FileInfo[] fileinfos = sys.GetFiles(filePath);

            HttpResponse response = new HttpResponse(sock, code, Elravex.HttpServer.Utility.GetMimeType(System.IO.Path.GetExtension(fileName)), (byte[])null, req.Version);
            response.SendHeaders(fileinfos[0].Size);
            //写数据
            long sendtotal = 0;

            //此处有问题，如果发送的时候，发送的太快了，会导致内存不足
            AutoResetEvent reset = new AutoResetEvent(true);

            // The event starts signaled, so the first chunk is sent at once. Each later chunk
            // waits until the previous SendAsync completes, which keeps one chunk in flight. A
            // false return means the send finished synchronously and Completed will not fire, so
            // the event is set by hand. For a 10 MiB file whose reads return 4, 4 and 2 MiB, the
            // offset goes 0, 4, 8 and then 10 MiB, ending the loop.
            while (sendtotal < fileinfos[0].Size)
            {
                byte[] totalFileData = sys.ReadFile(filePath, sendtotal, 4 * 1024 * 1024);//每次读取4M
                // A null read stops sending early, even if fewer bytes than the announced size
                // went out.
                if (totalFileData == null)
                {
                    break;
                }

                reset.WaitOne();
                SocketAsyncEventArgs eventarg = new SocketAsyncEventArgs();
                eventarg.SetBuffer(totalFileData, 0, totalFileData.Length);
                eventarg.Completed += delegate(object sender, SocketAsyncEventArgs completedArgs)
                {
                    reset.Set();

                };
               
              bool sendPending = sock.SendAsync(eventarg);
              if (sendPending == false)
              {
                  reset.Set();
              }

                sendtotal += totalFileData.Length;
            }
            // Waits up to 120 seconds for the last chunk's send to complete before closing the
            // socket.
            reset.WaitOne(120 * 1000);
            sock.Close();
        }


        /// <summary>
        /// Loads a resource from the application package, decodes all of it as UTF-8 into a
        /// StringBuilder, and returns null when the resource is not found.
        /// </summary>
        public static StringBuilder readFile(String file)
        {
            string fileContent = null;
            StreamResourceInfo sr = Application.GetResourceStream(new Uri(file, UriKind.Relative));
            if (sr != null)
            {
                var stream = sr.Stream;

                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                fileContent = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                return new StringBuilder(fileContent);
            }

            return null;
        }



        /// <summary>
        /// Sends the message as the body of a 200 response.
        /// </summary>
        internal static void sendString(HttpRequest req, Socket sock, string message)
        {
            HttpStatusCode code = HttpStatusCode.OK;
            HttpResponse response = new HttpResponse(sock, code, Elravex.HttpServer.Utility.CONTENT_TYPES[0], message, req.Version);
            response.Send();
            GC.Collect();
        }

    }

}
