/*
 * Runs the page that hosts the file-transfer web server: each navigation to it starts the server
 * through the view model, binds the URL text box to the server's ServerUrl, and shows an app bar
 * matching the transfer state. Status events from the server drive the shared flag
 * _progressBeginInvoke, which picks between an idle app bar with a reset button and a loading app
 * bar with a cancel item. Cancelling a transfer from the menu or the back key stops the server and
 * starts it again. Leaving the page stops the server, unsubscribes from it, clears the log and
 * turns idle detection back on.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using Elravex.LanreLin.transfer;
using Elravex.Utils;
using Elravex.Net.Utils;
using Elravex.Model.Data;
using Elravex.LanreLin.ViewModels;
using System.Windows.Data;
using System.Windows.Navigation;
using Coding4Fun.Toolkit.Controls;
using System.IO;
using System.Collections.Generic;

namespace Elravex.LanreLin
{
    public partial class TransferPage : AppBasePage
    {
        TransferViewModel _viewModel;
        bool _isNewPageInstance = false;

        /// <summary>
        /// True while a transfer is running; it selects the app bar in SyncAppBar and makes the
        /// back key ask before leaving.
        /// </summary>
        bool _progressBeginInvoke = false;
        /// <summary>
        /// Limits scrollToTop to one scroll per transfer; each status that begins or ends a
        /// transfer resets it.
        /// </summary>
        bool _isScrollToTop = false;
        public TransferPage()
        {
            InitializeComponent();

            _viewModel = new TransferViewModel();
            this.DataContext = _viewModel;

            _isNewPageInstance = true;
        }

        /// <summary>
        /// Runs on every navigation to the page. The handler cannot stack up because
        /// OnNavigatedFrom unsubscribes it through CleanUp first.
        /// </summary>
        private void Init()
        {
            StartServer();

            // The binding is built in code with the view model's WebServer as its source, so the
            // text box follows ServerUrl as the server reports it.
            Binding binding = new Binding();
            binding.Source = _viewModel.WebServer;
            binding.Path = new PropertyPath("ServerUrl");
            this.UrlText.SetBinding(TextBox.TextProperty, binding);

            SyncAppBar();
        }

        private void TransferPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Scrolls the log list to its first entry once per transfer, and only when the log has
        /// more than one entry. Failures are logged, and they break into the debugger only when one
        /// is attached.
        /// </summary>
        private void scrollToTop()
        {
            try
            {
                if (_viewModel.TransferLog.Count > 1 && _isScrollToTop == false)
                {
                    LogList.ScrollTo(_viewModel.TransferLog[0]);
                    _isScrollToTop = true;
                }
            }
            catch (Exception ex)
            {
                Singleton<Log>.Instance.WriteLog("scroll loglist to top error {0}", ex);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }
        /// <summary>
        /// Swaps in one of two app bars from the page resources according to the transfer flag,
        /// then localizes its caption: the cancel text for the loading bar, the reset text for the
        /// idle bar.
        /// </summary>
        private void SyncAppBar()
        {
            if (_progressBeginInvoke == true)
            {
                ApplicationBar = (ApplicationBar)Resources["TransferAppBarLoading"];
                if (ApplicationBar != null)
                {
                    ApplicationBar.IsVisible = true;
                    Localize(this.ApplicationBar, null, new string[] { Elravex.LanreLin.Resources.AppResources.TransferCancelItem });
                }
            }
            else
            {
                ApplicationBar = (ApplicationBar)Resources["TransferAppBar"];
                if (ApplicationBar != null)
                {
                    ApplicationBar.IsVisible = true;
                    Localize(this.ApplicationBar, new string[] { Elravex.LanreLin.Resources.AppResources.TransferAppBtnReset }, null);
                }
            }
        }

        /// <summary>
        /// Stops the server before detaching the status handler, and does nothing when there is no
        /// WebServer.
        /// </summary>
        private void CleanUp()
        {
            if (_viewModel.WebServer != null)
            {
                _viewModel.Stop();
                _viewModel.WebServer.TransferStatusChanged -= mWebServer_StatusUpdate;
            }
        }

        private void StartServer()
        {
            // The handler is attached before Start so that status events raised once the server is
            // running reach the page.
            _viewModel.WebServer.TransferStatusChanged += mWebServer_StatusUpdate;

            _viewModel.Start();

        }

        /// <summary>
        /// Always stops the server, but restarts it only when Wi-Fi is connected. Otherwise the
        /// server stays stopped and the user sees the network message.
        /// </summary>
        private void RestBtn_Click(object sender, EventArgs e)
        {
            CleanUp();
            if (Reachability.IsWifiConnect())
            {
                StartServer();
                MessageBox.Show(Elravex.LanreLin.Resources.AppResources.TransferAppBtnResetSuccessTip);
            }
            else
            {
                MessageBox.Show(Elravex.LanreLin.Resources.AppResources.CheckNetworkMsg);
            }
        }

        private void CancelTransfer_Click(object sender, EventArgs e)
        {
            TransferLoading_tip();
        }

        /// <summary>
        /// During a transfer the back key never leaves the page: it asks for confirmation and then
        /// cancels the navigation either way.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            if (_progressBeginInvoke == true)
            {
                MessageBoxResult result = MessageBox.Show(Elravex.LanreLin.Resources.AppResources.TransferLoadingCancelMsg, Elravex.LanreLin.Resources.AppResources.AppToast, MessageBoxButton.OKCancel);
                // The flag is checked again after the dialog closes, so the server is restarted
                // only if the transfer is still marked as running.
                if (result == MessageBoxResult.OK && _progressBeginInvoke == true)
                {
                    CleanUp();
                    StartServer();
                    _progressBeginInvoke = false;//在开始之前都是false
                    SyncAppBar();
                }
                e.Cancel = true;
            }
            else
            {
                // When no transfer is running, leaving starts a file scan of the web media root,
                // so files received over the network are picked up.
                string mount_path = Elravex.Utils.AppSetting.Instance.WebMediaRoot;
                Elravex.Model.Data.DataManager.StartFileScanning(new List<string>() { mount_path });
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Gives the app bar's cancel item the same confirmation as the back key, using a
        /// non-blocking dialog. Only the left "yes" button acts, and only if a transfer is still
        /// running when it is pressed.
        /// </summary>
        private void TransferLoading_tip()
        {
            {
                CustomMessageBox messageBox = new CustomMessageBox()
                {
                    Caption = Elravex.LanreLin.Resources.AppResources.AppToast,
                    Message = Elravex.LanreLin.Resources.AppResources.TransferLoadingCancelMsg,
                    LeftButtonContent = Elravex.LanreLin.Resources.AppResources.YesName,
                    RightButtonContent = Elravex.LanreLin.Resources.AppResources.CancelName,
                    IsFullScreen = false

                };

                messageBox.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.LeftButton:
                            if (_progressBeginInvoke == true)
                            {
                                CleanUp();
                                StartServer();
                                _progressBeginInvoke = false;
                                SyncAppBar();
                            }
                            break;
                    }
                };
                messageBox.Show();
            }
        }

        /// <summary>
        /// Dispatcher.BeginInvoke queues the work onto the UI thread, because the flags, the list
        /// scroll and the app bar are only touched there.
        /// </summary>
        private void mWebServer_StatusUpdate(TransferEventArgs args)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                switch (args.status)
                {
                    case TransferStatus.TRS_BEGIN:
                        _progressBeginInvoke = true;
                        _isScrollToTop = false;
                        SyncAppBar();
                        break;
                    case TransferStatus.TRS_INPROGRESS:
                        // Progress can arrive without a prior TRS_BEGIN, so the first progress
                        // event also switches to the loading app bar.
                        if (_progressBeginInvoke == false)
                        {
                            _progressBeginInvoke = true;
                            SyncAppBar();
                        }

                        scrollToTop();
                      
                        break;
                    // Success, failure and cancel all end a transfer in the same way: clear both
                    // flags and restore the idle app bar, but only if a transfer was marked as
                    // running.
                    case TransferStatus.TRS_SUCCESS:
                        if (_progressBeginInvoke == true)
                        {
                            _progressBeginInvoke = false;
                            _isScrollToTop = false;
                            SyncAppBar();
                        }
                        break;
                    case TransferStatus.TRS_FAILED:
                        if (_progressBeginInvoke == true)
                        {
                            _progressBeginInvoke = false;
                            _isScrollToTop = false;
                            SyncAppBar();
                        }
                        break;
                    case TransferStatus.TRS_CANCEL:
                        if (_progressBeginInvoke == true)
                        {
                            _progressBeginInvoke = false;
                            _isScrollToTop = false;
                            SyncAppBar();
                        }
                        break;
                }
            }
           );
        }

        private void ClearLogs()
        {
            _viewModel.TransferLog.Clear();
        }
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            CleanUp();
            ClearLogs();

            // Restores the idle detection that OnNavigatedTo disabled while the server runs.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
           
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Keeps the phone from locking or idling out while the page serves transfers.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            _isNewPageInstance = false;

            // Clears any stale running flag before a fresh server starts, so the idle app bar is
            // shown.
            if (_progressBeginInvoke == true)
            {
                _progressBeginInvoke = false;
            }
           
            Init();
        }

    }
}
