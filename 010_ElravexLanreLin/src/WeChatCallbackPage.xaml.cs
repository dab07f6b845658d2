using System;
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

            // With no history, opens the main page and removes this callback page from the back
            // stack so Back does not return here.
            this.NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            this.NavigationService.RemoveBackEntry();
        }
    }
}
