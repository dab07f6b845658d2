/*
 * Drives the data layer the way the pages do: each test puts media in folders of its own under the
 * media root, runs a full scan, then checks the in-memory lists and the rows read back through
 * each type's DataBaseOperation. The library is shared across tests, so assertions filter by this
 * test's file names or URL prefix. Tests cover listing and sorting, renaming, moving and deleting
 * files and folders, bookmarks and web history, play history with the phone's recently played
 * entry, and pinning tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elravex.LanreLin.Extensions;
using Elravex.LanreLin.Resources;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.Utils;
using Microsoft.Devices;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The library, bookmarks and history as the pages use them. The library is one for the whole
    /// run, so each test works in folders of its own.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the database check and the temp folder run
        /// before every test.
        /// </summary>
        public ModelTests()
        {
            DataBaseHelper.checkDB();
            TestEnvironment.MakeTempFolder();
        }

        static string Folder(string name)
        {
            // CreateDirectory does nothing when the folder exists, so asking twice for a name
            // gives the same path.
            string path = Path.Combine(AppSetting.Instance.MediaRoot, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The lists loaded as the main page's view model loads them, then a full scan.
        /// </summary>
        static void Scan()
        {
            DataManager.GetAllVideoFileList();
            DataManager.GetHistoryList();
            DataManager.GetVideoFolderList();
            // Any scan already running is waited out first, so the completion awaited below is
            // this scan's.
            TestEnvironment.WaitUntil(() => !DataManager.IsFileScanning, "the previous scan");
            var done = new ManualResetEventSlim();
            // The scan's completion callback sets the event; the first argument is passed as null.
            DataManager.StartFileScanning(null, done.Set);
            // Wait returns false after 20000 ms, which fails the test instead of hanging it.
            Assert.True(done.Wait(20000), "the scan ends");
        }

        static VideoFile Video(string name)
        {
            // Single throws when the name is missing or appears twice, so file names must be
            // unique across all tests.
            return DataManager.GetAllVideoFileListForReadOnly().Single(v => v.FileName == name);
        }

        static string[] InFolder(string path)
        {
            // Names are sorted so the check ignores the order the folder list keeps.
            return DataManager.GetVideoInFolderListReadonly(path).Select(v => v.FileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void AScanListsTheFoldersVideosAndMusicOfTheMediaRootAndCameraRollInEachOrder()
        {
            // Two files each in Movies and Songs, one at the media root and one in the camera
            // roll.
            string movies = Folder("Movies"), songs = Folder("Songs");
            MediaFiles.Mp4(movies, "beta.mp4", 90);
            MediaFiles.Wav(movies, "alpha.wav", 3);
            MediaFiles.Wav(songs, "gamma.wav", 2);
            MediaFiles.Mp4(songs, "delta.mp4", 30);
            MediaFiles.Mp4(AppSetting.Instance.MediaRoot, "root.mp4", 10);
            MediaFiles.Mp4(FileManager.Instance.LocalCameraRoll.Path, "cam.mp4", 20);

            Scan();

            // Only this test's six names are kept, since the shared library holds other tests'
            // files.
            var mine = DataManager.GetAllVideoFileList().Where(v => new[] { "alpha.wav", "beta.mp4", "cam.mp4", "delta.mp4", "gamma.wav", "root.mp4" }.Contains(v.FileName)).ToList();
            Assert.Equal(new[] { "beta.mp4", "cam.mp4", "delta.mp4", "root.mp4" }, mine.Where(v => !v.IsMusic).Select(v => v.FileName).OrderBy(n => n));
            Assert.Equal(new[] { "alpha.wav", "gamma.wav" }, mine.Where(v => v.IsMusic).Select(v => v.FileName).OrderBy(n => n));
            Assert.Equal(new[] { "alpha.wav", "beta.mp4" }, InFolder(movies));
            Assert.Equal(new[] { "delta.mp4", "gamma.wav" }, InFolder(songs));
            Assert.Contains("root.mp4", InFolder(AppSetting.Instance.MediaRoot));
            // The camera roll's files are looked up by the folder name "Camera", not by its path.
            Assert.Contains("cam.mp4", InFolder("Camera"));
            Assert.Equal(2, DataManager.GetFolderByName("Movies").FileCount);
            // Exactly one folder in the list reports itself as the default folder.
            Assert.Equal(1, DataManager.GetVideoFolderList().Count(f => f.IsDefaultFolder()));

            // Durations come from media info read after the scan, and the time sorts need them.
            TestEnvironment.WaitUntil(() => mine.All(v => v.Duration > 0), "the media info of each file", 20);
            // Setting a play time now makes root.mp4 the latest played, checked below.
            Video("root.mp4").PlayTime = DateTime.Now.Ticks;
            Func<SortOrderType, bool, string> sorted = (order, ascending) => string.Join(" ", VideoFileBase.SortBy(mine, order, ascending).Select(v => v.FileName));
            Assert.Equal("alpha.wav beta.mp4 cam.mp4 delta.mp4 gamma.wav root.mp4", sorted(SortOrderType.OrderByFileName, true));
            // Durations are 2, 3, 10, 20, 30 and 90 seconds, shortest first.
            Assert.Equal("gamma.wav alpha.wav root.mp4 cam.mp4 delta.mp4 beta.mp4", sorted(SortOrderType.OrderByTimeLong, true));
            Assert.Equal("beta.mp4 delta.mp4 cam.mp4 root.mp4 alpha.wav gamma.wav", sorted(SortOrderType.OrderByTimeLong, false));
            // The four MP4s are 273 bytes each, and the expected order lists them by name; the
            // WAVs follow at 16044 and 24044 bytes.
            Assert.Equal("beta.mp4 cam.mp4 delta.mp4 root.mp4 gamma.wav alpha.wav", sorted(SortOrderType.OrderByFileSize, true));
            Assert.Equal("root.mp4", VideoFileBase.SortBy(mine, SortOrderType.OrderByLastPlayTime, false).First().FileName);
            var created = VideoFileBase.SortBy(mine, SortOrderType.OrderByCreationTime, true).Select(v => v.CreationTime).ToList();
            // Files are made too close together for fixed expectations, so the result is compared
            // with its own sorted copy.
            Assert.Equal(created.OrderBy(t => t), created);
        }

        [Fact]
        public void ARenameDeleteAndMoveOfFilesAndAFolderCreatedRenamedAndDeletedShowInTheListsAndMainDb()
        {
            string from = Folder("From"), to = Folder("To");
            MediaFiles.Mp4(from, "one.mp4", 5);
            MediaFiles.Mp4(from, "two.mp4", 5);
            MediaFiles.Mp4(to, "three.mp4", 5);
            Scan();

            Assert.True(DataManager.UpdateVideoName(Video("one.mp4"), "uno.mp4"));
            // Move returns a task; Result blocks until it ends and gives the files actually moved.
            var moved = DataManager.Move(new List<VideoFile> { Video("two.mp4") }, DataManager.GetFolderByName("From"), DataManager.GetFolderByName("To")).Result;
            DataManager.Delete(new List<VideoFile> { Video("three.mp4") });

            Assert.Equal(new[] { "two.mp4" }, moved.Select(v => v.FileName));
            Assert.Equal(new[] { "uno.mp4" }, InFolder(from));
            Assert.Equal(new[] { "two.mp4" }, InFolder(to));
            // From keeps the renamed file; To gains two.mp4 and loses three.mp4, so each has one.
            Assert.Equal(new[] { 1, 1 }, new[] { "From", "To" }.Select(n => DataManager.GetFolderByName(n).FileCount));
            Assert.True(File.Exists(Path.Combine(from, "uno.mp4")) && File.Exists(Path.Combine(to, "two.mp4")));
            Assert.False(File.Exists(Path.Combine(to, "three.mp4")));
            // Rows are read straight from the database, where FolderName holds the full folder
            // path.
            var rows = VideoFile.DataBaseOperation.GetAllVideoFileList();
            Assert.Contains(rows, v => v.FullName == Path.Combine(from, "uno.mp4") && v.FolderName == from);
            Assert.Contains(rows, v => v.FullName == Path.Combine(to, "two.mp4") && v.FolderName == to);
            Assert.DoesNotContain(rows, v => v.FileName == "one.mp4" || v.FileName == "three.mp4");

            string newPath;
            // CreateFolder takes a full path, while RenameFolder takes folder names and returns
            // the new path through out.
            Assert.True(DataManager.CreateFolder(Path.Combine(AppSetting.Instance.MediaRoot, "Extra")));
            Assert.True(DataManager.RenameFolder("Extra", "Bonus", out newPath));
            var bonus = DataManager.GetFolderByName("Bonus");
            Assert.Equal(newPath, bonus.Path);
            Assert.True(Directory.Exists(newPath));
            Assert.Equal("Bonus", VideoFolder.DataBaseOperation.GetFolderByPath(newPath).Name);
            // Deleting a folder removes it from the list, from the database and from the disk.
            DataManager.DeleteFolder(new List<VideoFolder> { bonus });
            Assert.Null(DataManager.GetFolderByName("Bonus"));
            Assert.Null(VideoFolder.DataBaseOperation.GetFolderByPath(newPath));
            Assert.False(Directory.Exists(newPath));
        }

        [Fact]
        public void BookmarksAreAddedListedAndDeletedAndARevisitedPageIsOnceInHistoryOnTop()
        {
            // A fresh host per run lets the prefix pick out this test's rows from the shared
            // tables.
            string site = "http://" + Guid.NewGuid().ToString("N") + ".example/";
            DataManager.GetAllBookmarkList();
            // InserBookMarks returns how many bookmarks were added.
            Assert.Equal(2, DataManager.InserBookMarks(new List<Bookmark>
            {
                new Bookmark { Name = "One", Url = site + "one", Type = BookmarkType.Url, UpdateTime = DateTime.Now.Ticks },
                new Bookmark { Name = "Two", Url = site + "two", Type = BookmarkType.Webvideo, UpdateTime = DateTime.Now.Ticks }
            }));
            Assert.Equal(new[] { "One", "Two" }, DataManager.GetAllBookmarkList().Where(b => b.Url.StartsWith(site)).Select(b => b.Name).OrderBy(n => n));

            DataManager.DeleteBookMarks(new List<Bookmark> { DataManager.GetAllBookmarkList().Single(b => b.Url == site + "one") });
            Assert.Equal(new[] { "Two" }, DataManager.GetAllBookmarkList().Where(b => b.Url.StartsWith(site)).Select(b => b.Name));
            Assert.Equal(new[] { "Two" }, Bookmark.DataBaseOperation.GetAllBookmarks().Where(b => b.Url.StartsWith(site)).Select(b => b.Name));

            // Page "a" is visited twice, with "b" between.
            foreach (var page in new[] { "a", "b", "a" })
                DataManager.InsertWebHistorys(new List<History> { new History { Name = page, Url = site + page, Type = BookmarkType.WebBrowser, UpdateTime = DateTime.Now.Ticks } });
            // The revisited page appears once and comes before "b".
            Assert.Equal(new[] { site + "a", site + "b" }, DataManager.GetAllHistoryList().Where(h => h.Url.StartsWith(site)).Select(h => h.Url));
            // The revisited page heads the whole history list, not only this test's entries.
            Assert.Equal(site + "a", DataManager.GetAllHistoryList()[0].Url);
            Assert.Equal(new[] { site + "a", site + "b" }, History.DataBaseOperation.GetAllHistory().Where(h => h.Url.StartsWith(site)).Select(h => h.Url));
        }

        [Fact]
        public void APlayedFileIsOnTopOfHistoryAndInThePhonesRecentlyPlayedUntilHistoryIsCleared()
        {
            MediaFiles.Mp4(Folder("Played"), "watched.mp4", 5);
            Scan();
            var watched = Video("watched.mp4");

            // Setting the play time is the only action; the history, the recent-play entry and the
            // stored row follow from it.
            watched.PlayTime = DateTime.Now.Ticks;

            // The history holds the very same object, not a copy read from the store.
            Assert.Same(watched, DataManager.GetHistoryList()[0]);
            var entry = MediaHistory.Instance.RecentPlays[0];
            Assert.Equal("watched.mp4", entry.Title);
            // The entry's "path" context holds the file's Id as text.
            Assert.Equal(watched.Id.ToString(), entry.PlayerContext["path"]);
            var jpeg = new byte[2];
            entry.ImageStream.Read(jpeg, 0, 2);
            // The thumbnail stream starts with the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg);
            // The play time reaches the database later, so the test polls for it.
            TestEnvironment.WaitUntil(() => VideoFile.DataBaseOperation.GetVideoFileByFullName(watched.FullName).PlayTime == watched.PlayTime, "the play time stored");

            // Clearing history resets the play time to 0 both in memory and in the stored row.
            DataManager.ClearHistory();
            Assert.Empty(DataManager.GetHistoryList());
            Assert.Equal(0, watched.PlayTime);
            Assert.Equal(0, VideoFile.DataBaseOperation.GetVideoFileByFullName(watched.FullName).PlayTime);
        }

        [Fact]
        public void AFileIsPinnedToStartOnceForItsWholeAddress()
        {
            string folder = Folder("Pinned");
            string picture = Path.Combine(folder, "picture.jpg");
            // Two bytes are enough for the JPEG marker used as the tile's picture.
            File.WriteAllBytes(picture, new byte[] { 0xFF, 0xD8 });
            var messages = new List<string>();
            var shown = Platform.DialogHost.MessageBox;
            // Message boxes are captured and answered OK; the previous handler is put back in
            // finally.
            Platform.DialogHost.MessageBox = (text, caption, button) => { messages.Add(text); return System.Windows.MessageBoxResult.OK; };
            try
            {
                // Tile address "path=91" is a prefix of "path=910", so pinning both shows the
                // match is on the whole address.
                foreach (int id in new[] { 910, 91 })
                {
                    new VideoFile(MediaFiles.Mp4(folder, id + ".mp4", 5)) { Id = id, Thumbnail = picture }.PinToStart();
                    TestEnvironment.WaitUntil(() => Microsoft.Phone.Shell.ShellTile.ActiveTiles.Any(t => t.NavigationUri.ToString() == "/MainPage.xaml?path=" + id), "the tile of " + id);
                }
                // Pinning 910 again must raise exactly one notice instead of a second tile.
                new VideoFile(Path.Combine(folder, "910.mp4")) { Id = 910, Thumbnail = picture }.PinToStart();
                TestEnvironment.WaitUntil(() => messages.Count == 1, "the notice");
            }
            finally
            {
                Platform.DialogHost.MessageBox = shown;
            }
            Assert.Equal(new[] { AppResources.AlreadyPined }, messages);
        }
    }
}
