/*
 * Runs the Weibo client end to end against a local Weibo server and a video page host, and checks
 * the WeChat sender on its own. Servers starts both and points AppSetting's URLs at them. Calls
 * turns every callback into one queued entry. Each test issues a client call with a context object
 * and then takes the next callback with Next or Result, which checks that the context matches, so
 * client calls have to be made and awaited one at a time. SignIn binds the account through the
 * sign-in control and waits for the user's details; most server tests start with it, while the
 * last two tests need no servers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Elravex.Common;
using Elravex.Net.Utils;
using Elravex.Servers;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;
using Elravex.Social.Weibo.View;
using Elravex.Utils;
using MicroMsg.sdk;
using Newtonsoft.Json;
using Xunit;

namespace Elravex.Tests
{
    public class SocialTests
    {
        /// <summary>
        /// User ids held in the server's data: Me is the signed-in account's id (stored as
        /// "2100000001"), and TravelFilms is the id that a lookup by that screen name returns.
        /// </summary>
        const ulong Me = 2100000001, TravelFilms = 2100000004;

        /// <summary>
        /// The Weibo replacement and the video pages' host it links to, with the program pointed
        /// at them.
        /// </summary>
        internal sealed class Servers : IAsyncDisposable
        {
            public VideoParserHost Pages;
            public WeiboServer Weibo;

            /// <summary>
            /// Order matters here: the page host starts first because the Weibo server is given its
            /// address, so the avatar and the links it serves point at the host. The AppSetting
            /// URLs are static and shared, so every client call made after this goes to these
            /// servers until another StartAsync replaces them.
            /// </summary>
            public static async Task<Servers> StartAsync()
            {
                // The database helper is checked before either server starts, ahead of any sign-in
                // that stores the account row.
                DataBaseHelper.checkDB();
                var servers = new Servers { Pages = await VideoParserHost.StartAsync(WeiboServer.PagesFolder) };
                servers.Weibo = await WeiboServer.StartAsync(servers.Pages.Address);
                AppSetting.Instance.VideoParserScriptUrl = servers.Pages.ScriptUrl;
                AppSetting.Instance.WeiboApiUrl = servers.Weibo.ApiUrl;
                AppSetting.Instance.WeiboUploadApiUrl = servers.Weibo.UploadApiUrl;
                AppSetting.Instance.WeiboOAuthUrl = servers.Weibo.OAuthUrl;
                AppSetting.Instance.WeiboRecommendUrl = servers.Weibo.RecommendUrl;
                return servers;
            }

            /// <summary>
            /// The Weibo server is disposed before the page host it links to, in the reverse of
            /// start order.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                await Weibo.DisposeAsync();
                await Pages.DisposeAsync();
            }
        }

        /// <summary>
        /// What the Weibo client called back with, in order, and the short links it expanded.
        /// </summary>
        sealed class Calls : IWeiboCallback, IWeiboBindCallback, IVideoUrlParsedCallback
        {
            /// <summary>
            /// Each callback becomes one entry of [succeeded, result, context]. The blocking
            /// collection lets the test thread wait for callbacks that are raised on other threads.
            /// </summary>
            readonly BlockingCollection<object[]> _calls = new BlockingCollection<object[]>();
            /// <summary>
            /// Filled from notifications, not callbacks. It is keyed by the message id that the
            /// notification sends as its sender, and it holds the string map that SetUrls takes
            /// later.
            /// </summary>
            public readonly ConcurrentDictionary<ulong, Dictionary<string, string>> Expanded = new ConcurrentDictionary<ulong, Dictionary<string, string>>();

            public Calls()
            {
                // Subscribes in the constructor so that expansions raised after a Calls is made
                // are caught, including those set off during SignIn.
                NotificationCenter.Default.AddObserver(OnExpanded, "notify_weibo_expandshorturl");
            }

            void OnExpanded(Notification notification, object cookie)
            {
                // The sender must be a ulong and the user info a string dictionary, or these casts
                // throw. A later notification for the same id replaces the earlier entry.
                Expanded[(ulong)notification.Sender] = (Dictionary<string, string>)notification.UserInfo;
            }

            public void OnWeiboSuccess(object result, object context) { _calls.Add(new[] { true, result, context }); }
            public void OnWeiboFailed(object context) { _calls.Add(new object[] { false, null, context }); }
            /// <summary>
            /// A bind has no context of its own, so it is tagged with "bind" for Next("bind") to
            /// match.
            /// </summary>
            public void OnBindCompleted(bool success) { _calls.Add(new object[] { success, null, "bind" }); }
            /// <summary>
            /// For a parsed video, the video URL is the result, and the context is whatever was
            /// queued with the page URL.
            /// </summary>
            public void ParsedSuccess(string sourceUrl, string title, string videoUrl, string pageUrl, object context) { _calls.Add(new object[] { true, videoUrl, context }); }
            public void ParsedFailed(string sourceUrl, object context) { _calls.Add(new object[] { false, null, context }); }

            /// <summary>
            /// (succeeded, result) of the next call back, which must carry the context.
            /// </summary>
            public Tuple<bool, object> Next(object context, int seconds = 10)
            {
                object[] call;
                // Waits up to the given seconds, 10 by default, and fails if no callback comes.
                // Callbacks are taken strictly in arrival order, so a stray one left by an earlier
                // call fails the context check instead of being skipped.
                Assert.True(_calls.TryTake(out call, TimeSpan.FromSeconds(seconds)), "no call back for " + context);
                Assert.Equal(context, call[2]);
                return Tuple.Create((bool)call[0], call[1]);
            }

            /// <summary>
            /// Next, then a success check, then a cast of the result to T; a result of another type
            /// throws InvalidCastException.
            /// </summary>
            public T Result<T>(object context)
            {
                var call = Next(context);
                Assert.True(call.Item1, context + " failed");
                return (T)call.Item2;
            }
        }

        /// <summary>
        /// Binds the Sina account as the binding page does, with the sign-in control, and waits
        /// for its user's details.
        /// </summary>
        static BaseWeibo SignIn(Calls calls)
        {
            var weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
            // Unbinding first makes every sign-in start from no account, whatever an earlier test
            // left behind.
            weibo.UnBind();
            // Bind runs on the UI thread because it is handed a UI control. Its outcome arrives
            // later as the "bind" callback.
            TestEnvironment.OnUi(() => weibo.Bind(new SinaAuthControl(), calls));
            Assert.True(calls.Next("bind").Item1);
            // A successful bind does not yet mean the user's details are loaded, so this polls
            // Account.IsUserValid.
            TestEnvironment.WaitUntil(() => weibo.Account.IsUserValid, "the user's details");
            return weibo;
        }

        static WeiboAccount StoredAccount()
        {
            return DataBaseHelper.InstanceMainDb.Query<WeiboAccount>("select * from WeiboAccount where Type=?", WeiboAccountType.Sina).Single();
        }

        [Fact]
        public async Task SigningInStoresTheAccountAndUnbindingClearsIt()
        {
            await using (var servers = await Servers.StartAsync())
            {
                SignIn(new Calls());

                // The stored row is polled because the details are written after the bind
                // callback. An avatar URL on the local page host shows that the profile came from
                // this server.
                TestEnvironment.WaitUntil(() => StoredAccount().UserAvatar == servers.Pages.Address + "/weibo/avatar.png", "the user's details stored");
                var stored = StoredAccount();
                Assert.True(stored.IsAuthorized);
                // The server's token lasts 30 days (expires_in in seconds), so it is not due within a week.
                Assert.False(stored.IsToBeExpired);
                Assert.Equal(new[] { "2100000001", "LanreLin", servers.Pages.Address + "/weibo/avatar.png" }, new[] { stored.UserId, stored.UserNickName, stored.UserAvatar });

                // UnBind is called on a fresh GetInstance and the row is then read back, so the
                // clearing has to reach the database and not only the object.
                WeiboFactory.GetInstance(WeiboAccountType.Sina).UnBind();

                stored = StoredAccount();
                Assert.False(stored.IsAuthorized);
                Assert.Null(stored.UserNickName);
            }
        }

        [Fact]
        public async Task TimelinesCommentsAndRepostsArePagedAndTheirLinksLeadToVideoPages()
        {
            await using (var servers = await Servers.StartAsync())
            {
                var calls = new Calls();
                var weibo = SignIn(calls);

                var pages = new List<List<WeiboMessage>>();
                // The home timeline holds 13 messages in pages of 10, giving 10, 3 and 0. The
                // third page shows that the end comes as an empty list, not a failure.
                for (int page = 1; page <= 3; page++)
                {
                    weibo.GetWeiboVideoMessages(page, calls, 0);
                    // Context 0 is reused for every page, which only works because each Result is
                    // taken before the next request is made.
                    pages.Add(calls.Result<List<WeiboMessage>>(0));
                }
                Assert.Equal(new[] { 10, 3, 0 }, pages.Select(p => p.Count));
                // The newest home message is a repost. Its retweeted original carries a short link
                // and is used below for comments, reposts and link expansion.
                var repost = pages[0][0];
                Assert.Equal(new[] { "Good one", "ClipDaily", "LanreLin" }, new[] { repost.Text, repost.User.NickName, repost.RetweetedWeiboMessage.User.NickName });
                Assert.StartsWith("My first clip http://t.cn/", repost.RetweetedWeiboMessage.Text);

                weibo.GetWeiboVideoMessages(1, Me, calls, 1);
                // The text is cut at " http" so the assertion ignores the short link the server
                // appends.
                Assert.Equal(new[] { "A walk in the park", "My first clip" }, calls.Result<List<WeiboMessage>>(1).Select(m => m.Text.Split(" http")[0]));
                weibo.GetWeiboVideoMessages(2, Me, calls, 1);
                Assert.Empty(calls.Result<List<WeiboMessage>>(1));
                // Looking up by screen name with id 0 gives the numeric id that is then used to
                // fetch that user's timeline.
                weibo.GetUserInfo(0, "TravelFilms", calls, "user");
                var user = calls.Result<WeiboUser>("user");
                Assert.Equal("2100000004", user.Id);
                weibo.GetWeiboVideoMessages(1, ulong.Parse(user.Id), calls, 1);
                Assert.Equal(new[] { "Desert road", "Mountains at dawn" }, calls.Result<List<WeiboMessage>>(1).Select(m => m.Text.Split(" http")[0]));
                weibo.GetFavoriteWeiboVideoMessages(1, calls, 2);
                Assert.Equal(new[] { "The cat again", "Mountains at dawn" }, calls.Result<List<WeiboMessage>>(2).Select(m => m.Text.Split(" http")[0]));

                var first = repost.RetweetedWeiboMessage;
                weibo.GetComments(1, first.Id, calls, "comments");
                Assert.Equal(new[] { "Love it", "Nice one" }, calls.Result<List<WeiboComment>>("comments").Select(c => c.Text));
                weibo.GetReposts(1, first.Id, calls, "reposts");
                Assert.Equal(repost.Id, calls.Result<List<WeiboMessage>>("reposts").Single().Id);

                // Expansion arrives as a notification, so the test polls Expanded for the repost's
                // id; SetUrls then fills WeiboVideos from the map.
                TestEnvironment.WaitUntil(() => calls.Expanded.ContainsKey(repost.Id), "the repost's links");
                repost.SetUrls(calls.Expanded[repost.Id]);
                var video = repost.WeiboVideos.Single();
                Assert.Equal(servers.Pages.Address + "/weibo/clip1.html", video.PageUrl);
                // The parser is queued with the short link as its context. The 20-second wait
                // leaves time for loading the page script, and the result must be the clip's mp4
                // on the page host.
                VideoUrlParser.Instance.Queue(video.PageUrl, calls, video.ShortUrl);
                Assert.Equal(Tuple.Create(true, (object)(servers.Pages.Address + "/weibo/clip.mp4")), calls.Next(video.ShortUrl, 20));
            }
        }

        [Fact]
        public async Task PostsCommentsFavouritesAndFollowsChangeWhatTheServerHolds()
        {
            await using (var servers = await Servers.StartAsync())
            {
                var calls = new Calls();
                var weibo = SignIn(calls);

                // An empty picture path posts text only. The server swaps the page URL for a short
                // link, which is what the StartsWith check expects.
                weibo.Post("New clip " + servers.Pages.Address + "/weibo/clip2.html", "", calls, WeiboShareOpt.Post);
                var posted = calls.Result<WeiboMessage>(WeiboShareOpt.Post);
                Assert.StartsWith("New clip http://t.cn/", posted.Text);
                weibo.GetWeiboVideoMessages(1, Me, calls, 1);
                Assert.Equal(posted.Id, calls.Result<List<WeiboMessage>>(1)[0].Id);
                // The deletion is confirmed by reading the user's timeline again, not just by its
                // callback.
                weibo.DeletePost(posted.Id, calls, "delete");
                calls.Result<WeiboMessage>("delete");
                weibo.GetWeiboVideoMessages(1, Me, calls, 1);
                Assert.DoesNotContain(posted.Id, calls.Result<List<WeiboMessage>>(1).Select(m => m.Id));

                string picture = Path.Combine(TestEnvironment.NewFolder(), "shot.jpg");
                // The picture is a five-byte file. Fetching /pic/{id} from the server and
                // comparing byte for byte shows that the upload sent the file unchanged.
                File.WriteAllBytes(picture, new byte[] { 0xFF, 0xD8, 1, 2, 3 });
                weibo.Post("A screenshot", picture, calls, WeiboShareOpt.Post);
                var withPicture = calls.Result<WeiboMessage>(WeiboShareOpt.Post);
                using (var http = new HttpClient())
                    Assert.Equal(File.ReadAllBytes(picture), await http.GetByteArrayAsync(servers.Weibo.Address + "/pic/" + withPicture.Id));

                weibo.GetWeiboVideoMessages(1, calls, 0);
                var food = calls.Result<List<WeiboMessage>>(0).Single(m => m.Text.StartsWith("Harbour at night"));
                // A repost takes the comment text and the original's id; the returned message must
                // point back to that original.
                weibo.Repost("//@ClipDaily: calm", food.Id, calls, WeiboShareOpt.Repost);
                Assert.Equal(food.Id, calls.Result<WeiboMessage>(WeiboShareOpt.Repost).RetweetedWeiboMessage.Id);
                weibo.CommentTo("Looks good", food.Id, calls, WeiboShareOpt.Comment);
                var comment = calls.Result<WeiboComment>(WeiboShareOpt.Comment);
                // A reply carries both the status id and the comment id. Comments then come back
                // newest first, so "Thanks" comes before "Looks good".
                weibo.ReplyComment("Thanks", food.Id, comment.Id, calls, WeiboShareOpt.Reply);
                calls.Result<WeiboComment>(WeiboShareOpt.Reply);
                weibo.GetComments(1, food.Id, calls, "comments");
                Assert.Equal(new[] { "Thanks", "Looks good" }, calls.Result<List<WeiboComment>>("comments").Select(c => c.Text));
                weibo.GetReposts(1, food.Id, calls, "reposts");
                Assert.Single(calls.Result<List<WeiboMessage>>("reposts"));

                // Favorite and RemoveFavorite return the message with IsFavorited set, and the
                // favourites list is checked in between the two.
                weibo.Favorite(food.Id, calls, "favorite");
                Assert.True(calls.Result<WeiboMessage>("favorite").IsFavorited);
                weibo.GetFavoriteWeiboVideoMessages(1, calls, 2);
                Assert.Equal(food.Id, calls.Result<List<WeiboMessage>>(2)[0].Id);
                weibo.RemoveFavorite(food.Id, calls, "unfavorite");
                Assert.False(calls.Result<WeiboMessage>("unfavorite").IsFavorited);

                // Follows by screen name with id 0 and unfollows by id and name. IsFollowedUser
                // answers through success or failure rather than a result, so Next is used instead
                // of Result.
                weibo.FollowUser(0, "TravelFilms", calls, "follow");
                Assert.True(calls.Result<WeiboUser>("follow").IsFollowing);
                weibo.IsFollowedUser(Me, TravelFilms, calls, "followed?");
                Assert.True(calls.Next("followed?").Item1);
                weibo.UnfollowUser(TravelFilms, "TravelFilms", calls, "unfollow");
                Assert.False(calls.Result<WeiboUser>("unfollow").IsFollowing);
                weibo.IsFollowedUser(Me, TravelFilms, calls, "followed?");
                Assert.False(calls.Next("followed?").Item1);
            }
        }

        [Fact]
        public async Task RefusedSignInsTokensAndRequestsReachTheFailurePaths()
        {
            // Declared outside the using blocks so that they outlive the first pair of servers.
            var calls = new Calls();
            BaseWeibo weibo;
            await using (var servers = await Servers.StartAsync())
            {
                // With SignInUser at 0 the bind reports failure. It is then set to Me so that a
                // normal sign-in succeeds.
                servers.Weibo.SignInUser = 0;
                TestEnvironment.OnUi(() => WeiboFactory.GetInstance(WeiboAccountType.Sina).Bind(new SinaAuthControl(), calls));
                Assert.False(calls.Next("bind").Item1);

                servers.Weibo.SignInUser = (long)Me;
                weibo = SignIn(calls);
                // Favoriting a message with id 1 has to come back through the failure callback.
                weibo.Favorite(1, calls, "favorite");
                Assert.False(calls.Next("favorite").Item1);
            }
            // A second pair of servers is started, and the client signed in with the first pair,
            // now disposed, is used against it; its timeline request must fail.
            await using (var servers = await Servers.StartAsync())
            {
                weibo.GetWeiboVideoMessages(1, calls, 0);
                Assert.False(calls.Next(0).Item1);
            }
        }

        [Fact]
        public void StatusJsonTakesSinaDatesIdsAsNumbersOrTextAndAMissingAuthor()
        {
            // The top id comes as text and the retweeted id as a number, and the retweeted status
            // has no user, so both id forms and the missing author are covered.
            var message = JsonConvert.DeserializeObject<WeiboMessage>(
                "{\"id\":\"3800000000000002\",\"created_at\":\"Tue May 31 17:46:55 +0800 2011\",\"text\":\"Seen\",\"user\":{\"id\":2100000001,\"screen_name\":\"LanreLin\"},"
                + "\"retweeted_status\":{\"id\":3800000000000001,\"created_at\":\"Mon May 30 08:00:00 +0800 2011\",\"text\":\"Deleted\",\"deleted\":\"1\"}}");

            Assert.Equal(3800000000000002UL, message.Id);
            Assert.Equal(3800000000000001UL, message.RetweetedWeiboMessage.Id);
            Assert.Equal("2100000001", message.User.Id);
            // The +0800 offset moves 17:46:55 local time back eight hours, to 09:46:55 UTC.
            Assert.Equal(new DateTime(2011, 5, 31, 9, 46, 55, DateTimeKind.Utc), message.CreatedAt.ToUniversalTime());
            // With no author, the retweeted text gets an empty name before the colon.
            Assert.Equal("@: Deleted", message.RetweetedWeiboText);
        }

        [Fact]
        public void WeChatReceivesATextAPageAndAnImageInTheirScenes()
        {
            // The received queue is static, so it is emptied before sending to drop anything other
            // tests left in it.
            while (WeChatApp.Received.TryDequeue(out _)) { }

            // Session, Timeline and WxSceneChooseByUser arrive as scenes 1, 2 and 0. The text
            // message has an empty title and its text doubles as the description.
            WeChatMessageSender.SendTextMessage(ReqType.Session, "", "Watch this", new byte[] { 1 });
            WeChatMessageSender.SendPageMessage(ReqType.Timeline, "A clip", "From LanreLin", new byte[] { 1, 2 }, "http://t.cn/w1");
            WeChatMessageSender.SendImageMessage(ReqType.WxSceneChooseByUser, "Screenshot", "Tip", new byte[] { 1 }, new byte[100]);

            Assert.Equal(new[]
            {
                "scene 1: text \"Watch this\", title \"\", description \"Watch this\", thumbnail of 1 bytes",
                "scene 2: web page http://t.cn/w1, title \"A clip\", description \"From LanreLin\", thumbnail of 2 bytes",
                "scene 0: image of 100 bytes, title \"Screenshot\", description \"Tip\", thumbnail of 1 bytes"
            }, WeChatApp.Received.Select(r => r.ToString()));
        }
    }
}
