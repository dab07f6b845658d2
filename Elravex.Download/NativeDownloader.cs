/*
 * Fetches a URL into a folder on a thread-pool task per transfer and keeps each transfer's
 * counters where callers can poll them. Open must come first, since StartDownloading refuses work
 * while no HttpClient exists. Run chooses between streaming one file and walking an HLS list, and
 * both paths feed bytes through Copy, which updates the shared Transfer that CheckState reads from
 * the caller's thread. StopDownloading cancels a transfer and drops its id, and Close does this
 * for every id before clearing the client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elravex.AVEngine
{
    /// <summary>
    /// The downloader of the app's native component: each transfer runs on a thread of its own
    /// and leaves in its folder a play list "1.m3u8" beside what it fetched. A plain media file
    /// keeps its name and is the list's one entry; an HLS list has its segments fetched as 0.ts,
    /// 1.ts and so on. A transfer started again in the same folder goes on where it stopped.
    /// States: 0 pending, 1 downloaded, 2 downloading, 3 failed.
    /// </summary>
    public sealed class NativeDownloader
    {
        /// <summary>
        /// Also a name a fetched file may not take, so that the file cannot overwrite the list
        /// written beside it.
        /// </summary>
        const string PlayListName = "1.m3u8";

        sealed class Transfer
        {
            /// <summary>
            /// Run, FetchSegments and Copy all watch this token, and StopDownloading is what fires
            /// it.
            /// </summary>
            public CancellationTokenSource Cancel = new CancellationTokenSource();
            public int State;
            /// <summary>
            /// Stays within 0 to 99 while bytes arrive; only a finished Run sets 100.
            /// </summary>
            public int Progress;
            /// <summary>
            /// Written with Interlocked by the task and read with Interlocked.Read by CheckState,
            /// so the 64-bit value is never torn.
            /// </summary>
            public long Bytes;
            public double Seconds;
            /// <summary>
            /// The bytes and time at the previous CheckState, the base of the next speed.
            /// </summary>
            public long CheckedBytes;
            public DateTime CheckedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Its lock also guards _nextId and the clearing of _http in Close.
        /// </summary>
        readonly Dictionary<int, Transfer> _transfers = new Dictionary<int, Transfer>();
        HttpClient _http;
        int _nextId;

        public bool IsOpen()
        {
            return _http != null;
        }

        public void Open()
        {
            if (_http == null)
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        public void Close()
        {
            lock (_transfers)
            {
                foreach (var id in _transfers.Keys.ToList())
                    StopDownloading(id);
                _http = null;
            }
        }

        /// <summary>
        /// Starts fetching url into folder with the request header lines given ("Name: value\r\n").
        /// Returns the transfer's id, or -1 when the downloader is closed or url is no http(s)
        /// address.
        /// </summary>
        public int StartDownloading(string url, string folder, string headers)
        {
            Uri uri;
            if (_http == null || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                return -1;
            var transfer = new Transfer();
            int id;
            lock (_transfers)
            {
                // Ids only grow, so a stopped transfer's id is never handed out again.
                id = _nextId++;
                _transfers[id] = transfer;
            }
            // The task keeps the client it started with, even after Close clears the field.
            var http = _http;
            Task.Run(() => Run(http, uri, folder, headers, transfer));
            return id;
        }

        public void StopDownloading(int id)
        {
            lock (_transfers)
            {
                Transfer transfer;
                if (_transfers.TryGetValue(id, out transfer))
                {
                    transfer.Cancel.Cancel();
                    // After removal, CheckState reports this id as failed (3), whatever the task
                    // still does.
                    _transfers.Remove(id);
                }
            }
        }

        /// <summary>
        /// Speed in bytes a second since the last check, progress in percent, duration in
        /// milliseconds once known, fileSize the bytes fetched. An unknown id reads as failed.
        /// </summary>
        public void CheckState(int id, out int state, out int speed, out int progress, out ulong duration, out ulong fileSize)
        {
            Transfer transfer;
            lock (_transfers)
            {
                _transfers.TryGetValue(id, out transfer);
            }
            if (transfer == null)
            {
                state = 3;
                speed = progress = 0;
                duration = fileSize = 0;
                return;
            }
            var now = DateTime.UtcNow;
            long bytes = Interlocked.Read(ref transfer.Bytes);
            double elapsed = (now - transfer.CheckedAt).TotalSeconds;
            // For example, 1,048,576 more bytes over 2 seconds gives 524288. The first call
            // measures from when the transfer was created.
            speed = elapsed > 0 ? (int)((bytes - transfer.CheckedBytes) / elapsed) : 0;
            transfer.CheckedBytes = bytes;
            transfer.CheckedAt = now;
            state = transfer.State;
            progress = transfer.Progress;
            // For example, 12.5 seconds reads as 12500.
            duration = (ulong)(transfer.Seconds * 1000);
            fileSize = (ulong)bytes;
        }

        static void Run(HttpClient http, Uri uri, string folder, string headers, Transfer transfer)
        {
            var token = transfer.Cancel.Token;
            try
            {
                Directory.CreateDirectory(folder);
                string name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
                // An address ending in "/" gives an empty name, which becomes "0". "1.m3u8"
                // becomes "0.m3u8".
                if (string.IsNullOrEmpty(name) || name == PlayListName)
                    name = "0" + Path.GetExtension(name);
                string part = Path.Combine(folder, name + ".part");
                // A leftover part file makes Send ask only for the bytes after it.
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                using (var response = Send(http, uri, headers, have, token))
                {
                    string type = response.Content.Headers.ContentType == null ? string.Empty : response.Content.Headers.ContentType.MediaType;
                    // An HLS list is known by its path's extension or by a content type containing
                    // "mpegurl", such as "application/vnd.apple.mpegurl".
                    if (uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) || type.IndexOf("mpegurl", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        string list = response.Content.ReadAsStringAsync(token).GetAwaiter().GetResult();
                        FetchSegments(http, uri, list, folder, headers, transfer);
                    }
                    else
                    {
                        FetchFile(response, folder, name, have, transfer);
                    }
                }
                // Both paths end here, which is the only place Progress reaches 100 and State
                // becomes 1.
                transfer.Progress = 100;
                transfer.State = 1;
            }
            catch (Exception)
            {
                // A stopped transfer keeps the state it last had rather than turning failed.
                if (!token.IsCancellationRequested)
                    transfer.State = 3;
            }
        }

        static HttpResponseMessage Send(HttpClient http, Uri uri, string headers, long from, CancellationToken token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            foreach (string line in (headers ?? string.Empty).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                // Lines with no colon, or one at the start, are skipped.
                if (colon > 0)
                    request.Headers.TryAddWithoutValidation(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
            if (from > 0)
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, null);
            // Headers are returned before the body arrives, so the body is streamed rather than
            // buffered. A status outside 2xx throws, and Run turns that into state 3.
            var response = http.Send(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            return response;
        }

        /// <summary>
        /// A plain file, into name.part until it is whole: when the server answers the part
        /// asked for (have bytes on), what an earlier transfer left is kept.
        /// </summary>
        static void FetchFile(HttpResponseMessage response, string folder, string name, long have, Transfer transfer)
        {
            string path = Path.Combine(folder, name);
            bool resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // Content-Length on a 206 counts only the remaining bytes. For example, 4,000,000 held
            // plus 6,000,000 sent gives 10,000,000, so at 7,500,000 bytes progress reads 74.
            long total = (response.Content.Headers.ContentLength ?? 0) + (resumed ? have : 0);
            // A 200 answer restarts from zero, and FileMode.Create empties the old part.
            transfer.Bytes = resumed ? have : 0;
            using (var body = response.Content.ReadAsStream(transfer.Cancel.Token))
            using (var file = new FileStream(path + ".part", resumed ? FileMode.Append : FileMode.Create))
            {
                // With no known length, progress stays put until Run sets 100.
                Copy(body, file, transfer, total > 0 ? n => (int)(n * 99 / total) : (Func<long, int>)null);
            }
            File.Move(path + ".part", path, true);
            var info = new MediaInfo(path);
            if (info.Open())
            {
                transfer.Seconds = info.GetDuration() / 1000;
                info.Close();
            }
            // If MediaInfo cannot open the file, the list's one entry gets a duration of 0.
            WritePlayList(folder, new[] { name }, new[] { transfer.Seconds });
        }

        /// <summary>
        /// An HLS list: the first stream of a master list, then each segment in turn; a segment
        /// fetched before is kept.
        /// </summary>
        static void FetchSegments(HttpClient http, Uri uri, string list, string folder, string headers, Transfer transfer)
        {
            var token = transfer.Cancel.Token;
            var lines = list.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Any(l => l.StartsWith("#EXT-X-STREAM-INF")))
            {
                // A master list's first URI line is its first variant, resolved against the list's
                // address.
                uri = new Uri(uri, lines.First(l => !l.StartsWith("#")));
                using (var response = Send(http, uri, headers, 0, token))
                    lines = response.Content.ReadAsStringAsync(token).GetAwaiter().GetResult().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            }
            var names = new List<string>();
            var seconds = new List<double>();
            double next = 0;
            foreach (string line in lines)
            {
                if (line.StartsWith("#EXTINF:"))
                    next = double.Parse(line.Substring(8).Split(',')[0], CultureInfo.InvariantCulture);
                else if (!line.StartsWith("#"))
                {
                    names.Add(line);
                    seconds.Add(next);
                }
            }
            transfer.Seconds = seconds.Sum();
            var local = new List<string>();
            for (int i = 0; i < names.Count; i++)
            {
                var segment = new Uri(uri, names[i]);
                string ext = Path.GetExtension(segment.AbsolutePath);
                // Local names follow the index. "seg3.aac" at index 3 becomes "3.aac", and a
                // segment with no extension becomes "3.ts".
                string name = i + (ext.Length > 0 ? ext : ".ts");
                string path = Path.Combine(folder, name);
                local.Add(name);
                // A finished segment counts toward Bytes without being fetched again. A leftover
                // .part is fetched again from its start.
                if (File.Exists(path))
                {
                    Interlocked.Add(ref transfer.Bytes, new FileInfo(path).Length);
                }
                else
                {
                    using (var response = Send(http, segment, headers, 0, token))
                    using (var body = response.Content.ReadAsStream(token))
                    using (var file = new FileStream(path + ".part", FileMode.Create))
                    {
                        Copy(body, file, transfer, null);
                    }
                    File.Move(path + ".part", path, true);
                }
                // With 10 segments, the fourth one done gives 4 * 99 / 10 = 39.
                transfer.Progress = (i + 1) * 99 / names.Count;
                transfer.State = 2;
            }
            WritePlayList(folder, local, seconds);
        }

        static void Copy(Stream from, Stream to, Transfer transfer, Func<long, int> progress)
        {
            var buffer = new byte[65536];
            int n;
            while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is seen after each read of up to 64 KiB.
                transfer.Cancel.Token.ThrowIfCancellationRequested();
                to.Write(buffer, 0, n);
                long bytes = Interlocked.Add(ref transfer.Bytes, n);
                transfer.State = 2;
                if (progress != null)
                    transfer.Progress = progress(bytes);
            }
        }

        static void WritePlayList(string folder, IList<string> names, IList<double> seconds)
        {
            var text = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n");
            // The longest entry rounded up, so 9.009 gives 10. An empty list gives 0.
            text.AppendFormat(CultureInfo.InvariantCulture, "#EXT-X-TARGETDURATION:{0}\n", (int)Math.Ceiling(seconds.DefaultIfEmpty(0).Max()));
            for (int i = 0; i < names.Count; i++)
                text.AppendFormat(CultureInfo.InvariantCulture, "#EXTINF:{0:0.###},\n{1}\n", seconds[i], names[i]);
            text.Append("#EXT-X-ENDLIST\n");
            File.WriteAllText(Path.Combine(folder, PlayListName), text.ToString());
        }
    }
}
