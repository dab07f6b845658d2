/*
 * Code-behind for a page that shows one Weibo message in a pivot with four items: the main body,
 * videos, comments and reposts. The view model holds the message and its lists. Comments and
 * reposts load the first time their item is shown, and more load when a list's footer is realized.
 * InitAppBar rebuilds the application bar on each pivot change, video selection change and
 * successful favorite callback. Favorite toggling goes through the Sina Weibo instance with this
 * page as its IWeiboCallback, and the callbacks are queued onto the UI thread through Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.LanreLin.Controls;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Model;
using Elravex.Model;
using Elravex.Social.Weibo.Base;

namespace Elravex.LanreLin
{
    public partial class WeiboDetailPage : AppBasePage, IWeiboCallback
    {
        /// <summary>
        /// These positions are compared with WeiboPivot.SelectedIndex, so they assume the pivot's
        /// items are declared in this order.
        /// </summary>
        public const int Index_MainBody = 0;
        public const int Index_Video = 1;
        public const int Index_Comment = 2;
        public const int Index_Repost = 3;

        /// <summary>
        /// Passed as the context argument of the favorite requests and handed back to
        /// OnWeiboSuccess and OnWeiboFailed, which branch on it; the two values must stay distinct.
        /// </summary>
        public const int CONTEXT_FAVORITE = 1;
        public const int CONTEXT_REMOVEFAVORITE = 2;

        /// <summary>
        /// Set when a favorite or remove-favorite request is sent and cleared only inside the
        /// callbacks; until a callback arrives, further taps on the favorite button are ignored.
        /// </summary>
        private bool _isWaitingFavoriteCallback = false;

        WeiboDetailViewModel _viewModel;
        public WeiboDetailViewModel ViewModel { get { return _viewModel; } } 



        // 构造函数
        public WeiboDetailPage()
        {
            InitializeComponent();

            // A fresh view model per page instance; setting it as DataContext lets the XAML
            // bindings resolve against it.
            _viewModel = new WeiboDetailViewModel();
            DataContext = _viewModel;
        }

        /// <summary>
        /// Picks a bar type and localized labels for the current pivot item; the texts and
        /// menuItems arrays are positional and go through Localize in that order. On the main body
        /// the fourth label shows cancel-favorite when Message.IsFavorited is true, and favorite
        /// when it is false or Message is null.
        /// </summary>
        public void InitAppBar()
        {
            int index = WeiboPivot.SelectedIndex;

            MainAppBarType type=MainAppBarType.None;
            string[] texts=null;
            string[] menuItems = null;
            if (index == Index_MainBody)
            {
                type = MainAppBarType.Weibo_Page_MainBody;
                texts = new string[] { AppResources.RefreshName, AppResources.WeiboOptComment, AppResources.WeiboOptRepost,
                _viewModel.Message!=null&&_viewModel.Message.IsFavorited? AppResources.WeiboOptCancelFavorite: AppResources.WeiboOptFavorite };
                menuItems = new string[] { AppResources.WeiboOptBackHome };
            }
            else if (index == Index_Comment)
            {
                type = MainAppBarType.Weibo_Page_Comment;
                texts = new string[] { AppResources.RefreshName, AppResources.WeiboOptComment };
                menuItems = new string[] { AppResources.WeiboOptBackHome };
            }
            else if(index==Index_Repost)
            {
                type= MainAppBarType.Weibo_Page_Repost;
                texts = new string[] { AppResources.RefreshName,AppResources.WeiboOptRepost };
                menuItems = new string[] { AppResources.WeiboOptBackHome };
            }
            else if (index == Index_Video)
            {
                // The video item has two bars: select mode offers only download and cancel
                // download, and it has no menu items because menuItems stays null.
                if (WeiboVideoList.IsSelectionEnabled)
                {
                    type = MainAppBarType.Weibo_Page_Video_SelectMode;
                    texts = new string[] { AppResources.WeiboOptDownload, AppResources.WeiboOptCancelDownload };
                }
                else
                {
                    type = MainAppBarType.Weibo_Page_Video;
                    texts = new string[] { AppResources.RefreshName, AppResources.EditName };
                    menuItems = new string[] { AppResources.WeiboOptBackHome };
                }
            }

            if (type != MainAppBarType.None)
            {
                // The resource key is the enum name, for example "Weibo_Page_Comment"; if that
                // resource is not an ApplicationBar, the cast yields null and localization is
                // skipped.
                ApplicationBar = Resources[type.ToString()] as ApplicationBar;
                if (ApplicationBar != null)
                {
                    Localize(ApplicationBar, texts, menuItems);
                }
            }

            // Each button is enabled only when it would act on something. Selecting one
            // downloading and one idle video enables both; selecting only downloading videos
            // enables cancel alone. Buttons[0] and Buttons[1] are taken to be download and cancel,
            // in the same order as the texts above.
            if (type == MainAppBarType.Weibo_Page_Video_SelectMode)
            {
                bool hasDownloadingSelected = false;
                bool hasDownloadableSelected = false;
                foreach (WeiboVideo video in WeiboVideoList.SelectedItems)
                {
                    if (video.HasDownloading) hasDownloadingSelected = true;
                    else hasDownloadableSelected = true;
                }

                ApplicationBarIconButton appBarDownloadBtn = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
                appBarDownloadBtn.IsEnabled = hasDownloadableSelected;

                ApplicationBarIconButton appBarCancelDownloadBtn = ApplicationBar.Buttons[1] as ApplicationBarIconButton;
                appBarCancelDownloadBtn.IsEnabled = hasDownloadingSelected;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Pairs with the subscription in OnNavigatedTo, so returning to the page does not
            // attach the handler twice.
            _viewModel.LoadingEventHandler -= _viewModel_LoadingEventHandler;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            _viewModel.LoadingEventHandler += _viewModel_LoadingEventHandler;

            // If the view model reports an invalid state, the page leaves at once; with no back
            // entry it stays. The handler is already attached at this point, and OnNavigatedFrom
            // detaches it.
            if (!_viewModel.IsValid())
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                return;
            }

            // Honoured only on a fresh navigation, and the key is removed after it is read. For
            // example, "?index=2" selects the comments item, which leads Pivot_SelectionChanged to
            // load comments. A non-numeric value is ignored and the default item stays.
            if (e.NavigationMode == NavigationMode.New && NavigationContext.QueryString.ContainsKey("index"))
            {
                string indexStr=NavigationContext.QueryString["index"];
                NavigationContext.QueryString.Remove("index");
                int index = 0;
                if (int.TryParse(indexStr, out index))
                {
                    WeiboPivot.SelectedIndex = index;
                }
            }
        }

        void _viewModel_LoadingEventHandler(bool loading)
        {
            // Forwards the view model's loading flag to the page's progress indicator.
            SetProgress(loading);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // On the video item, Back first leaves selection mode instead of leaving the page.
            if (WeiboPivot.SelectedIndex == Index_Video && WeiboVideoList.IsSelectionEnabled)
            {
                e.Cancel = true;
                WeiboVideoList.IsSelectionEnabled = false;
            }
            else
            {
                base.OnBackKeyPress(e);
            }
        }

        /// <summary>
        /// Entering or leaving select mode swaps between the two video bars.
        /// </summary>
        private void WeiboVideoList_IsSelectionEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            InitAppBar();
        }

        /// <summary>
        /// Re-evaluates which download buttons are enabled for the new selection.
        /// </summary>
        private void WeiboVideoList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InitAppBar();
        }

        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Pivot pivot = sender as Pivot;
            if (pivot == null) return;

            // Leaving the video item drops select mode, so coming back shows the normal video bar;
            // InitAppBar below then builds the bar for the new item.
            if (WeiboVideoList.IsSelectionEnabled)
            {
                WeiboVideoList.IsSelectionEnabled = false;
            }

            InitAppBar();
            if (pivot.SelectedIndex == Index_MainBody)
            {
                
            }
            else if (pivot.SelectedIndex == Index_Video)
            {
                
            }
            else if (pivot.SelectedIndex == Index_Comment && !_viewModel.IsCommentLoaded)
            {
                _viewModel.LoadComments();
            }
            else if (pivot.SelectedIndex == Index_Repost && !_viewModel.IsRepostLoaded)
            {
                _viewModel.LoadReposts();
            }
        }

        private void WeiboCommentList_ItemRealized(object sender, ItemRealizationEventArgs e)
        {
            // A realized footer means the user scrolled to the list's end. This is gated on
            // IsCommentLoaded so that a footer appearing before the first load does not start a
            // second request alongside the one from Pivot_SelectionChanged.
            if (e.ItemKind == LongListSelectorItemKind.ListFooter && _viewModel.IsCommentLoaded)
            {
                Utils.Log.LogValue = "WeiboCommentList_ItemRealized ListFooter";
                _viewModel.LoadComments();
            }
        }

        private void WeiboRepostList_ItemRealized(object sender, ItemRealizationEventArgs e)
        {
            // Same footer paging as the comment list, gated on IsRepostLoaded.
            if (e.ItemKind == LongListSelectorItemKind.ListFooter && _viewModel.IsRepostLoaded)
            {
                Utils.Log.LogValue = "WeiboRepostList_ItemRealized ListFooter";
                _viewModel.LoadReposts();
            }
        }

        /// <summary>
        /// Pops back-stack entries until the top one is the Weibo home page or the main page
        /// (matched without regard to case), then goes back to it. If neither is found, the stack
        /// is emptied, CanGoBack is false, and the page stays with no history.
        /// </summary>
        private void AppBarBackHome_Click(object sender, EventArgs e)
        {
            JournalEntry entry = null;
            while ((entry=NavigationService.BackStack.FirstOrDefault())!=null)
            {
                if (entry.Source.OriginalString.ToLower().Contains("weibohomepage.xaml")
                    || entry.Source.OriginalString.ToLower().Contains("mainpage.xaml"))
                {
                    break;
                }
                NavigationService.RemoveBackEntry();
            }
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void AppBarRefresh_Click(object sender, EventArgs e)
        {
            int index = WeiboPivot.SelectedIndex;
            if (index == Index_MainBody)
            {
                // Clearing and then restoring DataContext makes the message view rebind and redraw
                // the same message object; nothing is fetched here.
                CurrentWeiboMessageView.DataContext = null;
                CurrentWeiboMessageView.DataContext = _viewModel.Message;
            }
            else if (index == Index_Video)
            {
                _viewModel.RefreshVideos();
            }
            else if (index == Index_Comment && _viewModel.IsCommentLoaded)
            {
                _viewModel.RefreshComments();
            }
            else if (index == Index_Repost && _viewModel.IsRepostLoaded)
            {
                _viewModel.RefreshReposts();
            }
        }

        private void AppBarComment_Click(object sender, EventArgs e)
        {
            // Share parameters travel to WeiboSharePage through its static CurrentShareContent,
            // which must be set before navigating; the account is always Sina.
            WeiboSharePage.CurrentShareContent = new WeiboShareContent()
            {
                AccountType = WeiboAccountType.Sina,
                ShareOpt = WeiboShareOpt.Repost_Comment,
                WeiboId = _viewModel.Message.Id
            };
            NavigationService.Navigate(new Uri("/WeiboSharePage.xaml", UriKind.Relative));
        }

        private void AppBarRepost_Click(object sender, EventArgs e)
        {
            WeiboSharePage.CurrentShareContent = new WeiboShareContent()
            {
                AccountType = WeiboAccountType.Sina,
                ShareOpt = WeiboShareOpt.Repost,
                WeiboId = _viewModel.Message.Id,
                Message = "//@" + _viewModel.Message.User.NickName + ": " + _viewModel.Message.Text
            };
            NavigationService.Navigate(new Uri("/WeiboSharePage.xaml", UriKind.Relative));
        }

        private void AppBarFavorite_Click(object sender, EventArgs e)
        {
            // Drops repeated taps while a favorite request is still pending.
            if (_isWaitingFavoriteCallback)
            {
                System.Diagnostics.Debug.WriteLine("Cancel AppBarFavorite_Click due to wait favorite callback");
                return;
            }
            _isWaitingFavoriteCallback = true;
            // Chooses the request from the current IsFavorited value; the flag itself changes only
            // in OnWeiboSuccess.
            if (_viewModel.Message.IsFavorited)
            {
                WeiboFactory.GetInstance(WeiboAccountType.Sina)
                    .RemoveFavorite(_viewModel.Message.Id, this, CONTEXT_REMOVEFAVORITE);
            }
            else
            {
                WeiboFactory.GetInstance(WeiboAccountType.Sina)
                    .Favorite(_viewModel.Message.Id, this, CONTEXT_FAVORITE);
            }
        }

        private void AppBarEdit_Click(object sender, EventArgs e)
        {
            // Turns on multi-select; the bar switches through
            // WeiboVideoList_IsSelectionEnabledChanged.
            WeiboVideoList.IsSelectionEnabled = true;
        }

        private async void AppBarDownload_Click(object sender, EventArgs e)
        {
            bool hasAnySuccess = false;

            if (WeiboVideoList.SelectedItems.Count > 0)
            {
                // Each selected video that is not already downloading is queued in turn, one await
                // at a time. The page URL is passed as the source reference, falling back to the
                // short URL when the page URL is empty.
                foreach (WeiboVideo video in WeiboVideoList.SelectedItems)
                {
                    if (video.HasDownloading) continue;
                    hasAnySuccess = true;
                    bool result = await DownloadingViewModel.Current.AddDownload(video.VideoUrl, video.Title,
                        string.IsNullOrEmpty(video.PageUrl) ? video.ShortUrl : video.PageUrl,
                        Elravex.MediaEngine.Primitives.MediaSourceSubType.Weibo);
                }
            }

            // Reloads the videos so their download state is current, then clears the selection.
            _viewModel.RefreshVideos();
            WeiboVideoList.SelectedItems.Clear();

            if (hasAnySuccess) ShowToast(AppResources.DownloadAddSuccess, 3000);
        }

        private async void AppBarCancelDownload_Click(object sender, EventArgs e)
        {
            bool hasAnySuccess = false;
            if (WeiboVideoList.SelectedItems.Count > 0)
            {
                foreach (WeiboVideo video in WeiboVideoList.SelectedItems)
                {
                    // Only videos with a download in progress have something to delete.
                    if (!video.HasDownloading) continue;

                    hasAnySuccess = true;
                    await DownloadingViewModel.Current.DeleteDownload(video.Downloading);
                }
            }

            _viewModel.RefreshVideos();
            WeiboVideoList.SelectedItems.Clear();

            if(hasAnySuccess) ShowToast(AppResources.DownloadCancelSuccess, 3000);
        }

        #region IWeiboCallback
        /// <summary>
        /// The context is cast to int, so it must be one of the CONTEXT_ values or null; null is
        /// ignored. The UI work is queued through Dispatcher.BeginInvoke onto the page's thread.
        /// </summary>
        public void OnWeiboSuccess(object result, object context)
        {
            if (context == null) return;
            if ((int)context == CONTEXT_FAVORITE)
            {
                Dispatcher.BeginInvoke(() =>
                    {
                        ShowToast(AppResources.WeiboFavoriteSuccess, 3000);
                        // Records the new state locally and rebuilds the bar so the fourth
                        // button's label flips.
                        _viewModel.Message.IsFavorited = true;
                        _isWaitingFavoriteCallback = false;
                        InitAppBar();
                    });
            }
            else if ((int)context == CONTEXT_REMOVEFAVORITE)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboCancelFavoriteSuccess, 3000);
                    _viewModel.Message.IsFavorited = false;
                    _isWaitingFavoriteCallback = false;
                    InitAppBar();
                });
            }
        }

        /// <summary>
        /// On failure, IsFavorited is left unchanged and only the pending flag is cleared; the bar
        /// is not rebuilt because its label has not changed.
        /// </summary>
        public void OnWeiboFailed(object context)
        {
            if (context == null) return;
            if ((int)context == CONTEXT_FAVORITE)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboFavoriteFailed, 3000);
                    _isWaitingFavoriteCallback = false;
                });
            }
            else if ((int)context == CONTEXT_REMOVEFAVORITE)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ShowToast(AppResources.WeiboCancelFavoriteFailed, 3000);
                    _isWaitingFavoriteCallback = false;
                });
            }
        }
        #endregion
    }
}
