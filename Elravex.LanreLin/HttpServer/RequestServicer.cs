using System.Net.Sockets;

namespace Elravex.HttpServer
{
    /// <summary>
    /// Answers one request on its socket; the body, if any, is still unread.
    /// </summary>
    public delegate void RequestServicer(HttpRequest request, Socket socket);
}
