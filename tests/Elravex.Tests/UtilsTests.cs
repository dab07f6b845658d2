/*
 * Checks the app's utility code: the databases built from their seeds, settings read back after
 * IsolatedStorageSettings is reloaded, PIN storage, pinyin initials, removal of notification
 * observers, and finding subtitles and their charset beside a video. The tests use shared
 * singletons such as AppSetting.Instance and DataBaseHelper. A value a test changes therefore
 * outlives it unless the test puts it back, as the settings test does with FirstUseTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using Elravex.Common;
using Elravex.Utils;
using Elravex.Utils.Security;
using Xunit;

namespace Elravex.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CheckDbBuildsBothDatabasesFromTheSeedsAtTheCurrentVersions()
        {
            // Builds or brings up both databases; afterwards the stored versions must be 5 for the
            // main database and 1 for the bookmark database.
            DataBaseHelper.checkDB();

            Assert.Equal(5, AppSetting.Instance.CurrentDBVersion);
            Assert.Equal(1, AppSetting.Instance.CurrentBookmarkDBVerion);
            var main = DataBaseHelper.InstanceMainDb;
            var videoColumns = main.QueryToDictionary(typeof(object), "PRAGMA table_info(VideoFile)").Select(c => (string)c["name"]).ToList();
            Assert.Contains("IsMusic", videoColumns);
            Assert.Contains("AudioTrackInfo", videoColumns);
            foreach (var table in new[] { "WeiboAccount", "Downloading", "Config", "FilterCondition" })
                Assert.Equal(1, main.ExecuteScalar<int>("select count(*) from sqlite_master where type='table' and name=?", table));
            // The index on the video table's full name must exist as well as the tables.
            Assert.Equal(1, main.ExecuteScalar<int>("select count(*) from sqlite_master where type='index' and name='VideoFile_FullName'"));
            Assert.Equal(1, DataBaseHelper.InstanceBookmarkDb.ExecuteScalar<int>("select count(*) from sqlite_master where name='History'"));
        }

        [Fact]
        public void SettingsOfEachKindAreReadBackAfterTheAppRestarts()
        {
            var firstUse = new DateTime(2026, 1, 2, 3, 4, 5);
            // Kept so the finally block can put the first use time back.
            var trialStart = AppSetting.Instance.FirstUseTime;
            AppSetting.Instance.PlayHistoryMode = PlayingHistoryMode.OnlyVideo;
            AppSetting.Instance.FirstUseTime = firstUse;
            AppSetting.Instance.SeekRate = SeekRateCollection.TwentyPercent;
            AppSetting.Instance.MaxThumbnailSize = new Size(160, 120);
            AppSetting.Instance.IsUpnpEnable = false;
            // A per-folder index, stored under the folder's path as key.
            AppSetting.Instance.FolderDetailIndexsSet("/videos/a", 2);
            AppSetting.Instance.setOnlineConfig("SHARE_BROADCAST", "{0}");

            try
            {
                // Rereads the stored settings, so the asserts below check what was saved rather
                // than values held only in memory.
                IsolatedStorageSettings.Reload();

                Assert.Equal(PlayingHistoryMode.OnlyVideo, AppSetting.Instance.PlayHistoryMode);
                Assert.Equal(firstUse, AppSetting.Instance.FirstUseTime);
                Assert.Equal(SeekRateCollection.TwentyPercent, AppSetting.Instance.SeekRate);
                Assert.Equal(new Size(160, 120), AppSetting.Instance.MaxThumbnailSize);
                Assert.False(AppSetting.Instance.IsUpnpEnable);
                Assert.Equal(2, AppSetting.Instance.FolderDetailIndexsGet("/videos/a"));
                Assert.Equal("{0}", AppSetting.Instance.getOnlineConfig<string>("SHARE_BROADCAST", null));
            }
            finally
            {
                // A first use months back ends the trial: the main page of a later test then shows
                // a dialog that nobody answers, and while it is open the player ignores next and
                // previous (the player page tests waited in vain).
                AppSetting.Instance.FirstUseTime = trialStart;
            }
        }

        [Fact]
        public void StoredPinIsCheckedRightAndWrong()
        {
            ProtectHelper.StorePin("2580");
            // The reload makes the check run against the stored PIN.
            IsolatedStorageSettings.Reload();

            Assert.True(ProtectHelper.IsPinCorrect("2580"));
            Assert.False(ProtectHelper.IsPinCorrect("0000"));
        }

        [Fact]
        public void ChineseTextTakesThePinyinInitialOfItsFirstCharacter()
        {
            // The same initial is expected for a whole string, taken from its first character, and
            // for a single character.
            Assert.Equal('x', FirstLetterHelper.GetFirstLetter("雪山"));
            Assert.Equal('x', FirstLetterHelper.GetCharSpellCode('学'));
        }

        [Fact]
        public void AnObserverRemovedUnderANameLosesAllItsHandlersThereAndRemovedWhollyHearsNothing()
        {
            var center = new NotificationCenter();
            var heard = new List<string>();
            // One delegate for every registration, so hear.Target names the same observer under
            // each name.
            NotificationDelegate hear = (notification, cookie) => heard.Add(notification.Name);
            // "second" is registered twice; removing by target and name must drop both, so posting
            // "second" adds nothing.
            foreach (var name in new[] { "first", "second", "second", "third" })
                center.AddObserver(hear, name);

            center.RemoveObserver(hear.Target, "second");
            foreach (var name in new[] { "first", "second", "third" })
                center.PostNotification(name, null);
            Assert.Equal(new[] { "first", "third" }, heard);

            // Without a name, removal covers every name, so the posts after it add nothing.
            center.RemoveObserver(hear.Target);
            foreach (var name in new[] { "first", "second", "third" })
                center.PostNotification(name, null);
            Assert.Equal(new[] { "first", "third" }, heard);
        }

        [Fact]
        public void SubtitlesBesideAVideoAreFoundAndTheirCharsetDetected()
        {
            string folder = TestEnvironment.NewFolder();
            string video = Path.Combine(folder, "movie.mkv");
            File.WriteAllBytes(video, new byte[16]);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string text = "1\n00:00:01,000 --> 00:00:03,000\n今天的天气很好，我们一起去公园散步吧。\n\n2\n00:00:04,000 --> 00:00:06,000\n这部电影讲述了一个关于友谊和勇气的故事。\n";
            // GB2312 bytes; the code pages provider registered above makes that encoding
            // available.
            File.WriteAllBytes(Path.Combine(folder, "movie.srt"), Encoding.GetEncoding("gb2312").GetBytes(text));
            File.WriteAllText(Path.Combine(folder, "movie.en.ass"), "[Script Info]\n");
            // other.srt has another base name and movie.mp4 is no subtitle. The names expected are
            // the parts after "movie.", so "en.ass" and "srt".
            File.WriteAllText(Path.Combine(folder, "other.srt"), "1\n");
            File.WriteAllText(Path.Combine(folder, "movie.mp4"), "");

            var names = Utility.GetSubTitles(video);
            var paths = Utility.GetSubTitleFullPaths(video);

            Assert.Equal(new[] { "en.ass", "srt" }, names.OrderBy(n => n));
            Assert.Equal(2, paths.Count);
            string subtitle = Path.Combine(folder, "movie.srt");
            // Decoding with the detected encoding must give back the original text exactly.
            Assert.Equal(text, Utility.GetFileEncoding(subtitle).GetString(File.ReadAllBytes(subtitle)));
        }
    }
}
