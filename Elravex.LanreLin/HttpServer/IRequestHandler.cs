using System.Net.Sockets;

namespace Elravex.HttpServer
{
    public interface IRequestHandler
    {
        /// <summary>
        /// True when this handler has taken the request and answered it.
        /// </summary>
        bool HandleRequest(HttpRequest request, Socket socket);
    }
}
