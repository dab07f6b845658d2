/*
 * Runs the whole app through a simulated phone and checks what each screen shows. Start saves the
 * static hooks and settings that a run replaces, reads the start page from the manifest, and
 * launches a new App. It then feeds the commands one at a time through Typist, while the phone
 * writes each screen to a StringWriter. Splitting that output at lines starting "> " gives the
 * screen at start as element 0 and the screen after the nth command as element n. Tests create
 * uniquely named folders under the library root, and then assert on those screens and on the files
 * left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Elravex.Launcher;
using Elravex.LanreLin;
using Elravex.LanreLin.Resources;
using Elravex.MediaEngine;
using Elravex.Model;
using Elravex.Utils;
using Elravex.Utils.Security;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.GamerServices;
using Windows.Phone.Storage.SharedAccess;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The program's start as the launcher runs it: App made, Launching, the manifest's start page,
    /// then the user's commands; the library pages, the PIN at start, files and links from other
    /// apps, and the trial.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Starts the app as the launcher does, on the trial's first day unless told another, and
        /// runs the commands; gives the screen at the start and after each command, and leaves the
        /// phone's hooks, the first use and the test's application as they were.
        /// </summary>
        static string[] Start(params string[] commands)
        {
            // The first use is set to now, which puts the trial on its first day.
            return Start(DateTime.Now, commands);
        }

        static string[] Start(DateTime firstUse, params string[] commands)
        {
            return Start(firstUse, commands.AsEnumerable());
        }

        /// <summary>
        /// The commands are typed one by one, as the launcher asks for each: what the test does
        /// between two of them happens there.
        /// </summary>
        static string[] Start(DateTime firstUse, IEnumerable<string> commands)
        {
            // Every hook a run may replace, along with the first-use time, is saved as one tuple
            // and restored in the finally block, so a failing run still leaves the next test's
            // hooks as they were.
            var hooks = (Platform.DialogHost.MessageBox, Platform.DialogHost.CustomMessageBoxShown, Platform.DialogHost.Toast,
                Platform.TaskHost.TaskShown, UmengSDK.UmengAnalytics.Reported, MediaPlayerLoader.StateManager, MediaPlayerLoader.PasswordChecker, AppSetting.Instance.FirstUseTime);
            // Set before the launch because the trial check at start reads the first-use time.
            AppSetting.Instance.FirstUseTime = firstUse;
            var output = new StringWriter();
            TestEnvironment.MakeTempFolder();
            try
            {
                // The start page is read from the manifest's DefaultTask, so the run starts on the
                // same page the launcher would open.
                var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml"));
                string startPage = (string)manifest.Descendants("DefaultTask").First().Attribute("NavigationPage");
                var phone = new Phone(output);
                // The App is built inside the launch callback, and its RootFrame is the frame that
                // the phone navigates.
                phone.Launch(() =>
                {
                    new App();
                    return App.RootFrame;
                }, new Uri("/" + startPage, UriKind.Relative));
                phone.Run(new Typist(commands));
            }
            finally
            {
                (Platform.DialogHost.MessageBox, Platform.DialogHost.CustomMessageBoxShown, Platform.DialogHost.Toast,
                    Platform.TaskHost.TaskShown, UmengSDK.UmengAnalytics.Reported, MediaPlayerLoader.StateManager, MediaPlayerLoader.PasswordChecker, AppSetting.Instance.FirstUseTime) = hooks;
                // A new Application is made on the UI thread once the run ends, before the next
                // test starts.
                TestEnvironment.OnUi(() => new System.Windows.Application());
                // The app's launch deletes its temporary folder half a second in; it is made again
                // once that clean-up has run.
                TestEnvironment.WaitUntil(() => !Directory.Exists(Singleton<FileManager>.Instance.TempFolder), "the launch's clean-up of the temporary folder");
                TestEnvironment.MakeTempFolder();
            }
            // Multiline makes ^ match at each line start. Everything before the first prompt is
            // element 0, so two commands give three elements.
            return Regex.Split(output.ToString(), "^> ", RegexOptions.Multiline);
        }

        /// <summary>
        /// Hands commands over lazily: each ReadLine advances the enumerator, so an iterator's code
        /// between yields runs just before the next command is read. Null ends the input.
        /// </summary>
        sealed class Typist : TextReader
        {
            readonly IEnumerator<string> _lines;

            public Typist(IEnumerable<string> lines)
            {
                _lines = lines.GetEnumerator();
            }

            public override string ReadLine()
            {
                return _lines.MoveNext() ? _lines.Current : null;
            }
        }

        static string MediaFolder(string name)
        {
            // Six characters of a new Guid keep folder names unique, so assertions on a name
            // cannot match another test's files.
            string folder = Path.Combine(AppSetting.Instance.MediaRoot, name + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void TheMainPageListsTheLibraryAFolderKeepsItsPageInTheBackgroundAndAPlayedVideoTopsTheHistory()
        {
            string folder = MediaFolder("Start");
            string name = Path.GetFileName(folder);
            MediaFiles.Mp4(folder, name + "-a.mp4", 60);
            MediaFiles.Mp4(folder, name + "-b.mp4", 30);
            MediaFiles.Wav(folder, name + "-c.wav", 5);

            // steps[n] is the screen after the nth command. Pick 1 (steps[2]) lists the videos but
            // not the wav, and pick 2 (steps[3]) lists it. The folder tap (steps[5]) opens its
            // page, and activate (steps[7]) returns to it. The 60-second clip shows as 00:01:00
            // (steps[8]), and pick 0 (steps[12]) lists it first in the history.
            var steps = Start("wait 2", "pick MainPanorama 1", "pick MainPanorama 2", "pick MainPanorama 3", "tap LongListMultiSelectorAllFolders " + name,
                "deactivate", "activate", "tap AllVideosSelector " + name + "-a.mp4", "wait 1", "back", "back", "pick MainPanorama 0", "quit");

            Assert.Contains("page /MainPage.xaml", steps[0]);
            Assert.Contains(name + "-a.mp4", steps[2]);
            Assert.DoesNotContain(name + "-c.wav", steps[2]);
            Assert.Contains(name + "-c.wav", steps[3]);
            Assert.Contains("] " + name, steps[4]);
            Assert.Contains("statistics: page start FolderDetailPage", steps[5]);
            Assert.Contains(name + "-b.mp4", steps[5]);
            Assert.Contains("page /FolderDetailPage.xaml", steps[7]);
            Assert.Contains("RightText: \"00:01:00\"", steps[8]);
            Assert.Contains("page /FolderDetailPage.xaml", steps[10]);
            Assert.Matches("LongListHistory: list\\s+\\[0\\] " + name + "-a.mp4", steps[12]);
        }

        [Fact]
        public void TheOpenPickersSortAFolderAndMoveAFileToAnother()
        {
            string folder = MediaFolder("Sort"), other = MediaFolder("Other");
            string name = Path.GetFileName(folder);
            MediaFiles.Mp4(folder, "a.mp4", 10);
            MediaFiles.Mp4(folder, "b.mp4", 10);
            AppSetting.Instance.setConfig("SortOrderType", SortOrderType.NAME);
            AppSetting.Instance.setConfig("SortOrderDirection", true);

            // Name order with SortOrderDirection true is set beforehand. After choosing name in
            // the open picker (steps[5]), b.mp4 lists before a.mp4. After the move (steps[9]),
            // a.mp4 has gone from the list and from the folder on disk.
            var steps = Start("wait 1", "tap IndexMenuList 2", "tap LongListMultiSelectorAllFolders " + name, "bar " + AppResources.SortOrderName,
                "tap ListPickerSortOrder " + (int)SortOrderType.NAME, "bar " + AppResources.EditName, "tap AllVideosSelector a.mp4",
                "bar " + AppResources.MoveToName, "tap ListPickerVideoMoveing " + Path.GetFileName(other), "quit");

            Assert.Contains("ListPickerSortOrder: picker (open)", steps[4]);
            Assert.Matches("\\[0\\] b.mp4\\s+\\[1\\] a.mp4", steps[5]);
            Assert.Contains("ListPickerVideoMoveing: picker (open)", steps[8]);
            Assert.DoesNotContain("a.mp4", steps[9]);
            Assert.True(File.Exists(Path.Combine(other, "a.mp4")));
            Assert.False(File.Exists(Path.Combine(folder, "a.mp4")));
        }

        [Fact]
        public void AFolderRemovedFromTheLibraryIsAddedBackFromTheFolderPicker()
        {
            // Relies on a Camera folder already in the library. It is gone after answering yes
            // (steps[5]), the picker opens (steps[6]), and Camera is back on the main page
            // (steps[7]).
            var steps = Start("wait 1", "tap IndexMenuList 2", "tap LongListMultiSelectorAllFolders Camera", "bar " + AppResources.FolderRemove,
                "answer " + AppResources.YesName, "bar " + AppResources.AddFolder, "tap FolderList Camera", "quit");

            Assert.DoesNotContain("] Camera", steps[5]);
            Assert.Contains("page /FolderPickerPage.xaml", steps[6]);
            Assert.Contains("page /MainPage.xaml", steps[7]);
            Assert.Contains("] Camera", steps[7]);
        }

        /// <summary>
        /// The picker's value lists the digits tapped latest first, as its setup stores it.
        /// </summary>
        [Fact]
        public void WithAPinTheStartAsksItAWrongOneClearsTheRightOneOpensTheMainPageAndEachReturnAsksAgain()
        {
            // Taps 1, 2, 3, 4 are read latest first as 4321, which is the stored PIN. The four 9s
            // are wrong, so steps[5] shows the failure text with the mask cleared.
            ProtectHelper.StorePin("4321");
            AppSetting.Instance.PasswordEnable = true;
            try
            {
                var steps = Start("tap 9", "tap 9", "tap 9", "tap 9", "wait 1", "tap 1", "tap 2", "tap 3", "tap 4", "wait 1",
                    "deactivate", "activate", "back");
                var cancelled = Start("tap cancel");

                Assert.Contains("page /Elravex.LanreLin;component/StartPage.xaml?navto=/MainPage.xaml", steps[0]);
                Assert.DoesNotContain("IndexMenuList", steps[0]);
                Assert.Contains(AppResources.PWDInputFail, steps[5]);
                Assert.DoesNotContain("PassWordMask1: \"*\"", steps[5]);
                Assert.Contains("page /MainPage.xaml", steps[10]);
                Assert.Contains("IndexMenuList", steps[10]);
                Assert.Contains("StartPage.xaml", steps[12]);
                Assert.Contains("the app ended itself", steps[13]);
                Assert.Contains("the app ended itself", cancelled[1]);
            }
            finally
            {
                // Turned off again so that later Starts open without asking for a PIN.
                AppSetting.Instance.PasswordEnable = false;
            }
        }

        /// <summary>
        /// The tile relaunches the kept app: within half a minute of leaving, the page shown stays;
        /// after it, the main page opens the pinned item and the pages before are dropped.
        /// </summary>
        [Fact]
        public void APinnedTileOpensItsItemInTheKeptAppAfterHalfAMinuteAwayAndSoonerKeepsThePageShown()
        {
            string folder = MediaFolder("Tile");
            string name = Path.GetFileName(folder);
            MediaFiles.Mp4(folder, name + ".mp4", 47);

            // This iterator runs inside phone.Run, so the tiles are counted after the pin command
            // has run, and DeactivateTime is moved back between the second deactivate and the
            // second tile tap.
            IEnumerable<string> Commands()
            {
                foreach (string command in new[] { "wait 2", "pick MainPanorama 3", "tap LongListMultiSelectorAllFolders " + name,
                    "hold AllVideosSelector " + name + ".mp4", "menu pin to start", "deactivate" })
                    yield return command;
                // The tile just pinned is the last one, at Count - 1.
                string tile = "tile " + (ShellTile.ActiveTiles.Count() - 1);
                yield return tile;
                yield return "deactivate";
                // Thirty-one seconds ago is just over the half minute, so the next tile tap opens
                // the pinned item instead of keeping the shown page.
                AppSetting.Instance.setConfig("DeactivateTime", DateTimeOffset.Now.AddSeconds(-31));
                yield return tile;
                yield return "back";
                yield return "quit";
            }

            var steps = Start(DateTime.Now, Commands());

            // The tile tap at steps[7] keeps the folder page, while the later one at steps[9]
            // plays the 47-second clip, shown as 00:00:47. Back (steps[10]) lands on the main page
            // with nothing left on the back stack.
            Assert.Contains("pinned: /MainPage.xaml?path=", steps[5]);
            Assert.Contains("page /FolderDetailPage.xaml", steps[7]);
            Assert.Contains("page /Elravex.MediaEngine;component/SimpleMediaPlayerPage.xaml", steps[9]);
            Assert.Contains("RightText: \"00:00:47\"", steps[9]);
            Assert.Contains("page /MainPage.xaml?path=", steps[10]);
            Assert.Empty(TestEnvironment.OnUi(() => App.RootFrame.BackStack));
        }

        [Fact]
        public void AFileFromAnotherAppIsCopiedIntoTheLibraryAndPlaysAndTheAppsLinkOpensTheMainPage()
        {
            // The file sits outside the library. Its random name lets the later existence check
            // under MediaRoot find only this copy.
            string file = MediaFiles.Mp4(TestEnvironment.NewFolder(), "given" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".mp4", 15);

            var steps = Start("open " + file, "back", "link molipro:home", "quit");

            // Opening the file plays it (steps[1], a 15-second clip shown as 00:00:15). The app's
            // own link opens the main page through the protocol route (steps[3]).
            Assert.Contains("page /Elravex.MediaEngine;component/SimpleMediaPlayerPage.xaml", steps[1]);
            Assert.Contains("RightText: \"00:00:15\"", steps[1]);
            Assert.True(File.Exists(Path.Combine(AppSetting.Instance.MediaRoot, Path.GetFileName(file))));
            Assert.Contains("IndexMenuList", steps[2]);
            Assert.Contains("page /Protocol?", steps[3]);
            Assert.Contains("IndexMenuList", steps[3]);
        }

        [Fact]
        public void TheUriMapperSendsFilesAndTheAppsLinksToTheMainPageAndPassesOthers()
        {
            var mapper = new AssociationUriMapper();
            // An upper-case .MP4 still maps to the main page, with the token passed on as assoc.
            string video = SharedStorageAccessManager.AddFile(MediaFiles.Mp4(TestEnvironment.NewFolder(), "v.MP4", 1));
            string weChat = SharedStorageAccessManager.AddFile(MediaFiles.Mp4(TestEnvironment.NewFolder(), "x.YOUR_WECHAT_APP_ID", 1));
            var other = new Uri("/Protocol?encodedLaunchUri=other%3Ahome", UriKind.Relative);
            var page = new Uri("/FolderDetailPage.xaml?path=%2Fa", UriKind.Relative);

            Assert.Equal("/MainPage.xaml?assoc=" + video, mapper.MapUri(new Uri("/FileTypeAssociation?fileToken=" + video, UriKind.Relative)).OriginalString);
            // A file with the other extension goes to the WeChat callback page and keeps its
            // fileToken.
            Assert.Equal("/WeChatCallbackPage.xaml?fileToken=" + weChat, mapper.MapUri(new Uri("/FileTypeAssociation?fileToken=" + weChat, UriKind.Relative)).OriginalString);
            // A link in the app's own scheme maps to the plain main page, and its query is
            // dropped.
            Assert.Equal("/MainPage.xaml", mapper.MapUri(new Uri("/Protocol?encodedLaunchUri=molipro%3Aplay%3Fid%3D1", UriKind.Relative)).OriginalString);
            // Other schemes and ordinary pages come back as the very same Uri objects, unmapped.
            Assert.Same(other, mapper.MapUri(other));
            Assert.Same(page, mapper.MapUri(page));
        }

        /// <summary>
        /// Whole days since the first use: more than the trial's days ends it (cancel quits), the
        /// last three warn, fewer say nothing; a bought app is never asked.
        /// </summary>
        [Theory]
        [InlineData(8, true, "AppPurchaseMessage")]
        [InlineData(7, true, "AppPurchaseAdvanceNoticeMessage")]
        [InlineData(4, true, null)]
        [InlineData(8, false, null)]
        public void TheTrialWarnsInItsLastDaysAndEndsTheAppAfterThem(int daysUsed, bool trial, string message)
        {
            // With a seven-day trial, 8 days ends it, 7 falls in the warning days, and 4 says
            // nothing. The extra hour keeps the count of whole days at exactly daysUsed, so 7 days
            // and 1 hour counts as 7.
            AppSetting.Instance.TrialDayLong = 7;
            Guide.SimulateTrialMode = trial;
            try
            {
                var steps = Start(DateTime.Now.AddDays(-daysUsed).AddHours(-1), "wait 1", "answer " + AppResources.CancelName, "quit");

                // Both messages are formatted with 0 as their number.
                string expected = message == null ? null : string.Format(AppResources.ResourceManager.GetString(message), 0);
                // The message may show at start or after the first wait, so both screens are
                // searched.
                Assert.Equal(message != null, (steps[0] + steps[1]).Contains("message box: "));
                if (message != null)
                    Assert.Contains(expected, steps[0] + steps[1]);
                // steps[2] is the screen after cancel is answered; only the ended trial quits
                // there.
                Assert.Equal(message == "AppPurchaseMessage", steps[2].Contains("the app ended itself"));
            }
            finally
            {
                // Reset to null after the test so that later tests do not inherit this trial mode.
                Guide.SimulateTrialMode = null;
            }
        }
    }
}
