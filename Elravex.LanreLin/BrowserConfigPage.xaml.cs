/*
 * Code-behind for the bookmark settings page, which binds to its view model and keeps the
 * application bar in step with the pivot tab, the list's selection mode and the bookmark count.
 * SetAppBar is rerun after data loads, after deletions complete, and whenever the tab or the
 * selection mode changes. Tapping a bookmark opens the browser page with its address.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Elravex.LanreLin.Resources;
using Microsoft.Phone.Shell;
using System.Linq;
using Elravex.LanreLin.ViewModels;
using Elravex.Model;

namespace Elravex.LanreLin
{
    public partial class BrowserConfigPage : AppBasePage
    {
        /// <summary>
        /// 针对此页面的唯一标识
        /// </summary>
        public const string PageName = "/BrowserConfigPage.xaml";

        /// <summary>
        /// 统一管理页面UI与数据绑定
        /// </summary>
        private readonly BrowserConfigViewModel _browserConfigViewModel =
            new BrowserConfigViewModel();

        /// <summary>
        /// 构造函数
        /// </summary>
        public BrowserConfigPage()
        {
            this.InitializeComponent();
            DataContext = _browserConfigViewModel;
        }

        private void SetAppBar()
        {
            // Only the first pivot tab has an application bar; any other tab removes it.
            if (BrowserConfigPivot.SelectedIndex == 0)
            {
                // In selection mode the edit bar is shown and its first button becomes Delete; if
                // the selector is null, the normal bar is used.
                if (WebSiteBookmarkSelector != null && WebSiteBookmarkSelector.IsSelectionEnabled)
                {
                    ApplicationBar = (ApplicationBar)Resources["ConfigPageEditAppBar"];
                    (ApplicationBar.Buttons[0] as ApplicationBarIconButton).Text = AppResources.DeleteName;
                }
                else
                {
                    ApplicationBar = (ApplicationBar) Resources["ConfigPageAppBar"];
                    foreach (ApplicationBarIconButton item in ApplicationBar.Buttons)
                    {
                        // Edit stays disabled until at least one bookmark exists, so a count of 0
                        // leaves nothing to select.
                        item.IsEnabled = _browserConfigViewModel.AllBookmarkCount > 0;
                        item.Text = AppResources.EditName;
                    }
                }
            }
            else
            {
                ApplicationBar = null;
            }
            
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // SetAppBar is passed as the completion callback, so button states reflect the loaded
            // count rather than the count before loading.
            _browserConfigViewModel.LoadDataAsync(SetAppBar);
        }

        private void WebSiteBookmarkSelectorSelectionEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetAppBar();
        }

        private void AppIconButtonEditClick(object sender, EventArgs e)
        {
            WebSiteBookmarkSelector.IsSelectionEnabled = true;
        }

        private void AppIconButtonDeleteClick(object sender, EventArgs e)
        {
            // The selection is copied into a list first, so the delete works on a fixed set even
            // though selection mode is switched off straight after.
            var selectList = WebSiteBookmarkSelector.SelectedItems.Cast<Bookmark>().ToList();
            _browserConfigViewModel.DeleteBookmarksAsync(selectList,()=>
            {
                //设置应用条
                SetAppBar();
                //弹出提示信息
                ShowToast(AppResources.DeleteWebBookmarkSuccessName, 3000);
            });
            WebSiteBookmarkSelector.IsSelectionEnabled = false;
        }

        private void WebUrlItemClick(object sender, RoutedEventArgs e)
        {
            var item = (FrameworkElement) sender;
            var bk = item.DataContext as Bookmark;
            if (bk != null)
            {
                // Escaped so that characters such as & or ? in the bookmark address don't split
                // the query string; the address is sent with type=bookmark.
                var url = Uri.EscapeDataString(bk.Url);
                NavigationService.Navigate(new Uri(string.Format("/BrowserPage.xaml?type={0}&url={1}",
                    "bookmark", url), UriKind.Relative));
            }
            else
                throw new Exception();
        }

        private void BrowserConfigPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetAppBar();
        }
    }
}
