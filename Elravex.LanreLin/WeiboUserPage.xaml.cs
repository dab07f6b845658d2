/*
 * Shows a Sina Weibo user's profile and message list through a WeiboUserViewModel and lets the
 * user follow or unfollow that user. The follow button stays disabled while
 * _isWaitingFollowCallback is set, both during the relationship lookup and during a follow
 * request; InitAppBar redraws the bar after each change. On navigation the page wires the view
 * model's loading event to the progress indicator and applies an optional name from the query
 * string. It then leaves if the view model is invalid, or otherwise loads data once. Follow
 * results come back through the IWeiboCallback methods, which tell them apart by an integer
 * context.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.LanreLin.Resources;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.LanreLin.ViewModels;
using Elravex.Utils;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Elravex.LanreLin
{
    /// <summary>
    /// 微博用户页面
    /// </summary>
    public partial class WeiboUserPage : AppBasePage, IWeiboCallback 
    {
        private WeiboUserViewModel _viewModel = null;

        /// <summary>
        /// Context values passed with follow requests and checked in the callbacks to tell follow
        /// results from unfollow results.
        /// </summary>
        public const int CONTEXT_FOLLOW = 1;
        public const int CONTEXT_REMOVEFOLLOW = 2;

        /// <summary>
        /// Starts as true, which keeps the follow button disabled until GetUserFollowingCompleted
        /// clears it.
        /// </summary>
        private bool _isWaitingFollowCallback = true;

        public WeiboUserPage()
        {
            InitializeComponent();
            if (WeiboUserViewModel.CurrentWeiboUser != null)
            {//进入用户详细信息页面
                var account = WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo).Account;
                // When the current user's Id differs from the logged-in account's Id, the flag is
                // cleared at once and the button starts enabled.
                if (!WeiboUserViewModel.CurrentWeiboUser.Id.Equals(account.User.Id))
                {//查看其他用户信息页面，无需等待callback
                    _isWaitingFollowCallback = false;
                }
            }
            _viewModel = new WeiboUserViewModel();
            // GetUserFollowingCompleted is handed to the view model as its completion delegate
            // before the view model becomes the DataContext.
            _viewModel.UserFollowingDelegate = new WeiboUserViewModel.GetUserFollowingCompletedDelegate(GetUserFollowingCompleted);
            this.DataContext = _viewModel;
            InitAppBar();
        }
        /// <summary>
        /// 获取用户关系完成
        /// </summary>
        public void GetUserFollowingCompleted()
        {
            // Queued onto the UI thread because it changes the application bar.
            Dispatcher.BeginInvoke(() =>
            {
                //重刷AppBar
                _isWaitingFollowCallback = false;
                InitAppBar();
            });
        }

        private void InitAppBar()
        {
            // Button 0 is refresh, button 1 is follow and menu item 0 is back-home. This runs
            // after every state change to resync their text, icon and enabled state.
            var appbarRefresh = base.ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            if (appbarRefresh != null)
                appbarRefresh.Text = AppResources.RefreshName;
            var appbarFollow = base.ApplicationBar.Buttons[1] as ApplicationBarIconButton;
            if (appbarFollow != null)
            {
                // Text and icon both depend on the current IsFollowing value, so the button always
                // offers the opposite action.
                appbarFollow.Text = _viewModel.User.IsFollowing ? AppResources.WeiboOptCancelFollow : AppResources.WeiboOptFollow;
                appbarFollow.IconUri = _viewModel.User.IsFollowing ? new Uri("/Assets/AppBar/unfollow.png", UriKind.Relative) : new Uri("/Assets/AppBar/follow.png", UriKind.Relative);
                appbarFollow.IsEnabled = !_isWaitingFollowCallback;
            }
            var appbarBack = base.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem;
            if(appbarBack!=null)
                appbarBack.Text = AppResources.WeiboOptBackHome;
        }

        #region override method

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Unsubscribed here and resubscribed in OnNavigatedTo, so the handler is attached once
            // and only while the page is shown.
            _viewModel.LoadingEventHandler -= _viewModel_LoadingEventHandler;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _viewModel.LoadingEventHandler += _viewModel_LoadingEventHandler;

            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New
                && NavigationContext.QueryString.ContainsKey("name"))
            {
                string name = NavigationContext.QueryString["name"];
                // Removed once read so that returning to the page does not apply the name again.
                NavigationContext.QueryString.Remove("name");
                if (!string.IsNullOrEmpty(name))
                {//设置用户昵称
                    _viewModel.SetUserName(name);
                }
            }
            
            // An invalid view model leaves nothing to show, so the page goes back.
            if (!_viewModel.IsValid())
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                return;
            }
            // Loads only on the first arrival; returning to the page keeps the data already
            // loaded.
            if (!_viewModel.IsLoaded)
            {//初始化加载数据
                _viewModel.LoadData();
            }
        }

        #endregion

        #region event callback

        private void _viewModel_LoadingEventHandler(bool loading)
        {
            SetProgress(loading);
        }

        private void AppBarBackHome_Click(object sender, EventArgs e)
        {
            JournalEntry entry = null;
            // The first BackStack entry is the most recent page. Entries are removed until a home
            // or main page is on top, compared case-insensitively, and then GoBack lands there. If
            // none matches, the stack empties and the CanGoBack check skips GoBack.
            while ((entry = this.NavigationService.BackStack.FirstOrDefault()) != null)
            {
                if (entry.Source.OriginalString.ToLower().Contains("weibohomepage.xaml")
                    || entry.Source.OriginalString.ToLower().Contains("mainpage.xaml"))
                {
                    break;
                }
                else
                {
                    this.NavigationService.RemoveBackEntry();
                }
            }
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }

        private void AppBarRefresh_Click(object sender, EventArgs e)
        {
            _viewModel.RefreshData();
        }

        private void AppBarFollow_Click(object sender, EventArgs e)
        {
            // Ignores taps while a lookup or follow request is still pending.
            if (_isWaitingFollowCallback)
                return;
            _isWaitingFollowCallback = true;
            // Redrawn immediately so the button is disabled before the request starts.
            InitAppBar();
            if (_viewModel.User.IsFollowing)
            {//取消关注
                // An empty Id is sent as 0; otherwise the Id string is parsed as an unsigned
                // number.
                WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo)
                    .UnfollowUser(string.IsNullOrEmpty(_viewModel.User.Id) ? 0 : ulong.Parse(_viewModel.User.Id), _viewModel.User.NickName,
                    this,
                    CONTEXT_REMOVEFOLLOW);
            }
            else
            {//关注
                WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo)
                    .FollowUser(string.IsNullOrEmpty(_viewModel.User.Id) ? 0 : ulong.Parse(_viewModel.User.Id), _viewModel.User.NickName,
                    this,
                    CONTEXT_FOLLOW);
            }
        }

        /// <summary>
        /// 列表项点击
        /// </summary>
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var weibo = e.AddedItems[0] as WeiboMessage;
                if (weibo != null)
                {
                    //显示微博详细信息
                    WeiboDetailViewModel.CurrentWeiboMessage = weibo;
                    // The message is passed through the static field, and its id through the query
                    // string.
                    NavigationService.Navigate(new Uri("/WeiboDetailPage.xaml?id=" + weibo.Id.ToString(), UriKind.Relative));
                    var list = sender as LongListSelector;
                    if (list != null)
                        list.SelectedItem = null;
                }
            }
        }

        /// <summary>
        /// 列表滚动事件
        /// </summary>
        private void List_ItemRealized(object sender, Microsoft.Phone.Controls.ItemRealizationEventArgs e)
        {
            // Realizing the footer means the list has scrolled to its end, which loads more
            // messages. This happens only for WeiboList and only after the first load has
            // finished.
            if (e.ItemKind == LongListSelectorItemKind.ListFooter)
            {
                Log.LogValue = "List_ItemRealized ListFooter";
                if (sender == this.WeiboList && _viewModel.IsLoaded)
                {
                    _viewModel.LoadData();
                    return;
                }
            }
        }

        #endregion

        #region IWeiboCallback

        public void OnWeiboSuccess(object result, object context)
        {
            // A null context is ignored, and context values other than the two constants match
            // neither branch and change nothing.
            if (context == null)
                return;
            if ((int)context == CONTEXT_FOLLOW)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboFollowSuccess, 3000);
                    // IsFollowing is updated locally instead of reloading the user, and the bar is
                    // redrawn to offer the opposite action.
                    this._viewModel.User.IsFollowing = true;
                    _isWaitingFollowCallback = false;
                    InitAppBar();
                });
            }
            else if ((int)context == CONTEXT_REMOVEFOLLOW)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboCancelFollowSuccess, 3000);
                    this._viewModel.User.IsFollowing = false;
                    _isWaitingFollowCallback = false;
                    InitAppBar();
                });
            }
        }

        public void OnWeiboFailed(object context)
        {
            if (context == null)
                return;
            // On failure IsFollowing keeps its old value and the button is re-enabled so the user
            // can retry.
            if ((int)context == CONTEXT_FOLLOW)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboFollowFailed, 3000);
                    _isWaitingFollowCallback = false;
                    InitAppBar();
                });
            }
            else if ((int)context == CONTEXT_REMOVEFOLLOW)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboCancelFollowFailed, 3000);
                    _isWaitingFollowCallback = false;
                    InitAppBar();
                });
            }
        }

        #endregion
    }
}
