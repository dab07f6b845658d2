/*
 * Parse state of a video; the last three names are aliases of Parsing, Failed and Ready.
 */
namespace Elravex.Social.Weibo.Model
{
    public enum WeiboVideoStatus
    {
        None = 0,
        Parsing = 1,
        Failed = 2,
        Ready = 3,

        Loading = Parsing,
        ParseFail = Failed,
        ParseSuccess = Ready
    }
}
