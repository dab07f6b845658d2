/*
 * Each class is an ObservableCollection filled once in its constructor, so it reflects the data as
 * it stood at construction. Three of them load history, ordinary bookmarks and recommendations
 * through the DataBaseOperation queries, keeping the query order. SearchEngineList builds fixed
 * entries in memory and never touches the database.
 */
using System.Collections.ObjectModel;

namespace Elravex.Model
{
    public class WebHistoryList : ObservableCollection<History>
    {
        /// <summary>
        /// Exceptions from the query are not caught here and escape the constructor.
        /// </summary>
        public WebHistoryList()
        {
            var items = History.DataBaseOperation.GetAllHistory();
            foreach (var item in items)
            {
                // Items are added one at a time, so each Add raises its own collection change
                // notification.
                this.Add(item);
            }
        }
    }

    public class BookmarkList : ObservableCollection<Bookmark>
    {
        public BookmarkList()
        {
            var items = Bookmark.DataBaseOperation.GetAllBookmarks();
            foreach (var bookmark in items)
            {
                this.Add(bookmark);
            }
        }
    }

    public class RecommendationList : ObservableCollection<Bookmark>
    {
        public RecommendationList()
        {
            var items = Bookmark.DataBaseOperation.GetAllRecommendations();
            foreach (var bookmark in items)
            {
                this.Add(bookmark);
            }
        }
    }

    public class SearchEngineList : ObservableCollection<Bookmark>
    {
        /// <summary>
        /// These names are stored percent-encoded and are decoded with Uri.UnescapeDataString when
        /// the list is built.
        /// </summary>
        private const string Baidu = "%e7%99%be%e5%ba%a6";
        private const string Souku = "%e6%90%9c%e9%85%b7";
        private const string Sousou = "%e6%90%9c%e6%90%9c";
         
        public SearchEngineList()
        {
            // Unescaping plain ASCII such as "bing" returns it unchanged. These entries keep Id
            // null and UpdateTime zero.
            this.Add(new Bookmark() {Name = System.Uri.UnescapeDataString("bing") , Type = BookmarkType.Searchengine, Url = "http://www.bing.com/videos"});
            this.Add(new Bookmark() { Name = System.Uri.UnescapeDataString("google"), Type = BookmarkType.Searchengine, Url = "http://www.google.fr/videohp" });
            this.Add(new Bookmark() { Name = System.Uri.UnescapeDataString(Baidu), Type = BookmarkType.Searchengine, Url = "http://video.baidu.com" });
            this.Add(new Bookmark() { Name = System.Uri.UnescapeDataString(Souku), Type = BookmarkType.Searchengine, Url = "http://www.soku.com" });
            this.Add(new Bookmark() { Name = System.Uri.UnescapeDataString(Sousou), Type = BookmarkType.Searchengine, Url = "http://video.soso.com" });
        }
    }

}
