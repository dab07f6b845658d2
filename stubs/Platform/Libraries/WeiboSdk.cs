// Stand-in for Sina's Weibo sign-in SDK (assembly WeiboSdk), a sign-in service: OAuthControl runs
// the OAuth2 code flow as soon as it is made, against the "oauth2/" address of the app's setting
// "WeiboOAuthUrl" (default https://api.weibo.com/oauth2/) with a placeholder app key, and reports
// on the UI thread: OAuth2VerifyCompleted with the token answer or the error, OBrowserCancelled
// when the sign-in is refused. No page is shown and nothing is typed.
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace WeiboSdk
{
    public class SdkAuthError
    {
        public string errMessage { get; set; }
    }

    public class SdkAuthRes
    {
        public string acessToken { get; set; }
        public string userId { get; set; }
    }

    public class SdkAuth2Res
    {
        public string accesssToken { get; set; }
        public string refleshToken { get; set; }
        public string expriesIn { get; set; }
        public string Uid { get; set; }
    }

    public delegate void OAuth2LoginBack(bool isSucess, SdkAuthError err, SdkAuth2Res response);

    public class OAuthControl : UserControl
    {
        const string AppKey = "YOUR_WEIBO_APP_KEY";
        const string RedirectUri = "https://api.weibo.com/oauth2/default.html";

        public EventHandler OBrowserNavigating { get; set; }
        public EventHandler OBrowserNavigated { get; set; }
        public EventHandler OBrowserCancelled { get; set; }
        public OAuth2LoginBack OAuth2VerifyCompleted { get; set; }

        public OAuthControl()
        {
            string oauth;
            if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue("WeiboOAuthUrl", out oauth))
                oauth = "https://api.weibo.com/oauth2/";
            Task.Run(() => SignIn(oauth));
        }

        async Task SignIn(string oauth)
        {
            try
            {
                using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    Report(() => OBrowserNavigating?.Invoke(this, EventArgs.Empty));
                    var page = await http.GetAsync(oauth + "authorize?client_id=" + AppKey + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(RedirectUri));
                    Report(() => OBrowserNavigated?.Invoke(this, EventArgs.Empty));
                    var back = page.Headers.Location;
                    if (back == null || !back.OriginalString.StartsWith(RedirectUri, StringComparison.Ordinal))
                        throw new Exception("authorize answered " + (int)page.StatusCode);
                    var query = System.Web.HttpUtility.ParseQueryString(back.Query);
                    if (query["code"] == null)
                    {
                        Report(() => OBrowserCancelled?.Invoke(this, EventArgs.Empty));
                        return;
                    }
                    var answer = await http.PostAsync(oauth + "access_token", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "client_id", AppKey }, { "client_secret", "YOUR_WEIBO_APP_SECRET" }, { "grant_type", "authorization_code" },
                        { "code", query["code"] }, { "redirect_uri", RedirectUri }
                    }));
                    var json = JObject.Parse(await answer.Content.ReadAsStringAsync());
                    if (!answer.IsSuccessStatusCode)
                        throw new Exception((string)json["error"]);
                    var result = new SdkAuth2Res
                    {
                        accesssToken = (string)json["access_token"],
                        refleshToken = (string)json["refresh_token"],
                        expriesIn = (string)json["expires_in"],
                        Uid = (string)json["uid"]
                    };
                    Report(() => OAuth2VerifyCompleted?.Invoke(true, null, result));
                }
            }
            catch (Exception ex)
            {
                Report(() => OAuth2VerifyCompleted?.Invoke(false, new SdkAuthError { errMessage = ex.Message }, null));
            }
        }

        static void Report(Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
