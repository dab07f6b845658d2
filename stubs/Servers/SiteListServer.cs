// Replacement for the web video sites' list host (api.resportal.example), which can't be had:
// serves /json/resource_sites.json on 127.0.0.1 from the list in its folder (SiteList/ unless
// given one), each site's address and icons made absolute against where it is served, and the
// other files of the folder (the icons under json/icon/, the sites' pages under sites/).
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Elravex.Servers
{
    public sealed class SiteListServer : IAsyncDisposable
    {
        readonly WebApplication _app;

        SiteListServer(WebApplication app)
        {
            _app = app;
        }

        /// <summary>
        /// The list and the sites it names.
        /// </summary>
        public static string DataFolder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "SiteList"); }
        }

        public string Address
        {
            get { return _app.Urls.First(); }
        }

        /// <summary>
        /// The list's address: what AppSetting.SiteListUrl is set to.
        /// </summary>
        public string ListUrl
        {
            get { return Address + "/json/resource_sites.json"; }
        }

        /// <summary>
        /// The list is read from folder/resource_sites.json at each request.
        /// </summary>
        public static async Task<SiteListServer> StartAsync(string folder = null, int port = 0)
        {
            folder = Path.GetFullPath(folder ?? DataFolder);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add("http://127.0.0.1:" + port);
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder) });
            var server = new SiteListServer(app);
            app.MapGet("/json/resource_sites.json", () => Results.Text(server.List(folder), "application/json"));
            await app.StartAsync();
            return server;
        }

        string List(string folder)
        {
            var list = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "resource_sites.json")));
            var site = new Uri(Address + "/");
            foreach (var entry in list["resource_sites"].AsArray())
            {
                foreach (string name in new[] { "url", "logo", "b_logo" })
                {
                    var value = entry[name];
                    if (value != null)
                        entry[name] = new Uri(site, (string)value).AbsoluteUri;
                }
            }
            return list.ToJsonString();
        }

        public ValueTask DisposeAsync()
        {
            return _app.DisposeAsync();
        }
    }
}
