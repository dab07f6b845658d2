/*
 * Drives the app's download queue end to end through DownloadHelper against a local ASP.NET Core
 * server, checking database rows, files on disk, the server's request log and the notices raised.
 * FileServer serves a fresh folder statically and streams files under /slow/ in 16 KB pieces,
 * logging each Range header. Notices turns each download notification into a short string the
 * tests search. The constructor cancels every row an earlier test left behind, and the helpers
 * Queue, Row, WaitFor and Files read rows and folders back by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Elravex.Common;
using Elravex.Download;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Servers;
using Elravex.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Storage;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The download queue through DownloadHelper, as the downloads page drives it, against files
    /// served on 127.0.0.1. Its status check runs every 2 s, as on the phone.
    /// </summary>
    public class DownloadTests
    {
        /// <summary>
        /// Serves a folder, and under /slow/ its files in small pieces with pauses, answering a
        /// Range request from where it asks; each such request is kept as "name range".
        /// </summary>
        internal sealed class FileServer : IAsyncDisposable
        {
            /// <summary>
            /// Each server gets its own folder, so the files of different tests never mix.
            /// </summary>
            public readonly string Folder = TestEnvironment.NewFolder();
            /// <summary>
            /// Request handlers add to this list while the test reads it through Asked, so both
            /// sides lock it.
            /// </summary>
            readonly List<string> _asked = new List<string>();
            WebApplication _app;

            public static async Task<FileServer> StartAsync()
            {
                var server = new FileServer();
                var builder = WebApplication.CreateSlimBuilder();
                builder.Logging.ClearProviders();
                server._app = builder.Build();
                // Port 0 lets the system pick a free port; Url reads the real address back from
                // Urls once the app has started.
                server._app.Urls.Add("http://127.0.0.1:0");
                // There is no slow subfolder: the route reads the named file straight out of
                // Folder.
                server._app.MapGet("/slow/{name}", server.Slowly);
                // ServeUnknownFileTypes makes files whose extension has no known content type get
                // served rather than answered 404.
                server._app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(server.Folder), ServeUnknownFileTypes = true });
                await server._app.StartAsync();
                return server;
            }

            public string[] Asked()
            {
                lock (_asked)
                    return _asked.ToArray();
            }

            public string Url(string path)
            {
                return _app.Urls.First() + "/" + path;
            }

            async Task Slowly(HttpContext context, string name)
            {
                // The whole file is read on each request, so a re-download sees the same bytes.
                byte[] bytes = File.ReadAllBytes(Path.Combine(Folder, name));
                // Without a Range header this is empty, so a plain request is logged as "name "
                // with a trailing space, which the tests match exactly.
                string range = context.Request.Headers.Range.ToString();
                lock (_asked)
                    _asked.Add(name + " " + range);
                // Only the "bytes=N-" form is read: "bytes=32768-" becomes "32768-", is trimmed to
                // "32768", and parsed as 32768.
                int from = range.StartsWith("bytes=") ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
                // An offset of 0 is answered as an ordinary full response, even when a Range was
                // sent.
                if (from > 0)
                {
                    context.Response.StatusCode = 206;
                    // For a 100000-byte file resumed at 32768 this is "bytes 32768-99999/100000",
                    // with a ContentLength of 67232 below.
                    context.Response.Headers.ContentRange = "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length;
                }
                context.Response.ContentLength = bytes.Length - from;
                // Chunks of 16384 bytes, each flushed and followed by a 100 ms pause, so a file of
                // about 500 KB takes roughly three seconds; that leaves time to pause it
                // mid-transfer.
                for (int i = from; i < bytes.Length; i += 16384)
                {
                    await context.Response.Body.WriteAsync(bytes, i, Math.Min(16384, bytes.Length - i));
                    await context.Response.Body.FlushAsync();
                    await Task.Delay(100);
                }
            }

            public ValueTask DisposeAsync()
            {
                return _app.DisposeAsync();
            }
        }

        /// <summary>
        /// Hears the download notices as the downloads page's view model does, by its names.
        /// </summary>
        sealed class Notices
        {
            public readonly List<string> Heard = new List<string>();

            public Notices()
            {
                // Both notice names feed one list, so a test can check the order across them.
                NotificationCenter.Default.AddObserver(OnNotice, "notify_downloading_changed");
                NotificationCenter.Default.AddObserver(OnNotice, "notify_downloadingstatus_changed");
            }

            void OnNotice(Notification notify, object cookie)
            {
                // Every notice on these two names is assumed to be a DownloadNotification;
                // anything else throws here.
                var notice = (DownloadNotification)notify;
                string heard;
                switch (notice.Operation)
                {
                    case DownloadOperation.Add: heard = "Add"; break;
                    // An update with a target is written as "Update <FileName> <Status>
                    // <FailedCount>", for example "Update Clip Downloading 0"; without a target it
                    // is just "Update".
                    case DownloadOperation.Update: heard = notice.Target == null ? "Update" : "Update " + notice.Target.FileName + " " + notice.Target.Status + " " + notice.Target.FailedCount; break;
                    case DownloadOperation.DownloadingStatusUpdate: heard = "DownloadingStatusUpdate"; break;
                    case DownloadOperation.Delete: heard = "Delete " + notice.TargetId; break;
                    case DownloadOperation.Reload: heard = "Reload"; break;
                    default: heard = "Unknown"; break;
                }
                // Notices can arrive while a test reads Heard, so both sides lock the list.
                lock (Heard)
                    Heard.Add(heard);
            }

            public bool Has(string heard)
            {
                lock (Heard)
                    return Heard.Contains(heard);
            }
        }

        public DownloadTests()
        {
            // xUnit makes a new instance for each test, so the database is checked and the rows
            // left over are cancelled before every test.
            DataBaseHelper.checkDB();
            foreach (var left in Downloading.DatabaseOperation.GetDownloading())
                DownloadHelper.Instance.Cancel(left.Id.Value);
        }

        static byte[] Clip(string folder, string name, int padding)
        {
            // Padding with 'x' characters makes the file bigger and so the slow route slower; the
            // returned bytes are what the download must reproduce.
            string path = MediaFiles.Mp4(folder, name, 60);
            File.AppendAllText(path, new string('x', padding));
            return File.ReadAllBytes(path);
        }

        static Downloading Queue(FileServer server, string path, string name, MediaSourceSubType type = MediaSourceSubType.Browser)
        {
            // The referrer is a made-up page named after the download; the row is then found again
            // by its video URL.
            Assert.True(DownloadHelper.Instance.Queue(server.Url(path), name, server.Url(name + ".html"), type));
            return Downloading.DatabaseOperation.GetDownloadingByVideoUrl(server.Url(path));
        }

        static Downloading Row(Downloading item)
        {
            // Re-reads the row by id, so callers see its current status and get null once it has
            // been deleted.
            return Downloading.DatabaseOperation.GetDownloading(item.Id.Value);
        }

        static void WaitFor(Downloading item, DownloadStatus status, int seconds = 20)
        {
            // Checks Row for null first, so the wait keeps going rather than throwing while no row
            // is found.
            TestEnvironment.WaitUntil(() => Row(item) != null && Row(item).Status == status, item.FileName + " " + status, seconds);
        }

        /// <summary>
        /// Waits until the helper's work queue has run what is on it, and what that put on it in
        /// turn: a pass an earlier test's last finished download queued, say.
        /// </summary>
        static void Settle()
        {
            // The helper's private work queue is reached by reflection; each pass posts done.Set
            // behind whatever is already queued.
            var queue = (SerializeOperation)typeof(DownloadHelper).GetField("_workQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(DownloadHelper.Instance);
            for (int i = 0; i < 2; i++)
            {
                var done = new ManualResetEventSlim();
                queue.DispatchAction(done.Set);
                // A pass that has not run within 20 s fails the test instead of hanging it.
                Assert.True(done.Wait(20000), "the download queue runs");
            }
        }

        static string[] Files(Downloading item)
        {
            // Ordinal sorting fixes the expected order: "0.ts" < "1.m3u8" < "1.ts" < "2.ts", and
            // "1.m3u8" < "clip.mp4".
            return Directory.GetFiles(Downloading.GetM3u8Folder(item.Id)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public async Task AFileAndAnHlsListDownloadWithProgressAndTheFinishedListPlays()
        {
            var notices = new Notices();
            await using (var server = await FileServer.StartAsync())
            {
                byte[] clip = Clip(server.Folder, "clip.mp4", 200000);
                Directory.CreateDirectory(Path.Combine(server.Folder, "hls"));
                for (int i = 0; i < 3; i++)
                    File.WriteAllText(Path.Combine(server.Folder, "hls", "seg" + i + ".ts"), new string((char)('a' + i), 50000));
                // The EXTINF durations add up to 4.0 + 4.0 + 3.5 = 11.5 s, the 11500 ms the player
                // must report.
                File.WriteAllText(Path.Combine(server.Folder, "hls", "list.m3u8"), "#EXTM3U\n#EXT-X-TARGETDURATION:4\n#EXTINF:4.0,\nseg0.ts\n#EXTINF:4.0,\nseg1.ts\n#EXTINF:3.5,\nseg2.ts\n#EXT-X-ENDLIST\n");

                var file = Queue(server, "clip.mp4", "Clip");
                var list = Queue(server, "hls/list.m3u8", "Stream");
                WaitFor(file, DownloadStatus.Downloaded);
                WaitFor(list, DownloadStatus.Downloaded);

                // A plain file download also gets a 1.m3u8 in its folder next to the file.
                Assert.Equal(new[] { "1.m3u8", "clip.mp4" }, Files(file));
                Assert.Equal(clip, File.ReadAllBytes(Path.Combine(Downloading.GetM3u8Folder(file.Id), "clip.mp4")));
                // The segments are stored by their index, as 0.ts to 2.ts, not under their served
                // names.
                Assert.Equal(new[] { "0.ts", "1.m3u8", "1.ts", "2.ts" }, Files(list));
                Assert.Equal(new string('c', 50000), File.ReadAllText(Path.Combine(Downloading.GetM3u8Folder(list.Id), "2.ts")));
                var finished = Row(list);
                Assert.Equal(Downloading.GetFullName(list.Id.Value), finished.FullName);
                Assert.Equal(100, finished.Progress);
                Assert.Equal("Downloaded", finished.StatusString);
                // Notices can arrive after the rows change, so they are waited for rather than
                // checked at once.
                TestEnvironment.WaitUntil(() => notices.Has("Add") && notices.Has("Update Clip Downloading 0") && notices.Has("Update Stream Downloaded 0"), "the notices");

                // The engine is created and given its source inside OnUi, and the manager is
                // returned so the test can poll it outside.
                var manager = TestEnvironment.OnUi(() =>
                {
                    var engines = new MediaEngineManager { CurrentPlayList = new PlayList(new List<IMediaSource> { finished }, finished) };
                    engines.Current = MediaEngineManager.CreateEngineBySource(finished);
                    engines.SetSource(finished);
                    return engines;
                });
                TestEnvironment.WaitUntil(() => manager.Current.CurrentState == PlayerState.Playing, "the download playing");
                Assert.Equal(11500, manager.Current.CurrentDuration.TotalMilliseconds);
                // The player is stopped inside OnUi as well, before the server is disposed.
                TestEnvironment.OnUi(manager.Current.stop);
            }
        }

        [Fact]
        public async Task APausedDownloadGoesOnWhereItStoppedAndOneIsDownloadedAgainAndOneDeleted()
        {
            var notices = new Notices();
            // As on the downloads page: the parser that runs from the app's launch writes a
            // finished row back whole, and Small is downloaded again once that write is done.
            Singleton<MediaInfoParser>.Instance.Start();
            await using (var server = await FileServer.StartAsync())
            {
                // Big is padded far more than Small so it is still transferring when it is paused.
                byte[] big = Clip(server.Folder, "big.mp4", 500000);
                Clip(server.Folder, "small.mp4", 1000);
                var slow = Queue(server, "slow/big.mp4", "Big");
                var small = Queue(server, "slow/small.mp4", "Small");
                // While it transfers, the data goes to a .part file; waiting for its first bytes
                // means a resume has an offset above 0.
                string part = Path.Combine(Downloading.GetM3u8Folder(slow.Id), "big.mp4.part");
                TestEnvironment.WaitUntil(() => File.Exists(part) && new FileInfo(part).Length > 0, "the first bytes of Big");

                // On a running download the toggle stops it.
                DownloadHelper.Instance.ToggleStatus(slow.Id.Value);
                WaitFor(slow, DownloadStatus.Stopped);

                WaitFor(small, DownloadStatus.Downloaded);
                // Small's row must carry its media info before the re-download is asked for.
                TestEnvironment.WaitUntil(() => Row(small).MediaInfo != null, "Small's media info stored");
                DownloadHelper.Instance.Redownload(small.Id.Value);
                // Two plain requests, with no Range, show the re-download started over from byte
                // 0.
                TestEnvironment.WaitUntil(() => server.Asked().Count(r => r == "small.mp4 ") == 2, "Small asked for again");
                WaitFor(small, DownloadStatus.Downloaded);
                Assert.Equal(new[] { "1.m3u8", "small.mp4" }, Files(small));

                // The row says Stopped before the transfer is stopped; the helper's queue runs the
                // re-download after the pause, so the transfer has stopped by now.
                long stoppedAt = new FileInfo(part).Length;
                // 400 ms spans four of the slow route's 100 ms pauses, so a live transfer would
                // have made the part file grow.
                await Task.Delay(400);
                Assert.Equal(stoppedAt, new FileInfo(part).Length);
                Assert.True(stoppedAt < big.Length);

                // The second toggle resumes Big, which first goes back to Pending, as the notices
                // checked below show.
                DownloadHelper.Instance.ToggleStatus(slow.Id.Value);
                WaitFor(slow, DownloadStatus.Downloaded);
                // Big was asked for once from the start and once from exactly the part file's
                // stopped length, so nothing was fetched twice.
                Assert.Equal(new[] { "big.mp4 ", "big.mp4 bytes=" + stoppedAt + "-" }, server.Asked().Where(r => r.StartsWith("big")));
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(Downloading.GetM3u8Folder(slow.Id), "big.mp4")));
                TestEnvironment.WaitUntil(() => notices.Has("Update Big Stopped 0") && notices.Has("Update Big Pending 0") && notices.Has("DownloadingStatusUpdate"), "the notices");

                DownloadHelper.Instance.Cancel(small.Id.Value);
                // The row is already gone when Cancel returns; only the Delete notice is waited
                // for.
                Assert.Null(Row(small));
                // The download's folder is named by its id under the download folder, and Cancel
                // removes it with the row.
                Assert.False(Directory.Exists(Path.Combine(FileManager.Instance.DownloadFolder, small.Id.ToString())));
                TestEnvironment.WaitUntil(() => notices.Has("Delete " + small.Id), "the Delete notice");
            }
        }

        [Fact]
        public async Task ALinkThatFailsIsTriedThreeTimesAndThenItsPageParsedForANewOne()
        {
            var notices = new Notices();
            string pages = TestEnvironment.NewFolder();
            MediaFiles.Mp4(pages, "good.mp4", 30);
            // Each page's title and video src become the new name and link: "Found" and good.mp4
            // resolved against the page address.
            File.WriteAllText(Path.Combine(pages, "page.html"), "<html><head><title>Found</title></head><body><video src=\"good.mp4\"></video></body></html>");
            File.WriteAllText(Path.Combine(pages, "other.html"), "<html><head><title>Also found</title></head><body><video src=\"good.mp4?other\"></video></body></html>");
            await using (var host = await VideoParserHost.StartAsync(pages))
            {
                // Points the parser at the host's script, so the referrer pages are parsed there.
                AppSetting.Instance.VideoParserScriptUrl = host.ScriptUrl;
                // missing.mp4 does not exist among the served pages, so this link fails.
                Assert.True(DownloadHelper.Instance.Queue(host.Address + "/missing.mp4", "Missing", host.Address + "/page.html", MediaSourceSubType.Browser));
                // "no address" is not a URL, so this download cannot even start.
                Assert.True(DownloadHelper.Instance.Queue("no address", "Unstartable", host.Address + "/other.html", MediaSourceSubType.Weibo));
                var missing = Downloading.DatabaseOperation.GetDownloadingByReferrer(host.Address + "/page.html");
                var unstartable = Downloading.DatabaseOperation.GetDownloadingByReferrer(host.Address + "/other.html");

                WaitFor(missing, DownloadStatus.Downloaded, 30);
                WaitFor(unstartable, DownloadStatus.Downloaded, 30);

                Assert.Equal(new[] { "Found", host.Address + "/good.mp4" }, new[] { Row(missing).FileName, Row(missing).VideoUrl });
                Assert.Equal(new[] { "Also found", host.Address + "/good.mp4?other" }, new[] { Row(unstartable).FileName, Row(unstartable).VideoUrl });
                lock (notices.Heard)
                    Assert.Equal(new[] { "Update Unstartable Failed 1", "Update Unstartable Failed 2", "Update Unstartable Failed 3" }, notices.Heard.Where(h => h.StartsWith("Update Unstartable")));
            }
        }

        [Fact]
        public async Task WithWiFiOnlySetAndNoWiFiNothingStartsUntilWiFiIsBack()
        {
            await using (var server = await FileServer.StartAsync())
            {
                Clip(server.Folder, "clip.mp4", 1000);
                // The setting is saved here and restored in finally, so later tests see it
                // unchanged.
                bool restrict = AppSetting.Instance.IsRestrictWebWhenNoWifi;
                AppSetting.Instance.IsRestrictWebWhenNoWifi = true;
                // Only a mobile broadband link is present, so there is no WiFi.
                DeviceNetworkInformation.SimulateLinks(new[] { NetworkInterfaceType.MobileBroadbandGsm });
                try
                {
                    // Work an earlier test left on the queue runs first, so it cannot start the
                    // clip.
                    Settle();
                    var clip = Queue(server, "slow/clip.mp4", "Clip");
                    await Task.Delay(500);
                    Assert.Equal(DownloadStatus.Pending, Row(clip).Status);
                    // After 500 ms the row is still Pending and the server has had no request at
                    // all.
                    Assert.Empty(server.Asked());

                    // Clearing the simulation alone must start the waiting download; nothing is
                    // queued again.
                    DeviceNetworkInformation.SimulateLinks(null);
                    WaitFor(clip, DownloadStatus.Downloaded);
                }
                finally
                {
                    // Runs even when an assertion fails, so the simulated links and the setting
                    // never leak into later tests.
                    DeviceNetworkInformation.SimulateLinks(null);
                    AppSetting.Instance.IsRestrictWebWhenNoWifi = restrict;
                }
            }
        }

        [Fact]
        public async Task WithTooLittleFreeSpaceOnTheCardEveryDownloadStopsAndItsRowSaysSo()
        {
            var notices = new Notices();
            await using (var server = await FileServer.StartAsync())
            {
                Clip(server.Folder, "big.mp4", 300000);
                Clip(server.Folder, "other.mp4", 1000);
                // Downloads now go to the SD card, whose free space is what is checked.
                AppSetting.Instance.CacheDirectoryLocation = DownloadStoreType.SDCard;
                try
                {
                    var running = Queue(server, "slow/big.mp4", "Running");
                    string part = Path.Combine(Downloading.GetM3u8Folder(running.Id), "big.mp4.part");
                    TestEnvironment.WaitUntil(() => File.Exists(part) && new FileInfo(part).Length > 0, "the first bytes");

                    // A card at "/proc" gives too little free space, as the HaveFreeSpace
                    // assertion shows.
                    ExternalStorage.InsertCard("/proc");
                    Assert.False(DownloadHelper.Instance.HaveFreeSpace());
                    var waiting = Queue(server, "other.mp4", "Waiting", MediaSourceSubType.Weibo);

                    // Read at once, with no wait: the running download and the one just queued are
                    // both Stopped by the time Queue returns.
                    Assert.Equal(new[] { DownloadStatus.Stopped, DownloadStatus.Stopped }, new[] { Row(running).Status, Row(waiting).Status });
                    long length = new FileInfo(part).Length;
                    await Task.Delay(400);
                    // The part file does not grow over 400 ms, so the transfer really stopped and
                    // not just its row.
                    Assert.Equal(length, new FileInfo(part).Length);
                    TestEnvironment.WaitUntil(() => notices.Has("Reload"), "the Reload notice");
                }
                finally
                {
                    // The card is removed and storage set back even on failure.
                    ExternalStorage.InsertCard(null);
                    AppSetting.Instance.CacheDirectoryLocation = DownloadStoreType.IsolatedStorage;
                }
            }
        }
    }
}
