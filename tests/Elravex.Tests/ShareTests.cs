/*
 * Checks UPnP sharing against a real media-server process on the LAN interface and against a
 * hand-written browse answer. The live test stops and starts the shared UpnpManager singleton
 * around a server started by MiniDlna. It browses the root and a subfolder, plays one video
 * through MediaEngineManager, and checks that the server is gone from the list after a restart
 * once the process is killed. The offline test feeds the same DIDL-Lite document twice to
 * ReportItems, then checks which entries become children and how each maps to a media source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Common;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Share;
using Elravex.Share.Upnp;
using Elravex.Utils;
using Xunit;

namespace Elravex.Tests
{
    public class ShareTests
    {
        /// <summary>
        /// Debian's minidlna, started on this machine's LAN interface and a free port, serving a
        /// folder; stopped by its pid.
        /// </summary>
        internal sealed class MiniDlna : IDisposable
        {
            /// <summary>
            /// Eight hex characters of a new GUID make the friendly name unique, so the control
            /// point's list can be searched for this server alone.
            /// </summary>
            internal readonly string Name = "Elravex test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            readonly int _pid;

            internal MiniDlna(string mediaFolder)
            {
                string folder = TestEnvironment.NewFolder();
                // The interface carrying UpnpConfig.DeviceIP is the one the control point uses, so
                // the server announces itself where it is listened for; First throws if none has
                // it.
                string nic = NetworkInterface.GetAllNetworkInterfaces()
                    .First(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == UpnpConfig.DeviceIP)).Name;
                // Binding port 0 lets the system pick a free port, which is released at once for
                // the server to take.
                var listener = new TcpListener(IPAddress.Any, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                string conf = Path.Combine(folder, "minidlna.conf"), pidFile = Path.Combine(folder, "minidlna.pid"), log = Path.Combine(folder, "minidlna.log");
                File.WriteAllLines(conf, new[]
                {
                    "media_dir=" + mediaFolder, "db_dir=" + folder, "log_dir=" + folder, "port=" + port, "network_interface=" + nic,
                    "friendly_name=" + Name, "uuid=" + Guid.NewGuid(), "root_container=B", "inotify=no"
                });
                // WaitForExit waits only for the started command; readiness is judged afterward
                // from the pid file and the log.
                Process.Start("minidlnad", new[] { "-f", conf, "-P", pidFile }).WaitForExit();
                TestEnvironment.WaitUntil(() => File.Exists(pidFile) && File.Exists(log) && File.ReadAllText(log).Contains("finished"), "minidlna's scan");
                // The pid is kept so Dispose can stop the server.
                _pid = int.Parse(File.ReadAllText(pidFile).Trim());
            }

            public void Dispose()
            {
                using (var process = Process.GetProcessById(_pid))
                {
                    // Waiting for exit makes sure the server is gone before the test checks that
                    // it drops out of the list.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        static UpnpDevice Listed(UpnpManager manager, string name)
        {
            // Null until the server appears, so callers poll with it.
            return manager.ControlPoint.ServerList.FirstOrDefault(s => s.Title == name);
        }

        [Fact]
        public async Task UpnpManagerFindsAMediaServerBrowsesItAndAVideoOfItPlays()
        {
            string media = TestEnvironment.NewFolder();
            MediaFiles.Mp4(media, "one.mp4", 3);
            MediaFiles.Mp4(media, "two.mp4", 4);
            MediaFiles.Wav(Directory.CreateDirectory(Path.Combine(media, "Songs")).FullName, "song.wav", 2);
            AppSetting.Instance.IsUpnpEnable = true;
            var manager = Singleton<UpnpManager>.Instance;
            // A network change in an earlier test (links back) restarts the control point, and a
            // running one does not search again: it starts here from stopped.
            await manager.Stop();
            // The UDN is read before any restart so the test can check it stays the same across
            // Stop and Start.
            string ourUdn = manager.GetUDN();
            string name;

            using (var server = new MiniDlna(media))
            {
                name = server.Name;
                await manager.Start();
                TestEnvironment.WaitUntil(() => Listed(manager, name) != null, "the server listed");
                // The root's children arrive asynchronously, hence the wait for all three.
                var root = ((MediaServer)TestEnvironment.OnUi(() => Listed(manager, name))).getContent(null);
                TestEnvironment.WaitUntil(() => root.Child.Count == 3, "the root's three children");
                // Titles drop the file extensions; sorting ordinally makes "Songs" come first.
                Assert.Equal(new[] { "Songs", "one", "two" }, root.Child.Select(c => c.Title).OrderBy(t => t, StringComparer.Ordinal));

                var songs = root.Child.Single(c => c.Title == "Songs");
                var arrived = new List<DeviceContent>();
                // Children arrive through this event, possibly on another thread, so the list is
                // locked for every read and write.
                songs.DeviceContentChanged += (s, e) => { lock (arrived) arrived.Add(e.Item); };
                songs.FetchChild();
                TestEnvironment.WaitUntil(() => { lock (arrived) return arrived.Count == 1; }, "the song");
                Assert.Equal(DeviceContentType.Folder, songs.ContentType);
                Assert.Equal(DeviceContentType.File, arrived[0].ContentType);
                Assert.True(arrived[0].IsMusic);

                IMediaSource video = root.Child.Single(c => c.Title == "one").CreateMediaSource();
                Assert.StartsWith("http://", video.Source.OriginalString);
                var player = TestEnvironment.OnUi(() =>
                {
                    // The engine is built and given its source on the UI thread, inside a
                    // one-video play list.
                    var engines = new MediaEngineManager { CurrentPlayList = new PlayList(new[] { video }, video) };
                    engines.Current = MediaEngineManager.CreateEngineBySource(video);
                    engines.SetSource(video);
                    return engines.Current;
                });
                TestEnvironment.WaitUntil(() => player.CurrentState == PlayerState.Playing, "the video playing");
                // 3000 ms matches the three-second file served by the server.
                Assert.Equal(3000, player.CurrentDuration.TotalMilliseconds);
                TestEnvironment.OnUi(player.close);

                // Stopping clears the server list and the running flag.
                await manager.Stop();
                Assert.False(manager.ControlPointRunning);
                Assert.Empty(manager.ControlPoint.ServerList);
                await manager.Start();
                TestEnvironment.WaitUntil(() => Listed(manager, name) != null, "the server listed again");
                Assert.Equal(ourUdn, manager.GetUDN());
            }

            await manager.Stop();
            await manager.Start();
            // The 2.5-second delay gives the restarted control point time to search; the killed
            // server must then not be listed.
            await Task.Delay(2500);
            Assert.True(manager.ControlPointRunning);
            Assert.Null(TestEnvironment.OnUi(() => Listed(manager, name)));
            await manager.Stop();
        }

        [Fact]
        public void ABrowseAnswerGivesFoldersAndPlayableFilesAndAFailedOpenIsNotRunning()
        {
            var manager = Singleton<UpnpManager>.Instance;
            // A root built without any network, filled only by ReportItems below.
            var root = new MediaServer("uuid:server", "Server", 0).ContentRoot;
            string didl = "<DIDL-Lite xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\">" +
                "<container id=\"1\"><dc:title>Films</dc:title><upnp:class>object.container.storageFolder</upnp:class></container>" +
                "<item id=\"2\"><dc:title>Film</dc:title><upnp:class>object.item.videoItem</upnp:class><dc:date>2020-05-01T10:00:00</dc:date>" +
                "<res protocolInfo=\"http-get:*:video/mp4:*\">http://server.example/Film.mp4</res><res>http://server.example/other</res></item>" +
                "<item id=\"3\"><dc:title>Song</dc:title><upnp:class>object.item.audioItem.musicTrack</upnp:class><res protocolInfo=\"http-get:*:audio/mpeg:*\">http://server.example/Song.mp3</res></item>" +
                "<item id=\"4\"><dc:title>Photo</dc:title><upnp:class>object.item.imageItem.photo</upnp:class><res>http://server.example/Photo.jpg</res></item>" +
                "<item id=\"5\"><upnp:class>object.item.videoItem</upnp:class><res>http://server.example/Untitled.mp4</res></item>" +
                "</DIDL-Lite>";

            // The same answer is reported twice; each id still appears once among the children.
            manager.NativeLib.ReportItems(didl, root);
            manager.NativeLib.ReportItems(didl, root);

            var children = root.Child.Cast<UpnpDeviceContent>().ToList();
            // The image item 4 is left out; folder 1, video 2, music 3 and untitled video 5
            // remain.
            Assert.Equal(new[] { "1", "2", "3", "5" }, children.Select(c => c.ObejctId));
            Assert.Equal(DeviceContentType.Folder, children[0].ContentType);
            Assert.Null(children[0].CreateMediaSource());
            // The protocol comes from the res that has protocolInfo, and the film's source is that
            // res's link, not the second one.
            Assert.Equal("http-get:*:video/mp4:*", children[1].Protocol);
            Assert.Equal("2020-05-01T10:00:00", children[1].Time);
            IMediaSource film = children[1].CreateMediaSource();
            Assert.Equal("http://server.example/Film.mp4", film.Source.OriginalString);
            Assert.False(film.IsMusic);
            Assert.True(children[2].CreateMediaSource().IsMusic);
            // An item without a title is kept, with a null Title.
            Assert.Null(children[3].Title);
            Assert.NotNull(manager.AddServerItem(root, null, "5", "http://server.example/Untitled.mp4", UpnpDeviceContent.CDS_OBJECT_TYPE_ITEM_VIDEO, null, null));

            // An address that cannot be used makes Start return false and leaves the control point
            // stopped.
            Assert.False(manager.ControlPoint.Start("no such address"));
            Assert.False(manager.ControlPointRunning);
        }
    }
}
