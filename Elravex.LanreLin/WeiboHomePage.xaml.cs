/*
 * Code-behind for the Weibo home page, whose pivot has three lists: the home timeline, the user's
 * own messages and favorites. Each list loads on its first visit, loads more when its footer is
 * realized, and reloads through the refresh button. Tapping a message stores it in
 * WeiboDetailViewModel.CurrentWeiboMessage and opens the detail page with the message id. Back
 * closes the Sina Weibo instance, and the menu item unbinds the account after a confirmation box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Model;

namespace Elravex.LanreLin
{
    public partial class WeiboHomePage : AppBasePage
    {
        /// <summary>
        /// Compared with WeiboPivot.SelectedIndex, so the pivot items must be declared in this
        /// order.
        /// </summary>
        public const int Index_Home = 0;
        public const int Index_Mine = 1;
        public const int Index_Favorite = 2;

        WeiboHomeViewModel _viewModel;

        // 构造函数
        public WeiboHomePage()
        {
            InitializeComponent();

            // TiltEffect.TiltableItems is a static, app-wide list; checking before adding keeps
            // duplicates out when the page is constructed again.
            if (!Microsoft.Phone.Controls.TiltEffect.TiltableItems.Contains(typeof(Controls.WeiboMessageView)))
            {
                Microsoft.Phone.Controls.TiltEffect.TiltableItems.Add(typeof(Controls.WeiboMessageView));
            }
            if (!Microsoft.Phone.Controls.TiltEffect.TiltableItems.Contains(typeof(Controls.WeiboCommentView)))
            {
                Microsoft.Phone.Controls.TiltEffect.TiltableItems.Add(typeof(Controls.WeiboCommentView));
            }

            _viewModel = new WeiboHomeViewModel();
            DataContext = _viewModel;

            // The bar comes from XAML; only its labels are set here, on the assumption that the
            // first button is refresh and the first menu item is unbind.
            InitAppBar();
        }

        private void InitAppBar()
        {
            ApplicationBarIconButton button = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            if (button != null) button.Text = AppResources.RefreshName;

            ApplicationBarMenuItem menuItem = ApplicationBar.MenuItems[0] as ApplicationBarMenuItem;
            if (menuItem != null) menuItem.Text = AppResources.WeiboOptUnbind;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            _viewModel.LoadingEventHandler -= _viewModel_LoadingEventHandler;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            _viewModel.LoadingEventHandler += _viewModel_LoadingEventHandler;

            // On a fresh arrival from the binding page, that entry is removed so Back skips it.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
            {
                System.Windows.Navigation.JournalEntry entry = NavigationService.BackStack.FirstOrDefault();
                if (entry != null && entry.Source.ToString().Contains("WeiboBindingPage.xaml"))
                {
                    NavigationService.RemoveBackEntry();
                }
            }

            // If the view model reports an invalid state, the page goes back at once when it can.
            if (!_viewModel.IsValid())
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
            }
        }

        void _viewModel_LoadingEventHandler(bool loading)
        {
            // Forwards the view model's loading flag to the page's progress indicator.
            SetProgress(loading);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            // Leaving the home page with Back closes the Sina Weibo instance returned by
            // WeiboFactory.
            WeiboFactory.GetInstance(WeiboAccountType.Sina).Close();
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                WeiboMessage message = e.AddedItems[0] as WeiboMessage;
                if (message != null)
                {
                    // The message object goes to the detail page through this static property,
                    // while the id is also placed in the query string.
                    WeiboDetailViewModel.CurrentWeiboMessage = message;
                    NavigationService.Navigate(new Uri("/WeiboDetailPage.xaml"
                        + "?id=" + message.Id.ToString(), UriKind.Relative));

                    LongListSelector list = sender as LongListSelector;
                    // Clearing the selection lets the same message be tapped again; the
                    // SelectionChanged raised by the clearing has no added items, so the guard
                    // above ignores it.
                    if (list != null) list.SelectedItem = null;
                }
            }
        }

        private void AppBarRefresh_Click(object sender, EventArgs e)
        {
            int index = WeiboPivot.SelectedIndex;
            if (index == Index_Home)
            {
                _viewModel.RefreshHomeData();
            }
            else if (index == Index_Mine)
            {
                _viewModel.RefreshMineData();
            }
            else if (index == Index_Favorite)
            {
                _viewModel.RefreshFavoritedData();
            }
        }

        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = WeiboPivot.SelectedIndex;
            // Each list is loaded only on its first visit; later loads come from paging or
            // refresh.
            if (index == Index_Home && !_viewModel.IsHomeLoaded)
            {
                _viewModel.LoadHomeData();
            }
            else if (index == Index_Mine && !_viewModel.IsMineLoaded)
            {
                _viewModel.LoadMineData();
            }
            else if (index == Index_Favorite && !_viewModel.IsFavoritedLoaded)
            {
                _viewModel.LoadFavoritedData();
            }
        }

        private void List_ItemRealized(object sender, ItemRealizationEventArgs e)
        {
            if (e.ItemKind == LongListSelectorItemKind.ListFooter)
            {
                Utils.Log.LogValue = "List_ItemRealized ListFooter";
                // Identifies which list reached its end; a list pages only after its first load,
                // so that load is not requested twice.
                if (sender == HomeList && _viewModel.IsHomeLoaded)
                {
                    _viewModel.LoadHomeData();
                }
                else if (sender == MineList && _viewModel.IsMineLoaded)
                {
                    _viewModel.LoadMineData();
                }
                else if (sender == FavoritedList && _viewModel.IsFavoritedLoaded)
                {
                    _viewModel.LoadFavoritedData();
                }
            }
        }

        private void AppBarLogout_Click(object sender, EventArgs e)
        {
            CustomMessageBox msgBox = new CustomMessageBox()
            {
                Caption = AppResources.AppToast,
                Message = AppResources.WeiboLogoutMessage,
                LeftButtonContent = AppResources.CancelName,
                RightButtonContent = AppResources.YesName,
                IsFullScreen = false
            };
            // Only the right-hand Yes button unbinds and goes back; Cancel, or dismissing the box
            // without a choice (None), leaves everything as it was.
            msgBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                        case CustomMessageBoxResult.None:
                            break;

                        case CustomMessageBoxResult.RightButton:
                            WeiboFactory.GetInstance(WeiboAccountType.Sina).UnBind();
                            if (NavigationService.CanGoBack)
                            {
                                NavigationService.GoBack();
                            }
                            break;
                    }
                };
            msgBox.Show();
        }
    }
}
