/*
 * Settings page whose controls bind to a SettingViewModel set as the DataContext in the
 * constructor, with picker handlers copying the chosen string or index into that view model.
 * Turning the password lock on or off arrives as the view model's PasswordEnableChanged event,
 * which is subscribed only while the page is loaded. The event opens a PIN popup whose result
 * either writes AppSetting.Instance.PasswordEnable or rolls the view model back. The popups are
 * kept in fields so the back key can close an open one instead of leaving the page. Tile toggles
 * rebuild the primary tile, and OnNavigatedTo loads the view model data once before deciding
 * whether the cache location picker shows.
 */
namespace Elravex.LanreLin
{
    using Microsoft.CSharp.RuntimeBinder;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using Microsoft.Phone.Tasks;
    using Elravex.Model.Data;
    using Elravex.LanreLin.Controls;
    using Elravex.LanreLin.Resources;
    using Elravex.LanreLin.ViewModels;
    using Elravex.Utils;
    using Elravex.Utils.Converter;
    using Elravex.Utils.Statistic;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using Coding4Fun.Toolkit.Controls;
    using System.Windows.Navigation;
    using System.Collections.Generic;

    public class SettingPage2 : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the latest PIN entry popup so OnBackKeyPress can hide it while it is open; a new
        /// one replaces it each time the lock is switched off.
        /// </summary>
        private PinPickerInput _input;
        /// <summary>
        /// Holds the latest PIN setup popup for the same back key check; a new one replaces it each
        /// time the lock is switched on.
        /// </summary>
        private PinPickerSetup _setup;
        /// <summary>
        /// Created together with the page, so one instance serves as DataContext for the page's
        /// lifetime and its IsDataLoaded flag carries over between visits.
        /// </summary>
        private SettingViewModel mViewModel = new SettingViewModel();
        private Dictionary<string, int> seekStepDic = new Dictionary<string, int>();
        private Dictionary<string, float> seekRateDic = new Dictionary<string, float>();
        internal Grid LayoutRoot;
        internal SeekRatePanelVisableConverter SeekRatePanelVisableConverter;
        internal SeekStepPanelVisableConverter SeekStepPanelVisableConverter;
        internal ProVersionVisiableConverter ProVisiableConv;
        internal Pivot SettingPivot;
        internal PivotItem SystemSettingItem;
        internal ListPicker ListPickerWebMediaRoot;
        internal ToggleSwitch PasswordSetup;
        internal ToggleSwitch GradeToogleSwitch;
        internal ToggleSwitch EnableUpnpSwitch;
        internal ToggleSwitch ShowAllVideosPageToogleSwitch;
        internal ToggleSwitch ShowAllMusicPageToogleSwitch;
        internal ToggleSwitch RestrictWebWhenNoWifiToogleSwitch;
        internal ListPicker ListPickerCacheDirectoryLocation;
        internal ListPicker ListPickerMinCacheStoreSize;
        internal ToggleSwitch TileSwitch;
        internal PivotItem PlayerSettingItem;
        internal ToggleSwitch AutoPlayNextToogleSwitch;
        internal ListPicker ListPickerPlayType;
        internal ListPicker ListPickerSpeedTypePercent;
        internal ListPicker ListPickerSpeedTypeSecond;
        internal ListPicker ListPickerHistoryMode;
        internal ListPicker ListPickerSubTileLanguage;
        internal ListPicker ListPickerSubTileSize;
        internal ToggleSwitch PinchGestureSwitch;
        internal ToggleSwitch SeekGestureSwitch;
        internal ToggleSwitch VolumeGestureSwitch;
        internal ToggleSwitch BrightGestureSwitch;
        internal ToggleSwitch EnableSubTitleSwitch;
        internal ToggleSwitch EnablePlayBgSwitch;
        internal ToggleSwitch MediaHubToogleSwitch;
        /// <summary>
        /// Guards InitializeComponent so the XAML is loaded and the named elements are looked up
        /// only once.
        /// </summary>
        private bool _contentLoaded;

        public SettingPage2()
        {
            // Must come first, because initUI reads PinchGestureSwitch, which stays null until
            // InitializeComponent assigns it.
            this.InitializeComponent();
            base.DataContext = this.mViewModel;
            this.initUI();
            // The Loaded and Unloaded handlers pair the subscription, so the view model holds this
            // page's handler only while the page is in the visual tree.
            base.Loaded += new RoutedEventHandler(this.SettingPage_Loaded);
            base.Unloaded += new RoutedEventHandler(this.SettingPage_Unloaded);
        }

        private void SettingPage_Unloaded(object sender, RoutedEventArgs e)
        {
            this.mViewModel.PasswordEnableChanged -= new RoutedEventHandler(this.mViewModel_PasswordEnableChanged);
        }

        private void SettingPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.mViewModel.PasswordEnableChanged += new RoutedEventHandler(this.mViewModel_PasswordEnableChanged);
        }

        /// <summary>
        /// Only the right button, labelled Yes, opens the store listing for the app ID that
        /// AppSetting returns for the Pro type; any other dismissal does nothing after the
        /// statistics event already sent.
        /// </summary>
        private void mViewModel_FreeVersionCheck(object sender, RoutedEventArgs e)
        {
            StatisticsHelper.onEvent("PurchaseDialog", "主动点击");
            CustomMessageBox box = new CustomMessageBox
            {
                Caption = AppResources.AppToast,
                Message = AppResources.SettingUpgradeToProMsg,
                LeftButtonContent = AppResources.CancelName,
                RightButtonContent = AppResources.YesName,
                IsFullScreen = false
            };
            box.Dismissed += delegate (object s1, DismissedEventArgs e1)
            {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.RightButton:
                        StatisticsHelper.onEvent("Purchase", "主动点击");
                        MarketplaceDetailTask task = new MarketplaceDetailTask
                        {
                            ContentIdentifier = AppSetting.Instance.GetAppID(AppType.Pro),
                            ContentType = MarketplaceContentType.Applications
                        };
                        task.Show();
                        break;
                }
            };
            box.Show();
        }

        /// <summary>
        /// Runs after the view model's EnablePassword has already flipped. Turning it on opens the
        /// setup popup; turning it off asks for the current PIN first. If either popup ends without
        /// Ok, the switch is pushed back to its earlier state.
        /// </summary>
        private void mViewModel_PasswordEnableChanged(object sender, RoutedEventArgs e)
        {
            // EnablePassword already holds the new value here, so true means the user has just
            // switched the lock on.
            if (this.mViewModel.EnablePassword)
            {
                // A fresh popup is made for each change, and the field is what OnBackKeyPress
                // checks.
                this._setup = new Controls.PinPickerSetup();
                this._setup.Completed += delegate (object s, PopUpEventArgs<string, PopUpResult> arg) {
                    // Ok counts as success here; any other result turns the lock off and resets
                    // the view model so the switch and the stored setting agree.
                    if (arg.PopUpResult == PopUpResult.Ok)
                    {
                        AppSetting.Instance.PasswordEnable = true;
                    }
                    else
                    {
                        AppSetting.Instance.PasswordEnable = false;
                        this.mViewModel.SetPasswordEnable(false);
                    }
                };
                this._setup.Show();
            }
            else
            {
                this._input = new Controls.PinPickerInput();
                this._input.IsUsedForChangePWD = true;
                this._input.Completed += delegate (object s, PopUpEventArgs<string, PopUpResult> arg) {
                    if (arg.PopUpResult == PopUpResult.Ok)
                    {
                        // AppSetting is written only once the current PIN is accepted.
                        AppSetting.Instance.PasswordEnable = false;
                    }
                    else
                    {
                        // Only the view model is restored on this path, and
                        // AppSetting.PasswordEnable is not written.
                        this.mViewModel.SetPasswordEnable(true);
                    }
                };
                this._input.Show();
            }
        }

        private void initUI()
        {
            // The pinch gesture switch becomes visible only in the Pro build; otherwise it keeps
            // the visibility the XAML gives it.
            if (Utility.CurrentAppType == AppType.Pro)
            {
                this.PinchGestureSwitch.Visibility = Visibility.Visible;
            }
        }

        private void CleanPlayHistory_Click(object sender, RoutedEventArgs e)
        {
            // The button order is the reverse of the upgrade dialog, with Yes on the left, so the
            // Dismissed handler acts on LeftButton.
            CustomMessageBox box = new CustomMessageBox
            {
                Caption = AppResources.AppToast,
                Message = AppResources.SettingClearPlayHistoryMsg,
                LeftButtonContent = AppResources.YesName,
                RightButtonContent = AppResources.CancelName,
                IsFullScreen = false
            };
            box.Dismissed += delegate (object s1, DismissedEventArgs e1) {
                switch (e1.Result)
                {
                    case CustomMessageBoxResult.LeftButton:
                        DataManager.ClearHistory();
                        break;
                }
            };
            box.Show();
        }

        private void ListPickerPlayType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListPicker picker = sender as ListPicker;
            // AddedItems is empty when a selection is only cleared, so only a real new choice
            // reaches the view model.
            if ((picker != null) && (e.AddedItems.Count > 0))
            {
                this.mViewModel.CurrentPolicy = picker.SelectedItem as string;
            }
        }

        /// <summary>
        /// Several pickers share this handler, and the sender's Name decides which view model
        /// property is set. Renaming a picker in XAML therefore stops its updates, and a Name that
        /// matches no branch is ignored.
        /// </summary>
        private void ListPickerPlayTypePercentOrSecond_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListPicker picker = sender as ListPicker;
            if ((picker != null) && (e.AddedItems.Count > 0))
            {
                if (picker.Name.Equals("ListPickerSpeedTypePercent"))
                {
                    // The SelectedIndex is stored, not the item, so reordering a picker's items in
                    // XAML changes what every stored index means.
                    this.mViewModel.CurrentSeekRate = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerSpeedTypeSecond"))
                {
                    this.mViewModel.CurrentSeekStep = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerSubTileLanguage"))
                {
                    this.mViewModel.CurrentSubLan = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerWebMediaRoot"))
                {
                    this.mViewModel.CurrentWebMediaRootFolderIndex = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerSubTileSize"))
                {
                    this.mViewModel.CurrentSubSize = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerMinCacheStoreSize"))
                {
                    this.mViewModel.CurrentMinCacheStoreSizeIndex = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerCacheDirectoryLocation"))
                {
                    this.mViewModel.CurrentCacheDirectoryLocationIndex = picker.SelectedIndex;
                }
                else if (picker.Name.Equals("ListPickerHistoryMode"))
                {
                    this.mViewModel.CurrentPlayingHistoryMode = picker.SelectedIndex;
                }
            }
        }

        /// <summary>
        /// All toggle handlers share this method, which sets the switch label from IsChecked;
        /// senders that are not a ToggleSwitch are ignored.
        /// </summary>
        private void ToogleChangeContent(object sender)
        {
            if ((sender as ToggleSwitch) != null)
            {
                if (((ToggleSwitch)sender).IsChecked.Value)
                {
                    ((ToggleSwitch)sender).Content = AppResources.PlayAutoToogleOn;
                }
                else
                {
                    ((ToggleSwitch)sender).Content = AppResources.PlayAutoToogleOff;
                }
            }
        }

        private void ToggleSwitch_OnChecked(object sender, RoutedEventArgs e)
        {
            this.ToogleChangeContent(sender);
        }

        private void ToggleSwitch_OnUnchecked(object sender, RoutedEventArgs e)
        {
            this.ToogleChangeContent(sender);
        }

        private void ToggleSwitch_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded so the label matches the bound state before the user touches the
            // switch.
            this.ToogleChangeContent(sender);
        }

        private void TileSwitch_OnChecked(object sender, RoutedEventArgs e)
        {
            this.ToogleChangeContent(sender);
            // When Checked or Unchecked fires, TileSwitch.IsChecked already holds the new state,
            // and UpdateAppTile reads it.
            this.UpdateAppTile();
        }

        private void TileSwitch_OnUnchecked(object sender, RoutedEventArgs e)
        {
            this.ToogleChangeContent(sender);
            this.UpdateAppTile();
        }

        private void UpdateAppTile()
        {
            // The first entry of ActiveTiles is the application's primary tile.
            ShellTile primaryTile = ShellTile.ActiveTiles.First<ShellTile>();
            if (primaryTile != null)
            {
                FlipTileData flipTile;
                // Off picks the -Color image set and on picks the plain set. A null IsChecked
                // falls to the else branch. The title and the null back fields match in both
                // branches, so only the three image URIs differ.
                if (this.TileSwitch.IsChecked == false)
                {

                    flipTile = new FlipTileData();
                    flipTile.Title = "LanreLin Pro";
                    flipTile.BackTitle = null;
                    flipTile.BackContent = null;
                    flipTile.WideBackContent = null;
                    flipTile.BackgroundImage = new Uri("/Assets/Tiles/FlipCycleTileMedium-Color.png", UriKind.Relative);
                    flipTile.BackBackgroundImage = null;
                    flipTile.SmallBackgroundImage = new Uri("/Assets/Tiles/FlipCycleTileSmall-Color.png", UriKind.Relative);
                    flipTile.WideBackgroundImage = new Uri("/Assets/Tiles/FlipCycleTileLarge-Color.png", UriKind.Relative);
                    flipTile.WideBackBackgroundImage = null;
                   
                }
                else
                {
                    flipTile = new FlipTileData();
                    flipTile.Title = "LanreLin Pro";
                    flipTile.BackTitle = null;
                    flipTile.BackContent = null;
                    flipTile.WideBackContent = null;
                    flipTile.BackgroundImage = new Uri("/Assets/Tiles/FlipCycleTileMedium.png", UriKind.Relative);
                    flipTile.BackBackgroundImage = null;
                    flipTile.SmallBackgroundImage = new Uri("/Assets/Tiles/FlipCycleTileSmall.png", UriKind.Relative);
                    flipTile.WideBackgroundImage = new Uri("/Assets/Tiles/FlipCycleTileLarge.png", UriKind.Relative);
                    flipTile.WideBackBackgroundImage = null;
                    
                }
                primaryTile.Update(flipTile);
            }
        }

        /// <summary>
        /// Base handling runs first. Then each open PIN popup is hidden and the navigation is
        /// cancelled, so Back closes the popup rather than the page; if both popups were open, both
        /// are hidden.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            if ((this._input != null) && this._input.IsOpen)
            {
                this._input.Hide();
                e.Cancel = true;
            }
            if ((this._setup != null) && this._setup.IsOpen)
            {
                this._setup.Hide();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// LoadData is awaited only while the view model has not loaded yet. The external storage
        /// check runs on every visit, so the cache location picker follows whether a card is
        /// present.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (!this.mViewModel.IsDataLoaded)
            {
                await this.mViewModel.LoadData();
            }

            if (await Utility.ExternalStorageExistsAsync())
            {
                this.ListPickerCacheDirectoryLocation.Visibility = Visibility.Visible;
            }
            else
            {
                this.ListPickerCacheDirectoryLocation.Visibility = Visibility.Collapsed;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        private void SetTheme_OnClick(object sender, RoutedEventArgs e)
        {
            base.NavigationService.Navigate(new Uri("/WallpaperChooser.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Loads the page XAML and binds each named element to its field; because of the
        /// _contentLoaded check, repeat calls do nothing.
        /// </summary>
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Application.LoadComponent(this, new Uri("/Elravex.LanreLin;component/SettingPage2.xaml", UriKind.Relative));
                this.LayoutRoot = (Grid) base.FindName("LayoutRoot");
                this.SeekRatePanelVisableConverter = (SeekRatePanelVisableConverter) base.FindName("SeekRatePanelVisableConverter");
                this.SeekStepPanelVisableConverter = (SeekStepPanelVisableConverter) base.FindName("SeekStepPanelVisableConverter");
                this.ProVisiableConv = (ProVersionVisiableConverter) base.FindName("ProVisiableConv");
                this.SettingPivot = (Pivot) base.FindName("SettingPivot");
                this.SystemSettingItem = (PivotItem) base.FindName("SystemSettingItem");
                this.ListPickerWebMediaRoot = (ListPicker) base.FindName("ListPickerWebMediaRoot");
                this.PasswordSetup = (ToggleSwitch) base.FindName("PasswordSetup");
                this.GradeToogleSwitch = (ToggleSwitch) base.FindName("GradeToogleSwitch");
                this.EnableUpnpSwitch = (ToggleSwitch) base.FindName("EnableUpnpSwitch");
                this.ShowAllVideosPageToogleSwitch = (ToggleSwitch) base.FindName("ShowAllVideosPageToogleSwitch");
                this.ShowAllMusicPageToogleSwitch = (ToggleSwitch) base.FindName("ShowAllMusicPageToogleSwitch");
                this.RestrictWebWhenNoWifiToogleSwitch = (ToggleSwitch) base.FindName("RestrictWebWhenNoWifiToogleSwitch");
                this.ListPickerCacheDirectoryLocation = (ListPicker) base.FindName("ListPickerCacheDirectoryLocation");
                this.ListPickerMinCacheStoreSize = (ListPicker) base.FindName("ListPickerMinCacheStoreSize");
                this.TileSwitch = (ToggleSwitch) base.FindName("TileSwitch");
                this.PlayerSettingItem = (PivotItem) base.FindName("PlayerSettingItem");
                this.AutoPlayNextToogleSwitch = (ToggleSwitch) base.FindName("AutoPlayNextToogleSwitch");
                this.ListPickerPlayType = (ListPicker) base.FindName("ListPickerPlayType");
                this.ListPickerSpeedTypePercent = (ListPicker) base.FindName("ListPickerSpeedTypePercent");
                this.ListPickerSpeedTypeSecond = (ListPicker) base.FindName("ListPickerSpeedTypeSecond");
                this.ListPickerHistoryMode = (ListPicker) base.FindName("ListPickerHistoryMode");
                this.ListPickerSubTileLanguage = (ListPicker) base.FindName("ListPickerSubTileLanguage");
                this.ListPickerSubTileSize = (ListPicker) base.FindName("ListPickerSubTileSize");
                this.PinchGestureSwitch = (ToggleSwitch) base.FindName("PinchGestureSwitch");
                this.SeekGestureSwitch = (ToggleSwitch) base.FindName("SeekGestureSwitch");
                this.VolumeGestureSwitch = (ToggleSwitch) base.FindName("VolumeGestureSwitch");
                this.BrightGestureSwitch = (ToggleSwitch) base.FindName("BrightGestureSwitch");
                this.EnableSubTitleSwitch = (ToggleSwitch) base.FindName("EnableSubTitleSwitch");
                this.EnablePlayBgSwitch = (ToggleSwitch) base.FindName("EnablePlayBgSwitch");
                this.MediaHubToogleSwitch = (ToggleSwitch) base.FindName("MediaHubToogleSwitch");
            }
        }
    }
}
