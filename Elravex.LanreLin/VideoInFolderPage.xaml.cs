/*
 * Shows a list of video files, either all videos or a narrower set chosen by the "allvideos" query
 * value, through a VideoInFolderViewModel that every handler here relies on. OnNavigatedTo creates
 * the view model and starts loading it, and the Loaded handler then gives its grouped and flat
 * collections to the AllFilesSelector list. Turning the list's selection mode on or off swaps
 * between two application bars kept in page resources. From that bar the user can select all,
 * delete after confirming, or change the sort order. Tapping a file starts playback, and the item
 * menus share or pin one file.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.LanreLin.Resources;
using Elravex.Model.Data;
using Elravex.LanreLin.ViewModels;
using Elravex.Model;
using Elravex.LanreLin.Controls;
using Elravex.LanreLin.Extensions;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine;

namespace Elravex.LanreLin
{
    public partial class VideoInFolderPage : AppBasePage
    {
        private VideoInFolderViewModel _viewModel;
        /// <summary>
        /// Created on first use by SortOrderClassInstance and then reused for the life of the page.
        /// </summary>
        private SortOrderClass _sortOrderClassInstance;
        private bool _showSortOrderMessage;
        /// <summary>
        /// Set once the selector has been given its sources, so that later Loaded events do not
        /// reset it.
        /// </summary>
        private bool _modelLoaded;

        public VideoInFolderPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Picks the application bar whose resource key is the enum name, localizes its button and
        /// menu text, and then enables its buttons only when the view model has files. For example,
        /// with a file count of 0 every button except Refresh is disabled, so Edit and Sort can't
        /// be used on an empty list.
        /// </summary>
        void SetAppBarButton(MainAppBarType type)
        {
            ApplicationBar = (ApplicationBar)Resources[type.ToString()];
            switch (type)
            {
                case MainAppBarType.VideoInFolderToNormal:
                    {
                        Localize(ApplicationBar, new string[] { AppResources.EditName, AppResources.SortOrderName }, null);
                        break;
                    }
                case MainAppBarType.VideoInFolderToEditActive:
                    {
                        Localize(ApplicationBar, new string[] { AppResources.DeleteName }, new string[] { AppResources.AppBarMenuItemSelectAll });
                        break;
                    }
            }
            if (ApplicationBar != null)
            {
                var fileCount = _viewModel.GetFileCount;
                var enabled = fileCount > 0;
                ApplicationBar.IsVisible = true;
                foreach (ApplicationBarIconButton item in ApplicationBar.Buttons)
                {
                    if (item.Text != AppResources.RefreshName)
                    {
                        item.IsEnabled = enabled;
                    }
                }
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The view model is built on a fresh navigation or when the page was recreated. Coming
            // back otherwise reuses it and only registers for changes again.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New || _viewModel == null)
            {
                var allvideos = true;
                // bool.TryParse sets allvideos to false when the text is not "true" or "false"
                // (case ignored), so the starting value of true only matters if parsing succeeds.
                bool.TryParse(NavigationContext.QueryString["allvideos"], out allvideos);
                _viewModel = new VideoInFolderViewModel(allvideos);
                // Registered before loading starts. OnNavigatedFrom unregisters it, so each visit
                // to the page keeps exactly one registration.
                _viewModel.RegisterChanged();
                DataContext = _viewModel;
                _viewModel.LoadDataAsync();
            }
            else
            {
                _viewModel.RegisterChanged();
            }
            UpdateAppBarState();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Undoes the RegisterChanged call from OnNavigatedTo. A later return to the page
            // registers again in the else branch there.
            _viewModel.UnRegisterChanged();
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // While the list is in selection mode, the first Back press only leaves that mode, and
            // cancelling the event keeps the page open.
            if (AllFilesSelector.IsSelectionEnabled)
            {
                AllFilesSelector.IsSelectionEnabled = false;
                e.Cancel = true;
                return;
            }
            base.OnBackKeyPress(e);
        }

        void UpdateAppBarState()
        {
            SetAppBarButton(AllFilesSelector.IsSelectionEnabled ? MainAppBarType.VideoInFolderToEditActive : MainAppBarType.VideoInFolderToNormal);
        }

        public void ListSelectionEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateAppBarState();
        }

        /// <summary>
        /// Decides whether every item is selected so the menu can offer "unselect all" instead of
        /// "select all". A grouped source is compared by its VideoItemCount, the number of videos
        /// across all groups, and a flat source by its item count. For example, with 5 videos and 5
        /// selected, the menu shows "unselect all".
        /// </summary>
        public void ListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedAll = false;
            var multiSelector = sender as ElravexLongListMultiSelector;
            if (multiSelector != null && multiSelector.ItemsSource != null)
            {
                if (multiSelector.ItemsSource is GroupList<VideoFile>)
                {
                    var groupSource = (GroupList<VideoFile>)multiSelector.ItemsSource;
                    if (groupSource != null)
                    {
                        selectedAll = groupSource.VideoItemCount == multiSelector.SelectedItems.Count;
                    }
                }
                else
                {
                    selectedAll = multiSelector.ItemsSource.Count == multiSelector.SelectedItems.Count;
                }
            }
            // Only menu item text is passed here, and null is given for the button texts.
            Localize(ApplicationBar, null, selectedAll ? new string[] { AppResources.AppBarMenuItemUnselectAll } : new string[] { AppResources.AppBarMenuItemSelectAll });
        }

        private void BarBtnFolderEditVideo_Click(object sender, EventArgs e)
        {
            if (!AllFilesSelector.IsSelectionEnabled)
            {
                AllFilesSelector.IsSelectionEnabled = true;
            }
        }

        private void BarBtnFolderRename_Click(object sender, EventArgs e)
        {
        }

        private void BarBtnFolderDelete_Click(object sender, EventArgs e)
        {
        }

        private void BarBtnFolderRemove_Click(object sender, EventArgs e)
        {
        }

        private void BarBtnFolderMoveVideo_Click(object sender, EventArgs e)
        {
        }

        SortOrderClass SortOrderClassInstance
        {
            get
            {
                return _sortOrderClassInstance ?? (_sortOrderClassInstance = new SortOrderClass(this));
            }
        }

        private void BarBtnFolderSortVideo_Click(object sender, EventArgs e)
        {
            SortOrderClassInstance.Open(ListPickerSortOrder);
        }

        /// <summary>
        /// Reads the chosen sort type from the tapped TextBlock's Tag, defaulting to 0, and the
        /// direction from the picker's Tag, defaulting to true. Tapping the sort type that is
        /// already active flips the current direction instead. For example, if the list is sorted
        /// by type 2 and the user taps type 2 again, the saved direction becomes the opposite of
        /// VideoSortOrderDirection.
        /// </summary>
        public override void SortOrderListPicker_Click(object sender, GestureEventArgs gestureEventArgs)
        {
            var panel = (sender as Border).Child as TextBlock;
            var tag = panel.Tag is int ? (int)panel.Tag : 0;
            var direction = ListPickerSortOrder.Tag is bool ? (bool)ListPickerSortOrder.Tag : true;
            if (tag == (int)VideoSortOrderType)
            {
                direction = !VideoSortOrderDirection;
            }
            // The choice is saved and the picker's item text updated before the view model
            // re-sorts and the list rebuilds its groups.
            SortOrderClassInstance.Save(tag, direction);
            SortOrderClassInstance.Clear(ListPickerSortOrder);
            SortOrderClassInstance.SetItemText(panel);
            _viewModel.Sort();
            AllFilesSelector.RefreshGroupModel();
        }

        /// <summary>
        /// Works as a toggle: if everything is already selected, the selection is cleared and the
        /// method returns. Otherwise each item not yet selected is added. The Contains check keeps
        /// items from being added twice when some were already selected.
        /// </summary>
        private void BarBtnFolderChooseAllVideo_Click(object sender, EventArgs e)
        {
            var multiSelector = AllFilesSelector;
            if (multiSelector != null && multiSelector.ItemsSource != null)
            {

                if (multiSelector.ItemsSource is GroupList<VideoFile>)
                {
                    var groupSource = (GroupList<VideoFile>)multiSelector.ItemsSource;
                    if (groupSource != null)
                    {
                        if (groupSource.VideoItemCount == multiSelector.SelectedItems.Count)
                        {
                            multiSelector.SelectedItems.Clear();
                            return;
                        }
                        // A grouped source holds groups of files, so both levels are walked to
                        // reach each VideoFile.
                        foreach (Group<VideoFile> group in groupSource)
                        {
                            foreach (VideoFile file in group)
                            {
                                if (!multiSelector.SelectedItems.Contains(file))
                                {
                                    multiSelector.SelectedItems.Add(file);
                                }
                            }
                        }

                    }
                }
                else if (multiSelector.ItemsSource != null)
                {
                    if (multiSelector.ItemsSource.Count == multiSelector.SelectedItems.Count)
                    {
                        multiSelector.SelectedItems.Clear();
                        return;
                    }
                    foreach (var item in multiSelector.ItemsSource)
                    {
                        if (!multiSelector.SelectedItems.Contains(item))
                        {
                            multiSelector.SelectedItems.Add(item);
                        }
                    }
                }
            }

        }

        private void BarBtnFolderVideoDelete_Click(object sender, EventArgs e)
        {
            if (AllFilesSelector != null)
            {
                // ToList copies the selection into its own list before the dialog opens. The
                // Dismissed handler therefore deletes the files that were selected at this moment,
                // even though leaving selection mode afterwards changes the selector's list.
                var selectedFileItems = AllFilesSelector.SelectedItems.Cast<VideoFile>().ToList();
                if (selectedFileItems.Count == 0)
                {
                    // With nothing selected, a three-second toast is shown and no dialog opens.
                    ShowToast(AppResources.VideoDeleteMsg, 3000);
                    return;
                }
                CustomMessageBox messageBox = new CustomMessageBox()
                {
                    Caption = AppResources.DeleteVideosName,
                    Message = AppResources.DeleteVideosMsg,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false
                };
                messageBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.None:
                            break;
                        // Only the left (Yes) button deletes. The None and Cancel results close
                        // the dialog without changing anything.
                        case CustomMessageBoxResult.LeftButton:
                            DataManager.Delete(selectedFileItems, true);
                            // Leaving selection mode after deleting also switches the application
                            // bar back to the normal one through the selection-mode change
                            // handler.
                            if (AllFilesSelector.IsSelectionEnabled)
                            {
                                AllFilesSelector.IsSelectionEnabled = false;
                            }
                            ShowToast(AppResources.DeleteVideosSuccessTip, 3000);
                            break;
                        case CustomMessageBoxResult.RightButton:
                            break;
                        default:
                            break;
                    }
                };
                messageBox.Show();
            }
        }

        private void FileItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)sender;
            VideoFile file = element.DataContext as VideoFile;
            // The play list is built from the view model's media list, which depends on whether
            // the list is currently grouped, together with the tapped file.
            var videolist = _viewModel.GetMediaSourceList(AllFilesSelector.IsGroupingEnabled);
            PlayList playList = new PlayList(videolist, file);
            MediaPlayerLoader.loadPlayer(NavigationService, playList);
        }

        private void VideoInFolderPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised each time the page enters the visual tree. The flag makes sure
            // the sources are set only on the first raise.
            if (!_modelLoaded)
            {
                AllFilesSelector.SetSource(_viewModel.AllVideoGroup, _viewModel.AllVideos);
                _modelLoaded = true;
            }
        }

        /// <summary>
        /// Reads the media item from the sender's Tag, which MenuShare_Click sets on
        /// ListPickerShare before opening it. Indexes 1 to 3 each call a share method, and index 0
        /// does nothing.
        /// </summary>
        private void ListPickerShare_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                var media = element.Tag as IMediaSource;
                if (media != null)
                {
                    var selected = ListPickerShare.SelectedIndex;
                    switch (selected)
                    {
                        case 1:
                            media.ShareToWeibo(NavigationService);
                            break;
                        case 2:
                            media.ShareToWeiChat(Social.Weibo.ReqType.WXWebpage);
                            break;
                        case 3:
                            media.ShareToWeiChat(Social.Weibo.ReqType.Timeline);
                            break;
                        default:
                            break;
                    }
                    // Resetting to index 0 lets the same share entry fire again the next time. The
                    // reset raises this handler once more, but index 0 falls through to the
                    // default case.
                    if (ListPickerShare.SelectedIndex > 0)
                    {
                        ListPickerShare.SelectedIndex = 0;
                    }
                }
            }
        }

        protected virtual void MenuShare_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                // Stores the item of the tapped menu on the picker, because the selection handler
                // has no other way to know which file is being shared.
                ListPickerShare.Tag = element.DataContext;
                ListPickerShare.TopOffsetOpen(-80);
            }
        }

        protected virtual void MenuPin_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                // Only items whose DataContext is an IMediaSource are pinned. For any other item
                // the tap does nothing.
                var file = element.DataContext as IMediaSource;
                if (file != null)
                {
                    file.PinToStart();
                }
            }
        }
    }
}
