namespace Elravex.Net.Utils
{
    /// <summary>
    /// VideoUrlParseSuccess arguments are positional; both raise sites fill them in one order.
    /// </summary>
    public delegate void VideoUrlParseSuccessEventHandler(
        string sourceUrl,
        string title,
        string videoUrl,
        string pageUrl);

    public delegate void VideoUrlParseFailedEventHandler(
        string sourceUrl,
        string reason);

    /// <summary>
    /// Raised with the page address and document.title once the helper script is injected, before
    /// any video is found.
    /// </summary>
    public delegate void VideoUrlParseTitleSuccessEventHandler(
        string sourceUrl,
        string title);
}
