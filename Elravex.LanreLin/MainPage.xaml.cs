/*
 * Main panorama page of the media player: it chooses and labels an application bar for each
 * panorama item, sends taps on menu entries, media files, folders, history, network share devices
 * and web sites to other pages or to the player loader, and runs the dialogs for creating folders,
 * renaming files, clearing history, removing folders, upgrading and rating. OnNavigatedTo loads
 * the shared view model once and runs the trial check for the free build. On a first arrival it
 * also handles the "path", "dl" and "assoc" launch parameters before it may start the rating
 * timer. CurrentPanoramaSelectionIndex drives both SetAppBar and SetLongListSelectorIsEnabled, and
 * _currentBarType with _currentBarEnable caches the last bar so repeated calls are cheap.
 * CurrentMessageBox is read by the back-key handler, and isTrialMessageBoxShown keeps the rating
 * prompt away while the trial dialog is open.
 */
using Coding4Fun.Toolkit.Controls;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Interface;
using Elravex.Model;
using Elravex.Model.Base;
using Elravex.Model.Data;
using Elravex.LanreLin.Extensions;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Net.Utils;
using Elravex.Share;
using Elravex.Share.Upnp;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Utils;
using Elravex.Utils.Statistic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.Storage;
using System.IO;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;


namespace Elravex.LanreLin
{
    public partial class MainPage : AppBasePage, IWeiboBindCallback
    {
        /// <summary>
        /// Positions of the items in the XAML panorama. SetAppBar, SetLongListSelectorIsEnabled and
        /// MoreVideo_Tap compare the selected index with these, and IndexItem_Tap indexes
        /// MainPanorama.Items with them, so they must follow the item order declared in the markup.
        /// </summary>
        private const int kMainMenuPanoramaIndex = 0;
        private const int kAllVideoPanoramaIndex = 1;
        private const int kAllMusicPanoramaIndex = 2;
        private const int kFolderPanoramaIndex = 3;
        private const int kUpnpPanoramaIndex = 4;
        private const int kWebVideoPanoramaIndex = 5;
        private const int kMorePanoramaIndex = 6;

        private const int MENU_INDEXMENU_INDEX = 0;
        private const int MENU_ALLVIDEOS_INDEX = 1;
        private const int MENU_ALLMUSICS_INDEX = 2;

        /// <summary>
        /// Written only by Panorama_OnSelectionChanged. It starts at 0, so the SetAppBar call made
        /// on Loaded treats the page as showing the main menu item and clears the bar.
        /// </summary>
        private int CurrentPanoramaSelectionIndex { get; set; }
        /// <summary>
        /// Set by the folder creation, history clearing, rename, upgrade and trial dialogs.
        /// OnBackKeyPress checks its IsOpened so that Back does nothing while one of these dialogs
        /// is up.
        /// </summary>
        public CustomMessageBox CurrentMessageBox { get; private set; }

        //To avoid mispronounced of click "OK" within a short interval.
        private const int _timeOut = 2000;
        /// <summary>
        /// Created on a first arrival when AutoGradeTip is off, and started there. Its Tick runs
        /// RateMark, which stops it again, so it fires once per start. No Interval is set, so the
        /// DispatcherTimer default of zero applies and the tick comes on a following dispatcher
        /// pass.
        /// </summary>
        private DispatcherTimer _dispatcherRateTimer;

        private readonly Dictionary<int, MediaType> MediaTypeDic = new Dictionary<int, MediaType>
        {
            {1,MediaType.Video},{2,MediaType.Audio}
        };

        // Constructor
        public MainPage()
        {
            // InitializeComponent must run before Init, because Init writes to named elements such
            // as UpdateAppText and MoreUpdateProButton that only exist after the XAML is loaded.
            InitializeComponent();
            Init();

            // The bar is applied on Loaded, and not in the constructor, so it uses the panorama
            // selection and list counts as they stand once the page is in the visual tree.
            Loaded += MainPage_Loaded;
        }

        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // SetAppBar runs first, then the progress indicator that OnNavigatedTo turned on is
            // switched off.
            SetAppBar();
            SetProgress(false);
        }

        #region Initialization
        /// <summary>
        /// Cache of the last bar type and enabled state that SetAppBarButton applied. Both start as
        /// null, so the first non-Index request always passes the early-return check. The Index
        /// case updates only the type.
        /// </summary>
        MainAppBarType? _currentBarType = null;
        bool? _currentBarEnable;
        void Init()
        {
            // The bindings in the XAML, such as AllVideos, AllVideoCount and AllUpnpDevices,
            // resolve against this shared view model; the web video menu is the sites' own.
            DataContext = App.ViewModel;

            // The page starts with no application bar, matching the main menu item at index 0.
            SetAppBarButton(MainAppBarType.Index);
            // Pro and Pro2 builds show the update text and hide the share-device panorama item. A
            // free build in trial mode shows the trial upgrade texts. Every other case, including
            // a purchased free build, hides the upgrade button entirely.
            if (Utility.CurrentAppType == AppType.Pro || Utility.CurrentAppType == AppType.Pro2)
            {
                UpdateAppText.Text = AppResources.UpdateApp;
                UpdateAppInfoText.Text = AppResources.UpdateAppInfo;
                MoreUpdateProButton.Visibility = Visibility.Visible;
                PanoramaItemShareDevice.Visibility = Visibility.Collapsed;
            }
            else if (Utility.CurrentAppType == AppType.Free && Utility.IsTrial)
            {
                UpdateAppText.Text = AppResources.UpdateAppTrial;
                UpdateAppInfoText.Text = AppResources.UpgradeAppInfoTrial;
                MoreUpdateProButton.Visibility = Visibility.Visible;
            }
            else
            {
                MoreUpdateProButton.Visibility = Visibility.Collapsed;
            }
        }

        void SetAppBarButton(MainAppBarType type)
        {
            // The Index type means no bar at all. It returns before the cache check, so the next
            // non-Index request always differs in type and is reapplied.
            if (type == MainAppBarType.Index)
            {
                _currentBarType = type;
                ApplicationBar = null;
                return;
            }

            // A list bar is enabled only when its list has items. For example, with AllMusicCount
            // at 0, both AllMusics and MusicFolder disable every button and menu item. Others,
            // NetShareDevice and unknown types keep the default of true.
            var needEnable = true;
            switch (type)
            {
                case MainAppBarType.AllVideos:
                    needEnable = App.ViewModel.AllVideoCount > 0;
                    break;
                case MainAppBarType.VideoFolder:
                    needEnable = App.ViewModel.AllVideoCount > 0;
                    break;
                case MainAppBarType.AllMusics:
                    needEnable = App.ViewModel.AllMusicCount > 0;
                    break;
                case MainAppBarType.MusicFolder:
                    needEnable = App.ViewModel.AllMusicCount > 0;
                    break;
                case MainAppBarType.Folders:
                    needEnable = App.ViewModel.AllFoldersCount > 0;
                    break;
                case MainAppBarType.History:
                    needEnable = App.ViewModel.AllHistoryCount > 0;
                    break;
                case MainAppBarType.Others:
                    break;
                default:
                    break;
            }

            // SetAppBar is called on every LayoutUpdated of StackPanelTips, so this early return
            // stops the bar from being rebuilt on each layout pass. The bar is reapplied only when
            // the type or the enabled state changes; for example, a Folders bar is reapplied when
            // AllFoldersCount drops from 3 to 0.
            if (_currentBarType == type &&
                _currentBarEnable == needEnable)
            {
                return;
            }
            
            _currentBarType = type;
            _currentBarEnable = needEnable;

            // The bar is fetched from the page resources by the enum name, so each bar type that
            // gets this far needs a resource with exactly that key.
            ApplicationBar = (ApplicationBar)Resources[type.ToString()];
            ApplicationBar.IsVisible = true;
            if (ApplicationBar != null)
            {
                // Buttons and menu items are switched together. Every entry must be the cast type,
                // or the foreach cast throws.
                foreach (ApplicationBarIconButton item in ApplicationBar.Buttons)
                {
                    item.IsEnabled = needEnable;
                }
                foreach (ApplicationBarMenuItem item in ApplicationBar.MenuItems)
                {
                    item.IsEnabled = needEnable;
                }
            }
            // Labels are set per bar type after enabling. The first array gives button texts and
            // the second gives menu texts. VideoFolder and MusicFolder bars get no labels here.
            switch (type)
            {
                case MainAppBarType.AllVideos:
                case MainAppBarType.AllMusics:
                    Localize(ApplicationBar,
                        new string[] { AppResources.EditName, AppResources.SortOrderName },
                        null
                    );
                    break;
                case MainAppBarType.Folders:
                    Localize(ApplicationBar,
                        new string[] { AppResources.AppBarButtonCreateFolder, AppResources.AddFolder},
                        null
                    );
                    break;
                case MainAppBarType.History:
                    Localize(ApplicationBar,
                        new string[] { AppResources.ClearName },
                        null
                    );
                    break;
                case MainAppBarType.NetShareDevice:
                    Localize(ApplicationBar,
                        new string[] { AppResources.RefreshName },
                        null
                    );
                    break;
                case MainAppBarType.Others:
                    Localize(ApplicationBar,
                        null,
                        new string[] { AppResources.AboutName, AppResources.QuitWithEndBGPlay }
                    );
                    // The quit item is found by comparing its text with the label Localize has
                    // just set, so this lookup only works after that call. The item is enabled
                    // only when background playback is on, which overrides needEnable for it.
                    foreach (var item in ApplicationBar.MenuItems)
                    {
                        var iItemMenu = item as ApplicationBarMenuItem;
                        if (iItemMenu != null)
                        {
                            if (iItemMenu.Text.Equals(AppResources.QuitWithEndBGPlay))
                            {
                                iItemMenu.IsEnabled = AppSetting.Instance.PlayBGEnable;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        private void StackPanelTips_LayoutUpdated(object sender, EventArgs e)
        {
            // Layout passes happen often, but the cache in SetAppBarButton makes repeat calls
            // cheap. Running here also picks up list counts that change once loading fills the
            // lists, so a bar that was disabled becomes enabled.
            SetAppBar();
        }

        #endregion

        #region AppBar操作栏事件

        private void BarBtnEditVideo_Click(object sender, EventArgs e)
        {
        }


        #region 排序
        private SortOrderClass _sortOrderClassInstance;
        /// <summary>
        /// Created on first use with this page as its owner. The same instance serves the sort
        /// button and the sort message toast shown in OnNavigatedTo.
        /// </summary>
        private SortOrderClass SortOrderClassInstance
        {
            get
            {
                return _sortOrderClassInstance ?? (_sortOrderClassInstance = new SortOrderClass(this));
            }
        }
        private void BarBtnSortVideo_Click(object sender, EventArgs e)
        {
            // Hands the page's sort ListPicker to the helper, which opens it.
            SortOrderClassInstance.Open(ListPickerSortOrder);
        }

        public override void SortOrderListPicker_Click(object sender, GestureEventArgs gestureEventArgs)
        {
           
        }

        /// <summary>
        /// When true, the next OnNavigatedTo shows the sort helper's message as a toast once and
        /// then clears this flag.
        /// </summary>
        bool _showSortOrderMessage = false;
#endregion

        #region 重置lls是否允许选择的状态
        private void SetVideoLongListSelectionEnabledFalse()
        {
            
        }

        private void SetMusicLongListSelectionEnabledFalse()
        {
           
        }
        #endregion

        private void BarBtnChooseAllVideo_Click(object sender, EventArgs e)
        {
            
        }

        private void BarMenuItemAbout_Click(object sender, EventArgs e)
        {
            // The About page is reached from the Others bar menu, whose first menu label is set in
            // SetAppBarButton.
            NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }
        private void BarMenuItemQuit_Click(object sender, EventArgs e)
        {
            //停止后台播放
            BackgroundAudioPlayer.Instance.Close();//此方法几乎能马上停止播放启动器中的MediaElement
            // Background audio is closed before quitting, so playback that runs outside the app
            // does not go on after the app ends.
            Application.Current.Quit();//app.quit
        }


        private void BarBtnVideoDelete_Click(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// 创建文件夹操作
        /// </summary>
        /// <param name="text"></param>
        /// <param name="nameList"></param>
        /// <returns>1.成功,0.空输入,-1.文件名无效,2.文件名重复</returns>
        private int createFolderOpertion(string text, List<string> nameList)
        {
            // The checks run in a fixed order, empty name, then invalid name, then duplicate, and
            // each failure shows its own message box and returns its code. Callers trim the text
            // first, so input made only of spaces counts as empty and returns 0.
            if (text == String.Empty)
            {
                MessageBox.Show(AppResources.EmptyInputMsg);
                return 0;
            }
            else if (!Utility.IsFileNameValid(text))
            {
                MessageBox.Show(AppResources.FileNameNotValidMsg);
                return -1;
            }

            //获取当前目录和新的目录 
            string saveFolder = Singleton<FileManager>.Instance.MediaRoot;//用户指定位置
            // The new folder is placed directly under the media root held by FileManager.
            string newPath = Path.Combine(saveFolder, text);

            // The duplicate check matches against the names and nicknames the caller collected.
            // List.Contains compares strings ordinally, so "Movies" and "movies" are treated as
            // different names.
            if (nameList.Contains(text))
            {
                MessageBox.Show(AppResources.FolderCreateFailed);
                return 2;
            }

            // Reached only after all three checks pass. The return value of 1 is what both callers
            // use to close the dialog.
            DataManager.CreateFolder(newPath);
            return 1;
        }

        private void BarBtnAddFolder_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/FolderPickerPage.xaml", UriKind.Relative));
        }

        private void BarBtnCreateFolder_Click(object sender, EventArgs e)
        {
            // Both the nickname and the stored name of each folder are collected, without repeats,
            // so a new name clashes with either one. If the list's ItemsSource is not a
            // VideoFolderList, this list stays empty and only the empty and validity checks apply.
            List<string> allFolderNameList = new List<string>();
            //获取全部的目录 
            var folders = LongListMultiSelectorAllFolders.ItemsSource as VideoFolderList;
            if (folders != null)
            {
                foreach (VideoFolder folder in folders)
                {
                    if (!allFolderNameList.Contains(folder.NickName))
                        allFolderNameList.Add(folder.NickName);
                    if (!allFolderNameList.Contains(folder.Name))
                        allFolderNameList.Add(folder.Name);
                }
            }

            // MaxLength caps a new folder name at 10 characters. The default text is selected on
            // focus, so typing replaces it.
            var newFolderNameTextBox = new TextBox()
            {
                MaxLength = 10,
                Text = AppResources.NewFolderName,
                Margin = new Thickness(12, 42, 24, 18)
            };

            // In this dialog the right button is Yes and the left is Cancel, the reverse of the
            // history and rename dialogs.
            CurrentMessageBox = new CustomMessageBox()
                {
                    Title = AppResources.NewFolderMsg,
                    Caption = AppResources.NewFolderCaption,
                    Message ="",
                    Content = newFolderNameTextBox,
                    LeftButtonContent = AppResources.CancelName,
                    RightButtonContent = AppResources.YesName,
                    IsFullScreen = false,
                };
            // Focus is set once the dialog has a size, which raises the keyboard. That focus also
            // triggers the SelectAll handler below.
            CurrentMessageBox.SizeChanged += (arg, arg2) =>
            {
                newFolderNameTextBox.Focus();
            };
            newFolderNameTextBox.GotFocus += (arg, arg2) =>
            {
                newFolderNameTextBox.SelectAll();
            };
            // Enter creates the folder without using the buttons. On success, focus moves back to
            // the page, which drops the keyboard, before the dialog is dismissed.
            newFolderNameTextBox.KeyUp += (iSendere, iE) =>
            {
                if (iE.Key == System.Windows.Input.Key.Enter)
                    if (createFolderOpertion(newFolderNameTextBox.Text.Trim(), allFolderNameList) == 1)
                    {
                        Focus();
                        CurrentMessageBox.Dismiss();
                    }
            };
            // Dismissing is used instead of Dismissed, so a failed create can set Cancel and keep
            // the dialog open for the user to correct the name. The left button closes the dialog
            // without creating anything.
            CurrentMessageBox.Dismissing += (s2, e2) =>
            {
                switch (e2.Result)
                {
                    case CustomMessageBoxResult.RightButton:
                        var result = createFolderOpertion(newFolderNameTextBox.Text.Trim(), allFolderNameList);//新建时文件夹名称，不能为空 ，且文件名需合法
                        if (result != 1)
                        {
                            e2.Cancel = true;
                        }
                        break;
                    case CustomMessageBoxResult.LeftButton:
                        break;
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };
            CurrentMessageBox.Show();
        }

        private void BarBtnDeleteHistory_Click(object sender, EventArgs e)
        {
            CurrentMessageBox = new CustomMessageBox()
            {
                Title = AppResources.AppToast,
                Caption = AppResources.ClearName,
                Message = AppResources.ClearPlayHistroyName, 
                LeftButtonContent = AppResources.YesName,
                RightButtonContent = AppResources.CancelName,
                IsFullScreen = false,
            };
            // Only the left button (Yes) clears history, and it does so after the dialog has
            // closed. Back or any other dismissal leaves history unchanged.
            CurrentMessageBox.Dismissed += (s2, e2) =>
            {
                switch (e2.Result)
                {
                    case CustomMessageBoxResult.LeftButton://Yes
                        //删数据库历史记录
                        DataManager.ClearHistory();
                        break;
                    case CustomMessageBoxResult.RightButton://Cancel
                        break;
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };
            CurrentMessageBox.Show();
        }


        /// <summary>
        /// Starts at MinValue, so the first refresh click always passes the throttle.
        /// </summary>
        DateTime _lastRefreshBtnClick = DateTime.MinValue;
        private void BarBtnRefreshNearbyDevice_Click(object sender, EventArgs e)
        {
            // Clicks within 2000 ms of the last started refresh are ignored. For example, with
            // clicks at 0 s, 1.5 s and 2.1 s, the first and third refresh. The timestamp is
            // updated only when Wi-Fi is up, so every offline click shows the network message.
            if (DateTime.Now.Subtract(_lastRefreshBtnClick) > TimeSpan.FromMilliseconds(_timeOut))
            {
                if (Reachability.IsWifiConnect())//需要网络连接
                {
                    App.ViewModel.RefreshNearbyDevice();
                    _lastRefreshBtnClick = DateTime.Now;
                }
                else
                {
                    MessageBox.Show(AppResources.CheckNetworkMsg);
                }
            }
        }

        #endregion

        #region 处理Actionbar

        /// <summary>
        /// 处理Panorama SelectionChanged事件，处理Appbar变化和LongList是否允许用户选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Panorama_OnSelectionChanged(object sender, RoutedEventArgs e)
        {
            // The index is stored first, because SetAppBar and SetLongListSelectorIsEnabled both
            // read it.
            CurrentPanoramaSelectionIndex = ((Panorama)sender).SelectedIndex;
            SetAppBar();
            //如果选的是选不允许用户默认选的项把，就将长列表都设为IsSelectionEnabled=false
            //因为ApplicationBar只能有一个，就是当前选中项中的选项，因此只需要管理当前选中项的
            //MultiSelecte为IsSelectionEnabled实际操作的对象
            SetLongListSelectorIsEnabled();
            // The UPnP control point is started on the first visit to the share-device item. The
            // IsServerRunning check stops it being started again on later visits.
            if (CurrentPanoramaSelectionIndex == kUpnpPanoramaIndex)
            {
                if (!Singleton<UpnpManager>.Instance.ControlPoint.IsServerRunning)
                    await Singleton<UpnpManager>.Instance.Start();
            }
        }

        private void SetLongListSelectorIsEnabled()
        {
            // On the main menu, only the all-videos list is disabled. The all-videos item enables
            // videos and disables music, the all-music item enables music only, and any other item
            // leaves both lists as they are.
            if (CurrentPanoramaSelectionIndex == kMainMenuPanoramaIndex)//"键列表"，都不允许选择
            {
                LongListMultiSelectorAllVideos.IsEnabled = false;
            }
            else if (CurrentPanoramaSelectionIndex == kAllVideoPanoramaIndex)//所有视频
            {
                LongListMultiSelectorAllVideos.IsEnabled = true;
                LongListMultiSelectorAllMusic.IsEnabled = false;
            }
            else if (CurrentPanoramaSelectionIndex == kAllMusicPanoramaIndex)//所有音乐
            {
                LongListMultiSelectorAllMusic.IsEnabled = true;
            }
        }

        private void SetAppBar()
        {
            // The main menu, all-videos, all-music and web video items show no bar (the Index
            // type). Folders, share devices and More each get their own bar, and an unknown index
            // leaves the current bar unchanged.
            switch (CurrentPanoramaSelectionIndex)
            {
                case kMainMenuPanoramaIndex:
                case kAllVideoPanoramaIndex:
                case kAllMusicPanoramaIndex:
                    SetAppBarButton(MainAppBarType.Index);
                    break;
                case kFolderPanoramaIndex:
                    SetAppBarButton(MainAppBarType.Folders);
                    break;
                case kUpnpPanoramaIndex:
                    SetAppBarButton(MainAppBarType.NetShareDevice);
                    break;
                case kWebVideoPanoramaIndex:
                    SetAppBarButton(MainAppBarType.Index);
                    break;
                case kMorePanoramaIndex:
                    SetAppBarButton(MainAppBarType.Others);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region LongListMultiSelector事件

        private void GridVideoInFolder_Tap(object sender, GestureEventArgs e)
        {
            var item = sender as FrameworkElement;
            var album = item.DataContext as VideoFolder;
            //不管是否是空文件夹，均可以点击进入
            if (album != null)
            {
                var strPath = album.Path;
                // The folder path is escaped with EscapeDataString, so separators and spaces
                // survive as one "path" query value for FolderDetailPage.
                NavigationService.Navigate(new Uri(String.Format("/FolderDetailPage.xaml?path={0}", Uri.EscapeDataString(strPath)), UriKind.Relative));
            }
        }

        private void OnFileListIsSelectionEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
        }
        private void LongListMultiSelectorAllVideos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void LongListMultiSelectorAllMusics_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        /// <summary>
        /// The last tapped history entry or file. LongListMultiSelectorAllVideosLoaded scrolls back
        /// to it when the list is loaded again after returning from the player.
        /// </summary>
        object _recordScrollTo;
        private void HitoryItem_Tap(object sender, GestureEventArgs e)
        {
            var item = (FrameworkElement)sender;
            var history = item.DataContext as Elravex.Model.Base.IHistory;
            _recordScrollTo = history;
            // The playlist is built from the whole history list and starts at the tapped entry.
            PlayList playList = new PlayList(App.ViewModel.AllHistory.ToIMediaSourceList(), history.toIMediaSource());
            MediaPlayerLoader.loadPlayer(this.NavigationService, playList);
        }
        private void FileItem_Tap(object sender, GestureEventArgs e)
        {
            var item = (FrameworkElement)sender;
            var videoFile = item.DataContext as VideoFile;
            _recordScrollTo = videoFile;
            // Video is the default. A music file switches the list to audio, so the playlist holds
            // only sources of the tapped file's kind.
            MediaType mediaType = MediaType.Video;
            if (videoFile != null)
            {
                if (videoFile.IsMusic)
                    mediaType = MediaType.Audio;
                else
                    mediaType = MediaType.Video;
            }
            var array = App.ViewModel.GetMediaSourceListByType(mediaType);
            PlayList playList = new PlayList(array, videoFile);
            MediaPlayerLoader.loadPlayer(this.NavigationService, playList);
        }

        private void FileItem_Hold(object sender, GestureEventArgs e)
        {
            var item = (FrameworkElement)sender;
            var videoFile = item.DataContext as VideoFile;

            //新建一个文本框，内容即为播放文件名,suffix为文件扩展名
            string suffix = String.Empty;
            // The extension is split off at the last dot. For example, "clip.part.mp4" gives the
            // name "clip.part" and the suffix ".mp4", and Split(...).Last() yields the same
            // segment as the text after LastIndexOf. A name with no dot keeps an empty suffix.
            string name = videoFile.FileName;
            if (videoFile.FileName.Contains('.'))
            {
                var index = videoFile.FileName.LastIndexOf('.');
                suffix = "." + videoFile.FileName.Split('.').Last();
                name = videoFile.FileName.Substring(0, index);
            }
            // Only the base name is editable, so the user cannot change or drop the extension.
            var textBox = new TextBox()
            {
                Text = name,
                Margin = new Thickness(12, 42, 24, 18)
            };
            CurrentMessageBox = new CustomMessageBox()
            {
                Title = AppResources.AppToast,
                Caption = AppResources.NewFolderCaption,
                Message = string.Format(AppResources.NewFolderMsg, videoFile.FileName),
                Content = textBox,
                LeftButtonContent = AppResources.YesName,
                RightButtonContent = AppResources.CancelName,
                IsFullScreen = false,
            };
            CurrentMessageBox.Dismissed += (s2, e2) =>
            {
                // The edited text gets the original suffix again. For example, "clip" with ".mp4"
                // becomes "clip.mp4". Only the left button (Yes) applies the rename.
                string finalName = textBox.Text + suffix;//保证mp4等格式的扩展名存在
                switch (e2.Result)
                {
                    case CustomMessageBoxResult.RightButton:
                        break;
                    case CustomMessageBoxResult.LeftButton:
                        DataManager.UpdateVideoName(videoFile, finalName);
                        break;
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };
            CurrentMessageBox.Show();
        }

        /// <summary>
        /// 网页导航链接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Tap_MoreTogoPageListItem(object sender, GestureEventArgs e)
        {
            // The element's Tag string selects the action. Only WifiTransfer and Settings lead to
            // a page navigation; the other tags act directly and leave navigateUri null.
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                var tag = element.Tag as string;
                string navigateUri = null;
                switch (tag)
                {
                    case "WifiTransfer":
                        navigateUri = "/TransferPage.xaml";
                        break;
                    case "Settings":
                        navigateUri = "/SettingPage2.xaml";
                        break;
                    case "MarkAndRecommend":
                        navigateUri = null;
                        GoRateMark();
                        break;
                    case "FeedBack":
                        navigateUri = null;
                        // Opens the mail composer with the feedback address and subject from
                        // resources and an empty body.
                        var emailComposeTask = new Microsoft.Phone.Tasks.EmailComposeTask()
                        {
                            To = AppResources.EmailFeedAddress,
                            Subject = AppResources.EmailFeedBackSubject,
                            Body = ""
                        };
                        emailComposeTask.Show();
                        break;
                    case "UpdateApp":
                        navigateUri = null;

                        // A free build in trial mode gets the trial wording. Pro builds and
                        // purchased free builds get the standard upgrade wording.
                        bool trial = false;
                        if (Utility.CurrentAppType == AppType.Free && Utility.IsTrial)
                        {
                            trial = true;
                        }

                        // The dialog opening is counted here. The purchase itself is counted only
                        // when the right button (Yes) is chosen.
                        StatisticsHelper.onEvent("PurchaseDialog", "主动点击");

                        CurrentMessageBox = new CustomMessageBox()
                        {
                            Caption = AppResources.AppToast,
                            Message = trial ? AppResources.SettingUpgradeToProMsgTrial : AppResources.SettingUpgradeToProMsg,
                            LeftButtonContent = AppResources.CancelName,
                            RightButtonContent = AppResources.YesName,
                            IsFullScreen = false,
                        };
                        CurrentMessageBox.Dismissed += (s1, e1) =>
                        {
                            switch (e1.Result)
                            {
                                case CustomMessageBoxResult.LeftButton:
                                    break;
                                case CustomMessageBoxResult.RightButton:
                                    StatisticsHelper.onEvent("Purchase", "主动点击");
                                    MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                                    // The store details page opened is the one for the app ID that
                                    // AppSetting returns for the Free type.
                                    marketplaceDetailTask.ContentIdentifier = AppSetting.Instance.GetAppID(AppType.Free);
                                    marketplaceDetailTask.ContentType = Microsoft.Phone.Tasks.MarketplaceContentType.Applications;
                                    marketplaceDetailTask.Show();
                                    break;
                                default:
                                    break;
                            }
                        };
                        CurrentMessageBox.Show();
                        break;
                    default:
                        break;
                }

                //跳转到指定页
                if (navigateUri != null)
                {
                    NavigationService.Navigate(new Uri(navigateUri, UriKind.Relative));
                }
            }
        }
        #endregion

        #region AppBar页面遍历&创建时

        /// <summary>
        /// True from just before the trial dialog is shown until it is dismissed.
        /// ShowRateMarkMessageBox checks it so the two prompts never appear together.
        /// </summary>
        bool isTrialMessageBoxShown = false;
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            SetProgress(true);
            base.OnNavigatedTo(e);
            // Item visibility is read from settings on every arrival, so changes made on the
            // settings page take effect when the user comes back.
            PanoramaItemAllVideos.Visibility = AppSetting.Instance.IsShowAllVideos ? Visibility.Visible : Visibility.Collapsed;
            PanoramaItemAllMusic.Visibility = AppSetting.Instance.IsShowAllMusic ? Visibility.Visible : Visibility.Collapsed;
            PanoramaItemWebVideo.Visibility = Visibility.Visible;

            // The work is queued with BeginInvoke so it runs after navigation completes. The
            // lambda is async, so its awaits give the UI thread back. SetLongListSelectorIsEnabled
            // at the end of this method runs before this block.
            Dispatcher.BeginInvoke(async () =>
            {
                //需判断数据是否已加载，以便跳转的时候不需要再次加载
                if (!App.ViewModel.IsDataLoaded)
                {
                    // Data is loaded only once per view model, so returning from another page
                    // reuses the loaded lists.
                    await App.ViewModel.LoadDataAsync();//await It, 自动处理线程问题
                }
                if (_showSortOrderMessage)//如果有提示，就显示提示
                {
                    ShowToast(SortOrderClassInstance.GetMessage(), 3000);
                    _showSortOrderMessage = false;//刷新几乎立即执行时，若已经显示了排序提示，无须第二次显示排序提示
                }

                // A stored first-use time later than five seconds ago, or in the future, is
                // replaced with now. An older stored value is kept, so the count of used days
                // keeps growing across launches.
                var firstTime = AppSetting.Instance.FirstUseTime;
                //保证不重置已使用天数
                if (firstTime > DateTime.Now.AddSeconds(-5.0))
                {
                    firstTime = DateTime.Now;
                    AppSetting.Instance.FirstUseTime = firstTime;
                    Elravex.Utils.Log.LogValue = "::::set FirstUseTime   " + firstTime;
                }
                if (Utility.CurrentAppType == AppType.Free)
                {
                    //判断数据
                    //-------------------------------------------------------
                    Elravex.Utils.Log.LogValue = "::::go   now:" + DateTime.Now + " -> first:" + firstTime;

                    if (Utility.IsTrial)
                    {
                        // Whole days since first use, truncated. For example, 47 hours gives 1.
                        int useDay = (int)(((DateTime.Now - firstTime).TotalSeconds) / 3600 / 24);
                        string msg = null;
                        Elravex.Utils.Log.LogValue = "::::" + useDay + " days";
                        bool msgType = true;
                        //试用期前3天提醒
                        if (useDay > AppSetting.Instance.TrialDayLong - 3 && useDay <= AppSetting.Instance.TrialDayLong)
                        {
                            msg = String.Format(AppResources.AppPurchaseAdvanceNoticeMessage, (AppSetting.Instance.TrialDayLong - useDay));
                            Elravex.Utils.Log.LogValue = "::::" + msg;
                            msgType = false;
                        }
                        if (useDay > AppSetting.Instance.TrialDayLong)
                        {
                            msg = AppResources.AppPurchaseMessage;
                            Elravex.Utils.Log.LogValue = "::::" + msg;
                            msgType = true;
                        }
                        //试用到期
                        if (!string.IsNullOrEmpty(msg))
                        {

                            StatisticsHelper.onEvent("PurchaseDialog", "试用到期");

                            CurrentMessageBox = new CustomMessageBox()
                            {
                                Caption = AppResources.AppToast,
                                Message = msg,
                                LeftButtonContent = AppResources.CancelName,
                                RightButtonContent = AppResources.YesName,
                                IsFullScreen = false,
                            };
                            // For an expired trial, Cancel and any other dismissal, such as Back,
                            // quit the app. The right button opens the store and leaves the app
                            // running. For a reminder, only the right button does anything.
                            CurrentMessageBox.Dismissed += (s1, e1) =>
                            {
                                switch (e1.Result)
                                {
                                    case CustomMessageBoxResult.LeftButton:
                                        if (msgType)//试用到期
                                        {
                                            Application.Current.Quit();
                                        }
                                        break;
                                    case CustomMessageBoxResult.RightButton:
                                        StatisticsHelper.onEvent("Purchase", "试用到期");
                                        MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                                        marketplaceDetailTask.ContentIdentifier = AppSetting.Instance.GetAppID(AppType.Free);
                                        marketplaceDetailTask.ContentType = Microsoft.Phone.Tasks.MarketplaceContentType.Applications;
                                        marketplaceDetailTask.Show();
                                        break;
                                    default:
                                        if (msgType)//试用到期
                                        {
                                            Application.Current.Quit();
                                        }
                                        break;
                                }
                                isTrialMessageBoxShown = false;
                            };
                            // The flag is set before Show, so a rating tick that comes while the
                            // dialog is open sees it.
                            isTrialMessageBoxShown = true;
                            CurrentMessageBox.Show();
                        }
                    }
                    //---------------------------------------------------------------
                }
                // Only a first arrival, and not a return by Back, handles the launch parameters
                // and starts the rating timer, so each runs once per page instance.
                if (e.NavigationMode == NavigationMode.New)
                {
                    var toast = new ToastPrompt();
                    toast.Message = null;
                    toast.MillisecondsUntilHidden = 0;
                    toast.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));//做成透明
                    toast.Show();

                    // "path" carries a numeric file ID. It is removed from the query string after
                    // reading, and the player opens only if a file record exists for that ID.
                    if (NavigationContext.QueryString.ContainsKey("path"))
                    {
                        int id = Utility.ParseInt(NavigationContext.QueryString["path"]);
                        NavigationContext.QueryString.Remove("path");
                        VideoFile file = DataManager.GetVideoFileById(id);
                        if (file != null)
                        {
                            MediaPlayerLoader.loadPlayer(NavigationService, file);
                        }
                    }
                    else if (NavigationContext.QueryString.ContainsKey("dl"))
                    {
                        // "dl" carries the ID of a download record, which is played if the record
                        // is found.
                        int dl = Utility.ParseInt(NavigationContext.QueryString["dl"]);
                        Elravex.Download.Downloading dlModel = Elravex.Download.Downloading.DatabaseOperation.GetDownloading(dl);
                        if (dlModel != null)
                        {
                            MediaPlayerLoader.loadPlayer(NavigationService, dlModel);
                        }
                    }
                    else if (NavigationContext.QueryString.ContainsKey("assoc"))
                    {
                        //http://msdn.microsoft.com/en-us/library/windowsphone/develop/jj681650%28v=vs.105%29.aspx#BKMK_StandardizedFolder
                        //Microsoft 标准化文件路径
                        string assocPath = NavigationContext.QueryString["assoc"];
                        // The "assoc" value is a shared-storage token, and the file name is
                        // obtained from it.
                        string key = Windows.Phone.Storage.SharedAccess.SharedStorageAccessManager.GetSharedFileName(assocPath);

                        // Names ending with the literal checked here skip this block and go on to
                        // the rating timer code. Every other associated file is played, and the
                        // method returns.
                        if (!key.EndsWith("YOUR_WECHAT_APP_ID"))
                        {
                            StorageFolder sharedFolder = await StorageFolder.GetFolderFromPathAsync(Singleton<FileManager>.Instance.MediaRoot);
                            IStorageFile assocFile = null;
                            bool fileExists = true;
                            // A FileNotFoundException from GetFileAsync is what signals that the
                            // file has not yet been copied into the media root.
                            try
                            {
                                assocFile = await sharedFolder.GetFileAsync(key);
                            }
                            catch (FileNotFoundException)
                            {
                                fileExists = false;
                            }
                            if (!fileExists)
                            {
                                //File doesn't exist, call the CopySharedFileAsync method to copy the file to the location represented by the sharedFolder object.
                                assocFile = await Windows.Phone.Storage.SharedAccess.SharedStorageAccessManager.CopySharedFileAsync(sharedFolder, key, NameCollisionOption.ReplaceExisting, assocPath);
                                //使用sdk经过copy可以获得文件和sd卡文件的资源管理器，但是如果开发模拟器无法使用cancontinue功能
                            }
                            if (assocFile != null)
                            {
                                MediaPlayerLoader.loadPlayer(NavigationService, new VideoFile(assocFile.Path));
                            }
                            // Returning here skips the rating timer for launches that open an
                            // associated file.
                            return;
                        }
                    }

                    // The rating timer runs only while AutoGradeTip is off, and it is created once
                    // per page instance.
                    if (!AppSetting.Instance.AutoGradeTip)
                    {
                        if (_dispatcherRateTimer == null)
                        {
                            _dispatcherRateTimer = new DispatcherTimer();
                            _dispatcherRateTimer.Tick += new EventHandler(RateMark);
                        }
                        _dispatcherRateTimer.Start();
                    }
                }
            });
            SetLongListSelectorIsEnabled();
        }

        DateTime _lastBackKeyPressed = DateTime.MinValue;
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Back is always cancelled synchronously, because setting Cancel inside the queued
            // callback would come too late to affect navigation. So Back never navigates away from
            // this page.
            e.Cancel = true;
            Dispatcher.BeginInvoke(() =>
            {
                // While a tracked dialog is open, Back does nothing more.
                if (CurrentMessageBox != null && CurrentMessageBox.IsOpened)
                {
                    e.Cancel = true;
                    return;
                }

                // A second Back within 2000 ms quits the app. For example, presses at 0 s and 1.2
                // s quit, while presses at 0 s and 2.5 s only show the toast twice.
                if (DateTime.Now.Subtract(_lastBackKeyPressed) < TimeSpan.FromMilliseconds(_timeOut))
                {
                    Singleton<Log>.Instance.WriteLog("---try quit {0}");
                    Application.Current.Quit(); //app.quit
                }
                _lastBackKeyPressed = DateTime.Now;
                ShowToast(AppResources.AppDuplicateBackToast, 1000);
            });
        }

        private void LongListMultiSelectorAllVideosLoaded(object sender, RoutedEventArgs e)
        {
            // The list scrolls only when the remembered item is still in the current ItemsSource,
            // for example after returning from the player with the list unchanged.
            if (_recordScrollTo != null && LongListMultiSelectorAllVideos.ItemsSource.Contains(_recordScrollTo))
            {
                LongListMultiSelectorAllVideos.ScrollTo(_recordScrollTo);
            }
        }


        #region 评分 using System.Windows.Threading

        private void RateMark(object sender, EventArgs e)
        {
            // Once AlreadyMark is set, the day counting stops for good and the method only stops
            // the timer.
            bool alreadyMark = AppSetting.Instance.AlreadyMark;
            if (!alreadyMark)//没有评分，进行判断是否跨天
            {
                bool isFirstChackIn = false;//这个App第一次启动
                DateTime checkInDate = DateTime.Now;
                // Today's date is formatted to yyyy-MM-dd and parsed back, which strips the time,
                // so Equals compares calendar days.
                DateTime todayDate = Utility.DateTimeFromString(Utility.StringFromDateTime(DateTime.Now, "yyyy-MM-dd"), "yyyy-MM-dd");
                string markDate = AppSetting.Instance.MarkDate;
                if (String.IsNullOrEmpty(markDate))
                {
                    isFirstChackIn = true;
                }
                else
                {
                    checkInDate = Utility.DateTimeFromString(markDate, "yyyy-MM-dd");
                }
                // The counter rises at most once per calendar day. With MarkMaxTimes at 3,
                // launches on three different days give the counts 1, 2 and 3; the third shows the
                // prompt and resets the count to 0. Further launches on the same day do not count.
                if (isFirstChackIn || !todayDate.Equals(checkInDate))//第一次启动或者跨天
                {
                    //是否应该提示评分
                    int markTimes = AppSetting.Instance.MarkTimes;
                    int markMaxTimes = AppSetting.Instance.MarkMaxTimes;
                    markTimes++;
                    if (markTimes >= markMaxTimes)
                    {
                        ShowRateMarkMessageBox();
                        markTimes = 0;
                    }
                    AppSetting.Instance.MarkTimes = markTimes;
                }
                // The date is saved on every tick, whether or not the day changed, so the next
                // launch on the same day is recognised.
                AppSetting.Instance.MarkDate = Utility.StringFromDateTime(todayDate, "yyyy-MM-dd");
            }
            if (_dispatcherRateTimer != null)
            {
                // Stopping here makes the timer fire once for each time OnNavigatedTo starts it.
                _dispatcherRateTimer.Stop();
            }
        }

        //评分
        void ShowRateMarkMessageBox()
        {
            var messageBox = new CustomMessageBox()
            {
                Caption = AppResources.AppToast,
                Message = AppResources.GradeMsg,
                LeftButtonContent = AppResources.GradeNoBye,
                RightButtonContent = AppResources.GradeYesGo,
                IsFullScreen = false,
            };
            messageBox.Dismissed += (s1, e1) =>
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        break;
                    case CustomMessageBoxResult.RightButton:
                        GoRateMark();
                        break;
                    default:
                        break;
                }
            };
            // While the trial dialog is open, the prompt is not shown at all. RateMark has already
            // reset the counter by then, so the next prompt waits for another full count.
            if (!isTrialMessageBoxShown)
            {
                messageBox.Show();
            }
        }
        //去评价
        void GoRateMark()
        {
            // AlreadyMark is set as soon as the review task opens, so RateMark never prompts again
            // after this.
            var marketplaceReviewTask = new Microsoft.Phone.Tasks.MarketplaceReviewTask();
            marketplaceReviewTask.Show();
            AppSetting.Instance.AlreadyMark = true;
        }
        #endregion


        #endregion

        #region 所有音乐AppBar

        private void BarBtnEditMusic_Click(object sender, EventArgs e)
        {
           
        }
        private void BarBtnSortMusic_Click(object sender, EventArgs e)
        {
        }

        private void BarBtnMusicDelete_Click(object sender, EventArgs e)
        {
          
        }

        private void BarBtnChooseAllMusic_Click(object sender, EventArgs e)
        {
           
        }
        #endregion

        private void FolderItem_Hold(object sender, GestureEventArgs e)
        {
            FrameworkElement item = (FrameworkElement)sender;
            VideoFolder folder = item.DataContext as VideoFolder;
            // Only folders that report CanRemove get the removal dialog; holding any other folder
            // does nothing.
            if (folder.CanRemove())
            {
                CustomMessageBox messageBox=new CustomMessageBox()
                {
                    Caption = AppResources.FolderRemove,
                    Message = AppResources.FolderRemoveMsg,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false,
                };
                messageBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton://Yes
                            //删数据库
                            DataManager.RemoveFolder(
                                new List<VideoFolder>()
                                {
                                    folder
                                }
                            );
                            ShowToast(AppResources.FolderRemoveSuccessTip, 3000);
                            break;
                        case CustomMessageBoxResult.RightButton://Cancel
                            break;
                        case CustomMessageBoxResult.None:
                            break;
                        default:
                            break;
                    }
                };
                messageBox.Show();
            }
        }

        private void IndexItem_Tap(object sender, GestureEventArgs e)
        {
            var item = sender as FrameworkElement;
            var indexName = item.DataContext as string;

            // Menu entries are plain strings matched against the localized resource texts, so the
            // list must be built from these same AppResources values. Videos and music open
            // VideoInFolderPage with allvideos True or False, and the other entries switch the
            // panorama by setting DefaultItem to the item at the matching index constant.
            if (indexName == AppResources.MenuAllVideos)//"所有视频"
            {
                NavigationService.Navigate(new Uri("/VideoInFolderPage.xaml?allvideos=" + Boolean.TrueString, UriKind.Relative));
            }
            else if (indexName == AppResources.MenuAllMusic)//“所有音乐”
            {
                NavigationService.Navigate(new Uri("/VideoInFolderPage.xaml?allvideos=" + Boolean.FalseString, UriKind.Relative));
            }
            else if (indexName == AppResources.MenuFolders)//"文件夹"
            {
                MainPanorama.DefaultItem = MainPanorama.Items[kFolderPanoramaIndex];
            }
            else if (indexName == AppResources.MenuNetShareDevice)//"共享设备"
            {
                MainPanorama.DefaultItem = MainPanorama.Items[kUpnpPanoramaIndex];
            }
            else if (indexName == AppResources.MenuWebVideo)//“网络视频”
            {
                MainPanorama.DefaultItem = MainPanorama.Items[kWebVideoPanoramaIndex];
            }
            else if (indexName == AppResources.MenuMore)//更多
            {
                MainPanorama.DefaultItem = MainPanorama.Items[kMorePanoramaIndex];
            }
        }

        #region 网络视频
        private void WebVideoItem_Tap(object sender, GestureEventArgs e)
        {
            var item = sender as FrameworkElement;
            var menuItem = item.DataContext as WebRes;
            // Built-in entries are matched by WebName. Entries that are sites are cast to
            // WebResSite and open in the browser page.
            bool isSite = menuItem.IsWebResSite;
            if (!isSite)
            {
                string indexName = menuItem.WebName;
                if (indexName == AppResources.MenuDownload)//下载
                {
                    NavigationService.Navigate(new Uri("/DownloadingPage.xaml", UriKind.Relative));
                }
                else if (indexName == AppResources.MenuWebBrowser)
                {
                    //统计
                    StatisticsHelper.onEvent("ClickWebVideo", "点击网页视频");

                    NavigationService.Navigate(new Uri("/BrowserPage.xaml", UriKind.Relative));
                }
                else if (indexName == AppResources.MenuSinaWeiboVideo)//微博视频
                {
                    // Weibo video needs a real network connection. If the account is already
                    // authorized, the Weibo home page opens; otherwise the binding page opens.
                    if (!Reachability.IsRealNetworkConnect())
                    {
                        ShowToast(AppResources.NetworkAlertNotConnected, 3000);
                        return;
                    }
                    BaseWeibo weibo = WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo);
                    if (weibo.Account.IsAuthorized)//如果已经绑定，则直接进入下个界面
                    {
                        //统计
                        StatisticsHelper.onEvent("ClickWeiboVideo", "点击微博视频");

                        NavigationService.Navigate(new Uri("/WeiboHomePage.xaml", UriKind.Relative));
                    }
                    else
                    {
                        //统计
                        StatisticsHelper.onEvent("ClickWeiboVideo", "点击微博视频-绑定");

                        NavigationService.Navigate(new Uri("/WeiboBindingPage.xaml", UriKind.Relative));
                    }
                }
            }
            else
            {
                WebResSite webSite = menuItem as WebResSite;
                if (webSite != null)
                {
                    if (!Reachability.IsRealNetworkConnect())
                    {
                        ShowToast(AppResources.NetworkAlertNotConnected, 3000);
                        return;
                    }

                    //统计
                    StatisticsHelper.onEvent("NetDiskClick", webSite.WebName);

                    // The site URL is appended as it is after type=weipan, for BrowserPage to read
                    // from the query string.
                    NavigationService.Navigate(new Uri("/BrowserPage.xaml?type=weipan&url=" + webSite.SiteUrl, UriKind.Relative));
                }
            }
        }
        #endregion

        #region 发现局域网内设备

        private void NearbyDeviceItem_Tap(object sender, GestureEventArgs e)
        {
            var item = sender as FrameworkElement;
            var device = item.DataContext as INetShareDevice;
            if (device != null)
            {
                //传递值
                NetShareDetailViewModel.RootDeviceContent = device.getContent(null);
                NavigationService.Navigate(new Uri("/NearbyContentPage.xaml", UriKind.Relative));

                // When the sender is a LongListSelector, its selection is cleared so the same
                // device can be tapped again.
                var lls = sender as LongListSelector;
                if (lls != null)
                {
                    lls.SelectedItem = null;
                }
            }
        }
        #endregion

        #region 更多页面中文件夹的跳转
        private void MoreVideo_Tap(object sender, GestureEventArgs e)
        {
            // The current panorama item decides which list opens; on any other item the tap does
            // nothing.
            if (MainPanorama.SelectedIndex == kAllVideoPanoramaIndex)//"所有视频"
            {
                NavigationService.Navigate(new Uri("/VideoInFolderPage.xaml?allvideos=" + Boolean.TrueString, UriKind.Relative));
            }
            else if (MainPanorama.SelectedIndex == kAllMusicPanoramaIndex)//“所有音乐”
            {
                NavigationService.Navigate(new Uri("/VideoInFolderPage.xaml?allvideos=" + Boolean.FalseString, UriKind.Relative));
            }
        }
        #endregion

        #region 分享

        private void ListPickerShare_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element != null)
            {
                // The Tag holds the media item that MenuShare_Click stored when it opened the
                // picker.
                IMediaSource file = element.Tag as IMediaSource;
                if (file != null)
                {
                    var count = ListPickerShare.SelectedIndex;
                    // Entry 0 is the resting entry. Entry 1 shares to Sina Weibo, 2 sends to a
                    // WeChat chat and 3 posts to the WeChat timeline.
                    switch (count)
                    {
                        case 1:
                            file.ShareToWeibo(NavigationService);//新浪微博
                            break;
                        case 2:
                            file.ShareToWeiChat(ReqType.Session);//微信
                            break;
                        case 3:
                            file.ShareToWeiChat(ReqType.Timeline);
                            break;
                        default:
                            break;
                    }
                    // Resetting to entry 0 lets the same target be picked again. The reset raises
                    // SelectionChanged once more with index 0, which falls to the default case.
                    if (ListPickerShare.SelectedIndex > 0) ListPickerShare.SelectedIndex = 0;//避免再次点击无打开反应
                }
            }
        }

        protected virtual void MenuShare_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement item = sender as FrameworkElement;
            if (item != null)
            {
                // The tapped item's data context is stored in the picker's Tag for
                // ListPickerShare_OnSelectionChanged, and then the picker opens with a -80 top
                // offset.
                ListPickerShare.Tag = item.DataContext;
                ListPickerShare.TopOffsetOpen(-80);
            }
        }

        protected virtual void MenuPin_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as FrameworkElement;
            if (item != null)
            {
                IMediaSource file = item.DataContext as IMediaSource;
                if (file != null)
                {
                    // Only items that implement IMediaSource can be pinned; other data contexts
                    // are ignored.
                    file.PinToStart();
                }
            }
        }
        #endregion

        #region 添加视频来源站点
        private void AddWebResSitePage_Tap(object sender, GestureEventArgs e)
        {
            // Adding a site needs a real network connection; without one, a toast is shown instead
            // of navigating.
            if (!Reachability.IsRealNetworkConnect())
            {
                ShowToast(AppResources.NetworkAlertNotConnected, 3000);
                return;
            }
            NavigationService.Navigate(new Uri("/AddWebResSitePage.xaml", UriKind.Relative));
        }
        #endregion

        #region 实现认证成功后的刷新

        public void OnBindCompleted(bool success)
        {
            if (success)
            {
                // Navigation is marshalled onto the UI thread with Dispatcher.BeginInvoke.
                // Authorization is checked again before the Weibo home page opens, and a failed
                // bind does nothing.
                Dispatcher.BeginInvoke(() =>
                {
                    BaseWeibo weibo = WeiboFactory.GetInstance(WeiboAccountType.SinaWeibo);
                    if (weibo.Account.IsAuthorized)//如果已经绑定，则直接进入下个界面
                    {
                        NavigationService.Navigate(new Uri("/WeiboHomePage.xaml", UriKind.Relative));
                    }
                });
            }
        }
        #endregion

    }
}
