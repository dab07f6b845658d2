/*
 * Lets the user compose and send a Sina Weibo post, repost, comment or comment reply. The target
 * comes from a static hand-off field or, failing that, from the navigation query string. On load
 * the page sends an unauthorized user to the binding page; otherwise it sets the title, fills in
 * the text and shows an attached image. Typing recomputes the remaining count. The send button
 * checks that count, the network and a sending flag, then calls the matching Weibo method with the
 * page itself as callback. The callbacks return to the UI thread and either go back after a
 * success toast or allow another send after a failure.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.LanreLin.Resources;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Utils.Statistic;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Elravex.LanreLin
{
    /// <summary>
    /// 分享/转发页面
    /// </summary>
    public partial class WeiboSharePage : AppBasePage, IWeiboCallback
    {
        /// <summary>
        /// Hand-off slot set before navigating here; the constructor takes it and clears it, so
        /// each value is consumed by at most one page instance.
        /// </summary>
        public static WeiboShareContent CurrentShareContent = null;

        private WeiboShareContent _shareContent = null;
        private bool _hasImage = false;
        /// <summary>
        /// Set to true only for a plain post, so that OnWeiboSuccess logs the share statistic once
        /// and then resets it to null.
        /// </summary>
        private bool? _isShare = null;

        /// <summary>
        /// Blocks a second send while one is in flight; only OnWeiboFailed clears it.
        /// </summary>
        private bool _isSending = false;

        /// <summary>
        /// The default "140" matches the count for empty text, which is the full allowance.
        /// </summary>
        public static readonly DependencyProperty WordCountProperty = DependencyProperty.Register("WordCount",
            typeof(string),
            typeof(WeiboSharePage),
            new PropertyMetadata("140"));

        public WeiboSharePage()
        {
            InitializeComponent();
            // Copied and then cleared so that a later page created without a fresh hand-off does
            // not pick up stale content.
            _shareContent = CurrentShareContent;
            CurrentShareContent = null;

            // Button 0 of the application bar is the send button; its text comes from the
            // localized resources.
            var appBarSend = base.ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            if(appBarSend!=null)
                appBarSend.Text = AppResources.WeiboOptSend;
        }

        /// <summary>
        /// 剩余字数
        /// </summary>
        public string WordCount
        {
            get { return (string)GetValue(WordCountProperty); }
            set { SetValue(WordCountProperty, value); }
        }

        /// <summary>
        /// 是否显示图片
        /// </summary>
        public Visibility IsImageVisibility
        {
            get
            {
                // Visible only when a path is set and the file exists, the same test Page_Loaded
                // applies before loading the image.
                return (_shareContent != null && !string.IsNullOrEmpty(_shareContent.ImagePath) && File.Exists(_shareContent.ImagePath)) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// 微博附件图片路径
        /// </summary>
        public string ImagePath
        {
            get
            {
                // Returns an empty string rather than null when there is no content or no path.
                if (_shareContent == null || string.IsNullOrEmpty(_shareContent.ImagePath))
                {
                    return string.Empty;
                }
                else
                {
                    return _shareContent.ImagePath;
                }
            }
        }

        #region override method

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
            {//初次进入页面
                // Content from the static hand-off takes precedence; the query string is read only
                // when nothing was handed over.
                if (_shareContent == null)
                {
                    if (NavigationContext.QueryString.Keys.Contains("text"))
                    {//发送微博直接进入
                        _shareContent = new WeiboShareContent();
                        _shareContent.AccountType = WeiboAccountType.SinaWeibo;
                        _shareContent.ShareOpt = WeiboShareOpt.Post;
                        _shareContent.Message = NavigationContext.QueryString["text"];
                        // Query keys are removed once read so they are not applied a second time.
                        NavigationContext.QueryString.Remove("text");

                        if (NavigationContext.QueryString.Keys.Contains("image"))
                        {//分享图片地址
                            // The image path arrives URL-escaped in the query and is unescaped
                            // before use.
                            _shareContent.ImagePath = Uri.UnescapeDataString(NavigationContext.QueryString["image"]);
                            NavigationContext.QueryString.Remove("image");
                        }
                    }
                    else
                    {//异常跳转进入
                        // With neither a hand-off nor a text parameter there is nothing to send,
                        // so the page leaves.
                        if (NavigationService.CanGoBack)
                            NavigationService.GoBack();
                        return;
                    }

                }
            }
            else
            {//返回进入
                // When returning here, for example from the binding page that Page_Loaded opens,
                // the page leaves unless the account is now authorized and content exists.
                var weibo = WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo);
                if (!weibo.Account.IsAuthorized || _shareContent == null)
                {
                    if (NavigationService.CanGoBack)
                        NavigationService.GoBack();
                    return;
                }
            }
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);
        }

        #endregion

        #region event callback

        private void AppBarSend_Click(object sender, System.EventArgs e)
        {
            // WordCount is 140 minus GetLength, so 140 means empty text and a negative value means
            // over the limit. For example, 150 Chinese characters give -10 and are rejected; an
            // empty message is rejected as well.
            if (_isSending || Convert.ToInt32(WordCount) < 0 || Convert.ToInt32(WordCount) >= 140)
            {
                ShowToast(AppResources.WeiboWordCountNotAllowed, 3000);
                return;
            }
            // ShowNetworkAlert shows a message box and returns true when there is no real
            // connection.
            if(ShowNetworkAlert())return;
            this.Focus(); //为了文本框 只有失去焦点才可以更新数据源
            SetProgress(true);
            _isSending = true;
            string text = MessageBlock.Text;
            var weibo = WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo);
            if (_shareContent.ShareOpt == WeiboShareOpt.Post)
            {
                // The share event is logged before the request is made; the success event is
                // logged later in OnWeiboSuccess.
                StatisticsHelper.onEvent("WeiboShare", "分享微博成功");
                this._isShare = true;
                // The image is attached only when Page_Loaded actually loaded it.
                weibo.Post(text, _hasImage?_shareContent.ImagePath:string.Empty
                    , this, _shareContent.ShareOpt);
            }
            // Each operation has its own check. Repost, Comment and CommentReply send the target
            // WeiboId, and CommentReply also sends the CommentId.
            if (_shareContent.ShareOpt == WeiboShareOpt.Repost)
            {
                weibo.Repost(text, _shareContent.WeiboId
                    , this,_shareContent.ShareOpt);
            }
            if (_shareContent.ShareOpt == WeiboShareOpt.Comment)
            {
                weibo.CommentTo(text, _shareContent.WeiboId
                    , this,_shareContent.ShareOpt);
            }
            if (_shareContent.ShareOpt == WeiboShareOpt.CommentReply)
            {
                weibo.ReplyComment(text, _shareContent.WeiboId,_shareContent.CommentId
                    , this, _shareContent.ShareOpt);
            }
        }

        #endregion

        #region private method

        /// <summary>
        /// 返回网络是否不可用（不可用时弹出提示）
        /// </summary>
        /// <returns></returns>
        private bool ShowNetworkAlert()
        {
            if (!Net.Utils.Reachability.IsRealNetworkConnect())
            {
                MessageBox.Show(AppResources.NetworkAlertNotConnected);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 返回文案长度（英文算半个单位）
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private int GetLength(string text)
        {
            // Null or empty text counts as zero.
            if (string.IsNullOrEmpty(text)) return 0;
            double len = 0;
            char[] charText = text.ToCharArray();
            foreach (char c in charText)
            {
                // Characters below 0x100 count as half a unit and all others as one. For example,
                // "ab中" gives 0.5+0.5+1 = 2, and "abc" gives 1.5, which is floored to 1.
                if (c < 0x100)
                {//英文
                    len += 0.5;
                }
                else
                {//其他
                    len++;
                }
            }
            return (int)Math.Floor(len);
        }

        #endregion

        private void MessageBlock_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Recomputed on every edit, so the bound counter and the send check both reflect the
            // current text.
            this.WordCount = (140 - GetLength(MessageBlock.Text)).ToString();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var weibo = WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo);
            // Unauthorized accounts are sent to the binding page, and coming back runs the check
            // in OnNavigatedTo.
            if (!weibo.Account.IsAuthorized)
            {//检查授权状态
                this.NavigationService.Navigate(new Uri("/WeiboBindingPage.xaml", UriKind.Relative));
                return;
            }
            // Prepares the progress indicator text shown while a request is being sent.
            if (SystemTray.ProgressIndicator != null)
                SystemTray.ProgressIndicator.Text = AppResources.WeiboSending;
            // Reset so that a reload without a readable image does not send an old path.
            _hasImage = false;
            if (_shareContent != null)
            {
                #region page title
                if (_shareContent.ShareOpt == WeiboShareOpt.Post)
                {
                    TitleBlock.Text = AppResources.WeiboShareTitlePost;
                }
                if (_shareContent.ShareOpt == WeiboShareOpt.Repost)
                {
                    TitleBlock.Text = AppResources.WeiboShareTitleRepost;
                }
                if (_shareContent.ShareOpt == WeiboShareOpt.Comment)
                {
                    TitleBlock.Text = AppResources.WeiboShareTitleComment;
                }
                if (_shareContent.ShareOpt == WeiboShareOpt.CommentReply)
                {
                    TitleBlock.Text = AppResources.WeiboShareTitleReply;
                }
                #endregion
                
                if (!string.IsNullOrEmpty(_shareContent.Message))
                {
                    MessageBlock.Text = _shareContent.Message;
                    // Places the caret at the start of the prefilled text.
                    MessageBlock.SelectionStart = 0;
                }
                
                if (!string.IsNullOrEmpty(_shareContent.ImagePath)
                    && File.Exists(_shareContent.ImagePath))
                {
                    BitmapImage image = new BitmapImage();
                    // BackgroundCreation decodes the bitmap off the UI thread.
                    image.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                    // The path File.Exists found (a thumbnail's is absolute) is opened as it is.
                    using (FileStream fs = File.OpenRead(_shareContent.ImagePath))
                        image.SetSource(fs);
                    SharedImage.Source = image;
                    SharedImage.Visibility = Visibility.Visible;
                    _hasImage = true;
                }
            }
            // Gives the text box focus so the user can start typing.
            MessageBlock.Focus();
        }

        public void OnWeiboSuccess(object result, object context)
        {
            // The callback is queued onto the UI thread before it touches any controls.
            Dispatcher.BeginInvoke(async () =>
            {
                if (_isShare == true)
                {
                    StatisticsHelper.onEvent("WeiboShareSuccess", "分享微博成功");
                    _isShare = null;
                }
                SetProgress(false);
                ShowToast(AppResources.WeiboSendSuccess, 2000);
                // Waits one second so the toast can be seen before the page goes back.
                await Task.Delay(1000);
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            });
        }

        public void OnWeiboFailed(object context)
        {
            Dispatcher.BeginInvoke(() =>
            {
                SetProgress(false);
                // Cleared only here, which lets the user retry after a failure.
                _isSending = false;
                ShowToast(AppResources.WeiboSendFailed, 3000);
            });
        }

    }
}
