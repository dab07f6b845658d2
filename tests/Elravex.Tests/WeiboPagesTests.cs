/*
 * Drives the Weibo and WeChat pages through a scripted Phone. Use builds the app frame, launches
 * it at a start page, types the commands, and cuts the transcript into one screen per command.
 * StartServers brings up the Weibo replacement and the pages host and unbinds the Sina account, so
 * each test starts signed out and most sign in by putting SignIn first. After finds a command's
 * nth screen and adds the wait screens after it, where slower results show. MyStatuses reads the
 * signed-in account's posts straight from the server to check what the pages sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Elravex.LanreLin;
using Elravex.Download;
using Elravex.Launcher;
using Elravex.MediaEngine;
using Elravex.Model.Data;
using Elravex.Servers;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Model;
using Elravex.Utils;
using MicroMsg.sdk;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Newtonsoft.Json.Linq;
using Platform;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The Weibo and WeChat pages as the user meets them: the app's frame (its address mapper in
    /// place) opens them, and the user's touches and keys are typed as the launcher takes them.
    /// The Weibo replacement answers; the account is signed in anew through the binding page.
    /// </summary>
    public class WeiboPagesTests
    {
        /// <summary>
        /// The Weibo replacement and the video pages' host, with the program pointed at them; no
        /// account signed in, and the app's web files in place as its start copies them (the
        /// binding page's picture).
        /// </summary>
        static async Task<SocialTests.Servers> StartServers()
        {
            // The caller owns the servers and disposes of them, mostly through await using.
            var servers = await SocialTests.Servers.StartAsync();
            // Leaves the shared Sina account signed out, so a test meets the binding page and
            // signs in through it.
            WeiboFactory.GetInstance(WeiboAccountType.Sina).UnBind();
            Directory.CreateDirectory(Path.Combine(AppSetting.Instance.WebRoot, "img"));
            // Overwrites the picture, because the web root is kept from test to test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "web", "img", "lanrelin-share.jpg"), Path.Combine(AppSetting.Instance.WebRoot, "img", "lanrelin-share.jpg"), true);
            return servers;
        }

        /// <summary>
        /// The signed-in user's statuses as the server keeps them, newest first.
        /// </summary>
        static JToken[] MyStatuses(SocialTests.Servers servers)
        {
            using (var http = new HttpClient())
            {
                // The token comes from the shared account, so the call only works after a sign-in.
                // Result blocks until the server answers.
                string token = WeiboFactory.GetInstance(WeiboAccountType.Sina).Account.AccessToken;
                return JObject.Parse(http.GetStringAsync(servers.Weibo.ApiUrl + "statuses/user_timeline.json?access_token=" + token).Result)["statuses"].ToArray();
            }
        }

        /// <summary>
        /// Signs in through the binding page and skips its offers: the lines that leave it on the
        /// page it was opened over (or the timelines).
        /// </summary>
        static readonly string[] SignIn = { "wait 1", "tap SuccessNext", "wait 1", "tap JumpOverBtn", "wait 2" };

        /// <summary>
        /// Starts the app's frame (its address mapper and the player's state keeper in place, as
        /// the app sets them) at the page and types the commands; the screen before the first
        /// command, then after each.
        /// </summary>
        static string[] Use(string startPage, params string[] commands)
        {
            // No watcher is given the frame.
            return Use(startPage, null, commands);
        }

        /// <summary>
        /// The same, the frame handed to the test as it is made.
        /// </summary>
        static string[] Use(string startPage, Action<PhoneApplicationFrame> watch, params string[] commands)
        {
            var output = new StringWriter();
            // The dialog, toast and task hooks are saved here and put back in finally, so whatever
            // they are set to during the run does not carry into later tests.
            var messageBox = DialogHost.MessageBox;
            var dialog = DialogHost.CustomMessageBoxShown;
            var toast = DialogHost.Toast;
            var task = TaskHost.TaskShown;
            try
            {
                var phone = new Phone(output);
                phone.Launch(() =>
                {
                    // Built inside Launch's callback. watch gets the frame before the start page
                    // is shown, so Noting's handler already records the first page.
                    var frame = new PhoneApplicationFrame { UriMapper = new AssociationUriMapper() };
                    Application.Current.RootVisual = frame;
                    MediaPlayerLoader.StateManager = new MediaPlayerLoader.AppStateManager();
                    if (watch != null)
                        watch(frame);
                    return frame;
                }, new Uri(startPage, UriKind.Relative));
                phone.Run(new StringReader(string.Join("\n", commands)));
            }
            finally
            {
                DialogHost.MessageBox = messageBox;
                DialogHost.CustomMessageBoxShown = dialog;
                DialogHost.Toast = toast;
                TaskHost.TaskShown = task;
            }
            // In the transcript each typed command starts a new line with "> ". Splitting there
            // makes screens[0] the screen before any command and screens[i] the text after the ith
            // command, beginning with that command and a line break.
            return output.ToString().Split(new[] { Environment.NewLine + "> " }, StringSplitOptions.None);
        }

        /// <summary>
        /// Notes each page the frame shows (by its class) as it is shown.
        /// </summary>
        static Action<PhoneApplicationFrame> Noting(List<string> shown)
        {
            // Records the page's class name, for example "WeiboBindingPage", in order of
            // navigation.
            return frame => frame.Navigated += (sender, e) => shown.Add(e.Content.GetType().Name);
        }

        static string[] Commands(params string[][] parts)
        {
            // Joins the parts into one command list, for example SignIn followed by a test's own
            // lines.
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// What showed after the command's nth typing and during the waits that follow it.
        /// </summary>
        static string After(string[] screens, string command, int nth = 1)
        {
            // Matching the command followed by a line break stops "tap HomeList 1" from matching
            // "tap HomeList 12". ElementAt throws if the command was typed fewer than nth times.
            int at = Enumerable.Range(0, screens.Length).Where(i => screens[i].StartsWith(command + Environment.NewLine, StringComparison.Ordinal)).ElementAt(nth - 1);
            string shown = screens[at];
            // Adds the screens of the waits that follow; after "tap SuccessNext" in SignIn, for
            // example, the "wait 1" screen is added.
            while (++at < screens.Length && screens[at].StartsWith("wait ", StringComparison.Ordinal))
                shown += screens[at];
            return shown;
        }

        [Fact]
        public async Task BindingSignsInSendsTheFirstPostFollowsTheRecommendedAccountsAndUnbinds()
        {
            await using (var servers = await StartServers())
            {
                var screens = Use("/WeiboBindingPage.xaml",
                    "wait 1", "tap NotifyFriendChk", "tap SuccessNext", "wait 1", "tap RecommandBtn", "wait 2", "bar refresh", "wait 2");

                // screens[n] follows the nth command: [1] the first wait, [4] the wait after
                // SuccessNext, [5] RecommandBtn, [8] the last wait, after the refresh.
                Assert.Contains("NotifyFriendChk: unchecked", screens[1]);
                Assert.Contains("[0] (x) TravelFilms" + Environment.NewLine + "      [1] (x) OpenCourses" + Environment.NewLine + "      [2] (x) MusicVideos", screens[4]);
                Assert.Contains("page /WeiboHomePage.xaml", screens[5]);
                // The page leaves without waiting for the follows, so its first timeline may come
                // before them; the refresh comes after.
                Assert.Contains("Desert road", screens[8]);
                // Index 0 is the newest post, the one sent while binding.
                var first = MyStatuses(servers)[0];
                Assert.Contains("LanreLin WP", (string)first["text"]);
                Assert.NotNull(first["thumbnail_pic"]);

                // A second launch at the home page, with the account still signed in; the unbind
                // goes through only after the box is answered.
                screens = Use("/WeiboHomePage.xaml", "bar unbind", "answer yes");
                Assert.Contains("message box: Notice: Unbind your Weibo account?  [cancel | yes]", screens[1]);
                Assert.False(WeiboFactory.GetInstance(WeiboAccountType.Sina).Account.IsAuthorized);
            }
        }

        [Fact]
        public async Task TheTimelinesAPostWithItsVideoCommentsAndRepostsAndItsAuthorsPageAreRead()
        {
            await using (var servers = await StartServers())
            {
                // Pivot indexes pick the timelines; later lines open post 7's detail page, play
                // its video, go back twice and download from the timeline.
                var screens = Use("/WeiboBindingPage.xaml", Commands(SignIn, new[]
                {
                    "pick WeiboPivot 1", "wait 1", "pick WeiboPivot 2", "wait 1", "pick WeiboPivot 0",
                    "tap HomeList 7", "wait 2", "pick WeiboPivot 1", "bar edit", "pick WeiboVideoList 0", "bar download", "wait 1",
                    "pick WeiboPivot 2", "wait 1", "pick WeiboPivot 3", "wait 1", "pick WeiboPivot 0", "tap play", "wait 1", "back", "back",
                    "hold HomeList 3", "menu download", "wait 1",
                    "tap HomeList 1", "tap CatVideos", "wait 1", "bar unfollow", "wait 1", "bar follow", "wait 1"
                }));

                // The home timeline as shown right after sign-in: 13 rows, [0] to [12], and no
                // [13].
                string home = After(screens, "tap JumpOverBtn");
                Assert.Contains("[0] Good one | ClipDaily | @LanreLin: My first clip http://t.cn/w7", home);
                Assert.Contains("[12] Morning clip: http://t.cn/w1 | ClipDaily", home);
                Assert.DoesNotContain("      [13] ", home);
                Assert.Contains("[1] My first clip http://t.cn/w7 | LanreLin", After(screens, "pick WeiboPivot 1"));
                Assert.DoesNotContain("      [2] ", After(screens, "pick WeiboPivot 1"));
                Assert.Contains("[1] Mountains at dawn http://t.cn/w4 | TravelFilms", After(screens, "pick WeiboPivot 2"));

                Assert.Contains("page /WeiboDetailPage.xaml?id=3800000000000008", After(screens, "tap HomeList 7"));
                // The second pick of pivot 1 happens on the detail page, so this reads the post's
                // video list.
                Assert.Contains("[0] 1 | Morning light | Ready", After(screens, "pick WeiboPivot 1", 2));
                Assert.Contains("[0] Love it | CatVideos" + Environment.NewLine + "      [1] Nice one | ClipDaily", After(screens, "pick WeiboPivot 2", 2));
                Assert.Contains("[0] Good one | ClipDaily", After(screens, "pick WeiboPivot 3"));
                Assert.Contains("page /Elravex.MediaEngine;component/SimpleMediaPlayerPage.xaml" + Environment.NewLine + "  DecodeSwitch: [decoder]", After(screens, "tap play"));
                Assert.Contains("RightText: \"00:00:30\"", After(screens, "tap play"));
                // The second back returns to the home page.
                Assert.Contains("page /WeiboHomePage.xaml", After(screens, "back", 2));

                // Downloaded: the parsed video from the post's page, and a video not parsed yet
                // from the timeline, whose page the download parses.
                Assert.Contains("toast: Added to the downloads", After(screens, "bar download"));
                Assert.Contains("toast: Added to the downloads", After(screens, "menu download"));
                Downloading parsed = null, unparsed = null;
                // Downloads are added in the background, so this polls. Each row is kept in its
                // variable for the asserts. The unparsed one counts only once its video address
                // has been filled in from its page.
                TestEnvironment.WaitUntil(() => (parsed = Downloading.DatabaseOperation.GetDownloadingByReferrer(servers.Pages.Address + "/weibo/clip1.html")) != null
                    && (unparsed = Downloading.DatabaseOperation.GetDownloadingByReferrer(servers.Pages.Address + "/weibo/clip3.html")) != null
                    && unparsed.VideoUrl != null, "both downloads");
                Assert.Equal(new[] { "Morning light", "City evenings" }, new[] { parsed.FileName, unparsed.FileName });
                Assert.Equal(servers.Pages.Address + "/weibo/clip.mp4", unparsed.VideoUrl);
                // Cancelled so the downloads do not go on past the test.
                DownloadHelper.Instance.Cancel(parsed.Id.Value);
                DownloadHelper.Instance.Cancel(unparsed.Id.Value);

                string user = After(screens, "tap CatVideos");
                Assert.Contains("page /WeiboUserPage.xaml", user);
                Assert.Contains("[4] A cat meets a box http://t.cn/w2 | CatVideos", user);
                Assert.Contains("app bar: refresh | unfollow", user);
                Assert.Contains("toast: Unfollowed", After(screens, "bar unfollow"));
                Assert.Contains("toast: Followed", After(screens, "bar follow"));
            }
        }

        [Fact]
        public async Task APostIsCommentedRepliedFavoritedAndRepostedAndANewOneSentWithAPicture()
        {
            await using (var servers = await StartServers())
            {
                // Comments on post 7, replies to the newest comment, favorites and unfavorites,
                // then reposts the post.
                var screens = Use("/WeiboBindingPage.xaml", Commands(SignIn, new[]
                {
                    "tap HomeList 7", "wait 1", "bar comment", "type MessageBlock Great clip", "bar send", "wait 2",
                    "pick WeiboPivot 2", "wait 1", "hold WeiboCommentList 0", "menu reply", "type MessageBlock Thanks", "bar send", "wait 2", "bar refresh", "wait 1",
                    "pick WeiboPivot 0", "bar favorite", "wait 1", "bar unfavorite", "wait 1",
                    "bar repost", "bar send", "wait 2", "pick WeiboPivot 3", "wait 1"
                }));

                Assert.Contains("TitleBlock: \"Comment\"", After(screens, "bar comment"));
                Assert.Contains("toast: Sent", After(screens, "bar send"));
                Assert.Contains("page /WeiboDetailPage.xaml", After(screens, "bar send"));
                Assert.Contains("[0] Great clip | LanreLin", After(screens, "pick WeiboPivot 2"));
                Assert.Contains("TitleBlock: \"Reply\"", After(screens, "menu reply"));
                Assert.Contains("[0] Thanks | LanreLin" + Environment.NewLine + "      [1] Great clip | LanreLin", After(screens, "bar refresh"));
                Assert.Contains("toast: Added to favorites", After(screens, "bar favorite"));
                Assert.Contains("repost | unfavorite", After(screens, "bar favorite"));
                Assert.Contains("toast: Removed from favorites", After(screens, "bar unfavorite"));
                // The repost box is filled with "//@", the author and the post's text.
                Assert.Contains("MessageBlock: text box \"//@LanreLin: My first clip http://t.cn/w7\"", After(screens, "bar repost"));
                Assert.Contains("[0] //@LanreLin: My first clip http://t.cn/w7 | LanreLin", After(screens, "pick WeiboPivot 3"));

                // The picture is copied to a new folder and passed by path in the share page's
                // address.
                string picture = Path.Combine(TestEnvironment.NewFolder(), "frame.jpg");
                File.Copy(Path.Combine(AppSetting.Instance.WebRoot, "img", "lanrelin-share.jpg"), picture);
                screens = Use("/WeiboSharePage.xaml?text=" + Uri.EscapeDataString("A holiday") + "&image=" + Uri.EscapeDataString(picture), "wait 1", "bar send", "wait 2");
                Assert.Contains("TitleBlock: \"New post\"", screens[1]);
                Assert.Contains("toast: Sent", After(screens, "bar send"));
                var sent = MyStatuses(servers)[0];
                Assert.Equal("A holiday", (string)sent["text"]);
                Assert.NotNull(sent["thumbnail_pic"]);
            }
        }

        [Fact]
        public async Task ALibraryVideoIsSharedToWeChatsChatAndTimelineWhoseAnswersComeBackAndToWeibo()
        {
            await using (var servers = await StartServers())
            {
                string folder = Directory.CreateDirectory(Path.Combine(AppSetting.Instance.MediaRoot, "Shared")).FullName;
                MediaFiles.Mp4(folder, "holiday.mp4", 30);
                // Waits for any scan started by listing the folders, then runs its own scan and
                // waits up to 20 seconds for its callback, so the new video is in the library.
                DataManager.GetVideoFolderList();
                TestEnvironment.WaitUntil(() => !DataManager.IsFileScanning, "the previous scan");
                var scanned = new ManualResetEventSlim();
                DataManager.StartFileScanning(null, scanned.Set);
                Assert.True(scanned.Wait(20000), "the scan ends");
                // The count before sharing, so only this test's WeChat messages are checked.
                int received = WeChatApp.Received.Count;

                // Share from the first video's menu. Picker item 2 sends to WeChat scene 1 and
                // item 3 to scene 2, while item 1 opens the Weibo binding page, as the account is
                // signed out.
                string[] share = { "hold AllVideosSelector 0", "menu share" };
                var shown = new List<string>();
                var screens = Use("/FolderDetailPage.xaml?path=" + Uri.EscapeDataString(folder), Noting(shown), Commands(
                    share, new[] { "pick ListPickerShare 2", "wait 1" }, share, new[] { "pick ListPickerShare 3", "wait 1" },
                    share, new[] { "pick ListPickerShare 1", "wait 1" }, SignIn, new[] { "bar send", "wait 2" }));

                Assert.Contains("task: WeChat scene 1: ", After(screens, "pick ListPickerShare 2"));
                Assert.Contains("task: WeChat scene 2: ", After(screens, "pick ListPickerShare 3"));
                // Each WeChat share leaves through the callback page and comes back to the folder
                // page.
                Assert.Equal(new[] { "FolderDetailPage", "WeChatCallbackPage", "FolderDetailPage", "WeChatCallbackPage", "FolderDetailPage" }, shown.Take(5));
                Assert.Equal(new[] { 1, 2 }, WeChatApp.Received.Skip(received).Select(r => r.Scene));
                Assert.Contains("page /WeiboBindingPage.xaml", After(screens, "pick ListPickerShare 1"));
                Assert.Contains("MessageBlock: text box \"I'm watching: holiday\"", After(screens, "tap JumpOverBtn"));
                Assert.Contains("toast: Sent", After(screens, "bar send"));
                Assert.Equal("I'm watching: holiday", (string)MyStatuses(servers)[0]["text"]);
            }
        }

        [Fact]
        public async Task WithTheServerGoneThePagesEndTheirLoadingAndTellWhatFailed()
        {
            // No await using: the servers are disposed of right after sign-in, so every later page
            // meets a server that is gone.
            var servers = await StartServers();
            try
            {
                Use("/WeiboBindingPage.xaml", SignIn);
            }
            finally
            {
                await servers.DisposeAsync();
            }

            PhoneApplicationFrame frame = null;
            // Reads the current page's progress indicator on the UI thread; frame is the one each
            // Use hands over last.
            Func<bool> loading = () => TestEnvironment.OnUi(() => SystemTray.GetProgressIndicator((DependencyObject)frame.Content).IsVisible);
            var screens = Use("/WeiboHomePage.xaml", f => frame = f, "wait 1", "pick WeiboPivot 1", "wait 1", "bar refresh", "wait 1");
            // With the server gone, no row appears on any screen, and the loading indicator must
            // be hidden at the end.
            Assert.DoesNotContain("      [0] ", string.Concat(screens));
            Assert.False(loading());

            screens = Use("/WeiboUserPage.xaml?name=CatVideos", f => frame = f, "wait 1", "answer ok", "wait 1");
            Assert.Contains("message box: The user could not be found", After(screens, "wait 1"));
            Assert.False(loading());

            // Sending with the server gone must end in a failure toast.
            screens = Use("/WeiboSharePage.xaml?text=Hello", "wait 1", "bar send", "wait 1");
            Assert.Contains("toast: Sending failed", After(screens, "bar send"));

            // An account known only by its nickname has no posts of its own to ask for.
            WeiboFactory.GetInstance(WeiboAccountType.Sina).Account.User.Id = null;
            // With no user id the page must still end its loading.
            Use("/WeiboHomePage.xaml", f => frame = f, "wait 1", "pick WeiboPivot 1", "wait 1");
            Assert.False(loading());

            // Signed out once more, the binding page must open and stay signed out.
            WeiboFactory.GetInstance(WeiboAccountType.Sina).UnBind();
            screens = Use("/WeiboBindingPage.xaml", "wait 2");
            Assert.Contains("BindNav: pivot: [0]  | *[1]  | [2]", screens[1]);
            Assert.False(WeiboFactory.GetInstance(WeiboAccountType.Sina).Account.IsAuthorized);
        }

        [Fact]
        public async Task APostIsRefusedOver140UnitsWhereAWesternCharacterCountsHalfAndWhenEmpty()
        {
            await using (var servers = await StartServers())
            {
                // 139 Chinese characters count 139 units. Two more give 141, and 282 Latin letters
                // give 141 as halves, so both are refused, as is an empty text. 139 plus "ab"
                // makes exactly 140, which is sent.
                string chinese = new string('长', 139);
                var screens = Use("/WeiboSharePage.xaml?text=Hello", Commands(SignIn, new[]
                {
                    "type MessageBlock " + chinese + "长长", "bar send",
                    "type MessageBlock " + new string('a', 282), "bar send",
                    "type MessageBlock", "bar send",
                    "type MessageBlock " + chinese + "ab", "bar send", "wait 2"
                }));

                // The text from the page's address is still in the box after sign-in.
                Assert.Contains("MessageBlock: text box \"Hello\"", After(screens, "tap JumpOverBtn"));
                for (int i = 1; i <= 3; i++)
                    Assert.Contains("toast: Write 1 to 140 characters", After(screens, "bar send", i));
                Assert.Contains("toast: Sent", After(screens, "bar send", 4));
                Assert.Equal(chinese + "ab", (string)MyStatuses(servers)[0]["text"]);
            }
        }

        [Fact]
        public async Task TheBindingPagesBackKeyLeavesOnceAndWeChatsAnswerToAnAppItStartedLeavesOnlyTheMainPage()
        {
            await using (var servers = await StartServers())
            {
                var shown = new List<string>();
                // Back on a binding page opened first goes to the main page, once.
                var screens = Use("/WeiboBindingPage.xaml", Noting(shown), "wait 1", "back", "wait 1");
                Assert.Contains("page /MainPage.xaml", After(screens, "back"));
                Assert.Equal(new[] { "WeiboBindingPage", "MainPage" }, shown);

                Uri answer = null;
                TestEnvironment.OnUi(() =>
                {
                    // A throwaway frame cancels every navigation and keeps its address, which
                    // catches the answer WeChat sends back to the app.
                    var before = new PhoneApplicationFrame();
                    before.Navigating += (sender, e) =>
                    {
                        answer = e.Uri;
                        e.Cancel = true;
                    };
                    Application.Current.RootVisual = before;
                    WeChatMessageSender.SendTextMessage(ReqType.WxSceneSession, "LanreLin", "Hello", null);
                });
                TestEnvironment.WaitUntil(() => answer != null, "WeChat's answer");
                shown.Clear();
                PhoneApplicationFrame started = null;
                // The caught address is opened as the start page of a new launch. After the
                // callback page only the main page must be shown, with an empty back stack.
                Use(answer.OriginalString, frame =>
                {
                    started = frame;
                    Noting(shown)(frame);
                }, "wait 1");
                Assert.Equal(new[] { "WeChatCallbackPage", "MainPage" }, shown);
                Assert.Empty(TestEnvironment.OnUi(() => started.BackStack.ToList()));
            }
        }
    }
}
