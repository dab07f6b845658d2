/*
 * Shows the app's version on an about page and turns taps on its links into system tasks. Three
 * handlers open fixed web addresses in the phone's browser through one shared helper, and one
 * opens a pre-filled feedback email. The constructor must run InitializeComponent before init,
 * because init writes into a named text element that exists only after the XAML has loaded.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Elravex.LanreLin.Resources;
using Elravex.Utils;
using Elravex.Utils.Statistic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Elravex.LanreLin
{
    public partial class AboutPage : PhoneApplicationPage
    {

        const string ElravexHomeUrl = "http://www.player-home.example";

        const string ElravexWeiboUrl = "http://weibo.cn/sampleplayer";

        const string ElravexFfmepurl = "http://ffmpeg.org/";


        public AboutPage()
        {
            InitializeComponent();

            init();
        }

        private void init()
        {
            this.TextVersionName.Text = AppManifest.Version;
        }

        #region Tap handler

        private void GoHome_Tap(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenWebUrl(ElravexHomeUrl);
        }

        private void GoWeiBo_Tap(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenWebUrl(ElravexWeiboUrl);
        }

        private void GoEmail_Tap(object sender, System.Windows.RoutedEventArgs e)
        {
            // The address and subject come from localized resources. The body is left empty so the
            // user writes the message.
            EmailComposeTask emailComposeTask = new EmailComposeTask();

            emailComposeTask.To = AppResources.EmailFeedAddress;
            emailComposeTask.Subject = AppResources.EmailFeedBackSubject;
            emailComposeTask.Body = "";
            emailComposeTask.Show();
        }

        private void HyperlinkButtonFFMPEG_Click(object sender, RoutedEventArgs e)
        {
            OpenWebUrl(ElravexFfmepurl);
        }
        #endregion

        private void OpenWebUrl(string url)
        {
            // The Uri constructor throws UriFormatException unless the string is an absolute URI.
            // Every caller here passes one of the absolute http constants.
            Uri uri = new Uri(url);
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.Uri = uri;
            webBrowserTask.Show();
        }
    }
}
