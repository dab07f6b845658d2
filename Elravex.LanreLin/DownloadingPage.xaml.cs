/*
 * Shows two selectable lists of Downloading items, one for downloads in progress and one for
 * finished downloads, on the tabs of a pivot, all bound to the shared
 * DownloadingViewModel.Current. Each context-menu handler finds its row's item and hands it to the
 * view model to toggle, reset or delete, or it browses, shares or pins the item. The app-bar
 * buttons apply delete or reset to the selected items of the list on the current tab. The
 * application bar is swapped between a normal and an edit version held in page resources whenever
 * selection mode, the selection, the tab or the emptiness of the combined list changes. Data loads
 * on arrival, is cleared on leaving, and the phone's idle timeout is off while the page is shown.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.Download;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Common;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Model;
using Elravex.LanreLin.Controls;
using Elravex.LanreLin.Extensions;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Social.Weibo;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Elravex.LanreLin
{
    public partial class DownloadingPage : PhoneApplicationPage
    {
        /// <summary>
        /// Bindings resolve against the shared view model, and both lists share one handler for
        /// selection mode and one for selection, so every change ends in either SetAppBar or
        /// UpdateSelectMenuStatus.
        /// </summary>
        public DownloadingPage()
        {
            InitializeComponent();
            this.DataContext = DownloadingViewModel.Current;
            DownloadingViewModel.Current.AllDownloadList.CollectionChanged += AllDownloadList_CollectionChanged;
            this.DownloadedSelector.IsSelectionEnabledChanged += OnSelectionEnabledChangedChanged;
            this.DownloadingSelector.IsSelectionEnabledChanged += OnSelectionEnabledChangedChanged;
            Loaded += DownloadingPage_Loaded;
            DownloadingSelector.SelectionChanged += List_SelectionChanged;
            DownloadedSelector.SelectionChanged += List_SelectionChanged;
        }

        /// <summary>
        /// The bar is built on Loaded rather than in the constructor, because it depends on
        /// CurrentLongList and therefore on the pivot's selected tab.
        /// </summary>
        private void DownloadingPage_Loaded(object sender, RoutedEventArgs e)
        {
            SetAppBar();
        }
        /// <summary>
        /// Fires for each single change too, so adding items one by one in select-all relabels the
        /// menu each time.
        /// </summary>
        void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectMenuStatus();
        }
        
        /// <summary>
        /// 当前的下载列表
        /// </summary>
        public LongListMultiSelector CurrentLongList
        {
            // Tab 0 maps to the downloading list and tab 1 to the downloaded list; any other
            // index, such as -1, gives null, and the methods that test for null then do nothing.
            get
            {
                if (this.DownloadPivot.SelectedIndex == 0)
                    return this.DownloadingSelector;
                else if (this.DownloadPivot.SelectedIndex == 1)
                    return this.DownloadedSelector;
                return null;
            }
        }

        /// <summary>
        /// 加载视频信息
        /// </summary>
        /// <param name="e"></param>
        protected async override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Loading is skipped when IsDataLoaded is already set; because the method is async
            // void, the idle timeout is turned off only after any load has finished.
            base.OnNavigatedTo(e);
            if (!DownloadingViewModel.Current.IsDataLoaded)
                await DownloadingViewModel.Current.LoadData();
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Clears only data that was loaded, and turns idle detection back on, undoing what
            // OnNavigatedTo turned off.
            if (DownloadingViewModel.Current.IsDataLoaded)
                DownloadingViewModel.Current.ClearData();
            base.OnNavigatedFrom(e);
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        /// <summary>
        /// A context menu item reaches its row through the ContextMenu's Owner, the element it is
        /// attached to, whose DataContext is the row's Downloading; if any link in that chain is
        /// missing, the handler returns quietly.
        /// </summary>
        private async void MenuDownload_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return;
            var owner = menuItem.GetParentByType<ContextMenu>().Owner as FrameworkElement;
            var downloadItem = owner == null ? null : owner.DataContext as Downloading;
            if (downloadItem == null)
                return;
            await DownloadingViewModel.Current.ToggleStatus(downloadItem);
        }

        /// <summary>
        /// Same lookup as MenuDownload_Click, but the item is reset through ResetDownload.
        /// </summary>
        private async void MenuReDownload_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return;
            var owner = menuItem.GetParentByType<ContextMenu>().Owner as FrameworkElement;
            var downloadItem = owner == null ? null : owner.DataContext as Downloading;
            if (downloadItem == null)
                return;
            await DownloadingViewModel.Current.ResetDownload(downloadItem);
        }

        /// <summary>
        /// Same lookup as MenuDownload_Click, but the single item is deleted at once, with no
        /// confirmation dialog.
        /// </summary>
        private async void MenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return;
            var owner = menuItem.GetParentByType<ContextMenu>().Owner as FrameworkElement;
            var downloadItem = owner == null ? null : owner.DataContext as Downloading;
            if (downloadItem == null)
                return;
            await DownloadingViewModel.Current.DeleteDownload(downloadItem);
        }

        /// <summary>
        /// Opens the item's referrer page in BrowserPage, passing the escaped URL as a query value.
        /// </summary>
        private void MenuNavigate_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return;
            var owner = menuItem.GetParentByType<ContextMenu>().Owner as FrameworkElement;
            var downloadItem = owner == null ? null : owner.DataContext as Downloading;
            // Items with no ReferrerUrl do nothing; Weipan sources also add type=weipan to the
            // query and return early, so only one navigation happens.
            if (downloadItem != null && !string.IsNullOrEmpty(downloadItem.ReferrerUrl))
            {
                var url = downloadItem.ReferrerUrl;
                if (downloadItem.SourceSubType == MediaSourceSubType.Weipan)
                {
                    this.NavigationService.Navigate(new Uri(string.Format("/BrowserPage.xaml?type=weipan&url={0}", Uri.EscapeUriString(url)), UriKind.Relative));
                    return;
                }
                this.NavigationService.Navigate(new Uri(string.Format("/BrowserPage.xaml?url={0}", Uri.EscapeUriString(url)), UriKind.Relative));
            }
        }
        #region 下载播放
        /// <summary>
        /// Tapping a row plays it only when its CanPlay is true; otherwise the tap is ignored.
        /// </summary>
        private void DownloadItem_Click(object sender, RoutedEventArgs e)
        {
            var owner = sender as FrameworkElement;
            if (owner == null)
                return;
            var downloadItem = owner.DataContext as Downloading;
            if (downloadItem == null)
                return;
            if (downloadItem.CanPlay)
            {
                // The playlist is built from every playable item in DownloadedList, whichever tab
                // was tapped; for example, with three downloaded items of which two can play, the
                // list holds those two and the tapped item goes alongside it.
                var downloadedList = DownloadingViewModel.Current.DownloadedList.Where(d => d.CanPlay).Select(d => d as IMediaSource).ToList();
                if (downloadedList.Count > 0)
                {
                    var playlist = new PlayList(downloadedList, downloadItem);
                    MediaPlayerLoader.loadPlayer(this.NavigationService, playlist);
                }
                else
                {
                    // When no downloaded item can play, the tapped item is sent to the player
                    // alone.
                    MediaPlayerLoader.loadPlayer(this.NavigationService, downloadItem);
                }
            }
        }
        #endregion

        #region 编辑菜单
        /// <summary>
        /// Only turns on selection mode; the IsSelectionEnabledChanged handler then swaps in the
        /// edit bar.
        /// </summary>
        private void BarBtnEditVideo_Click(object sender, EventArgs e)
        {
            if (this.CurrentLongList == null)
                return;
            this.CurrentLongList.IsSelectionEnabled = true;
        }

        /// <summary>
        /// Acts as a toggle: when every item is already selected, it leaves selection mode instead
        /// of clearing the selection; otherwise only missing items are added, so 2 selected of 5
        /// adds the other 3.
        /// </summary>
        private void MenuItemSelectAll_Click(object sender, EventArgs e)
        {
            bool selectall;
            if (this.CurrentLongList.SelectedItems.Count == this.CurrentLongList.ItemsSource.Count)
            {
                this.CurrentLongList.IsSelectionEnabled = false;
                selectall = false;
            }
            else
            {
                foreach (var item in this.CurrentLongList.ItemsSource)
                {
                    if (!this.CurrentLongList.SelectedItems.Contains(item))
                        this.CurrentLongList.SelectedItems.Add(item);
                }
                selectall = true;
            }
            try
            {
                // Menu item 0 is assumed to be the select-all entry; the count check and the empty
                // catch leave the label unchanged on a bar without it.
                if (this.ApplicationBar.MenuItems.Count > 0)
                {
                    (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Text = selectall ? AppResources.AppBarMenuItemUnselectAll : AppResources.AppBarMenuItemSelectAll;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the selected items of the current tab after a confirmation dialog; selection
        /// mode ends in every case, whether or not anything was selected.
        /// </summary>
        private void BarBtnDeleteVideo_Click(object sender, EventArgs e)
        {
            if (this.CurrentLongList == null)
                return;
            List<Downloading> deleteList = new List<Downloading>();
            if (this.CurrentLongList.ItemsSource != null && this.CurrentLongList.SelectedItems.Count > 0)
            {
                // The selection is copied now because the dialog's Dismissed handler runs later,
                // after selection mode has been turned off below, so it works on this copy rather
                // than on SelectedItems.
                deleteList.AddRange(this.CurrentLongList.SelectedItems.OfType<Downloading>());
                var messageBox = new CustomMessageBox()
                {
                    Caption = AppResources.AppToast,
                    Message = AppResources.DeleteVideosMsg,
                    LeftButtonContent = AppResources.YesName,
                    RightButtonContent = AppResources.CancelName,
                    IsFullScreen = false,
                };
                // Only the left (Yes) button deletes; items are deleted one after another, each
                // awaited before the next, while Cancel or dismissal does nothing.
                messageBox.Dismissed += async (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            foreach (var d in deleteList)
                            {
                                await DownloadingViewModel.Current.DeleteDownload(d);
                            }
                            break;
                        case CustomMessageBoxResult.RightButton:
                        case CustomMessageBoxResult.None:
                        default:
                            break;
                    }
                };
                messageBox.Show();
            }
            else
            {
                // With nothing selected, or no ItemsSource, a plain message is shown and selection
                // mode still ends below.
                MessageBox.Show(AppResources.NoSelectedWebVideoMsg);
            }
            this.CurrentLongList.IsSelectionEnabled = false;
        }

        private async void BarBtnRedownloadVideo_Click(object sender, EventArgs e)
        {
            if (this.CurrentLongList == null)
                return;
            // The selected items of the current list are reset, from a copy, as a reset may take an
            // item out of the list. The resets run one at a time.
            if (this.CurrentLongList.SelectedItems.Count > 0)
            {
                foreach (var item in this.CurrentLongList.SelectedItems.Cast<object>().ToList())
                {
                    var d = item as Downloading;
                    if (d == null)
                        continue;
                    await DownloadingViewModel.Current.ResetDownload(d);
                }
            }
        }
        #endregion

        /// <summary>
        /// Picks the edit or the normal bar from page resources by selection mode and relabels its
        /// items by position from AppResources; the empty catches let a bar with fewer items keep
        /// its labels.
        /// </summary>
        private void SetAppBar()
        {
            if (this.CurrentLongList == null)
                return;
            if (this.CurrentLongList.IsSelectionEnabled)
            {
                this.ApplicationBar = this.Resources["DownloadingPageEditAppBar"] as ApplicationBar;
                this.ApplicationBar.IsVisible = true;
                try
                {
                    (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Text = AppResources.AppBarMenuItemSelectAll;
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.DeleteName;
                    (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).Text = AppResources.RedownloadName;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                this.ApplicationBar = this.Resources["DownloadingPageAppBar"] as ApplicationBar;
                this.ApplicationBar.IsVisible = true;
                try
                {
                    (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.EditName;
                }
                catch (Exception)
                {
                }
            }

            // Every button and menu item is enabled only when the current tab's list has items, so
            // switching to an empty tab disables Edit.
            var hasData = this.CurrentLongList.ItemsSource != null && this.CurrentLongList.ItemsSource.Count > 0;
            foreach (ApplicationBarIconButton item in this.ApplicationBar.Buttons)
            {
                item.IsEnabled = hasData;
            }
            foreach (ApplicationBarMenuItem item in this.ApplicationBar.MenuItems)
            {
                item.IsEnabled = hasData;
            }
        }

        /// <summary>
        /// Swaps the bar like SetAppBar but does not relabel buttons or change IsEnabled; it only
        /// sets the select-all label.
        /// </summary>
        private void UpdateSelectMenuStatus()
        {
            if (this.CurrentLongList == null)
                return;
            if (this.CurrentLongList.IsSelectionEnabled)
            {
                this.ApplicationBar = this.Resources["DownloadingPageEditAppBar"] as ApplicationBar;
            }
            else
            {
                this.ApplicationBar = this.Resources["DownloadingPageAppBar"] as ApplicationBar;
            }
            // Equal counts mean all are selected, so 4 of 4 shows unselect-all and 3 of 4 shows
            // select-all.
            var selectall = this.CurrentLongList.SelectedItems.Count == this.CurrentLongList.ItemsSource.Count;
            try
            {
                if (this.ApplicationBar.MenuItems.Count > 0)
                {
                    (this.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).Text = selectall ? AppResources.AppBarMenuItemUnselectAll : AppResources.AppBarMenuItemSelectAll;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Count of AllDownloadList seen at the last change; it starts at 0, matching an empty list
        /// before loading.
        /// </summary>
        private int _foreCount;
        void AllDownloadList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var count = DownloadingViewModel.Current.AllDownloadList.Count;
            // The bar is rebuilt only when the combined list goes between empty and non-empty,
            // such as 0 to 1 or 1 to 0; a change from 3 to 4 leaves it alone.
            if ((_foreCount == 0 && count != 0) || (_foreCount != 0 && count == 0))
            {
                this.SetAppBar();
            }
            _foreCount = count;
        }


        /// <summary>
        /// Builds the bar for the new tab, then takes that tab's list out of selection mode; that
        /// change fires IsSelectionEnabledChanged, which builds the bar again.
        /// </summary>
        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetAppBar();
            if (this.CurrentLongList != null && this.CurrentLongList.IsSelectionEnabled)
            {
                this.CurrentLongList.IsSelectionEnabled = false;
            }
        }

        #region 批量操作
        /// <summary>
        /// 拦截返回键
        /// </summary>
        /// <param name="e"></param>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // While a list is in selection mode, Back only leaves selection mode and the page
            // stays open.
            if (this.CurrentLongList != null && this.CurrentLongList.IsSelectionEnabled)
            {
                e.Cancel = true;
                this.CurrentLongList.IsSelectionEnabled = false;
            }
        }
        /// <summary>
        /// Runs for either list, but SetAppBar reads CurrentLongList, not the sender.
        /// </summary>
        private void OnSelectionEnabledChangedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.SetAppBar();
        }
        #endregion

        /// <summary>
        /// The picker's item comes from Tag, set in MenuShare_Click; index 1 shares to Weibo, 2 to
        /// a WeChat chat and 3 to the WeChat timeline.
        /// </summary>
        private void ListPickerShare_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listpicker = sender as FrameworkElement;
            if (listpicker != null && listpicker.Tag is IMediaSource)
            {
                var mediaSource = listpicker.Tag as IMediaSource;
                var index = this.ListPickerShare.SelectedIndex;
                switch (index)
                {
                    case 1:
                        mediaSource.ShareToWeibo(this.NavigationService);
                        break;
                    case 2:
                        mediaSource.ShareToWeiChat(ReqType.SingalMessage);
                        break;
                    case 3:
                        mediaSource.ShareToWeiChat(ReqType.Timeline);
                        break;
                }
                // Index 0 is the neutral entry: resetting to it lets the same choice be picked
                // again, and the event raised by the reset falls through the switch without
                // sharing.
                if (ListPickerShare.SelectedIndex > 0)
                    ListPickerShare.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Stores the tapped row's DataContext in the share picker's Tag, then opens the picker
        /// with TopOffsetOpen(-80).
        /// </summary>
        protected virtual void MenuShare_Click(object sender, RoutedEventArgs e)
        {
            var menuPin = sender as FrameworkElement;
            if (menuPin != null)
            {
                this.ListPickerShare.Tag = menuPin.DataContext;
                this.ListPickerShare.TopOffsetOpen(-80);
            }
        }

        /// <summary>
        /// Pins the row's item only when its DataContext is an IMediaSource.
        /// </summary>
        protected virtual void MenuPin_Click(object sender, RoutedEventArgs e)
        {
            var menuPin = sender as FrameworkElement;
            if (menuPin != null)
            {
                var mediaSource = menuPin.DataContext as IMediaSource;
                if (mediaSource != null)
                {
                    mediaSource.PinToStart();
                }
            }
        }

        /// <summary>
        /// The app bar is minimized while a context menu is open and returns to Default when it
        /// closes.
        /// </summary>
        private void ContextMenu_OnOpened(object sender, RoutedEventArgs e)
        {
            this.ApplicationBar.Mode = ApplicationBarMode.Minimized;
        }

        private void ContextMenu_OnClosed(object sender, RoutedEventArgs e)
        {
            this.ApplicationBar.Mode = ApplicationBarMode.Default;
        }

    }
}
