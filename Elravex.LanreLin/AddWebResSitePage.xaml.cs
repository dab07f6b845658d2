/*
 * Lets the user choose web resource sites through a view model shared in application resources,
 * and saves the choice when the user leaves. The constructor takes a snapshot of the currently
 * selected sites so Reset can restore them. The page subscribes to the model's selection-change
 * event when it is navigated to. When it is navigated away from, it unsubscribes only after the
 * save has finished.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Elravex.LanreLin.ViewModels;
using Elravex.Model;

namespace Elravex.LanreLin
{
    public partial class AddWebResSitePage : AppBasePage
    {
        private readonly AddWebResSitePageViewModel _webResSiteModel;
        /// <summary>
        /// A separate list filled once in the constructor, so adding or removing items on the
        /// model's list later does not change it. The site objects themselves are shared.
        /// </summary>
        private readonly IList<WebResSite> _originalSeletedWebSiteList = new List<WebResSite>() ;

        public AddWebResSitePage()
        {
            InitializeComponent();

            // `as` yields null if the resource is missing or of another type. In that case the
            // null check below skips the copy and the snapshot stays empty.
            _webResSiteModel = (Application.Current.Resources["WebResSiteViewModel"] as AddWebResSitePageViewModel);
            DataContext = _webResSiteModel;

            if (_webResSiteModel != null)
            {
                var site = _webResSiteModel.SeletedWebResSiteList;
                foreach (var webResSite in site)
                {
                    _originalSeletedWebSiteList.Add(webResSite);
                }
            }

        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            _webResSiteModel.OnItemSeletedChange += WebResSiteModelOnItemSeletedChange;

        }

        private void WebResSiteModelOnItemSeletedChange(object sender, SeletedValueChangeEventArgs args)
        {
        }

        /// <summary>
        /// Because this is async void, the method returns to the navigation system at the first
        /// unfinished await. Navigation therefore goes ahead without waiting for the save, and the
        /// unsubscribe runs only once the save completes.
        /// </summary>
        protected async override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            await _webResSiteModel.SaveSelectedSite();
            _webResSiteModel.OnItemSeletedChange -= WebResSiteModelOnItemSeletedChange;

        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // GoBack throws when the back stack is empty, so the check turns the button into a
            // no-op on a first page.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (_webResSiteModel != null)
            {
                // Restores the selection captured when the page was built, dropping later changes.
                // The save in OnNavigatingFrom then stores this restored selection.
                _webResSiteModel.SeletedWebResSiteList = this._originalSeletedWebSiteList;
            }
        }

    }
}
