/*
 * Opens the app's pages in a PhoneApplicationFrame by their relative addresses and works them as a
 * user does: taps, app bar clicks, context menus, back key and dialogs, with every UI access
 * marshalled through TestEnvironment.OnUi and results polled with WaitUntil. Local servers stand
 * in for the network: VideoParserHost serves test pages and the parser script,
 * DownloadTests.FileServer serves the downloads, SiteListServer serves the site list, and
 * ShareTests.MiniDlna serves media over UPnP. Frame, Go and Shown do navigation, waiting each time
 * for a new page object of the expected type. Bar, Click and Enabled find app bar entries by their
 * resource text, and Items flattens any list's shown items to the strings shown for them.
 * PlayedSource reads what the player plays and then leaves the player page, so no playback carries
 * on into a later test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elravex.Download;
using Elravex.LanreLin;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Model;
using Elravex.Servers;
using Elravex.Share;
using Elravex.Share.Upnp;
using Elravex.Utils;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Platform;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The web pages as the frame makes them from their addresses and the user touches them: the
    /// browser on pages served on 127.0.0.1, the downloads page, the web video sites from the site
    /// list's replacement, the nearby devices from minidlna.
    /// </summary>
    public class WebPagesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the database check and the player state
        /// manager are set up before every test.
        /// </summary>
        public WebPagesTests()
        {
            DataBaseHelper.checkDB();
            MediaPlayerLoader.StateManager = new MediaPlayerLoader.AppStateManager();
        }

        /// <summary>
        /// The new frame becomes the application's root visual, as on the phone, and then navigates
        /// to its first page.
        /// </summary>
        static PhoneApplicationFrame Frame(string uri)
        {
            var frame = TestEnvironment.OnUi(() =>
            {
                var f = new PhoneApplicationFrame();
                Application.Current.RootVisual = f;
                return f;
            });
            Go<PhoneApplicationPage>(frame, uri);
            return frame;
        }

        static T Go<T>(PhoneApplicationFrame frame, string uri) where T : PhoneApplicationPage
        {
            // The content is recorded before navigating so that Shown waits for a different page
            // object, even when the target page has the same type.
            var before = TestEnvironment.OnUi(() => frame.Content);
            TestEnvironment.OnUi(() => frame.Navigate(new Uri(uri, UriKind.Relative)));
            return Shown<T>(frame, before);
        }

        /// <summary>
        /// The page the frame shows once it is a T other than the one before.
        /// </summary>
        static T Shown<T>(PhoneApplicationFrame frame, object before = null) where T : class
        {
            // With no earlier page given, any page of type T that is showing satisfies the wait.
            TestEnvironment.WaitUntil(() => frame.Content is T && frame.Content != before, typeof(T).Name);
            return TestEnvironment.OnUi(() => (T)frame.Content);
        }

        static void Tap(Func<UIElement> element)
        {
            TestEnvironment.OnUi(() => Touch.Tap(element()));
        }

        /// <summary>
        /// The app bar's button or menu item (helpers named so read on the UI thread, where the
        /// callers run them).
        /// </summary>
        static ApplicationBarMenuItem Bar(PhoneApplicationPage page, string text)
        {
            // Buttons are searched before menu items, and the first entry whose text matches wins;
            // First throws when no entry has that text.
            return page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Concat(page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>()).First(i => i.Text == text);
        }

        static void Click(PhoneApplicationPage page, string text)
        {
            TestEnvironment.OnUi(() => Bar(page, text).PerformClick());
        }

        static bool Enabled(PhoneApplicationPage page, string text)
        {
            // This reads the UI without OnUi, so it is only called from inside WaitUntil
            // conditions or OnUi calls, which already run on the UI thread.
            return Bar(page, text).IsEnabled;
        }

        /// <summary>
        /// Does what shows a dialog, changes it as the user does, and answers it with its left
        /// button.
        /// </summary>
        static void AnswerDialog(Action show, Action<CustomMessageBox> edit)
        {
            // The hook is swapped only while show runs, and the finally puts it back even if show
            // throws; if show opens no dialog, dialog stays null when edit is called.
            var shown = DialogHost.CustomMessageBoxShown;
            CustomMessageBox dialog = null;
            DialogHost.CustomMessageBoxShown = box => dialog = box;
            try
            {
                TestEnvironment.OnUi(show);
            }
            finally
            {
                DialogHost.CustomMessageBoxShown = shown;
            }
            TestEnvironment.OnUi(() =>
            {
                edit(dialog);
                // Left button is the dialog's accepting button in the callers here, such as adding
                // a bookmark or clearing history.
                dialog.Dismiss(CustomMessageBoxResult.LeftButton);
            });
        }

        static List<string> Items(LongListBase list)
        {
            // Each list's items are mapped to the text it shows; the type checks run in order, and
            // anything that is not a Bookmark, Downloading, WebRes or IDevice is cast to
            // DeviceContent, which throws for any other type.
            return list.ShownItems.Select(i => i is Bookmark ? ((Bookmark)i).Url : i is Downloading ? ((Downloading)i).FileName
                : i is WebRes ? ((WebRes)i).WebName : i is IDevice ? ((IDevice)i).Title : ((DeviceContent)i).Title).ToList();
        }

        /// <summary>
        /// The element the item of the list is shown by (its template's root).
        /// </summary>
        static UIElement ItemOf(LongListBase list, int index)
        {
            // Callers find the index with Items(list).IndexOf, so container indexes must follow
            // the shown items' order.
            return (UIElement)((ContentControl)list.ItemContainers[index]).Content;
        }

        /// <summary>
        /// What the player page plays; then the back key leaves it, so that it plays on into no
        /// later test (its next item, from a server the test has stopped, would fail and ask).
        /// </summary>
        static string PlayedSource(PhoneApplicationFrame frame)
        {
            var player = Shown<SimpleMediaPlayerPage>(frame);
            // The player page's DataContext becomes the engine only once it is set up, so the wait
            // checks its type before reading the state.
            TestEnvironment.WaitUntil(() => player.DataContext is IMediaPlayerEngine && ((IMediaPlayerEngine)player.DataContext).CurrentState == PlayerState.Playing, "playing");
            var engine = TestEnvironment.OnUi(() => (IMediaPlayerEngine)player.DataContext);
            string source = TestEnvironment.OnUi(() => engine.CurrentMediaSource.Source.OriginalString);
            // PressBackKey must report that it handled the key; the wait then checks both that the
            // page is gone and that the engine has closed.
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            TestEnvironment.WaitUntil(() => frame.Content != player && engine.CurrentState == PlayerState.Closed, "the player left");
            return source;
        }

        /// <summary>
        /// The video parser's helper host, serving a page whose script shows a video after a while
        /// and one without.
        /// </summary>
        static async Task<VideoParserHost> PagesAsync()
        {
            string folder = TestEnvironment.NewFolder();
            MediaFiles.Mp4(folder, "clip.mp4", 30);
            // The script inserts the video only after 1500 ms, so a parser that looks only at the
            // loaded page finds nothing; plain.html never has a video.
            File.WriteAllText(Path.Combine(folder, "video.html"), "<html><head><title>A clip</title></head><body><script>setTimeout(function () { "
                + "document.body.innerHTML = '<video><source src=\"clip.mp4\"></video>'; }, 1500);</script></body></html>");
            File.WriteAllText(Path.Combine(folder, "plain.html"), "<html><head><title>Words</title></head><body><p>No video.</p></body></html>");
            var host = await VideoParserHost.StartAsync(folder);
            // The app's video parser script is pointed at the host, so the pages are parsed by the
            // host's script.
            AppSetting.Instance.VideoParserScriptUrl = host.ScriptUrl;
            return host;
        }

        static void Browse(BrowserPage page, string url)
        {
            // A tap while a page loads stops it instead of going: the page shown is loaded first.
            TestEnvironment.WaitUntil(() => page.WebAddressBar.WebStatus == Elravex.LanreLin.Controls.WebStatus.Normal, "the page shown loaded");
            // The box is focused before its text is set, as a user's typing would do, and the tap
            // on the bar's button starts the navigation.
            TestEnvironment.OnUi(() =>
            {
                page.WebAddressBar.TextBoxPageUrl.Focus();
                page.WebAddressBar.TextBoxPageUrl.Text = url;
                Touch.Tap(page.WebAddressBar.ButtonImage);
            });
            // Both the browser's address and the bar's status must agree before the page counts as
            // loaded.
            TestEnvironment.WaitUntil(() => page.WeBBrowser.Source != null && page.WeBBrowser.Source.OriginalString == url
                && page.WebAddressBar.WebStatus == Elravex.LanreLin.Controls.WebStatus.Normal, url);
        }

        [Fact]
        public async Task AnAddressTypedInTheBrowserFindsItsVideoToPlayAndDownloadAPageWithoutOneShowsNoneAndBackAndReloadFindItAgain()
        {
            await using (var host = await PagesAsync())
            {
                string video = host.Address + "/video.html", plain = host.Address + "/plain.html";
                var frame = Frame("/BrowserPage.xaml");
                var page = Shown<BrowserPage>(frame);
                TestEnvironment.WaitUntil(() => page.WeBBrowser.Source != null, "the guide page");

                Browse(page, video);
                // Play and Download are enabled only once the delayed video has been found on the
                // page.
                TestEnvironment.WaitUntil(() => Enabled(page, AppResources.PlayName) && Enabled(page, AppResources.MenuDownload), "the video found");
                Click(page, AppResources.MenuDownload);
                // The download is found by its referrer page; 20 s allows for the whole file to
                // arrive.
                TestEnvironment.WaitUntil(() => Downloading.DatabaseOperation.GetDownloadingByReferrer(video)?.Status == DownloadStatus.Downloaded, "the download finished", 20);
                Assert.Equal(host.Address + "/clip.mp4", Downloading.DatabaseOperation.GetDownloadingByReferrer(video).VideoUrl);
                // Once the page's video is downloaded, Download stays disabled for it.
                Assert.False(TestEnvironment.OnUi(() => Enabled(page, AppResources.MenuDownload)));
                Click(page, AppResources.PlayName);
                Assert.Equal(host.Address + "/clip.mp4", PlayedSource(frame));
                // PlayedSource has left the player, so the browser page shows again.
                Shown<BrowserPage>(frame);

                Browse(page, plain);
                // Three seconds is longer than the video page's 1.5 s script delay, so a video
                // would have been found by now if the parser wrongly reported one.
                await Task.Delay(3000);
                Assert.False(TestEnvironment.OnUi(() => Enabled(page, AppResources.PlayName)));

                TestEnvironment.OnUi(() => frame.PressBackKey());
                // Going back must find the video again on the earlier page, not keep the plain
                // page's state.
                TestEnvironment.WaitUntil(() => page.WeBBrowser.Source.OriginalString == video && Enabled(page, AppResources.PlayName), "back on the video page");
                TestEnvironment.WaitUntil(() => page.WebAddressBar.WebStatus == Elravex.LanreLin.Controls.WebStatus.Normal, "the page loaded");
                // On a loaded page the bar's button reloads, which first disables Play and then
                // enables it again once the video is found anew.
                Tap(() => page.WebAddressBar.ButtonImage);
                TestEnvironment.WaitUntil(() => !Enabled(page, AppResources.PlayName), "the page reloading");
                TestEnvironment.WaitUntil(() => Enabled(page, AppResources.PlayName), "the video found again");

                // An address ended with the keyboard's Enter, which closes the keyboard (the box
                // loses the focus): the bar keeps the address (what a refresh loads).
                TestEnvironment.WaitUntil(() => page.WebAddressBar.WebStatus == Elravex.LanreLin.Controls.WebStatus.Normal, "the page loaded");
                Assert.Equal(plain, TestEnvironment.OnUi(() =>
                {
                    var box = page.WebAddressBar.TextBoxPageUrl;
                    box.Focus();
                    box.Text = plain;
                    // UIElement's KeyUp handlers are read from its private field and invoked
                    // directly, so the Enter key reaches the box's own handler without a real
                    // keyboard.
                    var keyUp = (System.Windows.Input.KeyEventHandler)typeof(UIElement).GetField("KeyUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                    keyUp(box, new System.Windows.Input.KeyEventArgs { Key = System.Windows.Input.Key.Enter });
                    // The bar's Uri is read right after Enter, before the navigation completes, to
                    // show it already holds the typed address.
                    return page.WebAddressBar.Uri?.OriginalString;
                }));
                TestEnvironment.WaitUntil(() => page.WeBBrowser.Source.OriginalString == plain && page.WebAddressBar.WebStatus == Elravex.LanreLin.Controls.WebStatus.Normal, "the entered page");
            }
        }

        [Fact]
        public async Task ABookmarkAddedWithAnEditedNameOpensFromTheBookmarksPageWithItsVideoFoundAndIsDeleted()
        {
            await using (var host = await PagesAsync())
            {
                string url = host.Address + "/video.html";
                // The page address goes in the url query value, escaped so its own colon and
                // slashes stay inside that value.
                var frame = Frame("/BrowserPage.xaml?url=" + Uri.EscapeDataString(url));
                var page = Shown<BrowserPage>(frame);
                TestEnvironment.WaitUntil(() => page.WeBBrowser.Source?.OriginalString == url && Enabled(page, AppResources.AddBookmarkName), "the page loaded");

                // The first text box in the dialog holds the bookmark's name; it is replaced
                // before the left button accepts.
                AnswerDialog(() => Bar(page, AppResources.AddBookmarkName).PerformClick(), dialog => ((StackPanel)dialog.Content).Children.OfType<TextBox>().First().Text = "My clip");
                TestEnvironment.WaitUntil(() => Bookmark.DataBaseOperation.GetBookmarkByUrl(url) != null, "the bookmark stored");
                Assert.Equal("My clip", Bookmark.DataBaseOperation.GetBookmarkByUrl(url).Name);

                Click(page, AppResources.BookmarkName);
                var bookmarks = Shown<BrowserConfigPage>(frame);
                // The bookmark is tapped by its index in the shown list, found by its address.
                TestEnvironment.WaitUntil(() => Items(bookmarks.WebSiteBookmarkSelector).Contains(url), "the bookmark listed");
                int index = TestEnvironment.OnUi(() => Items(bookmarks.WebSiteBookmarkSelector).IndexOf(url));
                Tap(() => ItemOf(bookmarks.WebSiteBookmarkSelector, index));
                var opened = Shown<BrowserPage>(frame);
                TestEnvironment.WaitUntil(() => opened.WeBBrowser.Source?.OriginalString == url && Enabled(opened, AppResources.PlayName), "the bookmark opened, its video found");

                TestEnvironment.OnUi(() => frame.PressBackKey());
                Shown<BrowserConfigPage>(frame);
                // Edit mode must be on before items can be selected for Delete.
                Click(bookmarks, AppResources.EditName);
                TestEnvironment.OnUi(() => bookmarks.WebSiteBookmarkSelector.SelectedItems.Add(bookmarks.WebSiteBookmarkSelector.ShownItems[index]));
                Click(bookmarks, AppResources.DeleteName);
                TestEnvironment.WaitUntil(() => !Items(bookmarks.WebSiteBookmarkSelector).Contains(url), "the bookmark gone");
                // Deleting removes the row from the database as well as from the list.
                Assert.Null(Bookmark.DataBaseOperation.GetBookmarkByUrl(url));
            }
        }

        [Fact]
        public async Task AVisitedPageIsListedOnceInTheHistoryWhichIsCleared()
        {
            await using (var host = await PagesAsync())
            {
                string url = host.Address + "/plain.html";
                var frame = Frame("/BrowserPage.xaml");
                var page = Shown<BrowserPage>(frame);
                TestEnvironment.WaitUntil(() => page.WeBBrowser.Source != null, "the guide page");
                // The plain page is visited twice with another page between, and the history must
                // still list it once.
                Browse(page, url);
                Browse(page, host.Address + "/video.html");
                Browse(page, url);
                await Task.Delay(500);

                Click(page, AppResources.WebHistoryName);
                var history = Shown<BrowserHistory>(frame);
                var list = TestEnvironment.OnUi(() => (LongListSelector)((Grid)history.FindName("ContentPanel")).Children[0]);
                TestEnvironment.WaitUntil(() => Items(list).Count > 0, "the history listed");
                // Assert.Single with a value checks that the url occurs exactly once; other
                // entries may be listed too.
                Assert.Single(TestEnvironment.OnUi(() => Items(list)), url);

                // The page opened from the history quits with only the browser's pages below it:
                // they are taken off, and the page stays.
                Tap(() => ItemOf(list, 0));
                // The history page is passed as the earlier page, so the wait needs a new browser
                // page, not the one underneath.
                var opened = Shown<BrowserPage>(frame, history);
                Click(opened, AppResources.ExitWebBrowser);
                // Quitting from the history-opened page removes the browser pages below it from
                // the back stack but keeps this page shown.
                Assert.False(TestEnvironment.OnUi(() => frame.CanGoBack));
                Assert.Same(opened, TestEnvironment.OnUi(() => frame.Content));
                Click(opened, AppResources.WebHistoryName);
                history = Shown<BrowserHistory>(frame);
                list = TestEnvironment.OnUi(() => (LongListSelector)((Grid)history.FindName("ContentPanel")).Children[0]);
                TestEnvironment.WaitUntil(() => Items(list).Count > 0, "the history listed again");

                // Nothing is edited; the left button confirms clearing.
                AnswerDialog(() => Bar(history, AppResources.ClearWebHistoryName).PerformClick(), dialog => { });
                TestEnvironment.WaitUntil(() => Items(list).Count == 0, "the history cleared");
                // With nothing left to clear, the clear entry is disabled.
                Assert.False(TestEnvironment.OnUi(() => Enabled(history, AppResources.ClearWebHistoryName)));
            }
        }

        [Fact]
        public async Task TheDownloadsPagePausesResumesDeletesDownloadsTheSelectedAgainOpensTheSourceAndPlays()
        {
            // Downloads left over from earlier tests are cancelled so that the downloading list
            // holds only this test's rows.
            foreach (var left in Downloading.DatabaseOperation.GetDownloading())
                DownloadHelper.Instance.Cancel(left.Id.Value);
            // The media parser runs from the app's launch on; it writes a finished download's row
            // back whole, so the first is downloaded again only once that write is done.
            Singleton<MediaInfoParser>.Instance.Start();
            await using (var server = await DownloadTests.FileServer.StartAsync())
            {
                foreach (string name in new[] { "first.mp4", "second.mp4", "third.mp4" })
                {
                    string path = MediaFiles.Mp4(server.Folder, name, 60);
                    // Each file gets 1,200,000 extra bytes after its MP4 data, so that its
                    // download is large.
                    File.AppendAllText(path, new string('x', 1200000));
                }
                var downloads = DownloadingViewModel.Current;
                // Rows are looked up by the exact URL asked for, so the first two are found under
                // their slow/ paths.
                Func<string, Downloading> row = name => Downloading.DatabaseOperation.GetDownloadingByVideoUrl(server.Url(name));
                await downloads.AddDownload(server.Url("third.mp4"), "third", server.Url("third.html"), MediaSourceSubType.Browser);
                // The third file is fetched first and finished before the others start, so it is
                // already in the downloaded list.
                TestEnvironment.WaitUntil(() => row("third.mp4")?.Status == DownloadStatus.Downloaded, "the third downloaded", 20);
                await downloads.AddDownload(server.Url("slow/first.mp4"), "first", server.Url("first.html"), MediaSourceSubType.Browser);
                TestEnvironment.WaitUntil(() => row("slow/first.mp4").Progress > 0, "the first under way");
                await downloads.AddDownload(server.Url("slow/second.mp4"), "second", server.Url("second.html"), MediaSourceSubType.Browser);

                var frame = Frame("/DownloadingPage.xaml");
                var page = Shown<DownloadingPage>(frame);
                // The context menu belongs to the element showing the row with that file name, and
                // the item is picked by its header text.
                Action<LongListBase, string, string> menu = (list, name, header) => TestEnvironment.OnUi(() =>
                {
                    var menuItems = ContextMenuService.GetContextMenu(ItemOf(list, list.ShownItems.Cast<Downloading>().ToList().FindIndex(d => d.FileName == name))).Items;
                    Touch.Tap(menuItems.OfType<MenuItem>().First(i => (string)i.Header == header));
                });
                // The finished third download is not in the downloading list, which shows first
                // then second.
                TestEnvironment.WaitUntil(() => Items(page.DownloadingSelector).SequenceEqual(new[] { "first", "second" }), "the two downloading");

                menu(page.DownloadingSelector, "first", "start / pause");
                TestEnvironment.WaitUntil(() => row("slow/first.mp4").Status == DownloadStatus.Stopped, "the first paused");
                // Deleting the second removes its database row as well as its list entry.
                menu(page.DownloadingSelector, "second", "delete");
                TestEnvironment.WaitUntil(() => row("slow/second.mp4") == null && Items(page.DownloadingSelector).SequenceEqual(new[] { "first" }), "the second deleted");
                menu(page.DownloadingSelector, "first", "start / pause");
                TestEnvironment.WaitUntil(() => row("slow/first.mp4").Status == DownloadStatus.Downloaded, "the first downloaded", 30);
                // After the resume the server must have been asked for first.mp4 from a range that
                // does not start at byte 0, showing it continued rather than restarted; the
                // message lists every request.
                Assert.True(server.Asked().Any(a => a.StartsWith("first.mp4 bytes=") && !a.StartsWith("first.mp4 bytes=0")), string.Join(", ", server.Asked()));

                TestEnvironment.WaitUntil(() => row("slow/first.mp4").MediaInfo != null, "the first's media info stored");
                // Pivot index 1 is the downloaded list.
                TestEnvironment.OnUi(() => page.DownloadPivot.SelectedIndex = 1);
                TestEnvironment.WaitUntil(() => Items(page.DownloadedSelector).Count == 2, "the two downloaded");
                Click(page, AppResources.EditName);
                TestEnvironment.OnUi(() => page.DownloadedSelector.SelectedItems.Add(page.DownloadedSelector.ShownItems.Cast<Downloading>().First(d => d.FileName == "first")));
                // Downloading again starts over for the selected row only; the third stays
                // downloaded.
                Click(page, AppResources.RedownloadName);
                TestEnvironment.WaitUntil(() => row("slow/first.mp4").Status != DownloadStatus.Downloaded, "the first downloading again");
                Assert.Equal(DownloadStatus.Downloaded, row("third.mp4").Status);
                TestEnvironment.WaitUntil(() => row("slow/first.mp4").Status == DownloadStatus.Downloaded, "the first downloaded again", 30);

                TestEnvironment.WaitUntil(() => Items(page.DownloadedSelector).Contains("third"), "the third listed");
                // Opening the source page navigates to the browser with the download's referrer as
                // its url value.
                menu(page.DownloadedSelector, "third", "open source page");
                var browser = Shown<BrowserPage>(frame);
                TestEnvironment.WaitUntil(() => frame.CurrentSource.OriginalString == "/BrowserPage.xaml?url=" + server.Url("third.html"), "the source page");
                TestEnvironment.OnUi(() => frame.PressBackKey());
                page = Shown<DownloadingPage>(frame);
                TestEnvironment.OnUi(() => page.DownloadPivot.SelectedIndex = 1);
                TestEnvironment.WaitUntil(() => Items(page.DownloadedSelector).Contains("third"), "the finished listed");
                Tap(() => ItemOf(page.DownloadedSelector, Items(page.DownloadedSelector).IndexOf("third")));
                // Playing a finished download plays 1.m3u8 in a folder named by the row's id under
                // the download root.
                Assert.Equal(Path.Combine(AppSetting.Instance.DownloadRoot, row("third.mp4").Id.ToString(), "1.m3u8"), PlayedSource(frame));
            }
        }

        [Fact]
        public void TheBookmarksAndHistoryToldOfAChangeAfterTheirLastListenerLeftThrowNothing()
        {
            Exception thrown = null;
            // The handler records any exception that reaches the application as unhandled, such as
            // one thrown in dispatcher work.
            EventHandler<ApplicationUnhandledExceptionEventArgs> seen = (s, e) => thrown = e.ExceptionObject;
            TestEnvironment.OnUi(() => Application.Current.UnhandledException += seen);
            try
            {
                TestEnvironment.OnUi(() =>
                {
                    var history = new BrowserHistoryViewModel();
                    var config = new BrowserConfigViewModel();
                    System.ComponentModel.PropertyChangedEventHandler listener = (s, e) => { };
                    history.PropertyChanged += listener;
                    config.PropertyChanged += listener;
                    // Each change is told later, on the dispatcher, when no one listens any more.
                    history.DataBaseOperationCount = 1;
                    config.DataBaseOperationCount = 1;
                    history.PropertyChanged -= listener;
                    config.PropertyChanged -= listener;
                });
                // An empty round trip through the dispatcher before the assert gives the queued
                // notices their turn.
                TestEnvironment.OnUi(() => { });
                Assert.Null(thrown);
            }
            finally
            {
                TestEnvironment.OnUi(() => Application.Current.UnhandledException -= seen);
            }
        }

        static AddWebResSitePageViewModel Sites(string listUrl)
        {
            AppSetting.Instance.SiteListUrl = listUrl;
            // Marking the cached file out of date makes the new view model fetch the list again
            // from the set address.
            AddWebResSitePageViewModel.IsFileOutOfDate = true;
            var sites = TestEnvironment.OnUi(() => new AddWebResSitePageViewModel());
            // The instance is stored under this resource key, replacing any earlier one, so pages
            // that read the key get this one.
            Application.Current.Resources["WebResSiteViewModel"] = sites;
            return sites;
        }

        static List<string> Names(AddWebResSitePageViewModel sites)
        {
            // No list yet reads as no names, so waits can poll before the list is loaded.
            return sites.WebResSiteList == null ? new List<string>() : sites.WebResSiteList.Select(s => s.WebName).ToList();
        }

        [Fact]
        public async Task TwoSitesPickedFromTheSiteListShowOnTheMainPageAndOneOpensInTheBrowser()
        {
            await using (var server = await SiteListServer.StartAsync())
            {
                var sites = Sites(server.ListUrl);
                var frame = Frame("/MainPage.xaml");
                var main = Shown<MainPage>(frame);
                TestEnvironment.WaitUntil(() => Names(sites).SequenceEqual(new[] { "Clip Cloud", "Film Locker" }), "the served list");

                // The last child of the web video menu opens the page for adding sites.
                Tap(() => (UIElement)main.WebVideoMenuList.VisualChildren.Last());
                var page = Shown<AddWebResSitePage>(frame);
                TestEnvironment.WaitUntil(() => page.WebResSiteList.Containers.Count == 2, "the sites listed");
                Tap(() => (UIElement)((ContentControl)page.WebResSiteList.Containers[0]).Content);
                Tap(() => (UIElement)((ContentControl)page.WebResSiteList.Containers[1]).Content);
                TestEnvironment.OnUi(() => frame.PressBackKey());
                Shown<MainPage>(frame);

                // The first three entries of the menu come before the picked sites, which follow
                // in the order picked.
                TestEnvironment.WaitUntil(() => Items(main.WebVideoMenuList).Skip(3).SequenceEqual(new[] { "Clip Cloud", "Film Locker" }), "the picked sites on the main page");
                string saved = Path.Combine(Singleton<FileManager>.Instance.ShellContentFolder, "PanRes", "user_website_res_list.json");
                TestEnvironment.WaitUntil(() => File.Exists(saved) && File.ReadAllText(saved).Contains("Film Locker"), "the picks saved");
                // Index 3 is the first picked site, Clip Cloud, whose address is the served
                // clipcloud.html.
                Tap(() => ItemOf(main.WebVideoMenuList, 3));
                var browser = Shown<BrowserPage>(frame);
                TestEnvironment.WaitUntil(() => browser.WeBBrowser.Source?.OriginalString == server.Address + "/sites/clipcloud.html", "the site opened");
            }
        }

        [Fact]
        public async Task TheSiteListKeepsThisPhonesSitesReadsNumericIdsAndAfterAFailedDownloadShowsTheBuiltInListOnce()
        {
            string folder = TestEnvironment.NewFolder(), listUrl;
            // Of the four sites only those whose device list includes wp8 are kept, Numbered and
            // Lettered; a site with no device is dropped too.
            File.WriteAllText(Path.Combine(folder, "resource_sites.json"), "{\"resource_sites\": [{\"id\": 7, \"name\": \"Numbered\", \"url\": \"/a.html\", \"device\": \"wp8\"}, "
                + "{\"id\": \"8\", \"name\": \"Other phones\", \"device\": \"ios,android\"}, {\"id\": \"9\", \"name\": \"No device\"}, {\"id\": \"x\", \"name\": \"Lettered\", \"device\": \"android,wp8\"}]}");
            string cache = Path.Combine(Singleton<FileManager>.Instance.ShellContentFolder, "PanRes", "website_res_list.json");
            await using (var server = await SiteListServer.StartAsync(folder))
            {
                var sites = Sites(server.ListUrl);
                TestEnvironment.WaitUntil(() => Names(sites).SequenceEqual(new[] { "Numbered", "Lettered" }), "this phone's sites");
                // A numeric id of 7 reads as 7, and the id "x", which is not a number, reads as 0.
                Assert.Equal(new int?[] { 7, 0 }, TestEnvironment.OnUi(() => sites.WebResSiteList.Select(s => s.Id).ToArray()));
                // The relative site url "/a.html" is joined to the list server's address.
                Assert.Equal(server.Address + "/a.html", TestEnvironment.OnUi(() => sites.WebResSiteList[0].SiteUrl));
                listUrl = server.ListUrl;
            }
            // The cache holds what the successful fetch wrote, to compare after the failed one.
            string cached = File.ReadAllText(cache);

            // The server is stopped by now, so fetching from the same address fails and the
            // built-in list of three sites is shown.
            var again = Sites(listUrl);
            TestEnvironment.WaitUntil(() => Names(again).Count == 3, "the built-in list");
            Assert.Contains("360云盘", TestEnvironment.OnUi(() => Names(again)));
            int changes = 0;
            TestEnvironment.OnUi(() => again.WebResSiteList.CollectionChanged += (s, e) => changes++);
            await Task.Delay(2000);
            // No change comes in the next two seconds, so the built-in list is shown once and not
            // replaced or added again.
            Assert.Equal(0, TestEnvironment.OnUi(() => changes));
            // A failed fetch leaves the cached list as it was.
            Assert.Equal(cached, File.ReadAllText(cache));
        }

        [Fact]
        public async Task AServerTappedOnTheMainPageIsBrowsedFolderByFolderAndItsVideoPlays()
        {
            string media = TestEnvironment.NewFolder();
            string films = Directory.CreateDirectory(Path.Combine(media, "Films")).FullName;
            MediaFiles.Mp4(films, "one.mp4", 3);
            MediaFiles.Mp4(films, "two.mp4", 4);
            AppSetting.Instance.IsUpnpEnable = true;
            var manager = Singleton<UpnpManager>.Instance;
            // The manager is stopped before the server starts and then started again, so it finds
            // the new server.
            await manager.Stop();
            using (var server = new ShareTests.MiniDlna(media))
            {
                await manager.Start();
                var frame = Frame("/MainPage.xaml");
                var main = Shown<MainPage>(frame);
                // Panorama item 4 holds the list of nearby devices.
                TestEnvironment.OnUi(() => main.MainPanorama.SelectedIndex = 4);
                TestEnvironment.WaitUntil(() => Items(main.LongListMultiSelectorNetShareDeivce).Contains(server.Name), "the server listed");
                Tap(() => ItemOf(main.LongListMultiSelectorNetShareDeivce, Items(main.LongListMultiSelectorNetShareDeivce).IndexOf(server.Name)));

                var page = Shown<NearbyContentPage>(frame);
                // The titles are sorted before comparing, so the server's listing order does not
                // matter.
                Func<string[], bool> lists = titles => Items(page.NearbyContentList).OrderBy(t => t).SequenceEqual(titles);
                TestEnvironment.WaitUntil(() => lists(new[] { "Films" }), "the server's folder");
                Tap(() => ItemOf(page.NearbyContentList, 0));
                TestEnvironment.WaitUntil(() => lists(new[] { "one", "two" }), "the folder's videos");
                // The parent button goes up one folder, and the folder is then entered again
                // before Refresh.
                Tap(() => page.ParentPathButton);
                TestEnvironment.WaitUntil(() => lists(new[] { "Films" }), "back at the server's folder");
                Tap(() => ItemOf(page.NearbyContentList, 0));
                TestEnvironment.WaitUntil(() => lists(new[] { "one", "two" }), "the folder's videos again");
                Click(page, AppResources.RefreshName);
                TestEnvironment.WaitUntil(() => lists(new[] { "one", "two" }), "the folder refreshed");
                Tap(() => ItemOf(page.NearbyContentList, Items(page.NearbyContentList).IndexOf("one")));
                // A video on the UPnP server plays from its http address.
                Assert.StartsWith("http://", PlayedSource(frame));
            }
            // UPnP is stopped again after the server is disposed, so no later test sees it
            // running.
            await manager.Stop();
        }
    }
}
