/*
 * Carries the status WebServer reports to StatusChanged subscribers, both on subscribing and when
 * cleanup stops it.
 */
using System;

namespace Elravex.HttpServer
{
    public class WebServerStatusChangedEventArgs : EventArgs
    {
        public WebServerStatusChangedEventArgs(WebServerStatus status)
        {
            Status = status;
        }

        public WebServerStatus Status { get; private set; }
    }
}
