/*
 * Backs the detail page for one Weibo post. It takes the post from a static slot, queues its video
 * links for URL parsing, pages reposts and comments from the Sina service, and tracks download
 * progress for the post's videos. LoadReposts and LoadComments check their guards and then start a
 * background request that passes this object as the callback, tagged with a context number.
 * OnWeiboSuccess and OnWeiboFailed use that number to pick which list to update: they append items
 * on the UI dispatcher, advance the page, clear the loading flag and may chain another request.
 * Video parse results and download notifications update the same WeiboVideo objects the page binds
 * to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravex.Model;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Utils;
using System.ComponentModel;
using System.Windows;
using Elravex.LanreLin.Resources;
using Elravex.Net.Utils;
using Elravex.Common;
using Elravex.Download;
using System.Threading.Tasks;

namespace Elravex.LanreLin.ViewModels
{
    public class WeiboDetailViewModel : IWeiboCallback, IVideoUrlParsedCallback, INotifyPropertyChanged
    {
        /// <summary>
        /// These context values are boxed into the service call and unboxed with an (int) cast in
        /// OnWeiboSuccess and OnWeiboFailed, so any non-null context that comes back must be a
        /// boxed int.
        /// </summary>
        public const int CONTEXT_REPOST = 1;
        public const int CONTEXT_COMMENT = 2;

        private WeiboMessage _message = null;

       /// <summary>
       /// Hand-off slot for the post to show. The constructor reads it and then sets it back to
       /// null, so it must be assigned again before each new view model is built.
       /// </summary>
       public static WeiboMessage CurrentWeiboMessage
        {
            get; set;
        }

        public WeiboDetailViewModel()
        {
            // Capturing and clearing here means a second view model built without a new assignment
            // gets a null message, and IsValid then returns false.
            _message = CurrentWeiboMessage;
            CurrentWeiboMessage = null;
            // Fire-and-forget: the constructor returns before any video has been queued for
            // parsing.
            GetVideosReady();
            // The first notification name is handled for started, canceled, complete and updated
            // operations; the second only for updated progress.
            NotificationCenter.Default.AddObserver(OnDownloadChanged, "notify_downloading_changed", null);
            NotificationCenter.Default.AddObserver(OnDownloadStatusChanged, "notify_downloadingstatus_changed", null);
        }

        public bool IsValid()
        {
            return _message != null;
        }

        public WeiboMessage Message
        {
            get
            {
                return _message;
            }
        }

        private DataLoadingEventHandler _loadingEvent;

        /// <summary>
        /// The custom accessors keep the handler chain in _loadingEvent so OnLoadingChanged can
        /// test it and invoke it directly.
        /// </summary>
        public event DataLoadingEventHandler LoadingEventHandler
        {
            add
            {
                _loadingEvent = (DataLoadingEventHandler)Delegate.Combine(_loadingEvent, value);
            }
            remove
            {
                _loadingEvent = (DataLoadingEventHandler)Delegate.Remove(_loadingEvent, value);
            }
        }

        private void OnLoadingChanged(bool loading)
        {
            if (_loadingEvent != null)
            {
                // The handler is checked again inside the dispatched action because handlers may
                // be removed between scheduling and running.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (_loadingEvent != null)
                        _loadingEvent(loading);
                });
            }
        }

        /// <summary>
        /// Returns the message's own list rather than a copy, so parse and download updates to its
        /// items show through this property.
        /// </summary>
        public IList<WeiboVideo> Videos
        {
            get
            {
                if (_message != null)
                {
                    return _message.WeiboVideos;
                }
                return null;
            }
        }

        /// <summary>
        /// Runs CheckVideosTask on a thread-pool thread so URL queuing does not block the
        /// constructor's caller.
        /// </summary>
        async private void GetVideosReady()
        {
            await Task.Run(() =>
            {
                CheckVideosTask();
            });
        }

        public void RefreshVideos()
        {
            if (_message == null)
            {
                return;
            }
            // Re-links each video to its current download before the Videos notification makes
            // bindings read the list again.
            _message.AssociateDownloading();
            NotifyPropertyChanged("Videos");
        }

        /// <summary>
        /// Starts true so the first load is allowed. It becomes false after an empty page, a failed
        /// request, or a missing network on the first page.
        /// </summary>
        private bool _hasRepostMore = true;

        public bool HasRepostMore
        {
            get
            {
                return _hasRepostMore;
            }
            set
            {
                _hasRepostMore = value;
                NotifyPropertyChanged("HasRepostMore");
            }
        }

        /// <summary>
        /// _isRepostLoading blocks overlapping requests. _isRepostLoaded turns true as soon as a
        /// load starts, before any result arrives.
        /// </summary>
        private bool _isRepostLoading = false;
        private bool _isRepostLoaded = false;

        public bool IsRepostLoaded
        {
            get
            {
                return _isRepostLoaded;
            }
        }

        private ObservableCollectionThreadSafe<WeiboMessage> _reposts = new ObservableCollectionThreadSafe<WeiboMessage>();

        public ObservableCollectionThreadSafe<WeiboMessage> Reposts
        {
            get
            {
                return _reposts;
            }
        }

        /// <summary>
        /// One-based page number for the next request. Both success and failure advance it.
        /// </summary>
        private int _repostPageIndex = 1;

        async public void LoadReposts()
        {
            if (_isRepostLoading)
            {
                return;
            }
            if (!HasRepostMore)
            {
                return;
            }
            if (_message == null)
            {
                return;
            }
            // The network check runs only for the first page, so a missing connection shows one
            // alert per refresh. Chained later pages skip it.
            if (_repostPageIndex == 1)
            {
                if (ShowNetworkAlert())
                {
                    HasRepostMore = false;
                    return;
                }
            }
            // The flags are set before the request starts so a second call made in the meantime
            // returns at the first guard.
            _isRepostLoaded = true;
            _isRepostLoading = true;
            OnLoadingChanged(true);
            await Task.Run(() =>
            {
                LoadRepostsTask();
            });
        }

        /// <summary>
        /// Ignored while a request is in flight. Otherwise it clears the list and resets the flags
        /// and page to 1, then starts over through LoadReposts.
        /// </summary>
        public void RefreshReposts()
        {
            if (_isRepostLoading || _message == null)
            {
                return;
            }
            _reposts.Clear();
            _isRepostLoaded = false;
            HasRepostMore = true;
            _repostPageIndex = 1;
            LoadReposts();
        }

        private bool _hasCommentMore = true;

        public bool HasCommentMore
        {
            get
            {
                return _hasCommentMore;
            }
            set
            {
                _hasCommentMore = value;
                NotifyPropertyChanged("HasCommentMore");
            }
        }

        private bool _isCommentLoading = false;
        private bool _isCommentLoaded = false;

        public bool IsCommentLoaded
        {
            get
            {
                return _isCommentLoaded;
            }
        }

        private ObservableCollectionThreadSafe<WeiboComment> _comments = new ObservableCollectionThreadSafe<WeiboComment>();

        public ObservableCollectionThreadSafe<WeiboComment> Comments
        {
            get
            {
                return _comments;
            }
        }

        private int _commentPageIndex = 1;

        /// <summary>
        /// Mirrors LoadReposts for comments, using its own flags, page index and context.
        /// </summary>
        async public void LoadComments()
        {
            if (_isCommentLoading)
            {
                return;
            }
            if (!HasCommentMore)
            {
                return;
            }
            if (_message == null)
            {
                return;
            }
            if (_commentPageIndex == 1)
            {
                if (ShowNetworkAlert())
                {
                    HasCommentMore = false;
                    return;
                }
            }
            _isCommentLoaded = true;
            _isCommentLoading = true;
            OnLoadingChanged(true);
            await Task.Run(() =>
            {
                LoadCommentsTask();
            });
        }

        public void RefreshComments()
        {
            if (_isCommentLoading || _message == null)
            {
                return;
            }
            _comments.Clear();
            _isCommentLoaded = false;
            HasCommentMore = true;
            _commentPageIndex = 1;
            LoadComments();
        }

        /// <summary>
        /// A null context is ignored. The flags and page index are updated at once on the calling
        /// thread, while the items are added later on the dispatcher, so the page can advance
        /// before its items appear.
        /// </summary>
        public void OnWeiboSuccess(object result, object context)
        {
            if (context == null)
                return;
            if ((int)context == CONTEXT_REPOST)
            {
                {
                    List<WeiboMessage> list = result as List<WeiboMessage>;
                    if (list != null)
                    {
                        // The collection is bound to the UI, so adding is marshalled to the
                        // dispatcher.
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            {
                                foreach (var msg in list)
                                {
                                    Reposts.Add(msg);
                                }
                            }
                        });
                    }
                    Log.LogValue = "list count: " + (list == null ? 0 : list.Count);
                    if (list == null || list.Count == 0)
                    {
                        HasRepostMore = false;
                    }
                    _repostPageIndex++;
                    _isRepostLoading = false;
                    OnLoadingChanged(false);
                    // Pages are chained until at least 20 items have arrived across one chain. For
                    // example, page 1 returns 8 (total 8, load page 2), then page 2 returns 15
                    // (total 23), so the chain stops and the total resets to 0.
                    _repostCount += (list == null ? 0 : list.Count);
                }
                // An empty or null page makes HasRepostMore false, which also ends the chain
                // through the else branch.
                if (_repostCount < 20 && HasRepostMore)
                {
                    LoadReposts();
                }
                else
                {
                    _repostCount = 0;
                }
                return;
            }
            if ((int)context == CONTEXT_COMMENT)
            {
                {
                    List<WeiboComment> list = result as List<WeiboComment>;
                    if (list != null)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            {
                                foreach (var msg in list)
                                {
                                    Comments.Add(msg);
                                }
                            }
                        });
                    }
                    Log.LogValue = "list count: " + (list == null ? 0 : list.Count);
                    if (list == null || list.Count == 0)
                    {
                        HasCommentMore = false;
                    }
                    _commentPageIndex++;
                    _isCommentLoading = false;
                    OnLoadingChanged(false);
                    // Same chaining as reposts: comment pages are requested until the running
                    // total reaches 20 or a page comes back empty.
                    _commentCount += (list == null ? 0 : list.Count);
                }
                if (_commentCount < 20 && HasCommentMore)
                {
                    LoadComments();
                }
                else
                {
                    _commentCount = 0;
                }
                return;
            }
        }

        /// <summary>
        /// A failure stops further paging of that kind until a Refresh call sets the HasMore flag
        /// back to true. The loading event is cleared for any non-null context.
        /// </summary>
        public void OnWeiboFailed(object context)
        {
            if (context == null)
                return;
            if ((int)context == CONTEXT_REPOST)
            {
                HasRepostMore = false;
                _repostPageIndex++;
                _isRepostLoading = false;
            }
            else if ((int)context == CONTEXT_COMMENT)
            {
                HasCommentMore = false;
                _commentPageIndex++;
                _isCommentLoading = false;
            }
            OnLoadingChanged(false);
        }

        /// <summary>
        /// Matches videos that are still Loading and whose ShortUrl equals the context;
        /// CheckVideosTask passed the ShortUrl as that context. Every matching entry is updated.
        /// </summary>
        public void ParsedSuccess(string sourceUrl, string title, string videoUrl, string pageUrl, object context)
        {
            if (_message.WeiboVideos != null)
            {
                foreach(var video in _message.WeiboVideos)
                {
                    if (video.Status == WeiboVideoStatus.Loading && video.ShortUrl.Equals(context))
                    {
                        video.VideoUrl = videoUrl;
                        video.Title = title;
                        video.Status = WeiboVideoStatus.ParseSuccess;
                    }
                }
            }
        }

        /// <summary>
        /// Marks the matching still-loading videos as failed. Videos already resolved are left as
        /// they are.
        /// </summary>
        public void ParsedFailed(string sourceUrl, object context)
        {
            if (_message.WeiboVideos != null)
            {
                foreach (var video in _message.WeiboVideos)
                {
                    if (video.Status == WeiboVideoStatus.Loading && video.ShortUrl.Equals(context))
                    {
                        video.Status = WeiboVideoStatus.ParseFail;
                    }
                }
            }
        }

        /// <summary>
        /// Started, canceled and complete operations re-link the videos to their downloads on a
        /// background thread. Updated operations only forward the progress.
        /// </summary>
        async private void OnDownloadChanged(Notification notify, object cookie)
        {
            if(Videos== null || Videos.Count==0 || _message==null ) 
                return;
            var n = notify as DownloadNotification;
            if (n != null)
            {
                var op = n.Operation;
                switch (op)
                {
                    case DownloadOperation.Started:
                    case DownloadOperation.Canceled:
                    case DownloadOperation.Complete:
                        await Task.Run(() =>
                        {
                            RefreshVideosTask();
                        });
                        break;
                    case DownloadOperation.Updated:
                        if (n.Progress != null)
                        {
                            UpdateProgress(n.Progress);
                        }
                        break;
                }
            }
        }

        private void OnDownloadStatusChanged(Notification notify, object cookie)
        {
            if (Videos == null || Videos.Count == 0 || _message == null)
                return;
            var n = notify as DownloadNotification;
            if (n != null)
            {
                var op = n.Operation;
                switch (op)
                {
                    case DownloadOperation.Updated:
                        if (n.Progress != null)
                        {
                            UpdateProgress(n.Progress);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Finds the one video whose current download id equals the progress id. SingleOrDefault
        /// throws if two videos match, and nothing happens if none does.
        /// </summary>
        async internal void UpdateProgress(DownloadProgress progress)
        {
            await Task.Run(() =>
            {
                var video = Videos.SingleOrDefault(v => v.HasDownloading && v.Downloading.Id.Value == progress.Id);
                if (video != null)
                {
                    video.UpdateDownloadProgress(progress);
                }
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            // The handler is copied into a local so the dispatched call uses the handlers present
            // at the time of raising.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }

        /// <summary>
        /// Returns true when there is no real connection, after showing the not-connected message.
        /// Callers then stop paging.
        /// </summary>
        private bool ShowNetworkAlert()
        {
            if (!Reachability.IsRealNetworkConnect())
            {
                MessageBox.Show(AppResources.NetworkAlertNotConnected);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each video without a VideoUrl is marked Loading and queued. The parse source is PageUrl
        /// when set and ShortUrl otherwise, and ShortUrl is always the context used to match the
        /// result.
        /// </summary>
        private void CheckVideosTask()
        {
            if (_message == null) return;
            if (_message.WeiboVideos != null && _message.WeiboVideos.Count > 0)
            {
                foreach (var video in _message.WeiboVideos)
                {
                    if (string.IsNullOrEmpty(video.VideoUrl))
                    {
                        video.Status = WeiboVideoStatus.Loading;
                        VideoUrlParser.Instance.Queue(
                           string.IsNullOrEmpty(video.PageUrl) ? video.ShortUrl : video.PageUrl, this,
                           video.ShortUrl);
                    }
                }
            }
        }

        /// <summary>
        /// Reads _repostPageIndex when the task runs, which is after LoadReposts has returned.
        /// </summary>
        private void LoadRepostsTask()
        {
            WeiboFactory.GetInstance(WeiboAccountType.Sina).GetReposts(_repostPageIndex, this.Message.Id, this, CONTEXT_REPOST);
        }

        private void LoadCommentsTask()
        {
            WeiboFactory.GetInstance(WeiboAccountType.Sina).GetComments(_commentPageIndex, this.Message.Id, this, CONTEXT_COMMENT);
        }

        /// <summary>
        /// Running item totals for the current chain of page requests, reset to 0 when a chain ends
        /// after success.
        /// </summary>
        private int _repostCount = 0;
        private int _commentCount = 0;

        /// <summary>
        /// Lets OnDownloadChanged hand RefreshVideos to Task.Run.
        /// </summary>
        private void RefreshVideosTask()
        {
            RefreshVideos();
        }
    }
}
