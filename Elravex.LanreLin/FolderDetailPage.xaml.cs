/*
 * Shows one media folder as a two-tab pivot, with videos on the first tab and music on the second,
 * and drives the application bar, multi-select, sorting, refresh, move, delete, rename, remove and
 * share actions for it. The folder path comes from the "path" query string, and
 * FolderDetailViewModel loads and holds the folder's files. The pivot's selected index is the
 * shared key: it picks the media type, the list selector and the stored per-folder tab.
 * UpdateAppBarState is called whenever selection mode, the tab or the data changes, and it swaps
 * in the matching bar from the page resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Model;
using Elravex.Utils;
using Elravex.Model.Data;
using Elravex.MediaEngine.Interface;
using Elravex.LanreLin.Controls;
using Elravex.Social.Weibo;
using Elravex.LanreLin.Extensions;
using Elravex.MediaEngine;

namespace Elravex.LanreLin
{
    public partial class FolderDetailPage : AppBasePage
    {
        /// <summary>
        /// Mirrors FolderPivot.SelectedIndex and is written only in FolderPivot_OnSelectionChanged;
        /// it is both the key into MediaTypeDic and the index behind CurrentPivotItem.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Set once the Loaded handler has bound both selectors to the view model; until then tab
        /// changes do not touch the application bar.
        /// </summary>
        private bool _isLoadSuccess;
        /// <summary>
        /// Maps the pivot index to a media type, so index 0 means video and index 1 means music;
        /// any lookup with another index throws KeyNotFoundException.
        /// </summary>
        readonly Dictionary<int, MediaType> MediaTypeDic = new Dictionary<int, MediaType>{{0, MediaType.Video}, {1, MediaType.Music}};
        readonly FolderDetailViewModel _detailViewModel = new FolderDetailViewModel();

        /// <summary>
        /// Raw, still-escaped "path" query value, cached on first read; string.Empty stands for "no
        /// path given".
        /// </summary>
        private string _folderPath;
        private SortOrderClass _sortOrderClassInstance;
        /// <summary>
        /// Snapshot of the items chosen for a move, taken when the move picker opens and read later
        /// by VideoMoveingListPicker_Click.
        /// </summary>
        private List<VideoFile> _selectedFileItems;
        /// <summary>
        /// Recreated on every move request; its indexer turns a picker row's tag into the target
        /// folder.
        /// </summary>
        private VideoMoveingClass _videoMoveingClass;

        public FolderDetailPage()
        {
            InitializeComponent();
            // XAML bindings on the page resolve against the view model.
            DataContext = _detailViewModel;
        }

        /// <summary>
        /// Reads the query string only while the cache is null, so assigning null forces the next
        /// read to look at the query string again, and every read unescapes the cached value.
        /// </summary>
        private string FolderPath
        {
            get
            {
                if (this._folderPath == null)
                {
                    string path;
                    if (this.NavigationContext.QueryString.TryGetValue("path", out path))
                    {
                        this._folderPath = path;
                    }
                    else
                    {
                        this._folderPath = string.Empty;//使用空字符串而不是null，更方便后面的判断
                    }
                }
                return Uri.UnescapeDataString(this._folderPath);
            }
            set
            {
                this._folderPath = value;
            }
        }

        /// <summary>
        /// Registers for view-model change notifications here and unregisters in OnNavigatedFrom,
        /// so the page listens only while it is shown.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _detailViewModel.RegisterChanged();

            #region 获取页面列表项

            if (!string.IsNullOrEmpty(FolderPath))
            {
                Log.Instance.WriteLog("-- navigate to folder detail page {0}", FolderPath);
                // Restores the tab last used for this folder; a stored index past the last pivot
                // item falls back to 0, e.g. a stored 2 with two items becomes 0.
                var selectedIndex = AppSetting.Instance.FolderDetailIndexsGet(FolderPath);
                if (selectedIndex >= FolderPivot.Items.Count)
                {
                    selectedIndex = 0;
                }
                // Setting the index raises FolderPivot_OnSelectionChanged, which copies it into
                // _selectedIndex and stores it again.
                FolderPivot.SelectedIndex = selectedIndex;
                // Data is loaded only once per view model instance, so coming back to the page
                // keeps the existing lists.
                if (!_detailViewModel.IsDataLoaded)
                {
                    await _detailViewModel.LoadDataAsync(FolderPath, () =>
                    {
                        // The load callback may not run on the UI thread, so the app-bar update is
                        // queued on the dispatcher.
                        Dispatcher.BeginInvoke(() =>
                        {
                            UpdateAppBarState();
                        });
                    });
                }
            }
            
            #endregion
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _detailViewModel.UnRegisterChanged();
        }

        private PivotItem CurrentPivotItem
        {
            get { return FolderPivot.Items[_selectedIndex] as PivotItem; }
        }

        /// <summary>
        /// Chooses a bar layout, localizes its texts and then enables its buttons depending on
        /// whether the current tab has any files.
        /// </summary>
        private void SetAppBarButton(MainAppBarType type)
        {
            //folder的按钮不同
            if (type == MainAppBarType.Sort && _detailViewModel.CurrentFolder != null)
            {
                if (_detailViewModel.CurrentFolder.CanDelete())
                {
                    type = MainAppBarType.SortFolder;
                }
                else if (_detailViewModel.CurrentFolder.CanRemove())
                {
                    type = MainAppBarType.SortFolderDefault;
                }
            }

            // The bar is looked up in the page resources by the enum name, so every MainAppBarType
            // used here needs a resource with exactly that key.
            ApplicationBar = (ApplicationBar)Resources[type.ToString()];
            switch (type)
            {
                case MainAppBarType.Sort:
                    // The text arrays follow the order of the buttons and menu items inside each
                    // bar resource.
                    Localize(ApplicationBar, new[] { AppResources.EditName, AppResources.SortOrderName, AppResources.RefreshName });
                    break;
                case MainAppBarType.SelectionEnabled:
                    Localize(ApplicationBar, new[] { AppResources.MoveToName, AppResources.DeleteName }, new[] { AppResources.AppBarMenuItemSelectAll });
                    break;
                case MainAppBarType.SortFolder:
                    Localize(ApplicationBar, new[] { AppResources.EditName, AppResources.SortOrderName, AppResources.RefreshName }, new[] { AppResources.FolderRename, AppResources.FolderDelete });
                    break;
                case MainAppBarType.SortFolderDefault:
                    Localize(ApplicationBar, new[] { AppResources.EditName, AppResources.SortOrderName, AppResources.RefreshName }, new[] { AppResources.FolderRemove });
                    break;
            }

            if (ApplicationBar != null && CurrentPivotItem != null)
            {
                // For example, if the music tab (index 1) holds 0 files, isEnabled is false and
                // every button except Refresh is disabled, including Move and Delete in selection
                // mode.
                int itemCount = _detailViewModel.GetFileCountByMediaType(MediaTypeDic[_selectedIndex]);
                bool isEnabled = itemCount > 0;
                ApplicationBar.IsVisible = true;
                foreach (ApplicationBarIconButton button in ApplicationBar.Buttons)//只有刷新按钮无论何时什么状态下都始终可用
                {
                    // Buttons are told apart by their Text, so the Refresh button is recognized
                    // only when its text equals AppResources.RefreshName.
                    if (button.Text != AppResources.RefreshName)
                    {
                        button.IsEnabled = isEnabled;
                    }
                }
            }
        }

        /// <summary>
        /// 更新当前按钮的状态
        /// </summary>
        private void UpdateAppBarState()
        {
            // Only a LongListMultiSelector tab changes the bar: selection mode shows the
            // Move/Delete bar, and otherwise the sort bar is shown.
            var videoListSelector = CurrentPivotItem.Content as LongListMultiSelector;
            if (videoListSelector != null)
            {
                SetAppBarButton(videoListSelector.IsSelectionEnabled
                                    ? MainAppBarType.SelectionEnabled
                                    : MainAppBarType.Sort);
            }
        }

        private SortOrderClass SortOrderClassInstance
        {
            // Created lazily on first use and reused afterwards.
            get { return _sortOrderClassInstance ?? (_sortOrderClassInstance = new SortOrderClass(this)); }
        }

        private void BarBtnFolderSortVideo_Click(object sender, EventArgs e)
        {
            SortOrderClassInstance.Open(ListPickerSortOrder);
        }

        //选择排序按钮处理
        public override void SortOrderListPicker_Click(object sender, GestureEventArgs e)
        {
            // Each sort option is a Border wrapping a TextBlock whose Tag holds the sort type as
            // an int; a missing tag counts as type 0.
            var textblock = (sender as Border).Child as TextBlock;
            var sortOrderType = textblock.Tag is int ? (int)textblock.Tag : 0;
            //如果选择的是本来的按钮要反转
            var sortDirection = ListPickerSortOrder.Tag is bool ? (bool)ListPickerSortOrder.Tag : true;
            // Tapping the option that is already active flips the current direction; e.g. active
            // type 2 with direction true, tapping type 2 again saves type 2 with false. Any other
            // option keeps the picker's stored direction, or true when none is stored.
            if (sortOrderType == (int)VideoSortOrderType)
            {
                sortDirection = !VideoSortOrderDirection;
            }

            SortOrderClassInstance.Save(sortOrderType, sortDirection);
            SortOrderClassInstance.Clear(ListPickerSortOrder);
            SortOrderClassInstance.SetItemText(textblock);

            // Only the current tab's media type is re-sorted in the view model, but both selectors
            // rebuild their groups afterwards.
            _detailViewModel.SortBy(MediaTypeDic[_selectedIndex]);

            AllVideosSelector.RefreshGroupModel();
            AllMusicSelector.RefreshGroupModel();
        }

        private void BarBtnFolderRefreshVideo_Click(object sender, EventArgs e)
        {
            // A scan that is already running is left alone, and this tap is ignored.
            if (DataManager.IsFileScanning)
            {
                return;
            }

            // The overlay is shown, and the bar and pivot are disabled, so no other action can
            // start while the folder is rescanned; OnBackKeyPress also blocks Back while the
            // overlay is visible.
            ProgressGrid.Visibility = Visibility.Visible;
            ApplicationBar.IsVisible = false;
            FolderPivot.IsEnabled = false;
            ProgressText.Text = AppResources.Refreshing;
            // Only the current folder's path is rescanned.
            var list = new List<string> { _detailViewModel.CurrentFolder.Path };
            DataManager.StartFileScanning(list, () =>
            {
                // The scan's completion callback is marshalled to the UI thread before the
                // controls are touched again.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    ProgressGrid.Visibility = Visibility.Collapsed;
                    ApplicationBar.IsVisible = true;
                    FolderPivot.IsEnabled = true;
                });
            });
        }

        //"移动"选中的项目
        private void BarBtnFolderMoveVideo_Click(object sender, EventArgs e)
        {
            var videoListSelector = CurrentPivotItem.Content as LongListMultiSelector;
            if (videoListSelector != null)
            {
                // The selection is copied into a field because the move target is picked later, in
                // VideoMoveingListPicker_Click.
                _selectedFileItems = videoListSelector.SelectedItems.Cast<VideoFile>().ToList();
                if (_selectedFileItems.Count == 0)
                {
                    // With nothing selected, a toast is shown for 3000 ms instead of opening the
                    // picker.
                    ShowToast(AppResources.VideoMoveMsg, 3000);
                    return;
                }
                _videoMoveingClass = new VideoMoveingClass(this, ListPickerVideoMoveing);
                _videoMoveingClass.Open(_selectedFileItems, _detailViewModel.CurrentFolder);
            }
        }

        /// <summary>
        /// Handles picking a target folder in the move picker and runs the move in the background
        /// while an overlay blocks the page.
        /// </summary>
        public override void VideoMoveingListPicker_Click(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Each picker row is a Border around a TextBlock whose int Tag indexes the move
                // helper's folder list.
                var textblock = (e.AddedItems[0] as Border).Child as TextBlock;
                var selectedIndex = (int)textblock.Tag;
                var selectedFolder = _videoMoveingClass[selectedIndex];

                var currentFolder = _detailViewModel.CurrentFolder;
                // Choosing the folder that is already open (same Id) does nothing, and the page
                // stays in selection mode.
                if (currentFolder != null && currentFolder.Id != selectedFolder.Id)
                {
                    //显示后台运行层和ProgressBar
                    ProgressGrid.Visibility = Visibility.Visible;
                    ApplicationBar.IsVisible = false;
                    FolderPivot.IsEnabled = false;
                    ProgressText.Text = AppResources.VideoFileMovingMsg;
                    // Awaiting Task.Delay(50) hands control back to the dispatcher, giving the
                    // overlay shown above a chance to render before the move starts.
                    Dispatcher.BeginInvoke(async () =>
                    {
                        await Task.Delay(50);
                        var files = await DataManager.Move(_selectedFileItems, currentFolder, selectedFolder);
                        await Task.Delay(50);
                        //remove from folder
                        if (files != null && files.Count > 0)
                        {
                            // Only the files that DataManager.Move reports as moved are taken out
                            // of this folder's lists.
                            _detailViewModel.MovedAway(files);
                        }

                        ProgressGrid.Visibility = Visibility.Collapsed;
                        ApplicationBar.IsVisible = true;
                        FolderPivot.IsEnabled = true;

                        // After the move, the current tab leaves selection mode, which in turn
                        // switches the bar back to sorting.
                        var selector = CurrentPivotItem.Content as LongListMultiSelector;
                        //退出选择模式
                        if (selector != null && selector.IsSelectionEnabled)
                        {
                            selector.IsSelectionEnabled = false;
                        }
                    });
                }
            }
        }

        //全选按钮
        private void BarBtnFolderChooseAllVideo_Click(object sender, EventArgs eventArgs)
        {
            var selector = CurrentPivotItem.Content as ElravexLongListMultiSelector;
            if (selector != null && selector.ItemsSource != null)
            {
                // Grouped sources are compared by VideoItemCount rather than the group count; e.g.
                // 3 groups holding 10 videos with 10 selected clears the selection.
                if (selector.ItemsSource is GroupList<VideoFile>)
                {
                    var groups = (GroupList<VideoFile>)selector.ItemsSource;
                    if (groups != null)
                    {
                        if (groups.VideoItemCount == selector.SelectedItems.Count)
                        {
                            selector.SelectedItems.Clear();
                        }
                        else
                        {
                            foreach (var group in groups)
                            {
                                foreach (var video in group)
                                {
                                    // Items that are already selected are skipped so none is added
                                    // twice.
                                    if (selector.SelectedItems.Contains(video) == false)
                                    {
                                        selector.SelectedItems.Add(video);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (selector.ItemsSource != null)
                    {
                        // Flat sources compare their own item count with the selection count.
                        if (selector.ItemsSource.Count == selector.SelectedItems.Count)
                        {
                            selector.SelectedItems.Clear();
                        }
                        else
                        {
                            foreach (var item in selector.ItemsSource)
                            {
                                if (selector.SelectedItems.Contains(item) == false)
                                {
                                    selector.SelectedItems.Add(item);
                                }
                            }
                        }
                    }
                }
            }
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            //加载中不允许back
            if (ProgressGrid.Visibility == Visibility.Visible)
            {
                e.Cancel = true;
                return;
            }

            //按返回键的时候将全部checkbox退出
            var selector = CurrentPivotItem.Content as LongListMultiSelector;
            if (selector != null)
            {
                // In selection mode Back only leaves selection mode; otherwise Cancel stays false
                // and the page navigates back normally.
                e.Cancel = selector.IsSelectionEnabled;
                if (selector.IsSelectionEnabled)
                {
                    selector.IsSelectionEnabled = !selector.IsSelectionEnabled;
                }
            }
        }

        private void FileItem_Tap(object sender, GestureEventArgs e)
        {
            var control = (FrameworkElement)sender;
            // The tapped item's data context is taken as the start item of the playlist.
            var itemSource = control.DataContext as VideoFile;
            var mediaType = MediaTypeDic[_selectedIndex];
            // The playlist covers every file of the current tab's media type, so playback can go
            // on past the tapped item.
            var pagePlaylist = _detailViewModel.GetMediaSourceListByType(mediaType);
            var playlist = new PlayList(pagePlaylist, itemSource);
            MediaPlayerLoader.loadPlayer(NavigationService, playlist);
        }

        //编辑按钮点击
        private void BarBtnFolderEditVideo_Click(object sender, EventArgs e)
        {
            var videoListSelector = CurrentPivotItem.Content as LongListMultiSelector;
            if (videoListSelector != null)
            {
                // Switching on selection mode raises IsSelectionEnabledChanged, whose handler
                // swaps in the Move/Delete bar.
                if (!videoListSelector.IsSelectionEnabled)
                {
                    videoListSelector.IsSelectionEnabled = true;
                }
            }
        }

        private void BarBtnFolderVideoDelete_Click(object sender, EventArgs e)
        {
            var videoListSelector = CurrentPivotItem.Content as LongListMultiSelector;
            if (videoListSelector != null)
            {
                // The selection is copied before the dialog opens, so the confirmed delete acts on
                // exactly what was selected when Delete was tapped.
                var selectedFileItems = videoListSelector.SelectedItems.Cast<VideoFile>().ToList();
                if (selectedFileItems.Count == 0)
                {
                    ShowToast(AppResources.VideoDeleteMsg, 3000);
                    return;
                }
                var msgBox = new CustomMessageBox
                {
                    Caption = AppResources.DeleteVideosName,
                    Message = AppResources.DeleteVideosMsg,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false
                };
                msgBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            {
                                // Once the delete is confirmed, both tabs leave selection mode,
                                // not only the visible one.
                                DataManager.Delete(selectedFileItems, true);
                                if (AllMusicSelector.IsSelectionEnabled)
                                {
                                    AllMusicSelector.IsSelectionEnabled = false;
                                }
                                if (AllVideosSelector.IsSelectionEnabled)
                                {
                                    AllVideosSelector.IsSelectionEnabled = false;
                                }
                                this.ShowToast(AppResources.DeleteVideosSuccessTip, 3000);
                                break;
                            }
                        // Cancel and a dismissal without a button both leave everything unchanged.
                        case CustomMessageBoxResult.RightButton:
                        case CustomMessageBoxResult.None:
                            {
                                break;
                            }
                    }
                };
                msgBox.Show();
            }
        }

        private void FolderPivot_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedIndex = FolderPivot.SelectedIndex;
            // The chosen tab is stored for this folder path, so OnNavigatedTo can restore it on a
            // later visit.
            AppSetting.Instance.FolderDetailIndexsSet(FolderPath, _selectedIndex);
            // Before the Loaded handler has bound the selectors, the bar update is left to that
            // handler.
            if (_isLoadSuccess)
            {
                UpdateAppBarState();
            }
        }

        private void FolderDetailPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again, e.g. after returning from the player, so the sources are
            // bound only the first time.
            if (!_isLoadSuccess)
            {
                AllVideosSelector.SetSource(_detailViewModel.AllVideoGroup, _detailViewModel.AllVideos);
                AllMusicSelector.SetSource(_detailViewModel.AllMusicGroup, _detailViewModel.AllMusic);

                _isLoadSuccess = true;

                // While the overlay is visible the bar stays hidden; otherwise the bar is
                // refreshed and the current tab starts outside selection mode.
                if (ProgressGrid.Visibility != Visibility.Visible)
                {
                    UpdateAppBarState();
                    var selector = CurrentPivotItem.Content as LongListMultiSelector;
                    if (selector != null && selector.IsSelectionEnabled)
                    {
                        selector.IsSelectionEnabled = false;
                    }
                }
            }
        }

        private void LongListMultiSelector_OnIsSelectionEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateAppBarState();
        }

        /// <summary>
        /// Renames the select-all menu item to match the selection: "unselect all" when every item
        /// is picked and "select all" otherwise, counting items the same way as
        /// BarBtnFolderChooseAllVideo_Click.
        /// </summary>
        private void LongListMultiSelector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var allSelected = false;
            var selector = CurrentPivotItem.Content as ElravexLongListMultiSelector;
            if (selector != null && selector.ItemsSource != null)
            {
                if (selector.ItemsSource is GroupList<VideoFile>)
                {
                    var groups = (GroupList<VideoFile>)selector.ItemsSource;
                    if (groups != null)
                    {
                        allSelected = groups.VideoItemCount == selector.SelectedItems.Count;
                    }
                }
                else
                {
                    allSelected = selector.ItemsSource.Count == selector.SelectedItems.Count;
                }
            }

            // No button texts are passed, so only the menu item text is changed.
            Localize(ApplicationBar, null, allSelected ? new[] { AppResources.AppBarMenuItemUnselectAll } : new[] { AppResources.AppBarMenuItemSelectAll });
        }

        private void BarBtnFolderRename_Click(object sender, EventArgs e)
        {
            var folder = _detailViewModel.CurrentFolder;
            // Renaming is offered only for folders that can be deleted, the same test that gives
            // the SortFolder bar its rename item.
            if (folder != null && folder.CanDelete())
            {
                var theBox = new TextBox();
                // Names are limited to 10 characters, and the box starts with the current name.
                theBox.MaxLength = 10;
                theBox.Text = folder.Name;
                theBox.Margin = new Thickness(10, 42, 24, 18);
                var messageBox = new CustomMessageBox
                {
                    Caption = AppResources.FolderRenameMsg,
                    Message = "",
                    Content = theBox,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false
                };
                // The box is focused once the dialog is laid out, and focusing selects the whole
                // text, so typing replaces the old name.
                messageBox.SizeChanged += delegate { theBox.Focus(); };
                theBox.GotFocus += delegate { theBox.SelectAll(); };
                theBox.KeyUp += (iSendere, iE) =>
                {
                    // Enter tries the rename and closes the dialog only when RenameFolderOpertion
                    // returns 1; focus goes back to the page first.
                    if (iE.Key == Key.Enter && this.RenameFolderOpertion(folder.Name, theBox.Text.Trim()) == 1)
                    {
                        this.Focus();
                        messageBox.Dismiss();
                    }
                };
                // Dismissing, not Dismissed, is handled here so a failed OK can set Cancel and
                // keep the dialog open for another try.
                messageBox.Dismissing += (s2, e2) =>
                {
                    switch (e2.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                        {
                            //点击OK进行重命名
                            if (this.RenameFolderOpertion(folder.Name, theBox.Text.Trim()) != 1)
                            {
                                //输入错误不允许关闭该messageBox
                                e2.Cancel = true;
                            }
                            break;
                        }
                    }
                };
                messageBox.Show();
            }
        }

        /// <summary>
        /// Validates and performs a rename and returns a status code: 1 success, 0 empty name, -1
        /// invalid name, 3 unchanged name, 2 rename failed. Callers treat only 1 as done.
        /// </summary>
        private int RenameFolderOpertion(string oldName, string newName)
        {
            if (newName == string.Empty)
            {
                MessageBox.Show(AppResources.EmptyInputMsg);
                return 0;
            }
            else if (Utility.IsFileNameValid(newName) == false)
            {
                MessageBox.Show(AppResources.FileNameNotValidMsg);
                return -1;
            }
            else if (newName.ToLower() == oldName.ToLower())
            {
                MessageBox.Show(AppResources.FolderRenameNoInput);
                return 3;
            }
            string renamedPath;
            // DataManager renames by folder name and reports the new path through renamedPath.
            if (DataManager.RenameFolder(oldName, newName, out renamedPath) == false)
            {
                MessageBox.Show(AppResources.FolderCreateFailed);
                return 2;
            }
            if (_detailViewModel != null)
            {
                // The view model is reloaded from the new path without awaiting; the bar update is
                // queued on the dispatcher when loading finishes.
                _detailViewModel.LoadDataAsync(renamedPath, () =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateAppBarState();
                    });
                });
                _detailViewModel.RenameCompleted();
            }
            return 1;
        }

        //删除按钮处理
        private void BarBtnFolderDelete_Click(object sender, EventArgs e)
        {
            var folder = _detailViewModel.CurrentFolder;
            if (folder != null && folder.CanDelete())
            {
                // An empty folder gets the short confirmation, and otherwise the message is
                // formatted with the folder name and its file count.
                var messageBoxResult = folder.FileCount == 0 ?
                       AppResources.DeleteFolderEmptyMsg : string.Format(AppResources.DeleteFolderMsg, folder.Name, folder.FileCount);
                var msgBox = new CustomMessageBox
                {
                    Caption = AppResources.FolderDelete,
                    Message = messageBoxResult,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false
                };
                msgBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            {
                                DataManager.DeleteFolder(new List<VideoFolder> { folder });
                                //remove setting
                                AppSetting.Instance.FolderDetailIndexsRemove(FolderPath);
                                FolderPath = null;

                                ShowToast(AppResources.DeleteFolderSuccessTip, 3000);
                                // Navigation back is queued on the dispatcher so it happens after
                                // the dismissal handler has finished, and only if there is a page
                                // to go back to.
                                Dispatcher.BeginInvoke(() =>
                                                       {
                                                           if (NavigationService.CanGoBack)
                                                           {
                                                               NavigationService.GoBack();
                                                           }
                                                       });
                                break;
                            }
                        case CustomMessageBoxResult.RightButton:
                        case CustomMessageBoxResult.None:
                            {
                                break;
                            }
                    }
                };
                msgBox.Show();
            }
        }

        private void BarBtnFolderRemove_Click(object sender, EventArgs e)
        {
            var folder = _detailViewModel.CurrentFolder;
            // Folders that cannot be deleted but can be removed use this path; it leaves the
            // folder's stored tab index in AppSetting.
            if (folder != null && folder.CanRemove())
            {
                var msgBox = new CustomMessageBox
                {
                    Caption = AppResources.FolderRemove,
                    Message = AppResources.FolderRemoveMsg,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false
                };
                msgBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            {
                                // After the confirmed removal the page shows a toast and goes back
                                // the same way as after a delete.
                                DataManager.RemoveFolder(new List<VideoFolder> { folder });

                                ShowToast(AppResources.FolderRemoveSuccessTip, 3000);
                                Dispatcher.BeginInvoke(() =>
                                                       {
                                                           if (NavigationService.CanGoBack)
                                                           {
                                                               NavigationService.GoBack();
                                                           }
                                                       });
                                break;
                            }
                        case CustomMessageBoxResult.RightButton:
                        case CustomMessageBoxResult.None:
                            {
                                break;
                            }
                    }
                };
                msgBox.Show();
            }
        }

        #region Share
        /// <summary>
        /// Runs the share option picked for the media source that MenuShare_Click stored in the
        /// picker's Tag.
        /// </summary>
        private void ListPickerShare_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var senderObj = sender as FrameworkElement;
            if (senderObj != null)
            {
                var _source = senderObj.Tag as IMediaSource;
                if (_source != null)
                {
                    var selectedIndex = ListPickerShare.SelectedIndex;
                    // Index 0 does nothing, and indexes 1, 2 and 3 share to Weibo, to a WeiChat
                    // session and to the WeiChat timeline.
                    switch (selectedIndex)
                    {
                        case 1:  //weibo
                            _source.ShareToWeibo(NavigationService);
                            break;
                        case 2:  //WXHY
                            _source.ShareToWeiChat(ReqType.ShareToSession);
                            break;
                        case 3:  //WXPYQ
                            _source.ShareToWeiChat(ReqType.ShareToTimeLine);
                            break;
                        default:
                            break;
                    }
                    // Setting the picker back to 0 lets the same option raise SelectionChanged
                    // when it is chosen again.
                    if (ListPickerShare.SelectedIndex > 0)
                    {
                        ListPickerShare.SelectedIndex = 0;
                    }
                }
            }
        }

        protected virtual void MenuShare_Click(object sender, RoutedEventArgs e)
        {
            var senderObj = sender as FrameworkElement;
            if (senderObj != null)
            {
                // The tapped item's data context is stored in the Tag and read back when an option
                // is picked; the picker opens 80 units higher than usual.
                ListPickerShare.Tag = senderObj.DataContext;
                ListPickerShare.TopOffsetOpen(-80);
            }
        }

        //动态磁贴
        protected virtual void MenuPin_Click(object sender, RoutedEventArgs e)
        {
            var senderObj = sender as FrameworkElement;
            if (senderObj != null)
            {
                // Only data contexts that are IMediaSource are pinned; other items are ignored.
                var source = senderObj.DataContext as IMediaSource;
                if (source != null)
                {
                    source.PinToStart();
                }
            }
        }
        #endregion
    }
}
