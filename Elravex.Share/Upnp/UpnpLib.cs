/*
 * Runs UPnP discovery and browsing for the app behind integer handles. OpenControlPoint creates a
 * socket and starts its receive thread; SearchDevice and RefreshDeviceList send searches on it;
 * RefreshServerList browses a server that the thread has recorded. SetCallback must come before
 * any search, because building a search reads the device name and UDN from the callback. Each
 * control point's server table is shared by its receive thread, refresh continuations and callers,
 * and is guarded by locking the control point; the handle table has its own lock. Only searches
 * whose type includes the media server flag do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Elravex.Share;
using Elravex.Share.Upnp;

namespace Elravex.Upnp
{
    /// <summary>
    /// The app's UPnP control point. A control point is a UDP socket on the phone's address; its
    /// searches are SSDP M-SEARCH requests to the multicast group, and each media server that
    /// answers is read from its device description and reported once. Browsing a container sends
    /// the server's ContentDirectory a Browse request and reports each object of the DIDL-Lite
    /// answer. Answers are read on a thread of the control point, and the callbacks run there.
    /// </summary>
    public class UpnpLib
    {
        /// <summary>
        /// Answers are accepted only when their ST equals this exact string, version 1 included.
        /// </summary>
        const string MEDIA_SERVER = "urn:schemas-upnp-org:device:MediaServer:1";
        /// <summary>
        /// Has no version suffix, so a ContentDirectory service of any version matches as a prefix.
        /// </summary>
        const string CONTENT_DIRECTORY = "urn:schemas-upnp-org:service:ContentDirectory:";
        /// <summary>
        /// Sent as MX, the number of seconds servers may wait at random before answering.
        /// </summary>
        const int SEARCH_WAIT_SECONDS = 2;
        /// <summary>
        /// The SSDP multicast group and port that every search is sent to.
        /// </summary>
        static readonly IPEndPoint SsdpGroup = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        static readonly XNamespace DeviceNs = "urn:schemas-upnp-org:device-1-0";
        static readonly XNamespace DidlNs = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        static readonly XNamespace DcNs = "http://purl.org/dc/elements/1.1/";
        static readonly XNamespace UpnpNs = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        /// <summary>
        /// A single client for description fetches and Browse calls; the 10-second timeout bounds
        /// each blocking call.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        class ControlPoint
        {
            public UdpClient Socket;
            /// <summary>
            /// Volatile because CloseControlPoint sets it on the caller's thread while the receive
            /// thread and refresh continuations read it.
            /// </summary>
            public volatile bool Closed;
            /// <summary>
            /// The servers found, by the address of their description.
            /// </summary>
            public readonly Dictionary<string, Server> Servers = new Dictionary<string, Server>();
        }

        class Server
        {
            public string Title;
            public string Udn;
            public string ServiceType;
            public string ControlUrl;
        }

        private IUPnPServiceCallback _callback;
        /// <summary>
        /// Handles start at 1, because _lastHandle begins at 0 and is pre-incremented, and they are
        /// never reused.
        /// </summary>
        private readonly Dictionary<int, ControlPoint> _controlPoints = new Dictionary<int, ControlPoint>();
        private int _lastHandle;

        public void SetCallback(IUPnPServiceCallback callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Opens a socket on the address (port 0: any free one) and returns the control point's
        /// handle, which is never 0. An address of no interface of this machine throws.
        /// </summary>
        public int OpenControlPoint(string ip, int port)
        {
            var cp = new ControlPoint { Socket = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port)) };
            int handle;
            lock (_controlPoints)
            {
                handle = ++_lastHandle;
                _controlPoints[handle] = cp;
            }
            // A background thread, so an open control point does not keep the process alive.
            new Thread(() => Receive(cp)) { IsBackground = true, Name = "UPnP control point " + handle }.Start();
            return handle;
        }

        public void CloseControlPoint(int handle)
        {
            ControlPoint cp = Find(handle);
            if (cp == null)
                return;
            lock (_controlPoints)
            {
                // The handle is removed first so new calls cannot find it. Closed is set before
                // Dispose so an answer still being read does not report AddServer. Dispose makes
                // the blocked Receive throw, which ends the thread.
                _controlPoints.Remove(handle);
            }
            cp.Closed = true;
            cp.Socket.Dispose();
        }

        /// <summary>
        /// Sends one search; the servers that answer are reported through AddServer.
        /// </summary>
        public void SearchDevice(int handle, int type)
        {
            // Find returns null for an unknown handle, and Search then does nothing.
            Search(Find(handle), type, SEARCH_WAIT_SECONDS);
        }

        /// <summary>
        /// Forgets the servers found and searches again; those that have not answered again after
        /// the timeout (seconds) are reported through RemoveServer.
        /// </summary>
        public void RefreshDeviceList(int handle, int timeOut, int type)
        {
            ControlPoint cp = Find(handle);
            if (cp == null || !IsMediaServerSearch(type))
                return;
            List<Server> known;
            lock (cp)
            {
                // The table is copied and cleared under the lock, so answers to the new search
                // refill it from empty.
                known = cp.Servers.Values.ToList();
                cp.Servers.Clear();
            }
            Search(cp, type, timeOut);
            // Checks one second after the MX window ends. Example: with timeOut 3 the search asks
            // for answers within 3 s, and the check runs at 4 s.
            Task.Delay(TimeSpan.FromSeconds(timeOut + 1)).ContinueWith(t =>
            {
                foreach (Server server in known)
                {
                    bool answered;
                    lock (cp)
                    {
                        // Matched by UDN rather than by description address, so a server now
                        // answering from a new location still counts as present.
                        answered = cp.Servers.Values.Any(s => s.Udn == server.Udn);
                    }
                    if (!answered && !cp.Closed)
                        _callback.RemoveServer(server.Title, server.Udn);
                }
            });
        }

        /// <summary>
        /// Browses the direct children of the object on the server, page by page, and reports
        /// each through AddServerItem with the given context as its parent.
        /// </summary>
        public void RefreshServerList(int handle, string udn, string objectId, object context)
        {
            ControlPoint cp = Find(handle);
            Server server = null;
            if (cp != null)
            {
                lock (cp)
                {
                    // Only servers in this control point's current table are found. Right after
                    // RefreshDeviceList, a server that has not answered again is reported as
                    // missing.
                    server = cp.Servers.Values.FirstOrDefault(s => s.Udn == udn);
                }
            }
            if (server == null)
            {
                _callback.LogMessage("Browse: no server " + udn);
                return;
            }

            try
            {
                // Example: with TotalMatches 250 and pages of 100, start goes 0, 100, 200, 250 and
                // the loop stops. A page of 0 also stops it.
                int start = 0, returned, total;
                do
                {
                    XElement answer = Browse(server, objectId, start);
                    // A missing element makes the int cast throw; the catch below logs that and
                    // ends the browse.
                    returned = (int)answer.Element("NumberReturned");
                    total = (int)answer.Element("TotalMatches");
                    if (cp.Closed)
                        return;
                    // Result carries the DIDL-Lite document as escaped text inside the SOAP
                    // answer.
                    ReportItems((string)answer.Element("Result"), context);
                    start += returned;
                } while (returned > 0 && start < total);
            }
            catch (Exception e)
            {
                // Any network, HTTP or XML failure ends the browse; items from earlier pages have
                // already been reported.
                _callback.LogMessage("Browse " + objectId + " on " + udn + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reports each container and item of a DIDL-Lite document: its title, id, first resource
        /// and that resource's protocol, its type and date (null where the document has none).
        /// </summary>
        internal void ReportItems(string didl, object parent)
        {
            // Reads only the direct children of the DIDL-Lite root.
            foreach (XElement node in XElement.Parse(didl).Elements())
            {
                if (node.Name != DidlNs + "container" && node.Name != DidlNs + "item")
                    continue;
                XElement res = node.Element(DidlNs + "res");
                _callback.AddServerItem(parent, (string)node.Element(DcNs + "title"), (string)node.Attribute("id"),
                    (string)res, UpnpType(node), res == null ? null : (string)res.Attribute("protocolInfo"),
                    (string)node.Element(DcNs + "date"));
            }
        }

        static int UpnpType(XElement node)
        {
            if (node.Name.LocalName == "container")
                return UpnpDeviceContent.CDS_OBJECT_TYPE_CONTAINER;
            // An item without a class falls through to CDS_OBJECT_TYPE_ITEM_ANY.
            string upnpClass = (string)node.Element(UpnpNs + "class") ?? string.Empty;
            if (upnpClass.StartsWith("object.item.videoItem"))
                return UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_VIDEO;
            if (upnpClass.StartsWith("object.item.audioItem"))
                return UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_AUDIO;
            if (upnpClass.StartsWith("object.item.imageItem"))
                return UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_IMAGE;
            if (upnpClass.StartsWith("object.item.textItem"))
                return UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_TEXT;
            return UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_ANY;
        }

        ControlPoint Find(int handle)
        {
            ControlPoint cp;
            lock (_controlPoints)
            {
                return _controlPoints.TryGetValue(handle, out cp) ? cp : null;
            }
        }

        static bool IsMediaServerSearch(int type)
        {
            // The type is a set of bit flags; only the media server bit matters.
            return (type & (int)DeviceType.UPNP_MEDIASERVER) != 0;
        }

        void Search(ControlPoint cp, int type, int waitSeconds)
        {
            if (cp == null || !IsMediaServerSearch(type))
                return;
            // The CRLF line endings and the empty line at the end are required by the HTTP-style
            // SSDP format; the CPFN and CPUUID headers name this control point.
            string request = "M-SEARCH * HTTP/1.1\r\n" +
                             "HOST: " + SsdpGroup + "\r\n" +
                             "MAN: \"ssdp:discover\"\r\n" +
                             "MX: " + waitSeconds + "\r\n" +
                             "ST: " + MEDIA_SERVER + "\r\n" +
                             "CPFN.UPNP.ORG: " + _callback.GetServerName() + "\r\n" +
                             "CPUUID.UPNP.ORG: " + _callback.GetUDN() + "\r\n\r\n";
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            // Servers answer by unicast to this socket's address and port, and the receive thread
            // reads those answers.
            cp.Socket.Send(bytes, bytes.Length, SsdpGroup);
        }

        void Receive(ControlPoint cp)
        {
            while (!cp.Closed)
            {
                string answer;
                try
                {
                    IPEndPoint from = null;
                    // Blocks until a datagram arrives. Any exception, including the one caused by
                    // Dispose, ends this thread for good.
                    answer = Encoding.UTF8.GetString(cp.Socket.Receive(ref from));
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    // A malformed answer is logged and the loop goes on to the next datagram.
                    OnSearchAnswer(cp, answer);
                }
                catch (Exception e)
                {
                    _callback.LogMessage("SSDP answer not read: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A media server's answer names its description (LOCATION); a server already found is
        /// not read again.
        /// </summary>
        void OnSearchAnswer(ControlPoint cp, string answer)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Skip(1) drops the status line. Header names match regardless of case, and a repeated
            // header keeps its last value.
            foreach (string line in answer.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string st, location;
            if (!headers.TryGetValue("ST", out st) || st != MEDIA_SERVER || !headers.TryGetValue("LOCATION", out location))
                return;
            lock (cp)
            {
                // Checked before the HTTP fetch, so a repeated answer from a server already found
                // is dropped without a request.
                if (cp.Servers.ContainsKey(location))
                    return;
            }

            // Blocks the receive thread, so later answers wait in the socket until the fetch ends
            // or times out.
            XDocument description = XDocument.Parse(Http.GetStringAsync(location).GetAwaiter().GetResult());
            // Descendants also finds a media server nested inside a root device of another type.
            XElement device = description.Descendants(DeviceNs + "device")
                .FirstOrDefault(d => (string)d.Element(DeviceNs + "deviceType") == MEDIA_SERVER);
            XElement service = device == null ? null : device.Descendants(DeviceNs + "service")
                .FirstOrDefault(s => ((string)s.Element(DeviceNs + "serviceType") ?? string.Empty).StartsWith(CONTENT_DIRECTORY));
            if (service == null)
                return;
            // URLBase, when present, takes the place of the description's address as the base. A
            // relative controlURL is resolved against it, while an absolute one replaces it.
            var baseUri = new Uri((string)description.Root.Element(DeviceNs + "URLBase") ?? location);
            var server = new Server
            {
                Title = (string)device.Element(DeviceNs + "friendlyName"),
                Udn = (string)device.Element(DeviceNs + "UDN"),
                ServiceType = (string)service.Element(DeviceNs + "serviceType"),
                ControlUrl = new Uri(baseUri, (string)service.Element(DeviceNs + "controlURL")).ToString()
            };
            lock (cp)
            {
                cp.Servers[location] = server;
            }
            // The server is stored before AddServer is called, so a browse started from inside the
            // callback can already find it.
            if (!cp.Closed)
                _callback.AddServer(server.Title, server.Udn, baseUri.ToString());
        }

        static XElement Browse(Server server, string objectId, int start)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            // The service type serves both as the namespace of the Browse element and in the
            // SOAPACTION header.
            XNamespace service = server.ServiceType;
            var envelope = new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", soap),
                new XAttribute(soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(soap + "Body",
                    new XElement(service + "Browse",
                        new XAttribute(XNamespace.Xmlns + "u", service),
                        new XElement("ObjectID", objectId),
                        new XElement("BrowseFlag", "BrowseDirectChildren"),
                        new XElement("Filter", "*"),
                        new XElement("StartingIndex", start),
                        new XElement("RequestedCount", 0),
                        new XElement("SortCriteria", string.Empty))));
            var request = new HttpRequestMessage(HttpMethod.Post, server.ControlUrl)
            {
                Content = new StringContent("<?xml version=\"1.0\"?>" + envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPACTION", "\"" + server.ServiceType + "#Browse\"");
            HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult();
            // A non-success status throws here; RefreshServerList catches and logs it.
            response.EnsureSuccessStatusCode();
            XDocument answer = XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // Single throws unless there is exactly one BrowseResponse in the service's namespace.
            return answer.Descendants(service + "BrowseResponse").Single();
        }
    }
}
