/*
 * Recognises launches through the app's custom protocol and always sends them to the main page.
 */
using System;

namespace Elravex.LanreLin
{
    class ProtocolMap:IUriMapHandler
    {
        public bool IsHandled(string url)
        {
            return url.StartsWith("/Protocol?encodedLaunchUri=molipro:");
        }

        public Uri GetMapedUri(string url)
        {
            return new Uri("/MainPage.xaml", UriKind.Relative);
        }
    }
}
