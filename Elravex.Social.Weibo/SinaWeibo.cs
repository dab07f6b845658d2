/*
 * Wraps the Weibo Open API for one account. Each public action builds an address with Api, which
 * puts the token and the query pairs in the URL, and for writes builds a form factory with Form.
 * It hands both, with a projection of the JSON answer, to Call, which sends on the thread pool
 * through Send and routes the projected value, or any exception, to the callback. A projected list
 * of statuses then goes to ExpandShortUrls, which resolves their short links in batches and posts
 * one notification per status. All calls share one static HttpClient and the cancellation source
 * that is current when they start, which Close swaps out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Navigation;
using Newtonsoft.Json.Linq;
using Elravex.Common;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Utils;

namespace Elravex.Social.Weibo
{
    /// <summary>
    /// The Sina Weibo account. Each action is a call of the Weibo Open API v2 at the addresses in
    /// AppSetting, sent with the account's token; its result or failure reaches the callback on a
    /// background thread. Close cancels the calls still pending, which then fail.
    /// </summary>
    public class SinaWeibo : BaseWeibo
    {
        /// <summary>
        /// The shared instance reached through Instance and GetInstance. The constructor is public,
        /// so other instances can be made, each with its own pending-call source.
        /// </summary>
        internal static readonly SinaWeibo instance = new SinaWeibo();

        public static SinaWeibo Instance { get { return instance; } }

        public static SinaWeibo GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// One client serves every call of every instance; requests pass full addresses.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// A match is the short-link prefix followed by letters and digits, so it ends at the first
        /// other character. IgnoreCase lets the prefix match in any case.
        /// </summary>
        private static readonly Regex ShortUrlRegex = new Regex("http://t.cn/[0-9A-Za-z]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Value of the feature parameter sent by both GetWeiboVideoMessages overloads.
        /// </summary>
        private const string VideoFeature = "3";

        /// <summary>
        /// Call captures the token of the source that is current when it starts. Close replaces the
        /// source, so calls begun after Close run under the new one.
        /// </summary>
        private CancellationTokenSource _pending = new CancellationTokenSource();

        public SinaWeibo()
            : base(WeiboAccountType.Sina)
        {
        }

        /// <summary>
        /// Signs in through the binding page, which binds its own sign-in control.
        /// </summary>
        public override void Bind(NavigationService navService, IWeiboBindCallback callback)
        {
            // Only starts navigation to the binding page; the sign-in's outcome does not come back
            // through this method.
            navService.Navigate(new Uri("/" + Const.WeiboBindingPageAddress, UriKind.Relative));
        }

        public override void Close()
        {
            // Exchange installs a fresh source and returns the old one in one atomic step, so a
            // Call on another thread reads either the old source or the new one. The old source is
            // then cancelled, and its pending sends throw, which Call reports as failures.
            Interlocked.Exchange(ref _pending, new CancellationTokenSource()).Cancel();
        }

        public override void GetUserInfo()
        {
            // Passes no callback: the result only updates the account through GetUserInfoSuccess,
            // and a failure is only logged.
            Call(Api("users/show.json", "uid", Account.User.Id), null, json =>
            {
                var user = json.ToObject<WeiboUser>();
                GetUserInfoSuccess(user.Id, user.NickName, user.Avatar);
                return user;
            }, null, null);
        }

        /// <summary>
        /// Expiry as the sign-in stores it: milliseconds since year 1.
        /// </summary>
        public override void RefreshToken()
        {
            // The refresh uses the refresh token saved at sign-in, with the app's credentials in
            // the form body.
            var form = new Dictionary<string, string>
            {
                { "client_id", "YOUR_WEIBO_APP_KEY" }, { "client_secret", "YOUR_WEIBO_APP_SECRET" },
                { "grant_type", "refresh_token" }, { "refresh_token", Account.RefreshToken }
            };
            // Goes to the OAuth address rather than the API, so Api is not used and no
            // access_token field is added.
            Call(AppSetting.Instance.WeiboOAuthUrl + "access_token", () => new FormUrlEncodedContent(form), json =>
            {
                // expires_in is in seconds. For example, with Now at T milliseconds since year 1
                // (local time), an expires_in of 3600 stores T + 3,600,000.
                Account.SetToken((string)json["access_token"], (string)json["refresh_token"],
                    DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + (long)json["expires_in"] * 1000);
                // Saved at once, so later runs start with the new token.
                Account.Save();
                return json;
            }, null, null);
        }

        /// <summary>
        /// Succeeds only when selfID follows userId.
        /// </summary>
        public override void IsFollowedUser(ulong selfID, ulong userId, IWeiboCallback callback, object context)
        {
            // Only source.following is read from the answer.
            Call(Api("friendships/show.json", "source_id", selfID, "target_id", userId), null, json =>
            {
                // Not following is reported as a failure, so OnWeiboFailed covers both "not
                // followed" and a failed call.
                if (!(bool)json["source"]["following"])
                    throw new InvalidOperationException("not following");
                return true;
            }, callback, context);
        }

        public override void FollowUser(ulong userId, string screen_name, IWeiboCallback callback, object context)
        {
            // UserField names the user by uid or by screen_name, and Form puts the token first.
            // The answer is read as the user now followed.
            Call(Api("friendships/create.json"), Form(UserField(userId, screen_name)), json => json.ToObject<WeiboUser>(), callback, context);
        }

        public override void UnfollowUser(ulong userId, string screen_name, IWeiboCallback callback, object context)
        {
            Call(Api("friendships/destroy.json"), Form(UserField(userId, screen_name)), json => json.ToObject<WeiboUser>(), callback, context);
        }

        /// <summary>
        /// With a picture the status goes to the upload address, as a form with the file.
        /// </summary>
        public override void Post(string text, string picPath, IWeiboCallback callback, object context)
        {
            if (string.IsNullOrEmpty(picPath))
            {
                // Without a picture, the text goes to the plain update address as a form.
                Call(Api("statuses/update.json"), Form("status", text), json => json.ToObject<WeiboMessage>(), callback, context);
                return;
            }
            // The token is read now, on the caller's thread. The multipart body, and with it the
            // file read, is built only when Call runs the factory inside its try, so a missing
            // file becomes a failure callback rather than an exception here.
            string token = Account.AccessToken;
            Call(AppSetting.Instance.WeiboUploadApiUrl + "statuses/upload.json", () => new MultipartFormDataContent
            {
                { new StringContent(token), "access_token" },
                { new StringContent(text), "status" },
                { new ByteArrayContent(File.ReadAllBytes(picPath)), "pic", Path.GetFileName(picPath) }
            }, json => json.ToObject<WeiboMessage>(), callback, context);
        }

        public override void Repost(string text, ulong weiboId, IWeiboCallback callback, object context)
        {
            Call(Api("statuses/repost.json"), Form("id", weiboId, "status", text), json => json.ToObject<WeiboMessage>(), callback, context);
        }

        public override void Favorite(ulong weiboId, IWeiboCallback callback, object context)
        {
            // The answer wraps the status in a status field, so the message is read from there.
            Call(Api("favorites/create.json"), Form("id", weiboId), json => json["status"].ToObject<WeiboMessage>(), callback, context);
        }

        public override void RemoveFavorite(ulong weiboId, IWeiboCallback callback, object context)
        {
            Call(Api("favorites/destroy.json"), Form("id", weiboId), json => json["status"].ToObject<WeiboMessage>(), callback, context);
        }

        public override void CommentTo(string text, ulong weiboId, IWeiboCallback callback, object context)
        {
            Call(Api("comments/create.json"), Form("id", weiboId, "comment", text), json => json.ToObject<WeiboComment>(), callback, context);
        }

        public override void ReplyComment(string text, ulong weiboId, ulong commentId, IWeiboCallback callback, object context)
        {
            // id names the status and cid the comment being replied to.
            Call(Api("comments/reply.json"), Form("id", weiboId, "cid", commentId, "comment", text), json => json.ToObject<WeiboComment>(), callback, context);
        }

        public override void DeletePost(ulong weiboId, IWeiboCallback callback, object context)
        {
            Call(Api("statuses/destroy.json"), Form("id", weiboId), json => json.ToObject<WeiboMessage>(), callback, context);
        }

        public override void DeleteComment(ulong commentId, IWeiboCallback callback, object context)
        {
            Call(Api("comments/destroy.json"), Form("cid", commentId), json => json.ToObject<WeiboComment>(), callback, context);
        }

        public override void GetComments(int page, ulong weiboId, IWeiboCallback callback, object context)
        {
            // The page number is sent as given; the page size comes from the base class.
            Call(Api("comments/show.json", "id", weiboId, "page", page, "count", COMMENTPAGESIZE), null,
                json => json["comments"].ToObject<List<WeiboComment>>(), callback, context);
        }

        public override void GetReposts(int page, ulong weiboId, IWeiboCallback callback, object context)
        {
            Call(Api("statuses/repost_timeline.json", "id", weiboId, "page", page, "count", REPOSTPAGESIZE), null,
                json => json["reposts"].ToObject<List<WeiboMessage>>(), callback, context);
        }

        public override void GetUserInfo(ulong uid, string screen_name, IWeiboCallback callback, object context)
        {
            // Unlike GetUserInfo(), this reports to the callback and leaves the account untouched.
            Call(Api("users/show.json", UserField(uid, screen_name)), null, json => json.ToObject<WeiboUser>(), callback, context);
        }

        public override void GetWeiboVideoMessages(int page, IWeiboCallback callback, object context)
        {
            // Home timeline of the signed-in account.
            Call(Api("statuses/home_timeline.json", "page", page, "count", MESSAGEPAGESIZE, "feature", VideoFeature), null,
                json => json["statuses"].ToObject<List<WeiboMessage>>(), callback, context);
        }

        public override void GetWeiboVideoMessages(int page, ulong userId, IWeiboCallback callback, object context)
        {
            // Timeline of the given uid.
            Call(Api("statuses/user_timeline.json", "uid", userId, "page", page, "count", MESSAGEPAGESIZE, "feature", VideoFeature), null,
                json => json["statuses"].ToObject<List<WeiboMessage>>(), callback, context);
        }

        /// <summary>
        /// Favourites come unfiltered, so only those that link something are kept as videos.
        /// </summary>
        public override void GetFavoriteWeiboVideoMessages(int page, IWeiboCallback callback, object context)
        {
            // Each favourite entry holds its status. Statuses with no short link in their own text
            // or in the reposted text are dropped, so a page may hold fewer than MESSAGEPAGESIZE
            // statuses, or none.
            Call(Api("favorites.json", "page", page, "count", MESSAGEPAGESIZE), null,
                json => json["favorites"].Select(f => f["status"].ToObject<WeiboMessage>()).Where(m => ShortUrls(m).Any()).ToList(), callback, context);
        }

        #region calls

        /// <summary>
        /// An address of the API with the account's token and the given name, value pairs.
        /// </summary>
        private string Api(string path, params object[] query)
        {
            // A null token is sent as empty. For example, Api("users/show.json", "uid", 5) gives
            // WeiboApiUrl + "users/show.json?access_token=T&uid=5".
            var url = new StringBuilder(AppSetting.Instance.WeiboApiUrl + path + "?access_token=" + Uri.EscapeDataString(Account.AccessToken ?? string.Empty));
            // query holds name, value pairs; with an odd count, the last name has no value and
            // query[i + 1] throws IndexOutOfRangeException.
            for (int i = 0; i < query.Length; i += 2)
            {
                // Only values are escaped; names are appended as given. Convert.ToString renders
                // numbers, and a null value as an empty string.
                url.Append("&" + query[i] + "=" + Uri.EscapeDataString(Convert.ToString(query[i + 1])));
            }
            return url.ToString();
        }

        /// <summary>
        /// A posted form of the given name, value pairs and the account's token.
        /// </summary>
        private Func<HttpContent> Form(params object[] fields)
        {
            // The token is always the first field, even when null, in which case it is sent empty.
            var form = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("access_token", Account.AccessToken ?? string.Empty) };
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(new KeyValuePair<string, string>(fields[i].ToString(), Convert.ToString(fields[i + 1])));
            }
            // The list is captured now, but each run of the factory makes a new content object,
            // which Call does on the background thread just before sending.
            return () => new FormUrlEncodedContent(form);
        }

        /// <summary>
        /// A user is named by id, or by screen name when the id is 0.
        /// </summary>
        private static object[] UserField(ulong uid, string screen_name)
        {
            // A uid of 0 means no id, so screen_name is sent instead, even if it is null, which
            // Form renders as an empty value.
            return uid != 0 ? new object[] { "uid", uid } : new object[] { "screen_name", screen_name };
        }

        /// <summary>
        /// Sends the call in the background (a GET without a form, else a POST) and reports its
        /// result to the callback; a call that loaded statuses then has their short links
        /// expanded.
        /// </summary>
        private void Call(string url, Func<HttpContent> form, Func<JObject, object> result, IWeiboCallback callback, object context)
        {
            // The token is taken on the caller's thread before the task starts, so a Close after
            // this line cancels this call.
            var cancel = _pending.Token;
            Task.Run(async () =>
            {
                object value;
                try
                {
                    // Building the form, sending, parsing and the projection all run inside the
                    // try, so any exception from them, cancellation included, ends in a single
                    // OnWeiboFailed.
                    value = result(await Send(url, form == null ? null : form(), cancel));
                }
                catch (Exception ex)
                {
                    Log.LogValue = "-- weibo call failed " + url + ": " + ex.Message;
                    if (callback != null)
                        callback.OnWeiboFailed(context);
                    return;
                }
                // OnWeiboSuccess runs outside the try, so an exception it throws does not also
                // trigger OnWeiboFailed.
                if (callback != null)
                    callback.OnWeiboSuccess(value, context);
                // Expansion follows only projections that return List<WeiboMessage>, and only
                // after the callback has the list. Single statuses and comment lists are not
                // expanded.
                var messages = value as List<WeiboMessage>;
                if (messages != null)
                    await ExpandShortUrls(messages, cancel);
            });
        }

        /// <summary>
        /// The answer's JSON; a refused call (its error JSON) throws.
        /// </summary>
        private static async Task<JObject> Send(string url, HttpContent form, CancellationToken cancel)
        {
            // GET when there is no content, else POST; the response is disposed once its body is
            // read.
            using (var response = form == null ? await Http.GetAsync(url, cancel) : await Http.PostAsync(url, form, cancel))
            {
                // The body is parsed before the status is checked, so an error answer's JSON
                // supplies the exception text. A body that is not a JSON object throws from Parse.
                var json = JObject.Parse(await response.Content.ReadAsStringAsync(cancel));
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException((string)json["error_code"] + " " + (string)json["error"]);
                return json;
            }
        }

        private static IEnumerable<string> ShortUrls(WeiboMessage message)
        {
            // The status text and the reposted status text, joined by a space, so links in either
            // are found.
            string text = message.Text + " " + (message.RetweetedWeiboMessage == null ? null : message.RetweetedWeiboMessage.Text);
            // Distinct drops a link quoted twice in the same status.
            return ShortUrlRegex.Matches(text).Cast<Match>().Select(m => m.Value).Distinct();
        }

        /// <summary>
        /// Asks for the long addresses of the statuses' short links (20 at a call) and posts, for
        /// each status that has any, notify_weibo_expandshorturl with the status id as sender and
        /// its short-to-long addresses as user info.
        /// </summary>
        private async Task ExpandShortUrls(List<WeiboMessage> messages, CancellationToken cancel)
        {
            try
            {
                // Links are de-duplicated across all statuses, so each is asked for once even when
                // many statuses share it.
                var all = messages.SelectMany(ShortUrls).Distinct().ToList();
                var expanded = new Dictionary<string, string>();
                for (int i = 0; i < all.Count; i += 20)
                {
                    // Each batch repeats url_short once per link; for example, 45 links give three
                    // calls of 20, 20 and 5.
                    var query = all.Skip(i).Take(20).SelectMany(u => new object[] { "url_short", u }).ToArray();
                    var json = await Send(Api("short_url/expand.json", query), null, cancel);
                    // Entries whose result is false are skipped, so those links stay unexpanded
                    // and appear in no notification.
                    foreach (var url in json["urls"].Where(u => (bool)u["result"]))
                    {
                        expanded[(string)url["url_short"]] = (string)url["url_long"];
                    }
                }
                foreach (var message in messages)
                {
                    // Each status gets only its own links that were resolved; a status with none
                    // gets no notification.
                    var urls = ShortUrls(message).Where(expanded.ContainsKey).ToDictionary(u => u, u => expanded[u]);
                    if (urls.Count > 0)
                        NotificationCenter.Default.PostNotification(Const.notify_weibo_expandshorturl, message.Id, urls);
                }
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, ends the expansion here. A failing batch
                // means no notification is posted for any status in the list, and the callback
                // already has its result either way.
                Log.LogValue = "-- weibo short urls not expanded: " + ex.Message;
            }
        }

        #endregion
    }
}
