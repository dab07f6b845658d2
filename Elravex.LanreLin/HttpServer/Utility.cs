namespace Elravex.HttpServer
{
    public static class Utility
    {
        /// <summary>
        /// [0]: pages, error pages and the file API's JSON replies.
        /// </summary>
        public static readonly string[] CONTENT_TYPES = { "text/html; charset=utf-8" };

        /// <summary>
        /// The content type of a web-root file by its extension (with the dot).
        /// </summary>
        public static string GetMimeType(string extension)
        {
            switch ((extension ?? string.Empty).ToLowerInvariant())
            {
                case ".htm":
                case ".html":
                    return CONTENT_TYPES[0];
                case ".js":
                    return "application/javascript";
                case ".css":
                    return "text/css";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
