/*
 * Shows one WeiboMessage, either in a list or at the top of the detail page, and IsInDetailPage
 * decides which behaviour each tap gets. In a list, taps navigate to the detail, share or user
 * page. The target's data is handed over through a static property (CurrentWeiboMessage,
 * CurrentShareContent or CurrentWeiboUser), set just before Navigate. On the detail page, repost,
 * comment and video buttons switch the enclosing Pivot to the tab given by WeiboDetailPage's
 * Index_ constants. Follow and unfollow go to the Sina client with this control as IWeiboCallback
 * plus an int context. The callbacks post back to the UI thread and clear
 * _isWaitingFollowCallback, which blocks a second request until then. Download toggles every video
 * of the message between added and cancelled, then shows a toast.
 */
using Elravex.MediaEngine;
using Elravex.MediaEngine.Primitives;
using Elravex.LanreLin.Resources;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elravex.LanreLin.Controls
{
    public partial class WeiboMessageView : UserControl, IWeiboCallback
    {
        /// <summary>
        /// These context values travel with follow and unfollow requests and come back in
        /// OnWeiboSuccess and OnWeiboFailed, which tell the two requests apart by them.
        /// </summary>
        public const int CONTEXT_FOLLOW = 1;
        public const int CONTEXT_REMOVEFOLLOW = 2;

        #region IsInDetailPage 依赖属性

        /// <summary>
        /// This is set by the host to true when the view sits on the detail page, and defaults to
        /// false. It has no change callback, so Control_Loaded reads it only once, at load.
        /// </summary>
        public bool IsInDetailPage
        {
            get { return (bool)GetValue(IsInDetailPageProperty); }
            set { SetValue(IsInDetailPageProperty, value); }
        }

        // 使用 DependencyProperty 作为 IsInDetailPage 的支持存储
        public static readonly DependencyProperty IsInDetailPageProperty =
            DependencyProperty.Register("IsInDetailPage", typeof(bool), typeof(WeiboMessageView), new PropertyMetadata(default(bool)));

        #endregion

        /// <summary>
        /// Button Tag strings are parsed to these values in Opt_Tap.
        /// </summary>
        private const int TAG_DETAILS = 1000;
        private const int TAG_MORE = 1001;
        private const int TAG_REPOST = 1002;
        private const int TAG_COMMENT = 1003;
        private const int TAG_FAVORITE = 1004;
        /// <summary>
        /// This is true from a follow or unfollow request until its callback runs on the UI thread,
        /// and Follow_Click ignores clicks meanwhile.
        /// </summary>
        private bool _isWaitingFollowCallback = false;

        public WeiboMessageView()
        {
            InitializeComponent();
        }

        private void Opt_Tap(object sender, GestureEventArgs e)
        {
            // Handling the tap keeps it from also reaching ancestor Tap handlers such as
            // LayoutRoot_Tap, which would open the detail page.
            e.Handled = true;

            WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
            if (weiboMessage == null)
            {
                return;
            }

            Button button = (Button)sender;
            int tag = 0;
            // The Tag must be a string, since it is cast before parsing. A missing Tag, a
            // non-numeric one or an unlisted number does nothing.
            if (button.Tag != null && int.TryParse((string)button.Tag, out tag))
            {
                switch (tag)
                {
                    case TAG_DETAILS:
                        // On the detail page the details button does nothing, because that page is
                        // already showing this message.
                        if (this.IsInDetailPage == false)
                        {
                            ViewModels.WeiboDetailViewModel.CurrentWeiboMessage = weiboMessage;
                            (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboDetailPage.xaml?id=" + weiboMessage.Id.ToString(), UriKind.Relative));
                        }
                        break;
                    case TAG_MORE:
                        if (this.IsInDetailPage == false)
                        {
                            // Control_Loaded already hides this button and detaches the menu on
                            // the detail page, and this check covers any tap that still arrives.
                            WeiboContextMenu.Open(e);
                        }
                        break;
                    case TAG_REPOST:
                        if (this.IsInDetailPage == false)
                        {
                            // The repost quotes the original as "//@nick: text", the same format
                            // as the comment view's repost.
                            WeiboSharePage.CurrentShareContent = new WeiboShareContent()
                            {
                                AccountType = WeiboAccountType.SinaWeibo,
                                ShareOpt = WeiboShareOpt.Repost,
                                WeiboId = weiboMessage.Id,
                                Message = "//@" + weiboMessage.User.NickName + ": " + weiboMessage.Text
                            };

                            (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboSharePage.xaml", UriKind.Relative));
                        }
                        else
                        {
                            // On the detail page, reposting switches to the page's repost tab
                            // instead of opening the share page; without a Pivot ancestor nothing
                            // happens.
                            var pivot = this.GetParentByType<Microsoft.Phone.Controls.Pivot>();
                            if (pivot == null)
                            {
                                break;
                            }

                            // The detail page's pivot indexes are its Index_ constants, here and
                            // below. Reordering its items changes which tab these buttons open.
                            pivot.SelectedIndex = WeiboDetailPage.Index_Repost;
                        }
                        break;
                    case TAG_COMMENT:
                        if (this.IsInDetailPage == false)
                        {
                            WeiboSharePage.CurrentShareContent = new WeiboShareContent()
                            {
                                AccountType = WeiboAccountType.SinaWeibo,
                                ShareOpt = WeiboShareOpt.Comment,
                                WeiboId = weiboMessage.Id
                            };

                            (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboSharePage.xaml", UriKind.Relative));
                        }
                        else
                        {
                            // This is the same in-page tab switch as repost, but to the comment
                            // tab.
                            var pivot = this.GetParentByType<Microsoft.Phone.Controls.Pivot>();
                            if (pivot != null)
                            {
                                pivot.SelectedIndex = WeiboDetailPage.Index_Comment;
                            }
                        }
                        break;
                    case TAG_FAVORITE:
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This plays only the first video, even when there are several. An AppBasePage ancestor is
        /// needed for its NavigationService.
        /// </summary>
        private void PlayButton_Click(object sender, GestureEventArgs e)
        {
            e.Handled = true;

            WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
            if (weiboMessage == null || weiboMessage.WeiboVideos == null || weiboMessage.WeiboVideos.Count == 0)
            {
                return;
            }

            var weiboVideo = weiboMessage.WeiboVideos[0];
            var page = this.GetParentByType<AppBasePage>();
            if (page != null)
            {
                MediaPlayerLoader.loadPlayer(page.NavigationService, weiboVideo.ToMediaSource());
            }
        }

        private void MoreVideoButton_Click(object sender, GestureEventArgs e)
        {
            e.Handled = true;

            // On the detail page this switches to the video tab. Elsewhere it opens the detail
            // page with Index_Video as the "index" query value, e.g. id 42 gives "?id=42&index="
            // followed by that constant.
            if (this.IsInDetailPage)
            {
                var pivot = this.GetParentByType<Microsoft.Phone.Controls.Pivot>();
                if (pivot != null)
                {
                    pivot.SelectedIndex = WeiboDetailPage.Index_Video;
                }
            }
            else
            {
                var weiboMessage = this.DataContext as WeiboMessage;
                if (weiboMessage != null)
                {
                    ViewModels.WeiboDetailViewModel.CurrentWeiboMessage = weiboMessage;
                    (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboDetailPage.xaml?id=" + weiboMessage.Id.ToString() + "&index=" + WeiboDetailPage.Index_Video, UriKind.Relative));
                }
            }
        }

        private void Follow_Click(object sender, RoutedEventArgs e)
        {
            // This drops the click while a request is pending; the flag is cleared only inside the
            // callbacks.
            if (_isWaitingFollowCallback)
            {
                return;
            }

            WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
            if (weiboMessage == null)
            {
                return;
            }

            // The flag is raised before the request, so a quick second click is ignored even if
            // the client calls back right away.
            _isWaitingFollowCallback = true;
            // The user's current IsFollowing picks the direction, and the context constant tells
            // the callback which toast and state to apply.
            if (weiboMessage.User.IsFollowing)
            {
                // A null or empty user id is sent as 0; otherwise the string is parsed as an
                // unsigned 64-bit number, e.g. "12345" gives 12345.
                WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo).UnfollowUser(string.IsNullOrEmpty(weiboMessage.User.Id) ? 0 : ulong.Parse(weiboMessage.User.Id), weiboMessage.User.NickName, this, CONTEXT_REMOVEFOLLOW);
            }
            else
            {
                WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo).FollowUser(string.IsNullOrEmpty(weiboMessage.User.Id) ? 0 : ulong.Parse(weiboMessage.User.Id), weiboMessage.User.NickName, this, CONTEXT_FOLLOW);
            }
        }

        /// <summary>
        /// This toggles downloads for every video of the message. It is an async void event
        /// handler, so the awaited calls run one after another on the UI context.
        /// </summary>
        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
            if (weiboMessage == null || weiboMessage.WeiboVideos == null || weiboMessage.WeiboVideos.Count == 0)
            {
                return;
            }

            string toastText = null;
            bool isChanged = false;
            // The message-level HasDownloading picks one direction for all videos: cancel each
            // video that has a download, or add each video that lacks one.
            if (weiboMessage.HasDownloading)
            {
                foreach (var weiboVideo in weiboMessage.WeiboVideos)
                {
                    if (weiboVideo.HasDownloading)
                    {
                        isChanged = true;
                        // This removes the download linked to this video through its Downloading
                        // property.
                        await ViewModels.DownloadingViewModel.Current.DeleteDownload(weiboVideo.Downloading);
                    }
                }
                // The toast is shown only if at least one video actually changed.
                if (isChanged)
                {
                    toastText = AppResources.DownloadCancelSuccess;
                }
            }
            else
            {
                foreach (var weiboVideo in weiboMessage.WeiboVideos)
                {
                    if (weiboVideo.HasDownloading == false)
                    {
                        isChanged = true;
                        // The page URL is used as the source, or the short URL when the page URL
                        // is empty. A video not parsed yet has no address and no title: the
                        // download parses its page and takes both from there.
                        await ViewModels.DownloadingViewModel.Current.AddDownload(weiboVideo.VideoUrl, weiboVideo.Title ?? string.Empty, string.IsNullOrEmpty(weiboVideo.PageUrl) ? weiboVideo.ShortUrl : weiboVideo.PageUrl, MediaSourceSubType.WeiboVideo);
                    }
                }
                if (isChanged)
                {
                    toastText = AppResources.DownloadAddSuccess;
                }
            }
            // This runs after every add or delete, even when nothing changed, so the message's
            // download state is recomputed from the current downloads.
            weiboMessage.AssociateDownloading();
            if (toastText != null)
            {
                AppBasePage page = this.GetParentByType<AppBasePage>();
                if (page != null)
                {
                    page.ShowToast(toastText, 3000);
                }
            }
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // On the detail page the More button is hidden and the context menu is detached by
            // clearing its Owner, so neither can open it there.
            MoreOptButton.Visibility = this.IsInDetailPage ? Visibility.Collapsed : Visibility.Visible;
            if (this.IsInDetailPage)
            {
                WeiboContextMenu.Owner = null;
            }
        }

        #region IWeiboCallback 接口实现

        /// <summary>
        /// The context must be null or a boxed int, since it is unboxed to int. The UI work and the
        /// reset of _isWaitingFollowCallback are posted through the Dispatcher, so they run on the
        /// UI thread whichever thread the client calls back on.
        /// </summary>
        public void OnWeiboSuccess(object result, object context)
        {
            if (context == null)
            {
                return;
            }

            if ((int)context == CONTEXT_FOLLOW)
            {
                Dispatcher.BeginInvoke(() => 
                {
                    AppBasePage page = this.GetParentByType<AppBasePage>();
                    if (page != null)
                    {
                        page.ShowToast(AppResources.WeiboFollowSuccess, 3000);
                    }

                    WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
                    if (weiboMessage == null)
                    {
                        return;
                    }
                    // Updating the bound user's IsFollowing makes the next Follow_Click send the
                    // opposite request.
                    weiboMessage.User.IsFollowing = true;
                    _isWaitingFollowCallback = false;
                });
            }
            else if ((int)context == CONTEXT_REMOVEFOLLOW)
            {
                Dispatcher.BeginInvoke(() => 
                {
                    AppBasePage page = this.GetParentByType<AppBasePage>();
                    if (page != null)
                    {
                        page.ShowToast(AppResources.WeiboCancelFollowSuccess, 3000);
                    }

                    WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
                    if (weiboMessage == null)
                    {
                        return;
                    }
                    weiboMessage.User.IsFollowing = false;
                    _isWaitingFollowCallback = false;
                });
            }
        }

        /// <summary>
        /// A failure shows a toast and clears the pending flag but leaves IsFollowing unchanged, so
        /// a retry sends the same request again.
        /// </summary>
        public void OnWeiboFailed(object context)
        {
            if (context == null)
            {
                return;
            }

            if ((int)context == CONTEXT_FOLLOW)
            {
                Dispatcher.BeginInvoke(() => 
                {
                    AppBasePage page = this.GetParentByType<AppBasePage>();
                    if (page != null)
                    {
                        page.ShowToast(AppResources.WeiboFollowFailed, 3000);
                    }
                    _isWaitingFollowCallback = false;
                });
            }
            else if ((int)context == CONTEXT_REMOVEFOLLOW)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    AppBasePage page = this.GetParentByType<AppBasePage>();
                    if (page != null)
                    {
                        page.ShowToast(AppResources.WeiboCancelFollowFailed, 3000);
                    }
                    _isWaitingFollowCallback = false;
                });
            }
        }

        #endregion

        private void LayoutRoot_Tap(object sender, GestureEventArgs e)
        {
            // On the detail page a tap on the body does nothing; elsewhere it opens this message's
            // detail page.
            if (this.IsInDetailPage)
            {
                return;
            }

            var weiboMessage = this.DataContext as WeiboMessage;
            if (weiboMessage != null)
            {
                ViewModels.WeiboDetailViewModel.CurrentWeiboMessage = weiboMessage;
                (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboDetailPage.xaml?id=" + weiboMessage.Id.ToString(), UriKind.Relative));
            }
        }

        private void OriginalContent_Tap(object sender, GestureEventArgs e)
        {
            // Only on the detail page does a tap on the quoted original open that original's own
            // detail page. Elsewhere the tap is left unhandled so it can bubble to LayoutRoot_Tap.
            if (this.IsInDetailPage)
            {
                e.Handled = true;
                WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
                if (weiboMessage != null && weiboMessage.RetweetedWeiboMessage != null)
                {
                    ViewModels.WeiboDetailViewModel.CurrentWeiboMessage = weiboMessage.RetweetedWeiboMessage;
                    (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboDetailPage.xaml?id=" + weiboMessage.RetweetedWeiboMessage.Id.ToString(), UriKind.Relative));
                }
            }
        }

        private void AvatarButton_Tap(object sender, GestureEventArgs e)
        {
            e.Handled = true;

            var weiboContent = this.DataContext as WeiboContent;
            if (weiboContent == null || weiboContent.User == null)
            {
                return;
            }

            // Inside a WeiboUserPage the avatar tap does nothing. Elsewhere it stores the user in
            // the static property and opens the user page.
            var weiboUserPage = this.GetParentByType<WeiboUserPage>();
            if (weiboUserPage != null)
            {
                return;
            }

            ViewModels.WeiboUserViewModel.CurrentWeiboUser = weiboContent.User;
            (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboUserPage.xaml", UriKind.Relative));
        }
    }
}
