/*
 * Writes small MP4 and WAV files whose headers carry a duration, and for video a frame size and
 * sound tracks, so scans and players have real files to read. Mp4 nests ISO boxes through Box,
 * which prefixes each body with its big-endian size and type. Wav writes RIFF chunks with
 * little-endian fields. Both hand their byte parts to Write, which joins them into folder/name and
 * returns that path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Elravex.Tests
{
    /// <summary>
    /// Small media files whose headers tell their length (and a video's size), as the players
    /// read them.
    /// </summary>
    static class MediaFiles
    {
        /// <summary>
        /// A video, with a sound track of each codec named ("mp4a", "ac-3", "dtsc").
        /// </summary>
        internal static string Mp4(string folder, string name, int seconds, params string[] soundTracks)
        {
            // The 12 zero bytes cover version, flags and the two times, then come timescale 1000
            // and duration seconds*1000 (90 seconds is stored as 90000), then 80 zero bytes for
            // the rest of a version-0 header.
            var mvhd = Box("mvhd", new byte[12], BE(1000), BE(seconds * 1000), new byte[80]);
            // Width and height are 16.16 fixed point, so 640 << 16 reads as 640 and the frame is
            // 640x360.
            var tkhd = Box("tkhd", new byte[76], BE(640 << 16), BE(360 << 16));
            var hdlr = Box("hdlr", new byte[8], Encoding.ASCII.GetBytes("vide"), new byte[13]);
            // Each codec name becomes its own "soun" track, with the name as the sample entry's
            // box type, so it must be four ASCII characters or later sizes shift.
            var sound = soundTracks.Select(codec => Box("trak", Box("mdia", Box("hdlr", new byte[8], Encoding.ASCII.GetBytes("soun"), new byte[13]),
                Box("minf", Box("stbl", Box("stsd", new byte[8], Box(codec, new byte[28]))))))).ToArray();
            var moov = Box("moov", new[] { mvhd, Box("trak", tkhd, Box("mdia", hdlr)) }.Concat(sound).ToArray());
            // No mdat box is written; a 30-second MP4 with no sound tracks is 273 bytes whatever
            // its length.
            return Write(folder, name, Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4]), moov);
        }

        internal static string Wav(string folder, string name, int seconds)
        {
            int rate = 8000;
            // 16-byte PCM format: one channel, 8000 samples and 8000 bytes per second, block align
            // 1, 8 bits.
            var fmt = Concat(Encoding.ASCII.GetBytes("fmt "), LE(16), new byte[] { 1, 0, 1, 0 }, LE(rate), LE(rate), new byte[] { 1, 0, 8, 0 });
            // Unsigned 8-bit samples of 128 are silence; 3 seconds gives 24000 data bytes.
            var data = Concat(Encoding.ASCII.GetBytes("data"), LE(rate * seconds), Enumerable.Repeat((byte)128, rate * seconds).ToArray());
            // The RIFF size counts "WAVE" and both chunks with their headers: 4 + 24 + 24008 =
            // 24036 for 3 seconds.
            return Write(folder, name, Encoding.ASCII.GetBytes("RIFF"), LE(4 + fmt.Length + data.Length), Encoding.ASCII.GetBytes("WAVE"), fmt, data);
        }

        static string Write(string folder, string name, params byte[][] parts)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Concat(parts));
            return path;
        }

        static byte[] Box(string type, params byte[][] parts)
        {
            var body = Concat(parts);
            // The size includes the 8 header bytes: a codec entry with 28 body bytes is 36 long,
            // and the stsd holding it is 8 + 8 + 36 = 52.
            return Concat(BE(body.Length + 8), Encoding.ASCII.GetBytes(type), body);
        }

        static byte[] BE(int value)
        {
            // BitConverter uses host order, so reversing gives big-endian on a little-endian host.
            return BitConverter.GetBytes(value).Reverse().ToArray();
        }

        static byte[] LE(int value)
        {
            return BitConverter.GetBytes(value);
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
