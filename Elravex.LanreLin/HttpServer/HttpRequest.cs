using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elravex.HttpServer
{
    /// <summary>
    /// A request's line and headers. The body is left unread on the socket for the handler.
    /// </summary>
    public class HttpRequest
    {
        public HttpMethod Method { get; private set; }

        /// <summary>
        /// The decoded path, without the query ("/web/index.htm").
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// "HTTP/1.1": answers are given in the version asked in.
        /// </summary>
        public string Version { get; private set; }

        public IDictionary<string, string> Headers { get; private set; }

        /// <summary>
        /// The query's parameters, decoded.
        /// </summary>
        public Dictionary<string, string> UrlParameters { get; private set; }

        public uint ContentLength { get; private set; }

        /// <summary>
        /// Reads the head byte by byte up to the empty line, so no byte of the body is taken.
        /// Null when the connection ends first or the request line is not understood.
        /// </summary>
        internal static HttpRequest Read(Socket socket)
        {
            var head = new MemoryStream();
            var one = new byte[1];
            int matched = 0;
            while (matched < 4)
            {
                if (socket.Receive(one) == 0)
                {
                    return null;
                }
                head.WriteByte(one[0]);
                matched = one[0] == (matched % 2 == 0 ? '\r' : '\n') ? matched + 1 : (one[0] == '\r' ? 1 : 0);
            }

            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            HttpMethod method;
            if (requestLine.Length != 3 || !Enum.TryParse(requestLine[0], false, out method))
            {
                return null;
            }

            var request = new HttpRequest
            {
                Method = method,
                Version = requestLine[2],
                Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                UrlParameters = new Dictionary<string, string>()
            };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            string target = requestLine[1];
            int query = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(query < 0 ? target : target.Substring(0, query));
            if (query >= 0)
            {
                foreach (string pair in target.Substring(query + 1).Split('&'))
                {
                    int equals = pair.IndexOf('=');
                    string name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                    request.UrlParameters[name] = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
                }
            }

            string length;
            uint contentLength;
            if (request.Headers.TryGetValue("Content-Length", out length) && uint.TryParse(length, out contentLength))
            {
                request.ContentLength = contentLength;
            }
            return request;
        }
    }
}
