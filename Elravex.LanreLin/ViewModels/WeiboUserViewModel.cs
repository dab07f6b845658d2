/*
 * Backs a page that shows one Weibo user and that user's video messages, which are fetched page by
 * page from the Sina instance that WeiboFactory returns. A caller places the user in the static
 * CurrentWeiboUser before construction. Each request passes this object as the callback together
 * with an int context, and OnWeiboSuccess and OnWeiboFailed route results by that context. A
 * finished user lookup leads to a following check, and each message page is appended and may chain
 * the next page. Loading changes and property changes are raised on the dispatcher.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Phone.Controls;
using Elravex.Common;
using Elravex.Net.Utils;
using Elravex.LanreLin.Resources;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using System.Threading.Tasks;
using Elravex.Utils;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

#endregion

namespace Elravex.LanreLin.ViewModels
{
    public class WeiboUserViewModel : IWeiboCallback, INotifyPropertyChanged
    {
        public WeiboUserViewModel()
        {
            User = CurrentWeiboUser;
            // Clearing the static field makes the hand-off one-shot, so a later instance starts
            // with an empty WeiboUser unless a new user is placed there.
            CurrentWeiboUser = null;
            if(User == null)
            {
                User = new WeiboUser();
            }
            NotificationCenter.Default.AddObserver(NotificationHandler, "notify_weibo_expandshorturl");
        }

        public delegate void GetUserFollowingCompletedDelegate();
        /// <summary>
        /// Invoked once when the following check succeeds or fails, then set to null so it does not
        /// fire again.
        /// </summary>
        public GetUserFollowingCompletedDelegate UserFollowingDelegate { get; set; }

        /// <summary>
        /// Each of these values goes out as the request context and comes back in the callbacks to
        /// select the branch that handles the result.
        /// </summary>
        private const int CONTEXT_USER = 0;
        private const int CONTEXT_MESSAGES = 1;
        private const int CONTEXT_USERFOLLOWING = 2;

        public static WeiboUser CurrentWeiboUser = null;
        private ObservableCollectionThreadSafe<WeiboMessage> _messages = new ObservableCollectionThreadSafe<WeiboMessage>();
        private int _pageIndex = 1;
        private bool _hasMore = true;
        private bool _isLoaded;
        private bool _isLoading;
        /// <summary>
        /// Starts true so that GetMessages does not wait; only SetUserName sets it false while a
        /// lookup is pending.
        /// </summary>
        private bool _isUserInfoCompleted = true;

        public bool IsValid()
        {
            return User != null && (!String.IsNullOrEmpty(User.Id) || !String.IsNullOrEmpty(User.NickName));
        }

        public WeiboUser User { get; private set; }

        public async void SetUserName(string userName)
        {
            User.NickName = userName;
            // A lookup runs only when the avatar or the Id is missing, and the flag is cleared
            // before it starts so that GetMessages polls until the CONTEXT_USER callback sets it
            // back.
            if(String.IsNullOrEmpty(User.Avatar) || String.IsNullOrEmpty(User.Id))
            {
                _isUserInfoCompleted = false;
                await Task.Run(() => GetUserInfo());
            }
        }

        public event DataLoadingEventHandler LoadingEventHandler;

        private void OnLoadingChanged(bool loading)
        {
            if(LoadingEventHandler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {if(LoadingEventHandler != null){LoadingEventHandler(loading);}});
            }
        }

        public ObservableCollectionThreadSafe<WeiboMessage> Messages
        {
            get
            {
                return _messages;
            }
        }

        public bool HasMore
        {
            get
            {
                return _hasMore;
            }
            set
            {
                _hasMore = value;
                NotifyPropertyChanged("HasMore");
            }
        }

        public bool IsLoaded
        {
            get
            {
                return _isLoaded;
            }
        }

        private int _messageCount;

        public async void LoadData()
        {
            // The _isLoading guard keeps at most one page request in flight. If the first page
            // finds no network, HasMore becomes false and later calls return at once until
            // RefreshData resets it.
            if(!_isLoading && HasMore)
            {
                if(_pageIndex == 1 && ShowNetworkAlert())
                {
                    HasMore = false;
                    return;
                }
                
                _isLoaded = true;
                _isLoading = true;
               
                OnLoadingChanged(true);

                await Task.Run(() => GetMessages());
            }
        }

        public void RefreshData()
        {
            if(_isLoading)
            {
                return;
            }

            // The list is cleared and paging is reset to page 1 only while idle, so a page that is
            // still in flight cannot land after the reset.
            _messages.Clear();
            _isLoaded = false;
            HasMore = true;
            _pageIndex = 1;
            LoadData();
        }

        public async void GetUserFollowing()
        {
            await Task.Run(() => GetUserFollowingList());
        }

        public void OnWeiboSuccess(object result, object context)
        {
            if(context == null)
            {
                return;
            }

            if((int) context == CONTEXT_USER)
            {
                var user = result as WeiboUser;
                if(user != null)
                {
                    // Fields are copied into the existing User rather than replacing it, and only
                    // when the result matches by Id or nickname.
                    if(user.Id.Equals(User.Id) || user.NickName.Equals(User.NickName))
                    {
                        User.Id = user.Id;
                        User.Avatar = user.Avatar;
                        User.NickName = user.NickName;
                    }
                }

                // Setting the flag releases the wait loop in GetMessages. The following check
                // starts only after the lookup has filled in User.Id.
                _isUserInfoCompleted = true;
                GetUserFollowing();
            }
            else if((int) context == CONTEXT_USERFOLLOWING)
            {
                User.IsFollowing = true;
                if(UserFollowingDelegate != null)
                {
                    UserFollowingDelegate();
                    UserFollowingDelegate = null;
                }
            }
            else if((int) context == CONTEXT_MESSAGES)
            {
                var messages = result as List<WeiboMessage>;
                if(messages != null)
                {
                    // The items are added on the dispatcher thread, but the page counter and
                    // loading flag below change right away on the callback's thread.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        foreach(var m in messages)
                        {
                            _messages.Add(m);
                        }
                    });
                }
                if(messages == null || messages.Count == 0)
                {
                    HasMore = false;
                }

                _pageIndex++;
                _isLoading = false;
                OnLoadingChanged(false);

                _messageCount += (messages == null ? 0 : messages.Count);
                // Small pages are chained until at least 10 messages have arrived. For example,
                // pages of 4 and 3 give 7, so a third page loads; a third page of 5 brings the
                // total to 12, and the count resets to 0. LoadData can run again because
                // _isLoading was cleared just above.
                if(_messageCount < 10 && HasMore)
                {
                    LoadData();
                }
                else
                {
                    _messageCount = 0;
                }
            }
        }

        public void OnWeiboFailed(object context)
        {
            if(context == null)
            {
                return;
            }

            if((int) context == CONTEXT_USER)
            {
                _isUserInfoCompleted = true;
                // A failed user lookup stops paging, and GetMessages then ends through the failure
                // path because the Id is still empty.
                HasMore = false;
                if(User.IsValid())
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show(AppResources.WeiboGetUserInfoFailed);

                        var rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
                        if(rootFrame != null && rootFrame.CanGoBack)
                        {
                            rootFrame.GoBack();
                        }
                    });
                }
            }
            else if((int) context == CONTEXT_USERFOLLOWING)
            {
                User.IsFollowing = false;
                if(UserFollowingDelegate != null)
                {
                    UserFollowingDelegate();
                    UserFollowingDelegate = null;
                }
            }
            else if((int) context == CONTEXT_MESSAGES)
            {
                // A failed page stops paging but still advances the page index and clears the
                // loading state, just as a successful page does.
                HasMore = false;
                _pageIndex++;
                _isLoading = false;
                OnLoadingChanged(false);
            }
        }

        private void NotificationHandler(Notification notification, object cookie)
        {
            if(notification.Name.Equals("notify_weibo_expandshorturl"))
            {
                ulong weiboId = 0;
                // The sender is expected to be the message id as text, and any other sender is
                // ignored.
                if(!UInt64.TryParse(notification.Sender.ToString(), out weiboId))
                {
                    return;
                }

                // ToList takes a snapshot so that messages added on another thread do not disturb
                // the loop. Only messages whose video URL is not yet ready receive the expanded
                // URLs.
                var ms = _messages.ToList().Where(m => m.Id == weiboId);
                foreach(var m in ms)
                {
                    if(!m.IsVideoUrlReady)
                    {
                        m.SetUrls((notification.UserInfo as Dictionary<string, string>));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if(null != handler)
            {
                // Subscribers hear about the change later on the dispatcher, while the getter
                // already returns the new value.
                Deployment.Current.Dispatcher.BeginInvoke(() => handler(this,
                    new PropertyChangedEventArgs(propertyName)));
            }
        }

        private bool ShowNetworkAlert()
        {
            if(!Reachability.IsRealNetworkConnect())
            {
                MessageBox.Show(AppResources.NetworkAlertNotConnected);
                return true;
            }

            return false;
        }

        private void GetUserInfo()
        {
            var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
            // The result arrives through OnWeiboSuccess or OnWeiboFailed with CONTEXT_USER.
            weibo.GetUserInfo(0, User.NickName, this, CONTEXT_USER);
        }

        private async Task GetMessages()
        {
            // Polls every 100 ms and stops once an Id appears or the pending lookup has finished.
            while(String.IsNullOrEmpty(User.Id) && !_isUserInfoCompleted)
            {
                await Task.Delay(100);
            }
            if(!String.IsNullOrEmpty(User.Id))
            {
                var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
                // User.Id must be numeric text here, because UInt64.Parse throws otherwise.
                weibo.GetWeiboVideoMessages(_pageIndex, UInt64.Parse(User.Id), this, CONTEXT_MESSAGES);
            }
            else
            {
                // The user stays unknown: the page's loading ends as a failed one.
                OnWeiboFailed(CONTEXT_MESSAGES);
            }
        }

        private void GetUserFollowingList()
        {
            var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
            // The check is skipped when either Id is unknown or the profile is the signed-in
            // account's own, so neither callback runs and UserFollowingDelegate stays set.
            if(String.IsNullOrEmpty(weibo.Account.User.Id) || String.IsNullOrEmpty(User.Id)
                || weibo.Account.User.Id.Equals(User.Id))
            {
                return;
            }
            weibo.IsFollowedUser(
                UInt64.Parse(weibo.Account.User.Id),
                UInt64.Parse(User.Id),
                this,
                CONTEXT_USERFOLLOWING);
        }
    }
}
