/*
 * Gathers static helpers and a few shared settings: extension and URL tests, version comparison,
 * localized string lookup, subtitle discovery next to a video, text-encoding detection, image
 * resizing and resource reading. Subtitle lookup builds on GetExtension and IsURL.
 * GetSubTitleFullPath hands local subtitle files to ConvertSubToUTF8 for a temp copy. Localized
 * lookups depend on ResourceManager, and optionally ResourceCulture, being set first; until then
 * GetResourcesString returns the key itself. GetFileEncoding combines Ude detection, the
 * kSpecialCharsetMap table and byte-order-mark checks, defaulting to UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using DBCSCodePage;
using Microsoft.Phone.Storage;
using Elravex;
using System.Threading.Tasks;

namespace Elravex.Utils
{
    public static class Utility
    {
        /// <summary>
        /// Process-wide app type, held only as a static property; nothing in this class reads it.
        /// </summary>
        public static AppType CurrentAppType { get; set; }

        public static bool IsSupportedFormat(Uri source)
        {
            return true;
        }

        /// <summary>
        /// Uses the URI's LocalPath, so a relative Uri throws InvalidOperationException before any
        /// extension check; a path without an extension is never music.
        /// </summary>
        public static bool IsMusic(Uri source)
        {
            string extension = GetExtension(source.LocalPath);
            if (String.IsNullOrEmpty(extension))
                return false;

            return Const.MUSIC_EXTS.Contains(extension);
        }

        /// <summary>
        /// The lowercase, dot-free extension from GetExtension is looked up in Const.MUSIC_EXTS,
        /// e.g. "Song.MP3" is checked as "mp3".
        /// </summary>
        public static bool IsMusic(string fileName)
        {
            string extension = GetExtension(fileName);
            if (String.IsNullOrEmpty(extension))
                return false;

            return Const.MUSIC_EXTS.Contains(extension);
        }

        /// <summary>
        /// Returns the extension lowercased and without its dot, e.g. "C:\v\Movie.SRT" gives "srt".
        /// A null path, a path with no extension, or one that makes Path.GetExtension throw yields
        /// String.Empty.
        /// </summary>
        public static string GetExtension(this string path)
        {
            string ext = null;
            try
            {
                ext = Path.GetExtension(path);
            }
            catch { } // no handling
            if (String.IsNullOrEmpty(ext))
                return String.Empty;
            return ext.Substring(1).ToLower();
        }
        /// <summary>
        /// Lenient parse used by CompareVersion: anything int.TryParse rejects, such as null, empty
        /// or "3b", counts as 0.
        /// </summary>
        public static int ParseInt(string s)
        {
            int i;
            if (int.TryParse(s, out i))
                return i;
            return 0;
        }

        /// <summary>
        /// Returns 1, -1 or 0 by comparing dot-separated numeric components left to right, e.g.
        /// "1.10" vs "1.9" gives 1 because 10 &gt; 9. A null or empty v2 gives 1 even when v1 is
        /// empty too. Comparison stops at the shorter list, so "1.2" vs "1.2.5" and "1.2.5" vs
        /// "1.2" both return 0.
        /// </summary>
        public static int CompareVersion(string v1, string v2)
        {
            if (String.IsNullOrEmpty(v2))
                return 1;
            if (String.IsNullOrEmpty(v1))
                return -1;
            string[] v1Components = v1.Split('.');
            string[] v2Components = v2.Split('.');

            for (int i = 0; i < v1Components.Length; i++)
            {
                if (v2Components.Length <= i)
                    return 0;

                int component1 = ParseInt(v1Components[i]);
                int component2 = ParseInt(v2Components[i]);
                if (component1 != component2)
                {
                    return component1 > component2 ? 1 : -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Cached publisher host id; stays null or empty until a read succeeds.
        /// </summary>
        static string _uuid = null;
        public static string UUID
        {
            get
            {
                // The empty string stored on failure does not stop retries: IsNullOrEmpty sends
                // every later read back to HostInformation until a value is obtained.
                if (String.IsNullOrEmpty(_uuid))
                {
                    try
                    {
                        _uuid = Windows.Phone.System.Analytics.HostInformation.PublisherHostId;
                    }
                    catch
                    {
                        _uuid = String.Empty;
                    }
                }
                return _uuid;
            }
        }

        /// <summary>
        /// Write-only; must be set before GetResourcesString or GetDefaultSites can return
        /// translated text.
        /// </summary>
        public static System.Resources.ResourceManager ResourceManager 
        {
            set { _resourceManager = value; } 
        }
        static System.Resources.ResourceManager _resourceManager;
        /// <summary>
        /// Passed to ResourceManager.GetString; when left null, the manager uses the current UI
        /// culture.
        /// </summary>
        public static System.Globalization.CultureInfo ResourceCulture 
        {
            set { _resourceCulture = value; }
        }
        static System.Globalization.CultureInfo _resourceCulture;

        /// <summary>
        /// Falls back to the key itself when no manager is set or the lookup throws. A key missing
        /// from the resources yields null, because GetString returns null in that case.
        /// </summary>
        public static string GetResourcesString(string name)
        {
            string ret = name;
            try
            {
                if (_resourceManager != null)
                    ret = _resourceManager.GetString(name, _resourceCulture);
            }
            catch
            {
                // no handle
            }
            return ret;
        }

        /// <summary>
        /// Stored only; nothing in this class reads it.
        /// </summary>
        static public string ResourceLanguage { get; set; }

        /// <summary>
        /// Rejects null or empty names and any name containing one of the listed characters. For
        /// example, "a,b.txt" fails on the comma, while characters outside the list pass.
        /// </summary>
        public static bool IsFileNameValid(string name)
        {
            bool valid = true;
            string[] invalidChars = new string[] { "/", "\\", ":", ",", "*", "?", "\"", "<", ">", "|" };
            if (string.IsNullOrEmpty(name))
            {
                valid = false;
            }
            else
            {
                for (int i = 0; i < invalidChars.Length; i++)
                {
                    if (name.Contains(invalidChars[i]))
                    {
                        valid = false;
                        break;
                    }
                }
            }            
            return valid;
        }

        /// <summary>
        /// 根据时长获得每秒的像素值
        /// </summary>
        /// <param name="duration">视频总时长</param>
        /// <returns>每秒像素值</returns>
        public static int GetPxPerSecond(double duration)
        {
            // Picks a timeline scale from the duration in seconds: over an hour gives 2, over five
            // minutes 5, otherwise 20. A two-hour clip (7200 s) spans 14400 px, and exactly 300 s
            // still gets 20.
            int PxPerSecond = 0;

            if (duration > 60 * 60)
            {
                PxPerSecond = 2;
            }
            else if (duration > 5 * 60)
            {
                PxPerSecond = 5;
            }
            else
            {
                PxPerSecond = 20;
            }

            return PxPerSecond;
        }

        /// <summary>
        /// 是否是URL
        /// </summary>
        public static bool IsURL(this string fullPath)
        {
            if (String.IsNullOrEmpty(fullPath))
                return false;

            return fullPath.ToLower().StartsWith("http://") ||
                fullPath.ToLower().StartsWith("https://");
        }

        /// <summary>
        /// Lists subtitle names relative to the video's base name, e.g. for "C:\v\movie.avi" a
        /// sibling "movie.en.srt" is returned as "en.srt". Network URLs return an empty list. Any
        /// exception is logged through Log.LogValue, and the entries found so far are returned.
        /// </summary>
        public static List<string> GetSubTitles(string fullPath)
        {
            var subtitles = new List<string>();

            if (fullPath.IsURL())
                return subtitles;

            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(fullPath));
                if (dir.Exists)
                {
                    string name = Path.GetFileNameWithoutExtension(fullPath);
                    string ext = Utility.GetExtension(fullPath).ToLower();
                    // The pattern "movie.*" matches every file sharing the base name, the video
                    // included. The test below keeps only extensions in Const.SUBTITLE_EXTS that
                    // differ from the video's own.
                    var fileInfos = dir.GetFiles(name + ".*");
                    foreach (var fileInfo in fileInfos)
                    {
                        string extension = Utility.GetExtension(fileInfo.FullName).ToLower();
                        // Skips the base name and its dot, so base name + "." + subname gives back
                        // the file name.
                        string subname = fileInfo.Name.Substring(name.Length + 1);

                        if (Const.SUBTITLE_EXTS.Contains(extension) && extension != ext)
                        {
                            subtitles.Add(subname);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogValue = e.ToString();
            }
            return subtitles;
        }


        /// <summary>
        /// Same search as GetSubTitles, but returns full file paths and has no URL check, so a URL
        /// is treated like a local path. An exception is logged, and the list built so far is
        /// returned.
        /// </summary>
        public static List<string> GetSubTitleFullPaths(string fullPath)
        {
            var subtitles = new List<string>();

            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(fullPath));
                if (dir.Exists)
                {
                    string name = Path.GetFileNameWithoutExtension(fullPath);
                    string ext = Utility.GetExtension(fullPath).ToLower();
                    var fileInfos = dir.GetFiles(name + ".*");
                    foreach (var fileInfo in fileInfos)
                    {
                        string extension = Utility.GetExtension(fileInfo.FullName).ToLower();
                        if (Const.SUBTITLE_EXTS.Contains(extension) && extension != ext)
                        {
                            subtitles.Add(fileInfo.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogValue = e.ToString();
            }
            return subtitles;
        }

        static bool _isTrial = false;
        public static bool IsTrial
        {
            get { return _isTrial; }
            set { _isTrial = value; }
        }

        /// <summary>
        /// Exact parse with the invariant culture; a string that does not match format makes
        /// DateTime.ParseExact throw FormatException.
        /// </summary>
        static public DateTime DateTimeFromString(string dateString, string format)
        {
            return DateTime.ParseExact(dateString, format, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counterpart of DateTimeFromString; the invariant format info gives the same output
        /// whatever the device culture.
        /// </summary>
        public static string StringFromDateTime(DateTime dateTime, string format)
        {
            return dateTime.ToString(format, System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }


        /// <summary>
        /// 将字幕复制为一个临时文件
        /// <para>若复制失败或字幕不存在，则返回string.Empty</para>
        /// <para>若复制成功，则返回临时地址</para>
        /// </summary>
        /// <param name="subfile">字幕文件路径</param>
        /// <returns>临时地址</returns>
        public static String ConvertSubToUTF8(String subfile)
        {
            String subFilePath;

            // Copies the bytes unchanged, without re-encoding, into the temp folder under
            // "<current ticks><original extension>". Overwrite is enabled, so a name collision
            // replaces the older copy.
            if (File.Exists(subfile))
            {
                try
                {
                    String temFileName = Path.Combine(
                        Singleton<FileManager>.Instance.TempFolder, DateTime.Now.Ticks + Path.GetExtension(subfile));
                    File.Copy(subfile, temFileName, true);
                    // Any '/' in the combined path becomes the platform separator.
                    subFilePath = temFileName.Replace('/', Path.DirectorySeparatorChar);
                }
                catch (IOException e)
                {
                    // Only IOException becomes String.Empty. Other exceptions from Path.Combine or
                    // File.Copy, such as UnauthorizedAccessException, reach the caller.
                    Singleton<Log>.Instance.WriteLog("GetSubTitleFullPath error {0}", e);
                    subFilePath = String.Empty;
                }
            }
            else
                subFilePath = String.Empty;
            
            return subFilePath;
        }

        /// <summary>
        /// 获取字幕的完整路径
        /// <para>若不存在则返回string.Empty</para>
        /// </summary>
        /// <param name="source">视频源URL</param>
        /// <param name="sub">扩展名</param>
        public static String GetSubTitleFullPath(this Uri source, String sub)
        {
            // sub is the subtitle extension without its dot; null or empty means there is no
            // subtitle.
            if (String.IsNullOrEmpty(sub))
                return String.Empty;

            String fullSrc = source.OriginalString;
            String subFilePath;
            // Local file: the subtitle is expected beside the video, e.g. "C:\v\movie.avi" with
            // "srt" gives "C:\v\movie.srt". That file is copied to a temp file, and the temp path
            // or String.Empty is returned.
            if (!fullSrc.IsURL())
            {
                String subFile = Path.Combine(Path.GetDirectoryName(fullSrc),
                    Path.GetFileNameWithoutExtension(fullSrc) + "." + sub);
                subFilePath = ConvertSubToUTF8(subFile);
            }
            else
            {
                fullSrc = Uri.UnescapeDataString(fullSrc);
                String subFile = fullSrc.Substring(0, fullSrc.LastIndexOf('.')) + "." + sub;

                subFilePath = Uri.EscapeUriString(subFile);
            }
            return subFilePath;
        }

        /// <summary>
        /// 获取视频文件的完整路径
        /// </summary>
        public static String GetVideoFileFullPath(this Uri source)
        {
            if (source.IsFile)
            {
                // 场景： 相对路径是"sample%20-%20hk.avi",则 source.AbsolutePath == “sample - hk.avi”，值为 "sample%20-%20hk.avi"
                // source.OriginalString 值为 "/sample%20-%20hk.avi"
                // local file, URL turns to a path with the system's separator
                return Uri.UnescapeDataString(source.AbsolutePath).Replace('/', Path.DirectorySeparatorChar);
            }

            // Network URIs keep their original, still-escaped text.
            String url = source.OriginalString;
            return url;
        }

        /// <summary>
        /// 获取UTF-8编码及其他特殊编码(BOM方式及 FF FE/FE FF 方式标识的编码)
        /// </summary>
        /// <param name="srcFile"></param>
        public static Encoding GetFileEncoding(String srcFile)
        {
            Encoding encoding = null;
            // Ude's result is looked up case-sensitively in kSpecialCharsetMap. An undetected file
            // already comes back as "UTF-8", so only a detected name missing from the map, such as
            // "windows-1252", reaches the byte-order-mark check below.
            String charSet = DetectFileEncoding(srcFile);

            if (kSpecialCharsetMap.ContainsKey(charSet))
                encoding = kSpecialCharsetMap[charSet];

            if (encoding == null)
            {
                // Reads up to five bytes; a shorter file leaves zeros that match no mark. EF BB BF
                // marks UTF-8, FE FF big-endian UTF-16, and FF FE little-endian UTF-16.
                var buffer = new byte[5];
                FileStream file = new FileStream(srcFile, FileMode.Open);
                file.Read(buffer, 0, 5);
                file.Close();

                if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
                {
                    encoding = Encoding.UTF8;
                }
                else if (buffer[0] == 0xfe && buffer[1] == 0xff)
                {
                    encoding = Encoding.BigEndianUnicode;
                }
                else if (buffer[0] == 0xff && buffer[1] == 0xfe)
                {
                    encoding = Encoding.Unicode;
                }
            }
            // 默认为UTF-8
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            return encoding;
        }

        /// <summary>
        /// Detects file encoding by file stream using Ude library.
        /// <para>If no charset detected, returns UTF-8.</para>
        /// </summary>
        public static String DetectFileEncoding(String filename)
        {
            // Default used when Ude reports no charset; it is also a key in kSpecialCharsetMap.
            String charSet = "UTF-8";
            // File.OpenRead throws for a missing or locked file. The whole stream is fed to the
            // detector before DataEnd settles the result.
            using (var stream = File.OpenRead(filename))
            {
                var detector = new Ude.CharsetDetector();
                detector.Feed(stream);
                detector.DataEnd();
                if (detector.Charset != null)
                {
                    charSet = detector.Charset;
                    Singleton<Log>.Instance.WriteLog(
                        "Detect {0} Charset: {1}, confidence: {2}", 
                        filename, detector.Charset, detector.Confidence);
                }
                else
                {
                    Singleton<Log>.Instance.WriteLog("Detect {0} Charset failed.", filename);
                }
            }
            return charSet;
        }

        /// <summary>
        /// Keys must match the charset names Ude reports, character for character. GB18030 and
        /// HZ-GB-2312 both map to the gb2312 double-byte table from DBCSEncoding.
        /// </summary>
        static readonly Dictionary<string, Encoding> kSpecialCharsetMap = new Dictionary<string, Encoding>
            {
                { "gb18030", DBCSEncoding.GetDBCSEncoding("gb2312") },
                { "HZ-GB-2312", DBCSEncoding.GetDBCSEncoding("gb2312") },
                { "Big-5", DBCSEncoding.GetDBCSEncoding("big5") },
                { "UTF-8", Encoding.UTF8 },
                { "UTF-16LE", Encoding.Unicode },
                { "UTF-16BE", Encoding.BigEndianUnicode }
            };


        /// <summary>
        /// 两个URL根据 Windows Phone 文件系统是否相同
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        public static bool IsPathEquals(string path1, string path2)
        {
            // Trailing slashes or backslashes are ignored and case is folded, so "C:\Data\" equals
            // "c:\data". Separators inside the path must match, so "C:/a" differs from "C:\a".
            // Null arguments throw.
            string trimPath1 = path1.TrimEnd('\\', '/');
            return trimPath1.Equals(path2.TrimEnd('\\', '/'), StringComparison.CurrentCultureIgnoreCase);
        }

        static public string GetDefaultSites()
        {
            // Returns the literal "DefaultSites" when no ResourceManager is set.
            return GetResourcesString("DefaultSites");
        }

        public static async Task<bool> ExternalStorageExistsAsync()
        {
            // SingleOrDefault yields null when there is no device, so the result is true for
            // exactly one card. More than one reported device throws InvalidOperationException.
            var sdCards = await ExternalStorage.GetExternalStorageDevicesAsync();
            return sdCards.SingleOrDefault() != null;
        }

        /// <summary>
        /// Returns the file's bytes as read unless both w and h are given. In that case the image
        /// is decoded and re-encoded as a w×h JPEG at quality 85; supplying only one of them keeps
        /// the original bytes.
        /// </summary>
        public static byte[] GetZoomBytes(string path, int? w = null, int? h = null)
        {
            MemoryStream imageStream = new MemoryStream();

            using (FileStream fromBackgroundStream = File.OpenRead(path))
            {
                fromBackgroundStream.CopyTo(imageStream);

                if (w.HasValue && h.HasValue)
                {
                    // BitmapImage and WriteableBitmap are UI objects, so this branch needs the UI
                    // thread.
                    BitmapImage logo = new BitmapImage();
                    using (MemoryStream imageWriteStream = new MemoryStream())
                    {
                        // CopyTo left the position at the end; without rewinding, SetSource would
                        // find no data.
                        imageStream.Position = 0;
                        logo.SetSource(imageStream);
                        var logoImage = new WriteableBitmap(logo);
                        logoImage.SaveJpeg(imageWriteStream, w.Value, h.Value, 0, 85);
                        return imageWriteStream.ToArray();
                    }
                }
                return imageStream.ToArray();
            }
        }

        public static byte[] ReadRes(string path)
        {
            // Looks up a resource packaged with the app; null is returned when no such resource
            // exists.
            var FileStream = Application.GetResourceStream(new Uri(path, UriKind.RelativeOrAbsolute));
            if (FileStream == null)
                return null;
            var imgStream = FileStream.Stream;
            byte[] ret = new byte[imgStream.Length];
            imgStream.Read(ret, 0, (int)imgStream.Length);
            return ret;
        }
    }

    
    /// <summary>
    /// Implementers report whether a password must be checked; nothing in this class consults it.
    /// </summary>
    public interface IPasswordChecker
    {
        bool NeedCheck { get; }
    }
}
