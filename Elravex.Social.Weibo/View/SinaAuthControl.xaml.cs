/*
 * Turns the Sina SDK login control's results into the base class's bind events. The constructor
 * connects the SDK control's browser callbacks and its OAuth2 result callback. A successful OAuth2
 * result becomes a WeiboAccount with an access token, a refresh token and an absolute expiry in
 * milliseconds, and it is raised as BindComplete. A failure is wrapped in an Exception that
 * carries the SDK's error message and raised as BindFailed. A browser cancel raises BindCancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using WeiboSdk;

namespace Elravex.Social.Weibo.View
{
    public partial class SinaAuthControl : OAuthBaseControl
    {
        public SinaAuthControl()
        {
            InitializeComponent();

            // oauthControl is created by InitializeComponent, so these assignments have to come
            // after that call.
            oauthControl.OBrowserNavigating = new EventHandler(oauthBrowserNavigating);
            oauthControl.OBrowserNavigated = new EventHandler(oauthBrowserNavigated);
            oauthControl.OBrowserCancelled = new EventHandler(oauthBrowserCancelled);
            oauthControl.OAuth2VerifyCompleted = new OAuth2LoginBack(OAuth2CallBack);
        }

        /// <summary>
        /// This is the token-only variant: the account gets the access token, an empty refresh
        /// token and an expiry value of 0.
        /// </summary>
        private void OAuthCallBack(bool isSucess, SdkAuthError err, SdkAuthRes response)
        {
            if (isSucess)
            {
                WeiboAccount account = new WeiboAccount();
                account.SetToken(response.acessToken, string.Empty, 0L);
                account.UserId = response.userId;
                OnBindComplete(account);
            }
            else
            {
                Exception ex = new Exception(err.errMessage);
                OnBindFailed(ex);
            }
        }

        private void OAuth2CallBack(bool isSucess, SdkAuthError err, SdkAuth2Res response)
        {
            if (isSucess)
            {
                WeiboAccount account = new WeiboAccount();
                long expiresIn;
                // expriesIn is read as seconds and converted to milliseconds, so "3600" gives
                // 3,600,000. If the text does not parse, the fallback is 90 days, which is
                // 7,776,000,000 ms.
                if (!long.TryParse(response.expriesIn, out expiresIn)) { expiresIn = 90 * 24 * 60 * 60 * 1000L; } else { expiresIn *= 1000L; }
                // The expiry is stored as an absolute time: local now in milliseconds since year 1
                // (ticks divided by 10,000), plus the lifetime. For example, a "3600" lifetime
                // stores now plus 3,600,000.
                account.SetToken(response.accesssToken, response.refleshToken, (expiresIn + (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond)));
                account.UserId = response.Uid;
                OnBindComplete(account);
            }
            else
            {
                Exception ex = new Exception(err.errMessage);
                OnBindFailed(ex);
            }
        }

        private void oauthBrowserCancelled(object sender, EventArgs e)
        {
            OnBindCancel();
        }

        private void oauthBrowserNavigating(object sender, EventArgs e)
        {
        }

        private void oauthBrowserNavigated(object sender, EventArgs e)
        {
        }
    }
}
