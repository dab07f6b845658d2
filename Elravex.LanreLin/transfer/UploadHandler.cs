/*
 * Receives uploaded files over a raw socket for POST requests whose path contains upload.do, and
 * writes them under the media root. HandleRequest checks the target name, taken from an
 * X-File-Name header or a qqfile URL parameter, then hands off to one of two body copiers. One
 * takes the whole body as the file. The other first skips the multipart part headers byte by byte
 * with sock_read and leaves out the closing boundary. Both copiers register the target path in a
 * shared list while they run; StopAllTransfer empties it, and the receive loops treat a missing
 * path as a cancel.
 */
using Elravex.HttpServer;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Elravex.LanreLin.transfer
{
    public class UploadHandler : IRequestHandler
    {
        /// <summary>
        /// Ten seconds: how long each wait on a pending receive lasts before the copy loops look
        /// again for a cancel, and the only wait limit in sock_read.
        /// </summary>
        private const int SocketTimeOut = 10 * 1000; // 10 seconds
        /// <summary>
        /// Matched with Contains, so any path holding this text anywhere is taken, not only an
        /// exact match.
        /// </summary>
        private const string mHandlePath = "upload.do";
        private string mMediaRoot;
        private readonly object _lockObj = new object();
        /// <summary>
        /// Target paths of uploads in progress. Add, Remove and Clear run under _lockObj; the
        /// receive loops read it with Contains to detect a cancel.
        /// </summary>
        private readonly List<String> _transferItem = new List<string>();

        /// <summary>
        /// Cancels every running upload by emptying the path list. Each copy loop sees its path
        /// gone once its current receive completes, or within one ten-second wait, then closes the
        /// socket and deletes the partial file.
        /// </summary>
        public void StopAllTransfer()
        {
            lock (_lockObj)
            {
                _transferItem.Clear();
            }
        }

        /// <summary>
        /// Called at each stage of a transfer with one TransferEventArgs instance that is changed
        /// and passed again for every event of that transfer, so a handler keeping the reference
        /// sees later values.
        /// </summary>
        public TransferStatusUpdate TransferEvent { set; get; }

        public UploadHandler(string mediaRoot)
        {
            mMediaRoot = mediaRoot;
        }

        /// <summary>
        /// Returns true for every POST to an upload path, even when the upload fails, so the
        /// request counts as handled; any other request returns false untouched.
        /// </summary>
        public bool HandleRequest(HttpRequest request, Socket socket)
        {
            bool isHandled = false;

            String requestPath = request.Path;

            if (requestPath.Contains(mHandlePath) && request.Method == HttpMethod.POST)
            {
                // It's an upload request now.
                // Check if we are really got a file name...
                isHandled = true;
                // A header-named upload carries the file bytes as the raw request body.
                if (request.Headers.ContainsKey("X-File-Name"))
                {
                    // It means we are in binary transfer model and we should check out file name in HTTP Header...
                    try
                    {
                        // The name is URL-decoded before the check, so an encoded separator or dot
                        // sequence is judged in its decoded form.
                        var fileName = HttpUtility.UrlDecode(request.Headers["X-File-Name"]);
                        if (!isRelativeInsideRoot(fileName))
                        {
                            throw new ArgumentException("invalid file name");
                        }
                        
                        var filePath = Path.Combine(mMediaRoot, fileName);
  
                        this.transferFileToLocal(filePath, request, socket);
                  
                    }
                    catch (Exception ex)
                    {
                        Singleton<Log>.Instance.WriteLog("upload file error \r\n" + ex.ToString());
                        // Errors are logged and, if the connection is still open, answered with an
                        // internal-error response instead of the JSON body.
                        if(socket.Connected)
                        ResponseHelper.sendInternalErrorResp(request, socket, ex);
                    }
                }
                else
                {
                    try
                    {
                        var urlParams = request.UrlParameters;
                        // Without the header, the body is taken as multipart form data and the
                        // name comes from the qqfile query parameter; a missing parameter becomes
                        // an error response through the catch below.
                        if (urlParams.ContainsKey("qqfile"))
                        {
                            var fileName = HttpUtility.UrlDecode(urlParams["qqfile"]);
                            if (!isRelativeInsideRoot(fileName))
                            {
                                throw new ArgumentException("invalid file name");
                            }
                            var filePath = Path.Combine(mMediaRoot, fileName);

                            this.transferFileToLocalWithMultiPart(filePath, request, socket);
                        }
                        else
                        {
                            throw new ArgumentNullException("in put url params null");
                        }
                    }
                    catch (Exception ex)
                    {
                        Singleton<Log>.Instance.WriteLog("upload file error \r\n" + ex.ToString());
                        if (socket.Connected)
                        ResponseHelper.sendInternalErrorResp(request, socket, ex);
                    }
                }
            }
            return isHandled;
        }

        /// <summary>
        /// Copies exactly Content-Length bytes from the socket into filePath, then answers with
        /// HTTP 200 and a JSON success flag. The path is registered before any event so a cancel
        /// can be seen, the response is sent before the path is removed, and the success event
        /// fires only after both.
        /// </summary>
        private void transferFileToLocal(String filePath, HttpRequest request,Socket sock)
        {
            if (!_transferItem.Contains(filePath))
            {
                lock (_lockObj)
                {
                    _transferItem.Add(filePath);
                }
            }
            var args = new TransferEventArgs();
            args.ex = null;
            args.TransferSize = 0;
            args.Type = TransferType.TRS_UPLOAD;
            args.FileName = System.IO.Path.GetFileName(filePath);
            args.FolderPath = mMediaRoot;

            // Without a handler, a debugger break flags the missing callback; the upload itself
            // still runs.
            if (TransferEvent != null)
            {
                args.status = TransferStatus.TRS_BEGIN;
                TransferEvent(args);
            }
            else
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
        
                }
            }


            HttpStatusCode responseCode = HttpStatusCode.OK;
            String responseBody = "{\"success\": true}";

            var fs = new FileSystem.NativeFileSystem();
         
          
            FileStream localFs = null;
            // A fresh file is created here; an existing one is left for the try block below, where
            // File.Create truncates it.
            if (!System.IO.File.Exists(filePath))
            {
                localFs= System.IO.File.Create(filePath);
            }


            var contentLen = request.ContentLength;

            args.FileLen = contentLen;

            // An empty body is reported as failed and answered with success false; the loop below
            // then does nothing, since bytesRemaining starts at zero, and the created file stays
            // empty.
            if (contentLen == 0)
            {
                lock (_lockObj)
                {
                    _transferItem.Remove(filePath);
                }
                responseBody = "{\"success\": false}";
                if (TransferEvent != null)
                {
                    args.ex = new ArgumentException("file len is zero");
                    args.status = TransferStatus.TRS_FAILED;
                    TransferEvent(args);
                }
            }


            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Only a non-empty body can end in the success event; the catch block clears this flag
            // on failure.
            bool isFinish = contentLen > 0;
            try
            {
                Singleton<Log>.Instance.WriteLog("open file {0} for upload",filePath);

                if (localFs == null)
                {
                    localFs = System.IO.File.Create(filePath);
                }

               
                long bytesRemaining = contentLen;
                while (bytesRemaining > 0)
                {
                    SocketAsyncEventArgs receiveArgs = new SocketAsyncEventArgs();
                    // asyn sock read.

                    byte[] bodyBytes = new byte[2 * 1024 * 1024];
                    // Each receive asks for at most 2 MiB or what is left. For a 5,000,000-byte
                    // body the first asks for 2,097,152 bytes, but a receive may return fewer, so
                    // the loop runs until the count reaches zero.
                    receiveArgs.SetBuffer(bodyBytes, 0, (int)Math.Min(bodyBytes.Length, bytesRemaining));
                    receiveArgs.Completed += (sender, completedArgs)=>
                        {
                            receiveArgs = completedArgs;
                            wait.Set();
                        };

                    // A receive that completes at once (false) has its data in receiveArgs
                    // already.
                    if (sock.ReceiveAsync(receiveArgs))
                    {
                        // Waits for the data, looking every SocketTimeOut for a cancel.
                        while (!wait.WaitOne(SocketTimeOut) && _transferItem.Contains(filePath))
                        {
                        }
                    }
                    // BytesTransferred is what actually landed in the buffer, so only that many
                    // bytes are written.
                    localFs.Write(receiveArgs.Buffer, 0, receiveArgs.BytesTransferred);

                    bytesRemaining -= receiveArgs.BytesTransferred;
                    wait.Reset();

                    // The path is gone when StopAllTransfer ran, including while a wait above was
                    // pending; the socket is closed, the partial file deleted and TRS_CANCEL
                    // raised.
                    if (!_transferItem.Contains(filePath))
                    {
                        try
                        {
                            if (sock.Connected)
                                sock.Close();
                        }
                        catch (Exception)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                            {
                                System.Diagnostics.Debugger.Break();
                            }
                        }

                        localFs.Close();
                        try
                        {
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            Singleton<Log>.Instance.WriteLog("-- delete canceled upload file error {0}", ex);
                        }

                        args.status = TransferStatus.TRS_CANCEL;
                        if (TransferEvent != null)
                        {
                            TransferEvent(args);
                        }
                        break;
                    }

                    var step = (uint)receiveArgs.BytesTransferred;


                    args.TransferSize += step;
                    // Progress is the received fraction: with 5,000,000 bytes total and 2,902,848
                    // left, it is 1 - 0.58 = about 0.42.
                    args.Progress = 1f - (float)bytesRemaining / (float)contentLen;

                    // Zero bytes from a completed receive means the peer closed the connection;
                    // the partial file is deleted, the path removed and the upload reported as
                    // cancelled.
                    if (step <= 0)
                    {
                        try
                        {
                            if (sock.Connected)
                                sock.Close();
                        }
                        catch (Exception)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                            {
                                System.Diagnostics.Debugger.Break();

                            }
                        }

                        localFs.Close();
                        try
                        {
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            Singleton<Log>.Instance.WriteLog("-- delete canceled upload file error {0}", ex);
                        }
                        lock (_lockObj)
                        {
                            _transferItem.Remove(filePath);
                        }
                        if (TransferEvent != null)
                        {
                            args.status = TransferStatus.TRS_CANCEL;
                            TransferEvent(args);
                        }
                        break;
                    }

                    args.status = TransferStatus.TRS_INPROGRESS;

                    if (TransferEvent != null)
                    {
                        TransferEvent(args);
                    }

                }
                localFs.Close();
            }
            catch (Exception ex)
            {
                // Any exception during the copy, including opening the file, turns into success
                // false in the body, removal of the path and TRS_FAILED carrying the exception.
                Singleton<Log>.Instance.WriteLog(ex.ToString());
                responseBody = "{\"success\": false}";
                isFinish = false;
                lock (_lockObj)
                {
                    _transferItem.Remove(filePath);
                }
                if (TransferEvent != null)
                {
                    args.ex = ex;
                    args.status = TransferStatus.TRS_FAILED;
                    TransferEvent(args);
                }
            }
            finally
            {
                // Runs whether the copy finished, broke off or threw; a second Close on an already
                // closed FileStream does nothing.
                if (localFs != null)
                {
                    localFs.Close();
                }
            }

            // The status is always 200; success or failure shows only in the JSON body.
            var resp = new HttpResponse(sock, responseCode, Elravex.HttpServer.Utility.CONTENT_TYPES[0], responseBody, request.Version);
            resp.Send();
            // Forces a full collection after each upload; every pass of the loop above allocated
            // its own 2 MiB buffer.
            GC.Collect();
            lock (_lockObj)
            {
                _transferItem.Remove(filePath);
            }

            // Success is reported only after the response has gone out and the path is removed,
            // with size and progress set to the full length.
            if ( isFinish && TransferEvent != null)
            {
                args.ex = null;
                args.TransferSize = contentLen;
                args.Progress = 1.0f;
                args.status = TransferStatus.TRS_SUCCESS;
                TransferEvent(args);
            }

        }

        /// <summary>
        /// Same flow as transferFileToLocal, but the body is one multipart part. Its header lines
        /// are read and dropped first, and the copy length is Content-Length minus those header
        /// bytes and the closing boundary, so only the file bytes are written.
        /// </summary>
        private void transferFileToLocalWithMultiPart(String filePath, HttpRequest request, Socket sock)
        {
            if (!_transferItem.Contains(filePath))
            {
                lock (_lockObj)
                {
                    _transferItem.Add(filePath);
                }
            }
            var args = new TransferEventArgs();
            args.ex = null;
            args.TransferSize = 0;
            args.Type = TransferType.TRS_UPLOAD;
            args.FileName = System.IO.Path.GetFileName(filePath);
            args.FolderPath = mMediaRoot;

            if (TransferEvent != null)
            {
                args.status = TransferStatus.TRS_BEGIN;
                TransferEvent(args);
            }
            else
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();

                }
            }


            HttpStatusCode responseCode = HttpStatusCode.OK;
            String responseBody = "{\"success\": true}";

            int headLen = 0;
            var singleByteBuffer = new byte[1];
            // This first byte read is not added to headLen; the -1 in the length below makes up
            // for it.
            var bytcnt = sock_read(sock, singleByteBuffer, 1);

            // Scans one byte at a time for CR LF CR LF, the blank line that ends the part headers.
            // A mismatched byte goes to continue without a new read, so it is tested again as a
            // possible CR: in CR CR LF CR LF the second CR restarts the match. A read of zero
            // bytes, from a timeout or a closed connection, ends the scan.
            while (bytcnt > 0)
            {
                if (singleByteBuffer[0] == 0x0D)
                {
                    bytcnt = sock_read(sock, singleByteBuffer, 1); headLen += bytcnt;
                    if (singleByteBuffer[0] != 0x0A)
                        continue;
                    
                    bytcnt = sock_read(sock, singleByteBuffer, 1); headLen += bytcnt;
                    if (singleByteBuffer[0] != 0x0D)
                        continue;

                    bytcnt = sock_read(sock, singleByteBuffer, 1); headLen += bytcnt;
                    if (singleByteBuffer[0] != 0x0A)
                        continue;

                   break;
                }
                
                 bytcnt = sock_read(sock, singleByteBuffer, 1); 
                 headLen += bytcnt;
            }

            int tailLen = 0;
            // For a type such as multipart/form-data; boundary=abc123, the split at the first '='
            // gives abc123, with any quotes trimmed off.
            var typeString = request.Headers["Content-Type"];
            if (!String.IsNullOrEmpty(typeString))
            {
                var arrBoundary = typeString.Split(new char[] { '=' }, 2);
                if (arrBoundary.Length > 1)
                {
                    var boundary = arrBoundary[1].Trim('"');
                    // Boundary plus eight bytes, the size of a closing line CRLF--boundary--CRLF;
                    // for abc123 that is 6 + 4 + 4 = 14.
                    tailLen = boundary.Length + "----".Length + "\r\n\r\n".Length;

                }
            }

            // headLen + 1 is every byte the scan consumed. Example: a 10,000-byte body whose
            // preamble is 150 bytes (headLen 149), with boundary abc123, leaves 10,000 - 149 - 1 -
            // 14 = 9,836 file bytes. The result is cast to uint.
            var fileLen = (uint)(request.ContentLength - headLen - 1 - tailLen);
            args.FileLen = fileLen;
            var fs = new FileSystem.NativeFileSystem();


            FileStream localFs = null;
            if (!System.IO.File.Exists(filePath))
            {
                localFs = System.IO.File.Create(filePath);
            }

           

            // fileLen is unsigned, so this is true only when it is zero.
            if (fileLen <= 0)
            {
                lock (_lockObj)
                {
                    _transferItem.Remove(filePath);
                }
                responseBody = "{\"success\": false}";
                if (TransferEvent != null)
                {
                    args.ex = new ArgumentException("file len is zero");
                    args.status = TransferStatus.TRS_FAILED;
                    TransferEvent(args);
                }
            }

            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset);
            bool isFinish = fileLen > 0;
            try
            {
                Singleton<Log>.Instance.WriteLog("open file {0} for upload", filePath);

                if (localFs == null)
                {
                    localFs = System.IO.File.Create(filePath);
                }


                // Only fileLen bytes are read, so the closing boundary is left unread on the
                // socket.
                long bytesRemaining = fileLen;
                while (bytesRemaining > 0)
                {
                    SocketAsyncEventArgs receiveArgs = new SocketAsyncEventArgs();
                    // asyn sock read.

                    byte[] bodyBytes = new byte[2 * 1024 * 1024];
                    receiveArgs.SetBuffer(bodyBytes, 0, (int)Math.Min(bodyBytes.Length, bytesRemaining));
                    receiveArgs.Completed += (sender, completedArgs) =>
                    {
                        receiveArgs = completedArgs;
                        wait.Set();
                    };

                    // A receive that completes at once (false) has its data in receiveArgs
                    // already.
                    if (sock.ReceiveAsync(receiveArgs))
                    {
                        // Waits for the data, looking every SocketTimeOut for a cancel.
                        while (!wait.WaitOne(SocketTimeOut) && _transferItem.Contains(filePath))
                        {
                        }
                    }
                    localFs.Write(receiveArgs.Buffer, 0, receiveArgs.BytesTransferred);

                    bytesRemaining -= receiveArgs.BytesTransferred;
                    wait.Reset();

                    if (!_transferItem.Contains(filePath))
                    {
                        try
                        {
                            if (sock.Connected)
                                sock.Close();
                        }
                        catch (Exception)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                            {
                                System.Diagnostics.Debugger.Break();
                            }
                        }

                        localFs.Close();
                        try
                        {
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            Singleton<Log>.Instance.WriteLog("-- delete canceled upload file error {0}", ex);
                        }

                        args.status = TransferStatus.TRS_CANCEL;
                        if (TransferEvent != null)
                        {
                            TransferEvent(args);
                        }
                        break;
                    }

                    var step = (uint)receiveArgs.BytesTransferred;


                    args.TransferSize += step;
                    // Progress here is measured against the file length, not the whole request
                    // body.
                    args.Progress = 1f - (float)bytesRemaining / (float)fileLen;

                    if (step <= 0)
                    {
                        try
                        {
                            if (sock.Connected)
                                sock.Close();
                        }
                        catch (Exception)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                            {
                                System.Diagnostics.Debugger.Break();

                            }
                        }

                        localFs.Close();
                        try
                        {
                            if (System.IO.File.Exists(filePath))
                            {
                                System.IO.File.Delete(filePath);
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            Singleton<Log>.Instance.WriteLog("-- delete canceled upload file error {0}", ex);
                        }
                        lock (_lockObj)
                        {
                            _transferItem.Remove(filePath);
                        }
                        if (TransferEvent != null)
                        {
                            args.status = TransferStatus.TRS_CANCEL;
                            TransferEvent(args);
                        }
                        break;
                    }

                    args.status = TransferStatus.TRS_INPROGRESS;

                    if (TransferEvent != null)
                    {
                        TransferEvent(args);
                    }

                }
                localFs.Close();
                   
            }
            catch (Exception ex)
            {
                Singleton<Log>.Instance.WriteLog(ex.ToString());
                isFinish = false;
                // As in the raw copy, a failure sends success false in a 200 response and raises
                // TRS_FAILED with the exception.
                responseBody = "{\"success\": false}";
                lock (_lockObj)
                {
                    _transferItem.Remove(filePath);
                }
                if (TransferEvent != null)
                {
                    args.ex = ex;
                    args.status = TransferStatus.TRS_FAILED;
                    TransferEvent(args);
                }
            }
            finally
            {
                if (localFs != null)
                {
                    localFs.Close();
                }
            }

           
            var resp = new HttpResponse(sock, responseCode, Elravex.HttpServer.Utility.CONTENT_TYPES[0], responseBody, request.Version);
            resp.Send();
            GC.Collect();
            lock (_lockObj)
            {
                _transferItem.Remove(filePath);
            }

            if (isFinish && TransferEvent != null)
            {
                args.ex = null;
                args.TransferSize = fileLen;
                args.Progress = 1.0f;
                args.status = TransferStatus.TRS_SUCCESS;
                TransferEvent(args);
            }

        }

        /// <summary>
        /// Rejects null, rooted names and any segment, split on / or \, that after trimming is two
        /// or more characters and all dots: "a/../b" and "..." fail, while "docs/a.txt" and a lone
        /// "." pass.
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

        /// <summary>
        /// Does a single receive of up to len bytes and returns how many arrived. A pending receive
        /// is waited on for at most SocketTimeOut; if it does not finish in time, 0 is returned,
        /// the same as for a closed connection, so callers cannot tell the two apart.
        /// </summary>
        private int sock_read(Socket sock,byte[] buffer,int len)
        {
            int result = 0;
            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset);
            SocketAsyncEventArgs args = new SocketAsyncEventArgs();
            args.SetBuffer(buffer, 0, len);
            args.Completed += (sender, completedArgs) =>
            {
                args = completedArgs;
                wait.Set();

                return;
            };
            if (sock.ReceiveAsync(args))
            {
                Boolean received = wait.WaitOne(SocketTimeOut);
                if (received)
                {
                    result = args.BytesTransferred;
                }
            }
            else
            {
                result = args.BytesTransferred;
            }
            return result;
        }



    }
}
