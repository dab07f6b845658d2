using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using MicroMsg.sdk;

namespace Elravex.LanreLin
{
    public partial class WeChatCallbackPage : WXEntryBasePage
    {
        public WeChatCallbackPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns to the page that started the share when possible.
        /// </summary>
        public override void On_SendMessageToWX_Response(SendMessageToWX.Resp response)
        {
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
                return;
            }

            // With no history, opens the main page and, once it is there, removes this callback
            // page from the back stack so Back does not return here.
            var frame = (PhoneApplicationFrame)Application.Current.RootVisual;
            NavigatedEventHandler removeEntry = null;
            removeEntry = (sender, e) =>
            {
                frame.Navigated -= removeEntry;
                frame.RemoveBackEntry();
            };
            frame.Navigated += removeEntry;
            this.NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }
    }
}
