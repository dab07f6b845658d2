/*
 * Models one posted message read from JSON, with its counts, favorite flag, thumbnail and an
 * optional retweeted message nested inside. Count and flag setters raise change notifications for
 * the display properties bound to them. Video links arrive later through SetUrls, which numbers
 * them and shares the list with the retweeted message. AssociateDownloading then links each video
 * to a stored download record.
 */
using Elravex.Download;
using Elravex.Net.Utils;
using Elravex.Utils;

using Newtonsoft.Json;

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace Elravex.Social.Weibo.Model
{
    public class WeiboMessage : WeiboContent
    {
        private int _repostCount = 0;
        private int _commentCount = 0;
        private bool _isFavorited = false;
        private bool _isVideoUrlReady = false;
        private string _thumbnailPic = null;

        /// <summary>
        /// ThumbnailPic and RetweetedWeiboText read from this nested message when it is present.
        /// </summary>
        [JsonProperty("retweeted_status")]
        public WeiboMessage RetweetedWeiboMessage { get; set; }

        [JsonProperty("reposts_count")]
        public int RepostCount
        {
            get { return _repostCount; }
            set
            {
                _repostCount = value;

                // Bindings to RepostCount itself get no change notice; only the display string is
                // refreshed.
                NotifyPropertyChanged("RepostCountString");
            }
        }

        [JsonIgnore]
        public string RepostCountString
        {
            get
            {
                // Examples: 0 or any negative count shows the Repost label, 9999 shows "9999", and
                // 25000 shows 2 followed by the ten-thousand unit, since integer division drops
                // the remainder.
                if (_repostCount > 0 && _repostCount < 10000)
                {
                    return _repostCount.ToString();
                }
                else if (_repostCount >= 10000)
                {
                    return _repostCount / 10000 + Utility.GetResourcesString("TenThousand");
                }
                else
                {
                    return Utility.GetResourcesString("WeiboOptRepost");
                }
            }
        }


        [JsonProperty("comments_count")]
        public int CommentCount
        {
            get { return _commentCount; }
            set
            {
                _commentCount = value;

                NotifyPropertyChanged("CommentCountString");
            }
        }

        [JsonIgnore]
        public string CommentCountString
        {
            get
            {
                if (_commentCount > 0 && _commentCount < 10000)
                {
                    return _commentCount.ToString();
                }
                else if (_commentCount >= 10000)
                {
                    return _commentCount / 10000 + Utility.GetResourcesString("TenThousand");
                }
                else
                {
                    return Utility.GetResourcesString("WeiboOptComment");
                }
            }
        }

        [JsonProperty("favorited")]
        public bool IsFavorited
        {
            get { return _isFavorited; }
            set
            {
                _isFavorited = value;

                NotifyPropertyChanged("IsFavorited");
            }
        }

        [JsonIgnore]
        public bool IsVideoUrlReady
        {
            get { return _isVideoUrlReady; }
            set
            {
                _isVideoUrlReady = value;

                // HasMoreVideos and HasDownloading are computed from WeiboVideos, so they are
                // re-raised whenever readiness changes.
                NotifyPropertyChanged("IsVideoUrlReady");
                NotifyPropertyChanged("HasMoreVideos");
                NotifyPropertyChanged("HasDownloading");
            }
        }

        [JsonIgnore]
        public bool HasMoreVideos
        {
            get
            {
                // True only with two or more videos.
                return WeiboVideos != null && WeiboVideos.Count > 1 ? true : false;
            }
        }

        public bool HasDownloading
        {
            get
            {
                if (WeiboVideos != null && WeiboVideos.Count > 0)
                {
                    foreach (WeiboVideo item in WeiboVideos)
                    {
                        if (item.HasDownloading)
                            return true;
                    }
                }
                return false;
            }
        }

        [JsonProperty("thumbnail_pic")]
        public string ThumbnailPic
        {
            get
            {
                // Offline, no thumbnail is returned at all, even one already stored.
                if (!Reachability.IsNetworkConnect())
                {
                    return null;
                }

                if (RetweetedWeiboMessage == null)
                {
                    return _thumbnailPic;
                }
                else
                {
                    // A retweet shows the original's picture, following the chain of nested
                    // messages; its own stored value is then ignored.
                    return RetweetedWeiboMessage.ThumbnailPic;
                }
            }
            set { _thumbnailPic = value; }
        }

        [JsonIgnore]
        public IList<WeiboVideo> WeiboVideos { get; private set; }

        [JsonIgnore]
        public string RetweetedWeiboText
        {
            get
            {
                if (RetweetedWeiboMessage != null)
                {
                    // Produces "@nick: text" from the nested message.
                    return "@" + RetweetedWeiboMessage.User.NickName + ": " + RetweetedWeiboMessage.Text;
                }

                return string.Empty;
            }
        }

        [JsonIgnore]
        public bool HasRetweetedWeibo { get { return RetweetedWeiboMessage != null ? true : false; } }

        [JsonIgnore]
        public bool IsMine
        {
            get
            {
                // User.Id must be non-null, since Equals is called on it; the comparison is
                // against the Sina account's user id.
                return User.Id.Equals(WeiboFactory.GetInstance(WeiboAccountType.Sina).Account.User.Id);
            }
        }

        private string ParseText(string weiboText)
        {
            //解析 @
            Regex atRegex = new Regex(@"@(?<screenName>[0-9a-zA-Z\u4e00-\u9fa5_-]+)", RegexOptions.IgnoreCase);
            weiboText = atRegex.Replace(weiboText, "<Hyperlink NavigateUri=\"http://weibo.com/n/${screenName}\" TargetName=\"_blank\" Foreground=\"#FF0769BF\">@${screenName}</Hyperlink>");

            //链接
            Regex linkRegex = new Regex("http://t.cn/[0-9A-Za-z]+", RegexOptions.IgnoreCase);
            weiboText = linkRegex.Replace(weiboText, "<Hyperlink NavigateUri=\"$0\" TargetName=\"_blank\" Foreground=\"#FF0769BF\">$0</Hyperlink> ");

            return "<Section xml:space=\"preserve\" HasTrailingParagraphBreakOnPaste=\"False\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Paragraph>" + weiboText + "</Paragraph></Section>";
        }

        public void SetUrls(Dictionary<string, string> urls)
        {
            var list = new List<WeiboVideo>();

            int number = 1;

            // Keys are short URLs and values are page URLs; numbering starts at 1 and follows the
            // dictionary's enumeration order, so two entries get Number 1 and 2.
            foreach (var url in urls.Keys)
            {
                list.Add(new WeiboVideo
                {
                    ShortUrl = url,
                    PageUrl = urls[url],
                    Number = number++,
                    Status = WeiboVideoStatus.None
                });
            }

            this.WeiboVideos = list;

            IsVideoUrlReady = true;

            if (RetweetedWeiboMessage != null)
            {
                // The retweeted message gets the same list object, so both messages see the same
                // WeiboVideo items and their Downloading links.
                RetweetedWeiboMessage.WeiboVideos = list;

                RetweetedWeiboMessage.IsVideoUrlReady = true;
            }

            AssociateDownloading();
        }

        public void AssociateDownloading()
        {
            if (WeiboVideos != null && WeiboVideos.Count > 0)
            {
                var downloadings = Downloading.DatabaseOperation.GetDownloading();

                foreach (var item in WeiboVideos)
                {
                    // All download records are loaded once; each video takes the first record
                    // whose ReferrerUrl equals its short or page URL, ignoring case, or null when
                    // none does.
                    item.Downloading = downloadings.FirstOrDefault(d => (d.ReferrerUrl.Equals(item.ShortUrl, System.StringComparison.OrdinalIgnoreCase) || d.ReferrerUrl.Equals(item.PageUrl, System.StringComparison.OrdinalIgnoreCase)));
                }
            }

            this.NotifyPropertyChanged("HasDownloading");
        }
    }
}
