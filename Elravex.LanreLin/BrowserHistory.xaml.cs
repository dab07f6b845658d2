/*
 * Code-behind for the browsing history page. It binds to its view model, offers a single clear-all
 * button, and opens a tapped history entry in the browser page. The clear button's enabled state
 * follows the history count and is refreshed after loading and after clearing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Elravex.LanreLin.Resources;
using Microsoft.Phone.Shell;
using Elravex.LanreLin.ViewModels;
using Elravex.Model;

namespace Elravex.LanreLin
{
    public partial class BrowserHistory : AppBasePage
    {
        /// <summary>
        /// 此页面的标识
        /// </summary>
        public const string PageName = "/BrowserHistory.xaml";

        /// <summary>
        /// 页面主要数据绑定
        /// </summary>
        private readonly BrowserHistoryViewModel _browserHistoryViewModel =
            new BrowserHistoryViewModel();

        /// <summary>
        /// 构造函数
        /// </summary>
        public BrowserHistory()
        {
            InitializeComponent();
            // Runs before the data loads, so the button first reflects the view model's count at
            // construction; OnNavigatedTo refreshes it once loading finishes.
            SetAppBar();
            DataContext = _browserHistoryViewModel;
        }

        private void SetAppBar()
        {
            ApplicationBar = (ApplicationBar) Resources["HistoryPageAppBar"];
            foreach (ApplicationBarIconButton item in ApplicationBar.Buttons)
            {
                // Clearing is only offered when there is at least one entry.
                item.IsEnabled = _browserHistoryViewModel.AllHistorysCount > 0;
                item.Text = AppResources.ClearWebHistoryName;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // SetAppBar runs as the load callback so the button's state matches the loaded
            // history.
            _browserHistoryViewModel.LoadDataAsync(SetAppBar);
        }

        private void AppBarClearButtonClick(object sender, EventArgs e)
        {
            //弹出确认框
            var mbox = new Microsoft.Phone.Controls.CustomMessageBox
            {
                Caption = AppResources.AppToast,
                Message = AppResources.DeleteWebHistoryName,
                LeftButtonContent = AppResources.YesName,
                RightButtonContent = AppResources.CancelName,
                IsFullScreen = false
            };
            // History is deleted only on the left (Yes) button; Cancel and a dismissal without any
            // button fall through to doing nothing.
            mbox.Dismissed += new EventHandler<DismissedEventArgs>((object s1, DismissedEventArgs e1) =>
            {
                switch (e1.Result)
                {
                    case Microsoft.Phone.Controls.CustomMessageBoxResult.RightButton:

                    case Microsoft.Phone.Controls.CustomMessageBoxResult.None:
                        break;

                    case Microsoft.Phone.Controls.CustomMessageBoxResult.LeftButton:
                        // Once the history is cleared, the bar is rebuilt from the new count and a
                        // toast confirms the result.
                        _browserHistoryViewModel.DeleteAllHistorysAsync(() =>
                        {
                            //设置应用条
                            SetAppBar();
                            //弹出提示信息
                            ShowToast(AppResources.ClearWebHistroySuccessName, 3000);
                        });
                        break;
                    default:
                        break;
                }
            });
            mbox.Show();
        }

        private void WebUrlItemClick(object sender, RoutedEventArgs e)
        {
            var item = (FrameworkElement) sender;
            var bk = item.DataContext as History;
            if (bk != null)
            {
                // Escaped so the address stays one query value; it is sent with type=history.
                var url = Uri.EscapeDataString(bk.Url);
                NavigationService.Navigate(new Uri(string.Format("/BrowserPage.xaml?type={0}&url={1}",
                    "history", url), UriKind.Relative));
            }
            else
                throw new Exception();
        }


    }
}
