// Replacement for the video parser's helper host (api.videoparser.example), which can't be had:
// serves the helper script /js/wp_video.js on 127.0.0.1 and, when given a folder, the files in it
// (the pages a run opens).
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Elravex.Servers
{
    public sealed class VideoParserHost : IAsyncDisposable
    {
        readonly WebApplication _app;

        VideoParserHost(WebApplication app)
        {
            _app = app;
        }

        /// <summary>
        /// Where the host listens, e.g. "http://127.0.0.1:40123".
        /// </summary>
        public string Address
        {
            get { return _app.Urls.First(); }
        }

        /// <summary>
        /// The helper script's address: what AppSetting.VideoParserScriptUrl is set to.
        /// </summary>
        public string ScriptUrl
        {
            get { return Address + "/js/wp_video.js"; }
        }

        public static async Task<VideoParserHost> StartAsync(string pagesFolder = null, int port = 0)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add("http://127.0.0.1:" + port);
            if (pagesFolder != null)
                app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(pagesFolder)) });
            string script;
            using (var reader = new StreamReader(typeof(VideoParserHost).Assembly.GetManifestResourceStream("wp_video.js")))
                script = reader.ReadToEnd();
            app.MapGet("/js/wp_video.js", () => Results.Text(script, "application/javascript"));
            await app.StartAsync();
            return new VideoParserHost(app);
        }

        public ValueTask DisposeAsync()
        {
            return _app.DisposeAsync();
        }
    }
}
