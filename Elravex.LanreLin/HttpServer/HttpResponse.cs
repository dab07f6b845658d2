using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elravex.HttpServer
{
    /// <summary>
    /// One answer on a request's socket. The server closes the connection after each request,
    /// and every answer says so.
    /// </summary>
    public class HttpResponse
    {
        private readonly Socket mSocket;
        private readonly HttpStatusCode mCode;
        private readonly string mContentType;
        private readonly byte[] mBody;
        private readonly string mVersion;

        public HttpResponse(Socket socket, HttpStatusCode code, string contentType, string body, string version)
            : this(socket, code, contentType, body == null ? null : Encoding.UTF8.GetBytes(body), version)
        {
        }

        public HttpResponse(Socket socket, HttpStatusCode code, string contentType, byte[] body, string version)
        {
            mSocket = socket;
            mCode = code;
            mContentType = contentType;
            mBody = body ?? new byte[0];
            mVersion = version;
        }

        /// <summary>
        /// The status line, the headers and the body.
        /// </summary>
        public void Send()
        {
            SendHeaders(mBody.Length);
            mSocket.Send(mBody);
        }

        /// <summary>
        /// The status line and the headers only; the caller sends contentLength bytes of body.
        /// </summary>
        public void SendHeaders(long contentLength)
        {
            string head = mVersion + " " + (int)mCode + " " + mCode + "\r\n"
                + "Content-Type: " + mContentType + "\r\n"
                + "Content-Length: " + contentLength + "\r\n"
                + "Connection: close\r\n\r\n";
            mSocket.Send(Encoding.ASCII.GetBytes(head));
        }

        public static void Redirect(Socket socket, Uri location, string version)
        {
            string head = version + " 302 Found\r\n"
                + "Location: " + location.OriginalString + "\r\n"
                + "Content-Length: 0\r\n"
                + "Connection: close\r\n\r\n";
            socket.Send(Encoding.ASCII.GetBytes(head));
        }
    }
}
