using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Elravex.MediaEngine;
using Elravex.Model.Data;
using Elravex.LanreLin.Controls;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Net.Utils;
using Elravex.Utils;
using Elravex.Model;
using Microsoft.Phone;
using System.ServiceModel;
using System.Windows.Navigation;
using Elravex.Download;
using Elravex.Utils.Statistic;

namespace Elravex.LanreLin
{
    public partial class BrowserPage
    {
		#region const

		public const string PageName = "/BrowserPage.xaml";
        private const string USERAGENT = "Mozilla/5.0 (iPhone; CPU iPhone OS 7_0 like Mac OS X) AppleWebKit/537.51.1 (KHTML, like Gecko) Version/7.0 Mobile/11A465 Safari/9537.53";
		private const string MIndexPath = "Assets/web/guide-winphone.html";
       
		#endregion
		#region variables
		/// <summary>
		/// Address passed in the "url" query value. It is the home page used in cloud-drive mode
		/// and the key used to look up a site name for statistics.
		/// </summary>
		private string _weiPanHomeUrl;
        /// <summary>
        /// Created in OnNavigatedTo and closed and cleared when the back key leaves the page, so
        /// each visit after a back exit gets a new parser.
        /// </summary>
        private VideoUrlParserBrowser _parser;
		private BrowserType _browserType;
		private Uri _currentUri;
        private WebItem _item;

		#endregion

		#region properties


		/// <summary>
		/// The setter also copies the value to the address bar, so the bar always shows the same
		/// mode as the page.
		/// </summary>
		private BrowserType CurrentBrowserType
        {
            get { return _browserType; }
            set
            {
                _browserType = value;
                if (WebAddressBar != null)
                {
                    WebAddressBar.CurrentBrowserType = value;
                }
            }
        }

        /// <summary>
        /// Each assignment, including null, queues a refresh of the add-bookmark menu item on the
        /// dispatcher, so its enabled state follows the page being shown.
        /// </summary>
        private Uri CurrentUri
        {
            get { return _currentUri; }
            set
            {
                _currentUri = value;
                Deployment.Current.Dispatcher.BeginInvoke(UpdateAddBookmarkMenuItemState);
            }
        }
        /// <summary>
        /// Created on first read, so callers never get null. Any assignment, whatever its value,
        /// clears the cached item, and the next read creates a fresh one.
        /// </summary>
        internal WebItem Item
        {
            get
            {
                if (_item == null)
                {
                    _item = new WebItem();
                }
                return _item;
            }
            set {
                _item = null;
            }
        }

        /// <summary>
        /// Gates the address-bar update in WBBrowser_Navigating. Init, OnNavigatedTo and
        /// OnNavigatedFrom set ReadyForNavigate; the navigation handlers move it on.
        /// </summary>
        public BrowserState CurrentState { get; private set; }

		#endregion

		#region c&d

		public BrowserPage()
		{
			InitializeComponent();
			// Binds the page to itself, so XAML bindings resolve against this page's own
			// properties.
			DataContext = this;
			Init();
		}
		#endregion
		/// <summary>
		/// Runs once per page instance from the constructor, so these browser and address-bar
		/// handlers are attached only once. The gesture handler is attached per visit in
		/// OnNavigatedTo instead.
		/// </summary>
		private void Init()
        {
            WeBBrowser.Navigating += WBBrowser_Navigating;
            WeBBrowser.NavigationFailed += WBBrowser_NavigationFailed;
            WeBBrowser.Navigated += WBBrowser_Navigated;
            WeBBrowser.LoadCompleted += WeBBrowserLoadCompleted;
            WeBBrowser.ScriptNotify += WeBBrowser_ScriptNotify;
            WebAddressBar.OnAddressBarButtonClick += WebAddressBarStartClick;
            // Returning focus to the page when the keyboard closes takes focus off the address
            // bar's text box.
            WebAddressBar.OnKeyboardClose += delegate { Focus(); };
            Loaded += BrowserPage_Loaded;
            CurrentState = BrowserState.ReadyForNavigate;
        }

        //detect flick update address bar state
        private void WebBrowserGestureListenerFlick(object sender, FlickGestureEventArgs e)
        {
            if (e.Direction == System.Windows.Controls.Orientation.Vertical)
            {
                return;
            }
            if (e.VerticalVelocity < 0)
            {
                WebAddressBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                WebAddressBar.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs when a page has finished loading. It resets the address-bar status, picks a title,
        /// shows it, and records the visit in history unless the page is the local home page or the
        /// browser is in cloud-drive mode.
        /// </summary>
        private void WeBBrowserLoadCompleted(object sender, NavigationEventArgs e)
        {
            WebAddressBar.WebStatus = WebStatus.Normal;
            if (e.Uri.OriginalString.Contains(MIndexPath))
            {
                return;
            }
            // Title falls back in three steps: the document's title read through script, then the
            // address-bar URI text, then the loaded URI's host.
            string title = null;
            try
            {
                // InvokeScript can throw, for example when scripting is off or the page has no
                // document yet, so failures are ignored and the fallback is used instead.
                title = WeBBrowser.InvokeScript("eval", "document.title") as string;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(title))
            {
                title = WebAddressBar.Uri.ToString();
            }
            Item.Title = title;
            if (string.IsNullOrEmpty(Item.Title))
            {
                Item.Title = e.Uri.Host;
            }
            WebAddressBar.SetTextAreaValue(Item.Title, e.Uri.OriginalString);
            if (CurrentBrowserType == BrowserType.WangPan)
            {
                return;
            }
            // The history row is written on the dispatcher. CurrentUri and Item.Title are read
            // when the delegate runs, not when it is queued.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var history = new Model.History
                {
					Name = Item.Title,
                    Url = CurrentUri.OriginalString,
					Type = BookmarkType.WebBrowser,
                    UpdateTime = DateTime.Now.Ticks
                };
                Model.Data.DataManager.InsertWebHistorys(new[] { history }.ToList());
            });
        }

        /// <summary>
        /// The address-bar button has two modes. "End" stops the page that is loading, and "Start"
        /// navigates to whatever address the bar now holds.
        /// </summary>
        private void WebAddressBarStartClick(object sender, AddressBarButtonClickHandlerArgs args)
        {
            if (args.Type == "End")
            {
                // InvokeScript works only while scripting is enabled, so scripting is turned on
                // before the stop command is sent to the page.
                WeBBrowser.IsScriptEnabled = true;
                try
                {
                    // The page's own script issues the stop command 100 ms later, so the call
                    // returns at once.
                    WeBBrowser.InvokeScript("eval",
                        "window.setTimeout(function(){document.execCommand('Stop');},100)");
                }
                catch
                {
                }
            }
            else if (args.Type == "Start")
            {
                if (WebAddressBar.Uri == null)
				{
					return;
				}
				// CanStop makes the address-bar button act as a stop button until LoadCompleted or
				// NavigationFailed sets the status back to Normal.
				WeBBrowser.Navigate(WebAddressBar.Uri);
				WebAddressBar.WebStatus = WebStatus.CanStop;
            }
        }

        //js callback
        private void WeBBrowser_ScriptNotify(object sender, NotifyEventArgs e)
        {
            var value = e.Value;
            Log.Instance.WriteLog("-- webbrowser script notify {0}", value);
            if (value.StartsWith("broadcast://"))
            {
                try
                {
                    // For a broadcast, the title and video source are read from the globals
                    // window.__title and window.__source, which the page script must set before it
                    // notifies.
                    var title = WeBBrowser.InvokeScript("eval", "window.__title") as string;
                    var videoUrl = WeBBrowser.InvokeScript("eval", "window.__source") as string;
                    // The JS subtype marks the source as found by page script, as opposed to DEC
                    // for parser results or WeiPan for cloud-drive files.
                    Item.Type = MediaEngine.Primitives.MediaSourceSubType.JS;
                    Item.ReferenceUrl = CurrentUri.ToString();
                    Item.VideoUrl = videoUrl;
                    Item.Title = title;
                    var mediaSource = new MediaSource(Item.Title, Item.VideoUrl, Item.ReferenceUrl);
                    mediaSource.SourceType = MediaEngine.Primitives.MediaSourceType.WEB;
                    mediaSource.SourceSubType = Item.Type;
                    MediaPlayerLoader.loadPlayer(NavigationService, mediaSource);
                }
                catch (Exception exception)
                {
                    Log.Instance.WriteLog("-- browser page error with script notify {0}", exception);
                }
            }
        }

        private void BrowserPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Setting CurrentUri here, not in Navigating, means the bookmark state and history follow
        /// the page that actually loaded.
        /// </summary>
        private void WBBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            CurrentUri = e.Uri;
            WebAddressBar.Visibility = Visibility.Visible;
            CurrentState = BrowserState.Navigated;
            // The local guide page shows the home-page name with an empty address instead of its
            // asset path.
            if (e.Uri.OriginalString.Contains(MIndexPath))
            {
                WebAddressBar.SetTextAreaValue(AppResources.HomepageName, string.Empty);
                Log.LogValue = "首页";
            }

            
        }

        //when navigate failed
        private void WBBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            WebAddressBar.WebStatus = WebStatus.Normal;
            ShowToast(AppResources.WebPageOpenFailedName, 1500);
            CurrentState = BrowserState.NatigateFail;
            // After a failed load the page drops the current URI and item and disables the
            // download and play buttons, so nothing from the failed page can be played or
            // bookmarked.
            ResetPageState();
        }

        //while navigate occur it will trigger this function, then use this fucntion to parse web video urls
        private void WBBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
			var uri = e.Uri.OriginalString; 
			if (uri.StartsWith("elravex://")) {
				e.Cancel = true;
				try {
					var url = uri.Replace("elravex://", "http://");
					var urlUri = new Uri(url);
					if (urlUri.Host.Contains("download")) {
						string querystr = urlUri.Query;
						var query = querystr.TrimStart(new[] {'?'});
						var ss = query.Split(new[] {'&'});
						// Pairs without '=' or with nothing left after splitting are dropped.
						// ToDictionary throws on a repeated key, and the lookups below throw when
						// title, videoUrl or pageUrl is missing; both cases end in the catch and
						// its toast.
						var qs = ss.Where(kv => kv.Contains("=")).Select(kv => kv.Split(new[] {'='})).Where(temp => temp.Length >= 2)
							.ToDictionary(temp => temp[0], temp => temp[1]);
                        string title = Uri.UnescapeDataString(qs["title"]);
						// The URLs are unescaped and then escaped again as whole URIs, so
						// characters that are valid in a URI stay readable while spaces and
						// similar characters are encoded once.
						string videoUrl = Uri.EscapeUriString(Uri.UnescapeDataString(qs["videoUrl"]));
						string pageUrl = Uri.EscapeUriString(Uri.UnescapeDataString(qs["pageUrl"]));
						
						// An empty pageUrl falls back to the page now shown, so the download still
						// has a referrer.
						if (string.IsNullOrEmpty(pageUrl)) {
							pageUrl = CurrentUri.OriginalString;
						}
						Item.Title = title;
						Item.VideoUrl = videoUrl;
						Item.ReferenceUrl = pageUrl;
						const int additional = 72;
						// The download and play context menu opens 72 pixels down from the top of
						// the page.
						YunPanContextMenu.Open(new Point(0, additional));
						if (CurrentBrowserType == BrowserType.WangPan) {
							// In cloud-drive mode the download entry is disabled when a download
							// with this referrer already exists, but play stays available.
							var isDownloadTasksExist = IsDownloadExists(Item.ReferenceUrl);
							//download menu item
							((Microsoft.Phone.Controls.MenuItem)YunPanContextMenu.Items[0]).IsEnabled = !isDownloadTasksExist;
                        }
					}
				}
				catch (Exception ) {
					ShowToast(AppResources.CannotDownloadName, 2000);
				}
				
			}
			else {
				// Every normal navigation first marks the bar as stoppable and disables download
				// and play, because any video found on the previous page no longer applies.
				WebAddressBar.WebStatus = WebStatus.CanStop;
				UpdateDownloadBtnState(AppBarState.HideAllButton);
				// Only the first navigation after the state is reset rewrites the address bar.
				// Navigated and NavigationFailed move the state on, so later navigations skip this
				// block until OnNavigatedTo or OnNavigatedFrom sets ReadyForNavigate again.
				if (CurrentState != BrowserState.ReadyForNavigate)
				{
					return;
				}
				CurrentState = BrowserState.BeginNavigate;
				if (e.Uri.OriginalString.Contains(MIndexPath))
				{
					return;
				}
				WebAddressBar.SetTextAreaValue(e.Uri.OriginalString, e.Uri.OriginalString);
			}
        }

        //if your site is the watching site ,call this function
        void Parser_VideoUrlParseSuccess(string sourceUrl, string title, string videoUrl, string pageUrl)
        {
            // Handler for the parser's success event. It stores the found video in Item and, in
            // normal mode, enables the buttons to match whether the video is already being
            // downloaded.
            Log.Instance.WriteLog("--" + pageUrl + "\r\n" + videoUrl);
            // An empty title from the parser keeps the title LoadCompleted already chose.
            if (!string.IsNullOrEmpty(title))
            {
                Item.Title = title;
                if (WebAddressBar.Uri != null)
                {
                    WebAddressBar.SetTextAreaValue(Item.Title, WebAddressBar.Uri.OriginalString);
                }
                
            }
			Item.VideoUrl = videoUrl;
            Item.ReferenceUrl = pageUrl;

            if (CurrentBrowserType == BrowserType.Normal)
            {
                // Downloads are matched by the referring page URL, not the video URL, so the same
                // page found again counts as already queued.
                var isDownloadTaskExists = IsDownloadExists(Item.ReferenceUrl);
                if (isDownloadTaskExists == false)
                {
                    UpdateDownloadBtnState(AppBarState.ShowAllButton);
                    ShowToast(AppResources.DownloadPromptName, 1500);
                }
                else
                {
                    UpdateDownloadBtnState(AppBarState.OnlyShowPlayButton);
                }
            }
        }

        /// <summary>
        /// True when the download store holds a record whose referrer equals url; that store's
        /// lookup decides how the URL is matched.
        /// </summary>
        private bool IsDownloadExists(string url)
        {
            var downloadTask = Downloading.DatabaseOperation.GetDownloadingByReferrer(url);
            if (downloadTask != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handler for the parser's failure event. The title still comes from the document, or from
        /// the host when it is empty, and both buttons are disabled because no video was found.
        /// </summary>
        void Parser_VideoUrlParseFailed(string pageUrl, string reason)
        {
            Log.Instance.WriteLog("--" + pageUrl + "\r\ntimer");
            try
            {
                Item.Title = WeBBrowser.InvokeScript("eval", "document.title") as string;
                if (WebAddressBar.Uri != null)
                {
                    if (string.IsNullOrEmpty(Item.Title))
                    {
                        Item.Title = WebAddressBar.Uri.Host;
                    }
                    WebAddressBar.SetTextAreaValue(Item.Title, WebAddressBar.Uri.OriginalString);
                }
            }
            catch
            {
            }
			UpdateDownloadBtnState(AppBarState.HideAllButton);
        }

        /// <summary>
        /// Clearing CurrentUri also queues a bookmark-menu refresh, which disables add-bookmark
        /// because there is no URI.
        /// </summary>
        private void ResetPageState()
        {
            CurrentUri = null;
			_item = null;
            UpdateDownloadBtnState(AppBarState.HideAllButton);
        }

		/// <summary>
		/// Only the normal-mode bar has download and play buttons at indexes 1 and 2 (see
		/// SetBrowserModel), so in cloud-drive mode this does nothing.
		/// </summary>
		private void UpdateDownloadBtnState(AppBarState appBarState)
        {
            if (CurrentBrowserType != BrowserType.Normal)
            {
                return;
            }
            //1是下载，2是播放
            var downloadAppBarBtn = ApplicationBar.Buttons[1] as ApplicationBarIconButton;
            var playAppBarBtn = ApplicationBar.Buttons[2] as ApplicationBarIconButton;
            // If either slot is not an icon button, neither button is changed.
            if (downloadAppBarBtn != null && playAppBarBtn != null)
            {
                switch (appBarState)
                {
                    case AppBarState.HideAllButton:
                        downloadAppBarBtn.IsEnabled = false;
                        playAppBarBtn.IsEnabled = false;
                        break;
                    case AppBarState.ShowAllButton:
                        downloadAppBarBtn.IsEnabled = true;
                        playAppBarBtn.IsEnabled = true;
                        break;
					case AppBarState.OnlyShowPlayButton:
                        downloadAppBarBtn.IsEnabled = false;
                        playAppBarBtn.IsEnabled = true;
                        break;
                }
            }
        }

		/// <summary>
		/// Enables add-bookmark only for a real page that has no bookmark yet. Menu index 1 is that
		/// item in the normal-mode bar set up by SetBrowserModel.
		/// </summary>
		private void UpdateAddBookmarkMenuItemState()
        {
            if (CurrentBrowserType != BrowserType.Normal)
            {
                return;    
            }
            //菜单 收藏
            var bookmarkApplicationBarMenuItem = ApplicationBar.MenuItems[1] as ApplicationBarMenuItem;
            if (bookmarkApplicationBarMenuItem != null)
            {
                bool isEnabled;
                //see if bookmark is exists disable this button
                if (CurrentUri == null)
                {
                    isEnabled = false;
                }
                else
                {
                    string url = CurrentUri.OriginalString;
                    // This compares the whole address with the asset path for equality, while the
                    // Navigated and LoadCompleted handlers test whether the address contains it.
                    if (url == MIndexPath)
                    {
                        isEnabled = false;
                    }
                    else
                    {
                        var bookmark = Bookmark.DataBaseOperation.GetBookmarkByUrl(url);
                        isEnabled = bookmark == null;
                    }
                }
                bookmarkApplicationBarMenuItem.IsEnabled = isEnabled;
            }
        }

		private void MenuHomeBtnClick(object sender, EventArgs e)
        {
            NavigateToHomePage();
        }

		private void MenuItemBookmarkClick(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/BrowserConfigPage.xaml", UriKind.Relative));
        }

		/// <summary>
		/// Opens a dialog with editable title and address fields, filled from Item.Title and the
		/// current URI, and saves a bookmark only when the left (yes) button is chosen.
		/// </summary>
		private void MenuItemAddBookmarkClick(object sender, EventArgs e)
        {
            if (CurrentUri == null)
            {
                Log.LogValue = "have no url use";
                return;
            }
            string url = CurrentUri.OriginalString;
            var titleText = new TextBlock
            {
                Text = AppResources.TitleNameName,
                FontSize = 20,
                Margin = new Thickness(12, 24, 0, 0),
				Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 254))
			};
            var textBlockTitle = new TextBlock
            {
                Text = AppResources.TitleUrlName,
                FontSize = 20,
                Margin = new Thickness(12, 0, 0, 0),
				Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 254))
			};
            var textBoxTitle = new TextBox
                               {
                                   Text = Item.Title,
                                   Margin = new Thickness(0, 0, 12, 0)
                               };
            var textBoxUrl = new TextBox
                             {
                                 Text = url,
                                 Margin = new Thickness(0, 0, 12, 0)
                             };
            var stackPanel = new StackPanel();
            stackPanel.Children.Add(titleText);
            stackPanel.Children.Add(textBoxTitle);
            stackPanel.Children.Add(textBlockTitle);
            stackPanel.Children.Add(textBoxUrl);
            var customMessageBox = new CustomMessageBox
                                   {
                                       Content = stackPanel,
                                       Caption = AppResources.AddBookmarkName,
                                       LeftButtonContent = AppResources.YesName,
                                       RightButtonContent = AppResources.CancelName,
                                       IsFullScreen = false
                                   };
            // The handler captures the text boxes and the url local, so the values saved are the
            // ones in the dialog when it closes.
            customMessageBox.Dismissed += delegate (object s1, DismissedEventArgs e1)
                                          {
                                              switch (e1.Result)
                                              {
                                                  case CustomMessageBoxResult.LeftButton:
                                                      // The name and address are read from the text
                                                      // boxes, so the user's edits are saved.
                                                      string title = textBoxTitle.Text;
                                                      url = textBoxUrl.Text;
                                                      if (string.IsNullOrEmpty(title))
                                                      {
                                                          // The host fallback reads CurrentUri when the dialog
                                                          // closes, so it uses the page shown at that moment.
                                                          title = CurrentUri.Host;
                                                      }
                                                      Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                                                                {
                                                                                                    // The insert returns how many rows were written. A
                                                                                                    // count of zero shows no message and leaves the menu
                                                                                                    // item as it was.
                                                                                                    int count =
                                                                                                        Model.Data.
                                                                                                            DataManager
                                                                                                            .
                                                                                                            InserBookMarks
                                                                                                            (
                                                                                                                new
                                                                                                                    List
                                                                                                                    <Bookmark>
                                                                                                                {
                                                                                                                    new
                                                                                                                        Bookmark
                                                                                                                        {
                                                                                                                            Name
                                                                                                                                =
                                                                                                                                title
                                                                                                                                ,
                                                                                                                            Url
                                                                                                                                =
                                                                                                                                url
                                                                                                                                ,
                                                                                                                            Type
                                                                                                                                =
                                                                                                                                BookmarkType
                                                                                                                                .
                                                                                                                                WebBrowser
                                                                                                                                ,
                                                                                                                            UpdateTime
                                                                                                                                =
                                                                                                                                DateTime
                                                                                                                                .
                                                                                                                                Now
                                                                                                                                .
                                                                                                                                Ticks
                                                                                                                        }
                                                                                                                }
                                                                                                                );
                                                                                                    if (count > 0)
                                                                                                    {
                                                                                                        ShowToast(
                                                                                                            AppResources
                                                                                                                .
                                                                                                                AddBookmarkSuccessPromptName,
                                                                                                            3000);
                                                                                                        // After a save, the refresh disables add-bookmark
                                                                                                        // when the saved address equals the current page's
                                                                                                        // address.
                                                                                                        UpdateAddBookmarkMenuItemState
                                                                                                            ();
                                                                                                    }
                                                                                                });
                                                      break;
                                              }
                                          };
            customMessageBox.Show();
        }

		private void MenuItemHistoryClick(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/BrowserHistory.xaml", UriKind.Relative));
        }

        /// <summary>
        /// 退出网页浏览
        /// 1. 把浏览器相关的界面从导航记录里面移走
        /// 2. 返回上一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		private void MenuItemQuitClick(object sender, EventArgs e)
        {
            if (!NavigationService.CanGoBack)
            {
                return;
            }
            
            // Strips every browser-related page off the top of the back stack so that a single
            // GoBack leaves the browser entirely. The loop ends at the first entry that is not one
            // of these pages, or when the stack holds no entry left.
            while (NavigationService.CanGoBack)
            {
                // BackStack lists entries newest first, so index 0 is the page GoBack would return
                // to.
                string url = NavigationService.BackStack.ToList()[0].Source.OriginalString;
                if (url.Contains("/BrowserHistory.xaml")
                    || url.Contains(PageName)
                    || url.Contains("/BrowserConfigPage.xaml"))
                {
                    NavigationService.RemoveBackEntry();
                }
                else
                {
                    break;
                }
            }

            // The stack can be empty once the loop ends, so GoBack is called only when an entry is
            // left.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Sets up the page on every arrival. A new navigation reads the query to choose the mode
        /// and first page; a return from history or bookmarks in cloud-drive mode reloads the
        /// address-bar page.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            CurrentState = BrowserState.ReadyForNavigate;
            // The parser is created before the page's first navigation, so it sees that navigation
            // start, and set to null when the page is left by the back key, so it is never attached
            // to the browser twice.
            if (_parser == null)
            {
                _parser = new VideoUrlParserBrowser(WeBBrowser);
                _parser.VideoUrlParseFailed += Parser_VideoUrlParseFailed;
                _parser.VideoUrlParseSuccess += Parser_VideoUrlParseSuccess;
            }
            // Back and other non-new arrivals keep the current page instead of loading the start
            // page again.
            if (e.NavigationMode == NavigationMode.New)
            {
                if ((NavigationContext.QueryString.Keys.Contains("url")))
                {
                    string url = Uri.UnescapeDataString(NavigationContext.QueryString["url"]);
                    if (NavigationContext.QueryString.Keys.Contains("type"))
                    {
                        string browserType = Uri.UnescapeDataString(NavigationContext.QueryString["type"]);
                        // Only the exact value "weipan" selects cloud-drive mode; any other value
                        // selects normal mode, and a missing "type" keeps the mode already set.
                        CurrentBrowserType = "weipan" == browserType
							? BrowserType.WangPan
                             : BrowserType.Normal;
                    }
                    // Stored whatever the mode. NavigateToHomePage uses it only in cloud-drive
                    // mode, where it serves as the home address.
                    _weiPanHomeUrl = url;
                    
                    // new Uri(url) throws for a relative or malformed value, because nothing here
                    // catches it.
                    WeBBrowser.Navigate(new Uri(url));
                    
                }
                else
                {
                    NavigateToHomePage();
                }
            }
            else
            {
                //when goback form history page or bookmarks page update weipan state
                if (e.NavigationMode == NavigationMode.Back && CurrentBrowserType == BrowserType.WangPan && WebAddressBar.Uri != null)
                {
                    WeBBrowser.Navigate(WebAddressBar.Uri);
                    WebAddressBar.WebStatus = WebStatus.CanStop;
                }
            }
            
            // The application bar is rebuilt after the mode is known, because the two modes use
            // different bars with different button and menu indexes.
            SetBrowserModel();
            var gestureListener = GestureService.GetGestureListener(WeBBrowser);
            // Attached on every arrival and removed in OnNavigatedFrom, so the flick handler is
            // never attached twice.
            gestureListener.Flick += WebBrowserGestureListenerFlick;
        }

        /// <summary>
        /// In normal mode home is the local guide page. In cloud-drive mode it is the start URL,
        /// which must begin with "http"; otherwise only a failure message is shown.
        /// </summary>
        private void NavigateToHomePage()
        {
            if (CurrentBrowserType == BrowserType.Normal)
            {
				//local
				var uri = new Uri(MIndexPath, UriKind.Relative);
				WeBBrowser.Navigate(uri);
            }
            else if (CurrentBrowserType == BrowserType.WangPan)
            {
                //wangpan
                if (_weiPanHomeUrl != null && _weiPanHomeUrl.StartsWith("http"))
                {
                    var uri = new Uri(_weiPanHomeUrl, UriKind.Absolute);
                    WeBBrowser.Navigate(uri);
                }
                else
                {
                    ShowToast(AppResources.WebPageOpenFailedName, 2000);
                }
            }
        }


        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            CurrentState = BrowserState.ReadyForNavigate;
            var gestureListener = GestureService.GetGestureListener(WeBBrowser);
            gestureListener.Flick -= WebBrowserGestureListenerFlick;
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// The back key first steps back through the browser's own history. Only when there is none
        /// does it let the page close, and it then releases the parser.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            if (WeBBrowser.CanGoBack)
            {
                // Cancelling keeps the page open while the WebBrowser goes back one page.
                e.Cancel = true;
                WeBBrowser.GoBack();
            }
            else {
                if (_parser != null)
                {
                    _parser.Close();
                    _parser = null;
                }
            }
        }

        /// <summary>
        /// Installs the bar resource for the current mode and sets its labels. The fixed indexes
        /// here are the ones UpdateDownloadBtnState and UpdateAddBookmarkMenuItemState rely on.
        /// </summary>
        private void SetBrowserModel()
        {
            if (CurrentBrowserType == BrowserType.Normal)
            {
                // The bar is taken from the page's resources, so the same instance comes back on
                // every visit and keeps its enabled states.
                ApplicationBar = (ApplicationBar)Resources["DefaultBrowserBar"];
                try
                {
                    var appBarButtons = ApplicationBar.Buttons;
                    var appBarMenuItems = ApplicationBar.MenuItems;
                    ((ApplicationBarIconButton)appBarButtons[0]).Text = AppResources.HomepageName;
                    ((ApplicationBarIconButton)appBarButtons[1]).Text = AppResources.MenuDownload;
                    ((ApplicationBarIconButton)appBarButtons[2]).Text = AppResources.PlayName;
                    ((ApplicationBarMenuItem)appBarMenuItems[0]).Text = AppResources.BookmarkName;
                    ((ApplicationBarMenuItem)appBarMenuItems[1]).Text = AppResources.AddBookmarkName;
                    ((ApplicationBarMenuItem)appBarMenuItems[2]).Text = AppResources.WebHistoryName;
                    ((ApplicationBarMenuItem)appBarMenuItems[3]).Text = AppResources.WebVideoDownload;
                    ((ApplicationBarMenuItem)appBarMenuItems[4]).Text = AppResources.ExitWebBrowser;
                }
                catch (Exception)
                {
                }
            }
            else if (CurrentBrowserType == BrowserType.WangPan)
            {
                ApplicationBar = (ApplicationBar)Resources["PanBrowserBar"];
                try
                {
                    var appBarButtons = ApplicationBar.Buttons;
                    var appBarMenuItems = ApplicationBar.MenuItems;
                    ((ApplicationBarIconButton)appBarButtons[0]).Text = AppResources.HomepageName;
                    ((ApplicationBarMenuItem)appBarMenuItems[0]).Text = AppResources.AddBookmarkName;
                    ((ApplicationBarMenuItem)appBarMenuItems[1]).Text = AppResources.WebVideoDownload;
                    ((ApplicationBarMenuItem)appBarMenuItems[2]).Text = AppResources.ExitCloudBrowser;
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// 获取网盘网站的名称
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string GetNetDiskSiteName(string url)
        {
            // Returns the site name the shared view model gives for url, or "" when that view
            // model is not in the application resources or knows no name.
            var addWebResSitePageViewModel =
                Application.Current.Resources["WebResSiteViewModel"] as AddWebResSitePageViewModel;

            string name = null;
            if (addWebResSitePageViewModel != null)
            {
                name = addWebResSitePageViewModel.GetSiteNameByUrl(url);
            }
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return "";
        }

        private void MenuItemGotoDownloadPageClick(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/DownloadingPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Normal-mode play: DEC marks a parser-found video, and a statistics event records the
        /// click.
        /// </summary>
        private void MenuPlayBtn_Click(object sender, EventArgs e)
        {
            VideoPlayClick(MediaEngine.Primitives.MediaSourceSubType.DEC);
            StatisticsHelper.onEvent("ClickWebVideo", "播放");
        }

        //weipan play btn clicked
        private void YunPanPlay_Click(object sender, RoutedEventArgs e)
        {
            VideoPlayClick(MediaEngine.Primitives.MediaSourceSubType.WeiPan);
            var siteName = GetNetDiskSiteName(_weiPanHomeUrl);
            StatisticsHelper.onEvent("NetDiskDownload", siteName);
        }
        /// <summary>
        /// Does nothing while no video address has been found. Otherwise it stores the page cookies
        /// and opens the player with the current title, video URL and referring page.
        /// </summary>
        private void VideoPlayClick(MediaEngine.Primitives.MediaSourceSubType type)
        {
            if (!string.IsNullOrEmpty(Item.VideoUrl))
            {

                SaveCookie(Item.VideoUrl);

                try
                {
                    var mediaSource = new MediaSource(Item.Title, Item.VideoUrl, Item.ReferenceUrl);
                    mediaSource.SourceType = MediaEngine.Primitives.MediaSourceType.WEB;
                    mediaSource.SourceSubType = type;
                    MediaPlayerLoader.loadPlayer(NavigationService, mediaSource);
                }
                catch (Exception e)
                {
                    Log.Instance.WriteLog("-- play video error {0}", e);
                }
            }
        }

        private void MenuDownloadBtn_Click(object sender, EventArgs e)
        {
            VideoDownloadClick(MediaEngine.Primitives.MediaSourceSubType.DEC);
            StatisticsHelper.onEvent("ClickWebVideo", "下载");
        }

        //weipan download
        private void YunPanDownload_Click(object sender, RoutedEventArgs e)
        {
            VideoDownloadClick(MediaEngine.Primitives.MediaSourceSubType.WeiPan);
            var siteName = GetNetDiskSiteName(_weiPanHomeUrl);
            StatisticsHelper.onEvent("NetDiskDownload", siteName);
        }
        /// <summary>
        /// async void, so callers do not wait for it, and an exception from AddDownload is not
        /// passed back to the click handler.
        /// </summary>
        private async void VideoDownloadClick(MediaEngine.Primitives.MediaSourceSubType type)
        {
            Log.Instance.WriteLog("-- browser begin download {0}", Item.VideoUrl);
            SaveCookie(Item.VideoUrl);
            // The result is true when the download was already queued. In that case only a notice
            // is shown and the buttons are left unchanged.
            bool isExists = await DownloadingViewModel.Current.AddDownload(Item.VideoUrl, Item.Title, Item.ReferenceUrl, type);
            if (isExists)
            {
                var tip = new CustomMessageBox
                {
                    Message = AppResources.DownloadIsExists,
                    Caption = AppResources.AppToast,
                    LeftButtonContent = AppResources.YesName,
                    IsFullScreen = false
                };
                tip.Show();
            }
            else
            {
                // A newly queued video can no longer be downloaded again, but it can still be
                // played.
                UpdateDownloadBtnState(AppBarState.OnlyShowPlayButton);
                ShowToast(AppResources.AddDownloadSuccessPromptName,
                          3000);
            }
        }

        /// <summary>
        /// Copies the current page's document.cookie into CookieStore under the host of the video
        /// URL. For a video on host h and a page cookie "a=1", this calls CookieStore.Set(h,
        /// "a=1").
        /// </summary>
        private void SaveCookie(string videoUrl)
        {
            if (string.IsNullOrEmpty(videoUrl))
            {
                return;
            }
            Uri uri = null;
            try
            {
                // A URL that Uri cannot parse leaves uri null, and then no cookie is stored.
                uri = new Uri(videoUrl);
            }
            catch
            {
            }

            var cookieStr = string.Empty;
            var host = string.Empty;
            if (uri != null)
            {
                host = uri.Host;
                try
                {
                    cookieStr = WeBBrowser.InvokeScript("eval", "document.cookie") as string;
                }
                catch
                {
                }
            }
            // Empty cookies, including a failed script call, never overwrite what is already
            // stored for the host.
            if (!string.IsNullOrEmpty(cookieStr))
            {
                CookieStore.Set(host, cookieStr);
            }
        }

        /// <summary>
        /// Enabled states for the normal-mode download and play buttons, applied by
        /// UpdateDownloadBtnState.
        /// </summary>
        private enum AppBarState
        {
            HideAllButton = 0,
            ShowAllButton = 1,
            OnlyShowPlayButton = 2,
        }
    }
}
