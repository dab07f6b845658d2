/*
 * Reports the outcome of a video URL parse, either success with a title and URLs or failure, each
 * with a context object.
 */
namespace Elravex.Net.Utils
{
    public interface IVideoUrlParsedCallback
    {
        void ParsedSuccess(string sourceUrl, string title, string videoUrl, string pageUrl, object context);
        void ParsedFailed(string sourceUrl, object context);
    }
}
