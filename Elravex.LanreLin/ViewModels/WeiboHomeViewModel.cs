/*
 * Pages three feeds of Weibo video messages into thread-safe observable collections: the home
 * timeline, the signed-in account's own posts and its favorites. Each feed keeps its own page
 * index, loading flag, "has more" flag and collection. A Load call starts a background request
 * that passes this object as the callback, with a boxed int context of 0, 1 or 2 that names the
 * feed. OnWeiboSuccess and OnWeiboFailed use that context to route the result back, and after a
 * short page they chain further loads until at least ten messages have arrived. Property and
 * loading notifications are posted to the UI dispatcher, and a notification observer fills
 * resolved video URLs into messages that are already loaded.
 */
using Elravex.Common;
using Elravex.Net.Utils;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;

namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// Acts as its own IWeiboCallback, so every request it starts reports back into the shared
    /// per-feed state below.
    /// </summary>
    public class WeiboHomeViewModel : INotifyPropertyChanged, IWeiboCallback
    {
        public WeiboHomeViewModel()
        {
            // Subscribes to short-URL expansion notifications, so video URLs resolved after a
            // message was loaded can still be filled in.
            NotificationCenter.Default.AddObserver(NotificationHandler, "notify_weibo_expandshorturl", null);
        }

        #region common properties

        /// <summary>
        /// An account counts as valid when it has either an id or a nickname; for example, an empty
        /// id with a non-empty nickname still passes.
        /// </summary>
        public bool IsValid()
        {
            var user = User;
            return (user != null)
                && (!string.IsNullOrEmpty(user.Id) || !string.IsNullOrEmpty(user.NickName));
        }

        public event DataLoadingEventHandler LoadingEventHandler;
        private void OnLoadingChanged(bool loading)
        {
            // The handler is checked again inside the queued action because a subscriber may
            // detach before the dispatcher runs it; if none is attached at call time, nothing is
            // queued.
            var dispatcher = Deployment.Current.Dispatcher;
            if (LoadingEventHandler != null)
            {
                dispatcher.BeginInvoke(() =>
                {
                    if (LoadingEventHandler != null)
                    {
                        LoadingEventHandler(loading);
                    }
                });
            }
        }

        #endregion

        #region home properties

        /// <summary>
        /// Page indexes start at 1 and are advanced only in the callbacks, on success and on
        /// failure alike.
        /// </summary>
        private int _homePageIndex = 1;

        /// <summary>
        /// Set as soon as a load starts, not when it finishes, and cleared only by RefreshHomeData.
        /// </summary>
        private bool _isHomeLoaded = false;
        public bool IsHomeLoaded
        {
            get { return _isHomeLoaded; }
        }

        /// <summary>
        /// Blocks overlapping requests; only the callbacks clear it.
        /// </summary>
        private bool _isHomeLoading = false;

        /// <summary>
        /// Turns false after an empty page, a failed request or a missing network on the first
        /// page, and then every LoadHomeData call returns at once until a refresh.
        /// </summary>
        private bool _hasHomeMore = true;
        public bool HasHomeMore
        {
            get { return _hasHomeMore; }
            set { _hasHomeMore = value; NotifyPropertyChanged("HasHomeMore"); }
        }

        private ObservableCollectionThreadSafe<WeiboMessage> _homeMessages = new ObservableCollectionThreadSafe<WeiboMessage>();
        public ObservableCollectionThreadSafe<WeiboMessage> HomeMessages
        {
            get { return _homeMessages; }
        }

        public WeiboUser User
        {
            // Resolved through the factory on every read rather than cached.
            get { return WeiboFactory.GetInstance(WeiboAccountType.Sina).Account.User; }
        }

        public async void LoadHomeData()
        {
            if (_isHomeLoading
                || !HasHomeMore)
                return;

            // The network alert is shown only for the first page, so chained or scrolled loads
            // never raise a message box.
            if (_homePageIndex == 1)
            {
                if (ShowNetworkAlert())
                {
                    HasHomeMore = false;
                    return;
                }
            }

            // Flags are set before the request starts so that any re-entrant call returns early
            // until a callback clears _isHomeLoading.
            _isHomeLoaded = true;
            _isHomeLoading = true;
            OnLoadingChanged(true);

            Log.LogValue = "home pageindex: " + _homePageIndex;
            // The request runs off the UI thread; its outcome arrives through OnWeiboSuccess or
            // OnWeiboFailed with context 0, not through the awaited task.
            await Task.Run(() =>
            {
                var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
                weibo.GetWeiboVideoMessages(_homePageIndex, this, 0);
            });
        }

        public void RefreshHomeData()
        {
            // A refresh during a load is ignored; otherwise the pending callback would append a
            // stale page to the cleared list and advance the reset index.
            if (_isHomeLoading)
                return;

            _homeMessages.Clear();
            _isHomeLoaded = false;

            // Setting this back to true re-enables loading after the feed was marked as ended.
            HasHomeMore = true;
            _homePageIndex = 1;
            LoadHomeData();
        }

        #endregion

        #region mine properties

        private int _minePageIndex = 1;

        private bool _isMineLoaded = false;
        public bool IsMineLoaded
        {
            get { return _isMineLoaded; }
        }

        private bool _isMineLoading = false;

        private bool _hasMineMore = true;
        public bool HasMineMore
        {
            get { return _hasMineMore; }
            set { _hasMineMore = value; NotifyPropertyChanged("HasMineMore"); }
        }

        private ObservableCollectionThreadSafe<WeiboMessage> _mineMessages = new ObservableCollectionThreadSafe<WeiboMessage>();
        public ObservableCollectionThreadSafe<WeiboMessage> MineMessage
        {
            get { return _mineMessages; }
        }

        public async void LoadMineData()
        {
            if (_isMineLoading
                || !HasMineMore)
                return;

            if (_minePageIndex == 1)
            {
                if (ShowNetworkAlert())
                {
                    HasMineMore = false;
                    return;
                }
            }


            // An account without a decimal id cannot list its own posts, so the feed is marked
            // as ended.
            ulong userId;
            if (!ulong.TryParse(User.Id, out userId))
            {
                HasMineMore = false;
                return;
            }

            _isMineLoaded = true;
            _isMineLoading = true;
            OnLoadingChanged(true);
            Log.LogValue = "mine pageindex: " + _minePageIndex;
            // Context 1 routes the reply to the own-posts feed, and the parsed id selects whose
            // posts are listed.
            await Task.Run(() =>
            {
                var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
                weibo.GetWeiboVideoMessages(_minePageIndex, userId, this, 1);
            });
        }

        public void RefreshMineData()
        {
            if (_isMineLoading)
                return;

            _mineMessages.Clear();
            _isMineLoaded = false;

            HasMineMore = true;
            _minePageIndex = 1;
            LoadMineData();
        }

        #endregion

        #region favorited properties

        private int _favoritedPageIndex = 1;

        private bool _isFavoritedLoaded = false;
        public bool IsFavoritedLoaded
        {
            get { return _isFavoritedLoaded; }
        }

        private bool _isFavoritedLoading = false;

        private bool _hasFavoritedMore = true;
        public bool HasFavoritedMore
        {
            get { return _hasFavoritedMore; }
            set { _hasFavoritedMore = value; NotifyPropertyChanged("HasFavoritedMore"); }
        }

        private ObservableCollectionThreadSafe<WeiboMessage> _favoritedMessages = new ObservableCollectionThreadSafe<WeiboMessage>();
        public ObservableCollectionThreadSafe<WeiboMessage> FavoritedMessages
        {
            get { return _favoritedMessages; }
        }

        public async void LoadFavoritedData()
        {
            if (_isFavoritedLoading
                || !HasFavoritedMore)
                return;

            if (_favoritedPageIndex == 1)
            {
                if (ShowNetworkAlert())
                {
                    HasFavoritedMore = false;
                    return;
                }
            }


            _isFavoritedLoaded = true;
            _isFavoritedLoading = true;
            OnLoadingChanged(true);
            Log.LogValue = "favorited pageindex: " + _favoritedPageIndex;
            // Context 2 routes the reply to the favorites feed.
            await Task.Run(() =>
            {
                var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
                weibo.GetFavoriteWeiboVideoMessages(_favoritedPageIndex, this, 2);
            });
        }

        public void RefreshFavoritedData()
        {
            if (_isFavoritedLoading)
                return;

            _favoritedMessages.Clear();
            _isFavoritedLoaded = false;

            HasFavoritedMore = true;
            _favoritedPageIndex = 1;
            LoadFavoritedData();
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            // The handler is captured at call time, and the event is raised later on the UI
            // dispatcher, so listeners never run on the worker thread that delivered a result.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var dispatcher = Deployment.Current.Dispatcher;
                dispatcher.BeginInvoke(() =>
                {
                    handler(this,
                        new PropertyChangedEventArgs(propertyName));
                });
            }
        }

        #region IWeiboCallback

        /// <summary>
        /// Running totals of messages received across automatically chained pages, one per feed;
        /// each is reset to 0 once it reaches ten or its feed ends.
        /// </summary>
        private int _homeMessageCount = 0;
        private int _mineMessageCount = 0;
        private int _favMessageCount = 0;

        /// <summary>
        /// The context must be a boxed int; a null context is ignored, and values other than 0, 1
        /// and 2 change nothing. A result that is not a List&lt;WeiboMessage&gt; is treated as an
        /// empty page and ends that feed.
        /// </summary>
        public void OnWeiboSuccess(object result, object context)
        {
            if (context == null)
                return;

            var messages = result as List<WeiboMessage>;
            if ((int)context == 0)
            {
                if (messages != null)
                {
                    foreach (var ww in messages)
                    {
                        _homeMessages.Add(ww);
                    }
                }

                if (messages == null || messages.Count == 0)
                {
                    HasHomeMore = false;
                }

                // The index is advanced and the loading flag cleared before LoadHomeData may be
                // called below; otherwise that call would return early on _isHomeLoading.
                _homePageIndex++;
                _isHomeLoading = false;
                OnLoadingChanged(false);

                _homeMessageCount += messages == null ? 0 : messages.Count;
                if (!HasHomeMore)
                {
                    _homeMessageCount = 0;
                    return;
                }
                // For example, a page of 4 gives a total of 4, which is under 10, so the next page
                // is requested; if that page brings 7, the total becomes 11 and is reset to 0 with
                // no further request. A single user-triggered load therefore gathers at least ten
                // messages unless the feed ends first.
                if (_homeMessageCount < 10)
                {
                    LoadHomeData();
                }
                else
                {
                    _homeMessageCount = 0;
                }
            }
            else if ((int)context == 1)
            {
                if (messages != null)
                {
                    foreach (var ww in messages)
                    {
                        _mineMessages.Add(ww);
                    }
                }

                if (messages == null || messages.Count == 0)
                {
                    HasMineMore = false;
                }

                // The same ordering as the home branch, so the chained LoadMineData call is not
                // blocked by its own loading flag.
                _minePageIndex++;
                _isMineLoading = false;
                OnLoadingChanged(false);

                _mineMessageCount += messages == null ? 0 : messages.Count;
                if (!HasMineMore)
                {
                    _mineMessageCount = 0;
                    return;
                }
                if (_mineMessageCount < 10)
                {
                    LoadMineData();
                }
                else
                {
                    _mineMessageCount = 0;
                }
            }
            else if ((int)context == 2)
            {
                if (messages != null)
                {
                    foreach (var ww in messages)
                    {
                        _favoritedMessages.Add(ww);
                    }
                }

                if (messages == null || messages.Count == 0)
                {
                    HasFavoritedMore = false;
                }

                _favoritedPageIndex++;
                _isFavoritedLoading = false;
                OnLoadingChanged(false);

                _favMessageCount += messages == null ? 0 : messages.Count;
                if (!HasFavoritedMore)
                {
                    _favMessageCount = 0;
                    return;
                }
                // The same threshold of ten applies to favorites, counted in _favMessageCount.
                if (_favMessageCount < 10)
                {
                    LoadFavoritedData();
                }
                else
                {
                    _favMessageCount = 0;
                }
            }
        }

        /// <summary>
        /// A failure marks the feed as ended, so further loads stay blocked until the matching
        /// Refresh call resets HasMore and the page index.
        /// </summary>
        public void OnWeiboFailed(object context)
        {
            if (context == null)
                return;

            if ((int)context == 0)
            {
                HasHomeMore = false;

                _homePageIndex++;
                _isHomeLoading = false;
            }
            else if ((int)context == 1)
            {
                HasMineMore = false;

                _minePageIndex++;
                _isMineLoading = false;
            }
            else if ((int)context == 2)
            {
                HasFavoritedMore = false;

                _favoritedPageIndex++;
                _isFavoritedLoading = false;
            }
            // The loading indicator is cleared for every context, including ones that match no
            // feed.
            OnLoadingChanged(false);
        }

        /// <summary>
        /// The notification's Sender is parsed as a message id and its UserInfo is cast to a string
        /// dictionary of URLs. Every message in the three feeds with that id that has no video URL
        /// yet receives it.
        /// </summary>
        private void NotificationHandler(Notification notification, object cookie)
        {
            if (notification.Name.Equals("notify_weibo_expandshorturl"))
            {
                ulong weiboId = 0;
                if (!ulong.TryParse(notification.Sender.ToString(), out weiboId))
                    return;

                // ToList takes a snapshot, so messages added by a concurrent callback do not
                // disturb the iteration.
                var all = from m in _homeMessages.ToList()
                          where m.Id == weiboId
                          select m;

                foreach (var item in all)
                {
                    if (!item.IsVideoUrlReady)
                        item.SetUrls((Dictionary<string, string>)notification.UserInfo);
                }

                all = from m in _mineMessages.ToList()
                      where m.Id == weiboId
                      select m;

                foreach (var item in all)
                {
                    if (!item.IsVideoUrlReady)
                        item.SetUrls((Dictionary<string, string>)notification.UserInfo);
                }

                all = from m in _favoritedMessages.ToList()
                      where m.Id == weiboId
                      select m;

                foreach (var item in all)
                {
                    if (!item.IsVideoUrlReady)
                        item.SetUrls((Dictionary<string, string>)notification.UserInfo);
                }
            }
        }

        /// <summary>
        /// Returns true and shows a blocking message box when Reachability reports no real
        /// connection; callers then mark their feed as ended.
        /// </summary>
        private bool ShowNetworkAlert()
        {
            if (!Reachability.IsRealNetworkConnect())
            {
                MessageBox.Show(Resources.AppResources.NetworkAlertNotConnected);
                return true;
            }

            return false;
        }

        #endregion
    }
}
