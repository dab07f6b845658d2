/*
 * Gate page that shows a PIN entry control and leaves only after the PIN is accepted. On
 * navigation it records where to go afterwards: the navto query value, or the page behind a list
 * picker page at the top of the back stack. It also starts loading the shared App view model. A
 * correct PIN goes back or on to that target, while cancel, no response, or Back with the lock
 * enabled quits the app.
 */
namespace Elravex.LanreLin
{
    using Coding4Fun.Toolkit.Controls;
    using Microsoft.Phone.Controls;
    using Elravex.LanreLin.Controls;
    using Elravex.Utils;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;

    public class StartPage : PhoneApplicationPage
    {
        /// <summary>
        /// Stays null when neither the query string nor the back stack supplies a target.
        /// </summary>
        private Uri _successNavTo;
        internal Grid LayoutRoot;
        internal PinPickerInput PasswordPicker;
        private bool _contentLoaded;

        public StartPage()
        {
            this.InitializeComponent();
            base.DataContext = null;
            this.PasswordPicker.IsUsedForChangePWD = true;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("-- app nav to check pwd page.");
            base.OnNavigatedTo(e);
            if (base.NavigationContext.QueryString.ContainsKey("navto"))
            {
                string uriString = base.NavigationContext.QueryString["navto"];
                Singleton<Log>.Instance.WriteLog("-- get navto page {0}", uriString);
                this._successNavTo = new Uri(uriString, UriKind.Relative);
            }
            // More than one back entry is required so that another entry remains after the list
            // picker entry is removed. For example, with [ListPickerPage, PlayerPage], the first
            // entry is removed and PlayerPage becomes the target.
            if ((base.NavigationService.BackStack != null) && (base.NavigationService.BackStack.ToArray<JournalEntry>().Length > 1))
            {
                string latestBackSource = base.NavigationService.BackStack.ToArray<JournalEntry>()[0].Source.OriginalString;
                if (latestBackSource.Contains("/ListPickerPage.xaml"))
                {
                    base.NavigationService.RemoveBackEntry();
                    this._successNavTo = base.NavigationService.BackStack.ToArray<JournalEntry>()[0].Source;
                    Singleton<Log>.Instance.WriteLog("-- app pwd the back page is listPicker, we need nav to {0}", this._successNavTo);
                }
            }
            this.PasswordPicker.Visibility = Visibility.Visible;
            // Queued on the dispatcher, so the data load starts after this navigation handler
            // returns.
            base.Dispatcher.BeginInvoke(delegate {
                if (!App.ViewModel.IsDataLoaded)
                {
                    App.ViewModel.LoadData();
                }
            });
        }

        private void PasswordPicker_InputCorrect(object sender, RoutedEventArgs e)
        {
            // Going back takes priority, and _successNavTo is used only when there is no back
            // entry.
            if (base.NavigationService.CanGoBack)
            {
                base.NavigationService.GoBack();
            }
            else if (this._successNavTo != null)
            {
                base.NavigationService.Navigate(this._successNavTo);
            }
        }

        private void PasswordPicker_Completed(object sender, PopUpEventArgs<string, PopUpResult> e)
        {
            // Both flags are cleared on every result, including Ok, before the quit check.
            App.PasswordNeedCheck = false;
            App.PassowrdIsChecking = false;
            if ((e.PopUpResult == PopUpResult.Cancelled) || (e.PopUpResult == PopUpResult.NoResponse))
            {
                ApplicationExtension.Quit(Application.Current);
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (AppSetting.Instance.PasswordEnable)
            {
                ApplicationExtension.Quit(Application.Current);
            }
            else
            {
                base.OnBackKeyPress(e);
            }
        }

        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Application.LoadComponent(this, new Uri("/Elravex.LanreLin;component/StartPage.xaml", UriKind.Relative));
                this.LayoutRoot = (Grid) base.FindName("LayoutRoot");
                this.PasswordPicker = (PinPickerInput) base.FindName("PasswordPicker");
            }
        }
    }
}
