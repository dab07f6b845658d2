/*
 * Starts the transfer view model's HTTP server on a free loopback port with a new media root, then
 * drives it from this process as a PC browser would: through HttpClient, or through raw TCP
 * sockets where an upload must stay unfinished. The constructor sets the listen address, port and
 * media root before the view model is built and started on the UI thread, and Dispose stops it, so
 * each test gets its own server and folder. Uploads are checked on disk and in the view model's
 * transfer log. The log is read on the UI thread by Log and polled with WaitUntil.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Elravex.LanreLin;
using Elravex.LanreLin.ViewModels;
using Elravex.Model.Data;
using Elravex.Utils;
using Microsoft.Phone.Controls;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// Wi-Fi transfer: the server started by the transfer page's view model, reached from this
    /// machine over HTTP as a PC browser reaches the phone.
    /// </summary>
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// The exact answer the server gives an accepted upload; it is compared as a string, so its
        /// spacing counts.
        /// </summary>
        const string Success = "{\"success\": true}";

        readonly TransferViewModel _viewModel;
        readonly HttpClient _client;
        readonly string _media;

        public TransferTests()
        {
            // Set before Start so the server listens on loopback, the address the client's base
            // address uses.
            Elravex.HttpServer.WebServer.ListenAddress = IPAddress.Loopback;
            // Binding port 0 makes the system pick a free port; the listener is stopped at once so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server takes its port from this setting. The page test checks that the shown
            // address ends with ":" and this port.
            AppSetting.Instance.HttpServerPort = port;
            // As the settings page does when the media root changes.
            AppSetting.Instance.WebMediaRoot = _media = TestEnvironment.NewFolder();
            TransferViewModel.ClearElravexWebServer();

            // As the app does at start: the web UI from the install folder into the web root.
            string web = AppSetting.Instance.WebRoot;
            Directory.CreateDirectory(Path.Combine(web, "js"));
            // Overwrites any copy left in the web root. The first test looks for "upload.do" in
            // the root page, which is this file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "web", "index.htm"), Path.Combine(web, "index.htm"), true);
            // PathsStayInsideTheRoots reads this exact text back through /web/js/app.js.
            File.WriteAllText(Path.Combine(web, "js", "app.js"), "// app");

            // As the transfer page does when it is shown.
            _viewModel = TestEnvironment.OnUi(() => new TransferViewModel());
            TestEnvironment.OnUi(() => _viewModel.Start());
            _client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
        }

        public void Dispose()
        {
            // Once stopped, the port refuses connections; the page test expects an
            // HttpRequestException after leaving the page.
            TestEnvironment.OnUi(() => _viewModel.Stop());
            _client.Dispose();
        }

        [Fact]
        public async Task PcBrowserListsUploadsAndDeletes()
        {
            Directory.CreateDirectory(Path.Combine(_media, "sub"));
            File.WriteAllText(Path.Combine(_media, "sub", "old.mp4"), "old");
            File.WriteAllText(Path.Combine(_media, "sub", "keep.mp4"), "keep");
            File.WriteAllText(Path.Combine(_media, "say \"hi\".mp4"), "quote");
            File.WriteAllText(Path.Combine(_media, "song.mp3"), "an older and longer song");
            // Requests sent before the server has started could be refused, so the test waits for
            // the Started status first.
            TestEnvironment.WaitUntil(() => _viewModel.WebServer.ServerStatus == Elravex.HttpServer.WebServerStatus.Started, "the server to start");

            Assert.Contains("upload.do", await _client.GetStringAsync("/"));

            // Five MiB of bytes from a fixed seed, so every run uploads the same content. The name
            // is escaped in the header ("big video.mp4" becomes "big%20video.mp4") and must land
            // on disk unescaped.
            var video = new byte[5 * 1024 * 1024];
            new Random(15).NextBytes(video);
            var raw = new HttpRequestMessage(HttpMethod.Post, "/web/upload.do") { Content = new ByteArrayContent(video) };
            raw.Headers.Add("X-File-Name", Uri.EscapeDataString("big video.mp4"));
            Assert.Equal(Success, await (await _client.SendAsync(raw)).Content.ReadAsStringAsync());
            Assert.Equal(video, File.ReadAllBytes(Path.Combine(_media, "big video.mp4")));
            // The phone logs an upload as done after it has answered it.
            TestEnvironment.WaitUntil(() => Log() == "big video.mp4 Done", "the first upload to end");

            var song = Encoding.UTF8.GetBytes("a new song");
            var form = new MultipartFormDataContent();
            // A multipart upload over an existing song.mp3 of 24 bytes with a new body of 10
            // bytes. The byte-for-byte match shows the old file was replaced, not written over in
            // part.
            form.Add(new ByteArrayContent(song), "qqfile", "song.mp3");
            Assert.Equal(Success, await (await _client.PostAsync("/web/upload.do?qqfile=song.mp3", form)).Content.ReadAsStringAsync());
            Assert.Equal(song, File.ReadAllBytes(Path.Combine(_media, "song.mp3")));

            // An empty folder parameter lists the media root; the answer holds "folders" and
            // "files" arrays of objects with a "name".
            var root = JObject.Parse(await _client.GetStringAsync("/web/api/?opt=list&folder="));
            Assert.Equal(new[] { "sub" }, Names(root["folders"]));
            // The name with quotes has to survive the JSON answer unchanged.
            Assert.Equal(new[] { "big video.mp4", "say \"hi\".mp4", "song.mp3" }, Names(root["files"]));

            // The file path is given from the media root with a leading slash. The answer lists
            // the folder the file was deleted from.
            var sub = JObject.Parse(await _client.GetStringAsync("/web/api/?opt=del&file=" + Uri.EscapeDataString("/sub/old.mp4")));
            Assert.False(File.Exists(Path.Combine(_media, "sub", "old.mp4")));
            Assert.Equal(new[] { "keep.mp4" }, Names(sub["files"]));

            // Newest first: the song, uploaded last, heads the log.
            TestEnvironment.WaitUntil(() => Log() == "song.mp3 Done, big video.mp4 Done", "the uploads to end");
        }

        [Fact]
        public async Task ThePageShowsTheAddressAndTheLogAndOnBackStopsAndScansTheUploads()
        {
            // Prepares the database and the video list, then waits out any scan already running.
            // Without this, the later library check could see a scan that started before the
            // upload.
            DataBaseHelper.checkDB();
            DataManager.GetAllVideoFileList();
            TestEnvironment.WaitUntil(() => !DataManager.IsFileScanning, "the previous scan");
            var frame = TestEnvironment.OnUi(() =>
            {
                // A new frame as root visual opens a plain page first, so the transfer page has a
                // page to go back to.
                var f = new PhoneApplicationFrame();
                Application.Current.RootVisual = f;
                f.Navigate(new Uri("/LauncherTestPage.xaml", UriKind.Relative));
                return f;
            });
            TestEnvironment.WaitUntil(() => frame.Content is LauncherTestPage, "the page before");
            TestEnvironment.OnUi(() => frame.Navigate(new Uri("/TransferPage.xaml", UriKind.Relative)));
            // The page is ready once its address shows the server's port.
            TestEnvironment.WaitUntil(() => frame.Content is TransferPage page && page.UrlText.Text.EndsWith(":" + AppSetting.Instance.HttpServerPort), "the page's address");
            var shown = TestEnvironment.OnUi(() => (TransferPage)frame.Content);

            Assert.Equal(HttpStatusCode.OK, (await Upload("page.mp4")).StatusCode);
            TestEnvironment.WaitUntil(() => string.Join(", ", shown.LogList.ItemsSource.Cast<TransferItemViewModel>().Select(row => row.FileName + " " + row.State)) == "page.mp4 Done", "the page's log");

            // PressBackKey returns true when the back key was handled. Leaving the page stops the
            // server (the failed GET) and scans the uploads into the library.
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            TestEnvironment.WaitUntil(() => frame.Content is LauncherTestPage, "the page before");
            await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetAsync("/"));
            // Twenty seconds, because the scan runs over the whole library.
            TestEnvironment.WaitUntil(() => DataManager.GetAllVideoFileListForReadOnly().Any(v => v.FileName == "page.mp4"), "the upload in the library", 20);
        }

        [Fact]
        public async Task PathsStayInsideTheRoots()
        {
            // Placed in the media folder's parent, a place the server must not reach.
            string outside = Path.Combine(Path.GetDirectoryName(_media), "outside.txt");
            File.WriteAllText(outside, "outside");
            Directory.CreateDirectory(Path.Combine(_media, "sub"));

            Assert.Equal("// app", await _client.GetStringAsync("/web/js/app.js"));

            // "../outside.txt" is answered with 500 and leaves the outside file unchanged. A path
            // down into a subfolder is accepted.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Upload("../outside.txt")).StatusCode);
            Assert.Equal("outside", File.ReadAllText(outside));
            Assert.Equal(HttpStatusCode.OK, (await Upload("sub/inside.txt")).StatusCode);
            Assert.True(File.Exists(Path.Combine(_media, "sub", "inside.txt")));

            // Listing ".." gives no files, not the parent folder's outside.txt.
            Assert.Empty(JObject.Parse(await _client.GetStringAsync("/web/api/?opt=list&folder=.."))["files"]);
            Assert.Equal(new[] { "inside.txt" }, Names(JObject.Parse(await _client.GetStringAsync("/web/api/?opt=list&folder=sub"))["files"]));

            // The answer is not checked; only that the outside file still exists.
            await _client.GetStringAsync("/web/api/?opt=del&file=" + Uri.EscapeDataString("/../outside.txt"));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public async Task ErrorsAnswerWithTheErrorPage()
        {
            // A missing file under /web gives 404 with an error page naming the path. An unknown
            // API option also gives 404, and a path outside /web gives 501.
            var missing = await _client.GetAsync("/web/missing.htm");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            string page = await missing.Content.ReadAsStringAsync();
            Assert.Contains("<h1>404 NotFound</h1>", page);
            Assert.Contains("Unable to find the page \"/web/missing.htm\"", page);

            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/web/api/?opt=unknown")).StatusCode);
            Assert.Equal(HttpStatusCode.NotImplemented, (await _client.GetAsync("/unknown")).StatusCode);
        }

        [Fact]
        public void CancelDropsEveryUploadInProgress()
        {
            // Each raw upload announces 100000 bytes but sends only 1000, so both stay in the
            // Uploading state.
            using (var first = BeginUpload("first.mp4"))
            {
                TestEnvironment.WaitUntil(() => Log() == "first.mp4 Uploading", "the first upload to begin");
                using (var second = BeginUpload("second.mp4"))
                {
                    TestEnvironment.WaitUntil(() => Log() == "second.mp4 Uploading, first.mp4 Uploading", "the second upload to begin");

                    // The page's cancel: the server is stopped and started again.
                    TestEnvironment.OnUi(() =>
                    {
                        _viewModel.Stop();
                        _viewModel.Start();
                    });
                    // The log expectations below change only after more data is sent on a
                    // connection, so SendMore comes before each wait. In both expected strings the
                    // row that just changed is at the front.
                    SendMore(first);
                    TestEnvironment.WaitUntil(() => Log() == "first.mp4 Cancelled, second.mp4 Uploading", "the first cancel");
                    SendMore(second);
                    TestEnvironment.WaitUntil(() => Log() == "second.mp4 Cancelled, first.mp4 Cancelled", "the second cancel");
                }
            }
            // No part of either cancelled upload is left in the media root.
            Assert.Empty(Directory.GetFiles(_media));
        }

        /// <summary>
        /// An upload whose first 1000 of 100000 bytes are sent.
        /// </summary>
        static TcpClient BeginUpload(string name)
        {
            var pc = new TcpClient("127.0.0.1", AppSetting.Instance.HttpServerPort);
            // A bare HTTP request. The name goes unescaped into X-File-Name, and the body length
            // is declared as 100000.
            byte[] head = Encoding.ASCII.GetBytes("POST /web/upload.do HTTP/1.1\r\nX-File-Name: " + name + "\r\nContent-Length: 100000\r\n\r\n");
            pc.GetStream().Write(head, 0, head.Length);
            SendMore(pc);
            return pc;
        }

        static void SendMore(TcpClient pc)
        {
            // A write can fail once the server has dropped the connection. The IOException is
            // ignored so the test goes on to check the log.
            try
            {
                pc.GetStream().Write(new byte[1000], 0, 1000);
            }
            catch (IOException)
            {
            }
        }

        Task<HttpResponseMessage> Upload(string name)
        {
            // A four-byte body; tests that use this look only at the status code and at where the
            // file lands.
            var request = new HttpRequestMessage(HttpMethod.Post, "/web/upload.do") { Content = new StringContent("data") };
            request.Headers.Add("X-File-Name", Uri.EscapeDataString(name));
            return _client.SendAsync(request);
        }

        /// <summary>
        /// The phone's transfer log as the page shows it, newest first (read on the UI thread).
        /// </summary>
        string Log()
        {
            // Only valid on the UI thread; callers reach it through WaitUntil, which runs the
            // condition there.
            return string.Join(", ", _viewModel.TransferLog.Select(row => row.FileName + " " + row.State));
        }

        static string[] Names(JToken list)
        {
            // Sorting ordinally makes the result independent of the server's listing order, for
            // example "big video.mp4" before "say \"hi\".mp4" before "song.mp3".
            return list.Select(item => (string)item["name"]).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }
    }
}
