/*
 * Lets the user browse the content of a nearby device folder by folder and play media items from
 * it. The constructor builds one NetShareDetailViewModel, binds it to the page and feeds its
 * collections to the list. Picking a folder, by selection or tap, makes it the view model's
 * current content, while other items with a resource URL become a playlist passed to
 * MediaPlayerLoader. The hardware back key first climbs one folder level, and the page leaves only
 * when there is no parent to return to. OnNavigatedTo leaves the page when the view model class
 * has no root content.
 */
using Microsoft.Phone.Shell;
using Elravex.MediaEngine;
using Elravex.LanreLin.ViewModels;
using Elravex.LanreLin.Resources;
using Elravex.Share;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.ComponentModel;

namespace Elravex.LanreLin
{
    public partial class NearbyContentPage : PhoneApplicationPage
    {
        /// <summary>
        /// Single view model for the page's lifetime; it is the DataContext, the list source and
        /// the holder of the current folder position.
        /// </summary>
        private NetShareDetailViewModel _viewModel;

        public NearbyContentPage()
        {
            InitializeComponent();

            _viewModel = new NetShareDetailViewModel();
            DataContext = _viewModel;
            // The list gets both the grouped collection and the flat collection of children of the
            // current content.
            NearbyContentList.SetSource(_viewModel.AllChildGroup, _viewModel.AllChild);
            // Index 0 relies on the XAML declaring the back menu item and the refresh button
            // first; their texts come from localized resources.
            ApplicationBarMenuItem BackMenu = ApplicationBar.MenuItems[0] as ApplicationBarMenuItem;
            BackMenu.Text = AppResources.BackToNearbyDevice;
            ApplicationBarIconButton RefreshButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            RefreshButton.Text = AppResources.RefreshName;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The root content is static on the view model class, so it must be set before this
            // page opens; without it there is nothing to browse.
            if (NetShareDetailViewModel.RootDeviceContent == null)
            {
                NavigationService.GoBack();
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the event keeps the page open, so the back key walks up the folder tree
            // until the top is reached.
            if (_viewModel.CanBackToParentContent)
            {
                _viewModel.BackToParentContent();
                e.Cancel = true;
            }
            else
            {
                base.OnBackKeyPress(e);
            }
        }

        private void ParentPathButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            _viewModel.BackToParentContent();
        }

        private void NearbyContentList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                var result = (e.AddedItems[0] as DeviceContent);
                if (result != null)
                {
                    if (result.ContentType == DeviceContentType.Folder)
                    {
                        // Assigning a folder as current content is how the view model is told to
                        // descend into it.
                        _viewModel.CurrentContent = result;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(result.ResourceURL))
                        {
                            MediaPlayerLoader.loadPlayer(NavigationService, _viewModel.CreatePlayList(result));
                        }
                    }
                    var listCtrl = (sender as Microsoft.Phone.Controls.LongListSelector);
                    if (listCtrl != null)
                    {
                        // Clearing the selection lets the same item be picked again and raise
                        // SelectionChanged a second time.
                        listCtrl.SelectedItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns to the previous page, the nearby device list going by the resource text, only
        /// when the back stack has an entry.
        /// </summary>
        private void ApplicationBarMenuItem_Click(object sender, EventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Does the same work as the selection handler, for taps on an item template, and opens the
        /// player only when a playlist was actually built.
        /// </summary>
        private void NearbyContentItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var element = sender as FrameworkElement;
            var result = element.DataContext as DeviceContent;
            if (result != null)
            {
                if (result.ContentType == DeviceContentType.Folder)
                {
                    _viewModel.CurrentContent = result;
                }
                else
                {
                    if (!string.IsNullOrEmpty(result.ResourceURL))
                    {
                        var pl = _viewModel.CreatePlayList(result);
                        if (pl != null)
                        {
                            MediaPlayerLoader.loadPlayer(NavigationService, pl);
                        }
                    }
                }
            }
        }

        private void ApplicationBarIconButtonRefresh_Click(object sender, EventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.RefreshContent();
            }
        }
    }
}
