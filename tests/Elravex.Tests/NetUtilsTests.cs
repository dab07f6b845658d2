/*
 * Tests the video address parser against a local helper host that serves three pages: one with a
 * video tag, one without a video, and one that reports its video from script. Results collects
 * each callback in a blocking collection, so the test thread can wait for it with a limit.
 * StartHostAsync writes the pages, starts the host and points the parser's script setting at it.
 * Each test disposes the host through await using.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Elravex.Net.Utils;
using Elravex.Servers;
using Elravex.Utils;
using Xunit;

namespace Elravex.Tests
{
    public class NetUtilsTests
    {
        /// <summary>
        /// What the parser called back with: "success", sourceUrl, title, videoUrl, pageUrl,
        /// context; or "failed", sourceUrl, context.
        /// </summary>
        class Results : IVideoUrlParsedCallback
        {
            /// <summary>
            /// A blocking collection lets callbacks from any thread queue up while Next waits.
            /// </summary>
            public readonly BlockingCollection<string[]> Calls = new BlockingCollection<string[]>();

            public void ParsedSuccess(string sourceUrl, string title, string videoUrl, string pageUrl, object context)
            {
                // The context is cast to string, so a non-string context would throw.
                Calls.Add(new[] { "success", sourceUrl, title, videoUrl, pageUrl, (string)context });
            }

            public void ParsedFailed(string sourceUrl, object context)
            {
                Calls.Add(new[] { "failed", sourceUrl, (string)context });
            }

            public string[] Next(int seconds)
            {
                string[] call;
                // A limit of 0 seconds returns at once, and null means no call came in time.
                return Calls.TryTake(out call, TimeSpan.FromSeconds(seconds)) ? call : null;
            }
        }

        /// <summary>
        /// The helper host on 127.0.0.1, serving also a page with a video, one without and one
        /// that reports its video through window.external.notify; the program pointed at it.
        /// </summary>
        static async Task<VideoParserHost> StartHostAsync()
        {
            string folder = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(folder, "video.html"),
                "<html><head><title>A clip</title></head><body><video controls><source src=\"media/clip.mp4\" type=\"video/mp4\"></video></body></html>");
            File.WriteAllText(Path.Combine(folder, "plain.html"),
                "<html><head><title>Words</title></head><body><p>No video here.</p></body></html>");
            // After 1.5 seconds the page posts video, page and title joined by "#####", with a
            // trailing space on the title that the tests expect back without it.
            File.WriteAllText(Path.Combine(folder, "notify.html"),
                "<html><head><title>Told</title></head><body><script>setTimeout(function () { window.external.notify('videourl://' + document.location.origin + '/media/told.mp4#####' + document.location.href + '#####Told '); }, 1500);</script></body></html>");
            var host = await VideoParserHost.StartAsync(folder);
            // The setting must point at the host's script before any request is queued.
            AppSetting.Instance.VideoParserScriptUrl = host.ScriptUrl;
            return host;
        }

        [Fact]
        public async Task AVideoOnAPageIsFoundWithThePageTitle()
        {
            await using (var host = await StartHostAsync())
            {
                var results = new Results();
                string page = host.Address + "/video.html";

                VideoUrlParser.Instance.Queue(page, results, "ctx");

                // The relative source "media/clip.mp4" comes back as a full address on the host.
                Assert.Equal(new[] { "success", page, "A clip", host.Address + "/media/clip.mp4", page, "ctx" }, results.Next(20));
            }
        }

        [Fact]
        public async Task APageWithoutAVideoFailsAfterTheTimeout()
        {
            await using (var host = await StartHostAsync())
            {
                var results = new Results();
                string page = host.Address + "/plain.html";
                var clock = Stopwatch.StartNew();

                VideoUrlParser.Instance.Queue(page, results, "ctx");

                Assert.Equal(new[] { "failed", page, "ctx" }, results.Next(60));
                // The failure arrives 30 to 40 seconds after queueing, so a page without a video
                // waits out the whole timeout.
                Assert.InRange(clock.Elapsed.TotalSeconds, 30, 40);
            }
        }

        [Fact]
        public async Task ASecondRequestForAPageIsAnsweredOnceFromTheCache()
        {
            await using (var host = await StartHostAsync())
            {
                var results = new Results();
                string page = host.Address + "/video.html";
                VideoUrlParser.Instance.Queue(page, results, "first");
                Assert.NotNull(results.Next(20));

                VideoUrlParser.Instance.Queue(page, results, "second");

                // A limit of 0 means the second answer must already be there when Queue returns,
                // with the second request's context.
                Assert.Equal(new[] { "success", page, "A clip", host.Address + "/media/clip.mp4", page, "second" }, results.Next(0));
                // No further callback within 3 seconds, so the page is answered once.
                Assert.Null(results.Next(3));
            }
        }

        [Fact]
        public async Task AVideoThePageReportsItselfIsPassedInTheSameOrder()
        {
            await using (var host = await StartHostAsync())
            {
                var results = new Results();
                string page = host.Address + "/notify.html";

                VideoUrlParser.Instance.Queue(page, results, "ctx");

                // The fields of the reported message arrive in the success callback's order, with
                // the title trimmed.
                Assert.Equal(new[] { "success", page, "Told", host.Address + "/media/told.mp4", page, "ctx" }, results.Next(20));
            }
        }
    }
}
