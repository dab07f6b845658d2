/*
 * Kinds of bookmark; WebBrowser shares Url's value of 2.
 */
namespace Elravex.Model
{
    public enum BookmarkType
    { 
        Webvideo = 1,
        Url = 2,
        Recommend = 3,
        Searchengine = 4,

        WebBrowser = Url
    }
}
