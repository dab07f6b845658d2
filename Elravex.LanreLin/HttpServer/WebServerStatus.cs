namespace Elravex.HttpServer
{
    /// <summary>
    /// TransferViewModel counts a status of 2 and up as a running server.
    /// </summary>
    public enum WebServerStatus
    {
        Stopped = 0,
        Started = 2
    }
}
