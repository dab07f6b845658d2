// Stand-in for the demuxer side of the native Elravex.AVEngine: what a media file's container
// headers tell without decoding (MP4/MOV, WAV, MP3; an HLS play list's length from its
// entries), read from a local file or from the head of an http(s) resource. Used by AVPlayer,
// MediaInfo and AudioStream.
using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Elravex.AVEngine
{
    internal sealed class MediaProbe
    {
        const int HttpHeadBytes = 256 * 1024;
        static readonly string[] AudioExtensions = { "mp3", "mp2", "mpa", "wav", "wma", "aac", "m4a", "flac", "ogg", "oga", "ape", "amr", "ac3", "mka", "ra", "mid" };
        // The containers read here: a whole file of one of these types without a valid header
        // fails to open (the head of a longer http resource may lack an MP4's moov).
        static readonly string[] ContainerExtensions = { "mp4", "m4v", "mov", "wav", "mp3", "mp2", "mpa" };
        static readonly int[,] Bitrates =
        {
            { 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            { 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            { 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            { 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public string Format;
        public long Size;
        public double Duration; // seconds; 0 when the headers do not tell
        public int Width;
        public int Height;
        public bool HasVideo;
        public bool HasAudio;
        public int SampleRate;
        public int Channels;
        public int Bitrate; // kbit/s
        public string AudioCodec; // an MP4 sound track's sample entry ("mp4a", "ac-3", "dtsc")
        public int AudioTracks; // an MP4's sound tracks

        public static bool IsHttp(string path)
        {
            return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The phone's code hands local paths over with '\' separators; here they go back to '/'.
        /// </summary>
        public static string LocalPath(string path)
        {
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                path = new Uri(path).LocalPath;
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        /// <summary>
        /// Reads a local file, or GETs the head of an http(s) URL with the given header lines
        /// ("Name: value\r\n"). Throws when the file can't be read, the request fails, or a
        /// container read here has no valid header.
        /// </summary>
        public static MediaProbe Read(string path, string headers)
        {
            if (string.IsNullOrEmpty(path))
                throw new FileNotFoundException("No media path.");
            if (!IsHttp(path))
            {
                string local = LocalPath(path);
                using (var file = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return Parse(file, file.Length, local);
            }
            using (var request = new HttpRequestMessage(HttpMethod.Get, path))
            {
                foreach (string line in (headers ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        request.Headers.TryAddWithoutValidation(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, null);
                using (var response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var content = response.Content.Headers;
                    long total = (content.ContentRange != null ? content.ContentRange.Length : null) ?? content.ContentLength ?? 0;
                    var head = new MemoryStream();
                    using (var body = response.Content.ReadAsStream())
                    {
                        var buffer = new byte[16384];
                        int n;
                        while (head.Length < HttpHeadBytes && (n = body.Read(buffer, 0, buffer.Length)) > 0)
                            head.Write(buffer, 0, n);
                    }
                    return Parse(head, Math.Max(total, head.Length), new Uri(path).AbsolutePath);
                }
            }
        }

        static MediaProbe Parse(Stream s, long total, string name)
        {
            string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            var p = new MediaProbe { Format = ext, Size = total };
            byte[] head = ReadAt(s, 0, 4096);
            string box = head.Length >= 8 ? Ascii(head, 4, 4) : string.Empty;
            if (box == "ftyp" || box == "moov" || box == "mdat" || box == "wide" || box == "free")
            {
                p.Format = "mp4";
                if (ReadMp4(s, total, p))
                    return p;
            }
            else if (head.Length >= 12 && Ascii(head, 0, 4) == "RIFF" && Ascii(head, 8, 4) == "WAVE")
            {
                p.Format = "wav";
                ReadWav(s, total, p);
                return p;
            }
            else if (head.Length >= 7 && Ascii(head, 0, 7) == "#EXTM3U")
            {
                p.Format = "hls";
                p.HasVideo = p.HasAudio = true;
                s.Position = 0;
                foreach (string line in new StreamReader(s).ReadToEnd().Split('\n'))
                {
                    if (line.StartsWith("#EXTINF:"))
                        p.Duration += double.Parse(line.Substring(8).Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
                }
                return p;
            }
            else if ((head.Length >= 3 && Ascii(head, 0, 3) == "ID3") || ext == "mp3" || ext == "mp2" || ext == "mpa")
            {
                if (ReadMp3(s, total, p))
                    return p;
            }
            if ((p.Format == "mp4" || Array.IndexOf(ContainerExtensions, ext) >= 0) && s.Length >= total)
                throw new InvalidDataException("Not a valid " + ext + " file: " + name);
            p.HasVideo = Array.IndexOf(AudioExtensions, ext) < 0;
            p.HasAudio = true;
            return p;
        }

        static bool ReadMp4(Stream s, long total, MediaProbe p)
        {
            long pos = 0;
            while (pos + 8 <= total)
            {
                byte[] h = ReadAt(s, pos, 16);
                if (h.Length < 8)
                    break;
                long size = BE32(h, 0);
                int hdr = 8;
                if (size == 1 && h.Length == 16)
                {
                    size = (long)BE64(h, 8);
                    hdr = 16;
                }
                else if (size == 0)
                    size = total - pos;
                if (size < hdr)
                    break;
                if (Ascii(h, 4, 4) == "moov")
                {
                    byte[] moov = ReadAt(s, pos + hdr, (int)Math.Min(size - hdr, 64 << 20));
                    ReadBoxes(moov, 0, moov.Length, p, null);
                    return true;
                }
                pos += size;
            }
            return false;
        }

        /// <summary>
        /// Walks moov: mvhd gives timescale and duration, each trak's tkhd its width and height
        /// (16.16 fixed point), its mdia/hdlr whether it is video ("vide") or sound ("soun"), and
        /// a sound track's stsd its codec.
        /// </summary>
        static void ReadBoxes(byte[] b, int start, int end, MediaProbe p, int[] track)
        {
            int pos = start;
            while (pos + 8 <= end)
            {
                long size = BE32(b, pos);
                int hdr = 8;
                if (size == 1 && pos + 16 <= end)
                {
                    size = (long)BE64(b, pos + 8);
                    hdr = 16;
                }
                if (size < hdr || size > end - pos)
                    size = end - pos;
                int body = pos + hdr;
                int bodyEnd = pos + (int)size;
                int version = body < end ? b[body] : 0;
                switch (Ascii(b, pos + 4, 4))
                {
                    case "mvhd":
                        int ts = version == 1 ? 20 : 12;
                        if (body + ts + (version == 1 ? 12 : 8) <= bodyEnd && BE32(b, body + ts) > 0)
                            p.Duration = (version == 1 ? (double)BE64(b, body + ts + 4) : BE32(b, body + ts + 4)) / BE32(b, body + ts);
                        break;
                    case "trak":
                        var t = new int[3];
                        ReadBoxes(b, body, bodyEnd, p, t);
                        if (t[0] == 1 && t[1] > 0)
                        {
                            p.HasVideo = true;
                            p.Width = t[1];
                            p.Height = t[2];
                        }
                        p.HasAudio |= t[0] == 2;
                        p.AudioTracks += t[0] == 2 ? 1 : 0;
                        break;
                    case "mdia":
                    case "minf":
                    case "stbl":
                        ReadBoxes(b, body, bodyEnd, p, track);
                        break;
                    case "stsd":
                        if (track != null && track[0] == 2 && body + 16 <= bodyEnd)
                            p.AudioCodec = Ascii(b, body + 12, 4);
                        break;
                    case "tkhd":
                        int wh = body + (version == 1 ? 88 : 76);
                        if (track != null && wh + 8 <= bodyEnd)
                        {
                            track[1] = (int)(BE32(b, wh) >> 16);
                            track[2] = (int)(BE32(b, wh + 4) >> 16);
                        }
                        break;
                    case "hdlr":
                        if (track != null && body + 12 <= bodyEnd)
                            track[0] = Ascii(b, body + 8, 4) == "vide" ? 1 : Ascii(b, body + 8, 4) == "soun" ? 2 : 0;
                        break;
                }
                pos = bodyEnd;
            }
        }

        static void ReadWav(Stream s, long total, MediaProbe p)
        {
            p.HasAudio = true;
            long pos = 12;
            int byteRate = 0;
            while (pos + 8 <= total)
            {
                byte[] h = ReadAt(s, pos, 24);
                if (h.Length < 8)
                    break;
                long size = BitConverter.ToUInt32(h, 4);
                if (Ascii(h, 0, 4) == "fmt " && h.Length >= 24)
                {
                    p.Channels = BitConverter.ToUInt16(h, 10);
                    p.SampleRate = BitConverter.ToInt32(h, 12);
                    byteRate = BitConverter.ToInt32(h, 16);
                    p.Bitrate = byteRate * 8 / 1000;
                }
                else if (Ascii(h, 0, 4) == "data")
                {
                    if (byteRate > 0)
                        p.Duration = (double)Math.Min(size, total - pos - 8) / byteRate;
                    return;
                }
                pos += 8 + size + (size & 1);
            }
        }

        /// <summary>
        /// Skips an ID3v2 tag, finds the first MPEG audio frame header; the duration comes from a
        /// Xing/Info frame count when there is one, else from the file size at the frame's bitrate.
        /// </summary>
        static bool ReadMp3(Stream s, long total, MediaProbe p)
        {
            byte[] id3 = ReadAt(s, 0, 10);
            long start = 0;
            if (id3.Length == 10 && Ascii(id3, 0, 3) == "ID3")
                start = 10 + (id3[6] << 21 | id3[7] << 14 | id3[8] << 7 | id3[9]) + ((id3[5] & 0x10) != 0 ? 10 : 0);
            byte[] b = ReadAt(s, start, 64 * 1024);
            for (int i = 0; i + 4 <= b.Length; i++)
            {
                if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0)
                    continue;
                int version = (b[i + 1] >> 3) & 3; // 3 MPEG-1, 2 MPEG-2, 0 MPEG-2.5
                int layer = (b[i + 1] >> 1) & 3;   // 3 layer I, 2 layer II, 1 layer III
                int bitrateIndex = b[i + 2] >> 4;
                int rateIndex = (b[i + 2] >> 2) & 3;
                if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                    continue;
                int row = version == 3 ? 3 - layer : (layer == 3 ? 3 : 4);
                p.Format = "mp3";
                p.HasAudio = true;
                p.Bitrate = Bitrates[row, bitrateIndex - 1];
                p.SampleRate = new[] { 44100, 48000, 32000 }[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                p.Channels = (b[i + 3] >> 6) == 3 ? 1 : 2;
                int samplesPerFrame = layer == 3 ? 384 : (layer == 1 && version != 3) ? 576 : 1152;
                int xing = i + 4 + (version == 3 ? (p.Channels == 1 ? 17 : 32) : (p.Channels == 1 ? 9 : 17));
                if (xing + 12 <= b.Length && (Ascii(b, xing, 4) == "Xing" || Ascii(b, xing, 4) == "Info") && (BE32(b, xing + 4) & 1) != 0)
                    p.Duration = (double)BE32(b, xing + 8) * samplesPerFrame / p.SampleRate;
                else
                    p.Duration = (total - start - i) * 8.0 / (p.Bitrate * 1000);
                return true;
            }
            return false;
        }

        static byte[] ReadAt(Stream s, long offset, int count)
        {
            if (offset >= s.Length)
                return new byte[0];
            s.Position = offset;
            var buffer = new byte[Math.Min(count, s.Length - offset)];
            s.ReadExactly(buffer, 0, buffer.Length);
            return buffer;
        }

        static string Ascii(byte[] b, int offset, int count)
        {
            return offset + count <= b.Length ? Encoding.ASCII.GetString(b, offset, count) : string.Empty;
        }

        static uint BE32(byte[] b, int offset)
        {
            return offset + 4 <= b.Length ? (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]) : 0;
        }

        static ulong BE64(byte[] b, int offset)
        {
            return (ulong)BE32(b, offset) << 32 | BE32(b, offset + 4);
        }
    }
}
