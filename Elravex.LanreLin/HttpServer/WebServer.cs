using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Elravex.Utils;

namespace Elravex.HttpServer
{
    /// <summary>
    /// The phone's web server for Wi-Fi transfer. It listens from its constructor on until
    /// cleanup(); each connection gets a background thread of its own that reads one request's
    /// head, hands it with the socket to the servicer, and closes the connection after it.
    /// </summary>
    public class WebServer
    {
        /// <summary>
        /// Every interface, so that a PC on the same network reaches the phone.
        /// </summary>
        internal static IPAddress ListenAddress = IPAddress.Any;

        private readonly TcpListener mListener;
        private readonly RequestServicer mServicer;
        private readonly object mLock = new object();
        private WebServerStatus mStatus;
        private EventHandler<WebServerStatusChangedEventArgs> mStatusChanged;

        public WebServer(ushort port, RequestServicer servicer)
        {
            mServicer = servicer;
            mListener = new TcpListener(ListenAddress, port);
            mListener.Start();
            mStatus = WebServerStatus.Started;
            new Thread(Listen) { IsBackground = true, Name = "WebServer" }.Start();
        }

        /// <summary>
        /// A new subscriber is told the current status at once: the server has started before its
        /// constructor returns, so before anyone can subscribe.
        /// </summary>
        public event EventHandler<WebServerStatusChangedEventArgs> StatusChanged
        {
            add
            {
                WebServerStatus status;
                lock (mLock)
                {
                    mStatusChanged += value;
                    status = mStatus;
                }
                value(this, new WebServerStatusChangedEventArgs(status));
            }
            remove
            {
                lock (mLock)
                {
                    mStatusChanged -= value;
                }
            }
        }

        /// <summary>
        /// Stops listening. Requests being served end on their own threads.
        /// </summary>
        public void cleanup()
        {
            EventHandler<WebServerStatusChangedEventArgs> handlers;
            lock (mLock)
            {
                mListener.Stop();
                mStatus = WebServerStatus.Stopped;
                handlers = mStatusChanged;
            }
            if (handlers != null)
            {
                handlers(this, new WebServerStatusChangedEventArgs(WebServerStatus.Stopped));
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    Socket socket = mListener.AcceptSocket();
                    new Thread(() => Serve(socket)) { IsBackground = true, Name = "WebServer request" }.Start();
                }
            }
            catch (SocketException)
            {
                // cleanup() stopped the listener.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(Socket socket)
        {
            try
            {
                HttpRequest request = HttpRequest.Read(socket);
                if (request != null)
                {
                    mServicer(request, socket);
                }
            }
            catch (Exception ex)
            {
                Singleton<Log>.Instance.WriteLog("-- web server request error {0}", ex);
            }
            Close(socket);
        }

        /// <summary>
        /// Ends the answer, then reads what the client still sends (a body no handler read) until
        /// it closes, so that closing does not reset the connection before the answer is read.
        /// A handler may have closed the socket already.
        /// </summary>
        private static void Close(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Send);
                socket.ReceiveTimeout = 5000;
                var rest = new byte[64 * 1024];
                while (socket.Receive(rest) > 0)
                {
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            socket.Close();
        }
    }
}
