namespace Elravex.Upnp
{
    /// <summary>
    /// What the UPnP library reports to the app: the servers found and gone, the items of a
    /// browsed container, and its log. The control point names itself in its searches with the
    /// app's device name and UDN.
    /// </summary>
    public interface IUPnPServiceCallback
    {
        object AddServer(string title, string udn, string baseURL);

        object AddServerItem(object parent, string title, string objectid, string res, int upnptype, string protocol, string time);

        void RemoveServer(string title, string udn);

        string GetServerName();

        string GetUDN();

        void LogMessage(string msg);
    }
}
