// Stand-in for the native Elravex.AVEngine's external subtitle reader: SubRip (.srt) cues from a
// local file or an http(s) URL. The text is UTF-8 or UTF-16 by its byte-order mark, else UTF-8
// when it decodes as such, else the charset named by the player's SystemCharset, else the legacy
// code page of its SystemLanguage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Elravex.AVEngine
{
    internal static class SubRip
    {
        internal sealed class Cue
        {
            public double Start;
            public double End;
            public string Text;
        }

        static readonly Regex Timing = new Regex(@"(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})\s*-->\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})");

        static readonly Dictionary<string, int> CodePages = new Dictionary<string, int>
        {
            { "zh-CN", 936 }, { "zh-TW", 950 }, { "ja-JP", 932 }, { "ko-KR", 949 }, { "ru-RU", 1251 },
            { "pl-PL", 1250 }, { "el-GR", 1253 }, { "tr-TR", 1254 }, { "ar-SA", 1256 }, { "th-TH", 874 },
        };

        static SubRip()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static IEnumerable<string> SupportedLanguages()
        {
            return CodePages.Where(pair => LegacyEncoding(pair.Value) != null).Select(pair => pair.Key);
        }

        public static string LanguageName(string key)
        {
            try
            {
                return CultureInfo.GetCultureInfo(key).NativeName;
            }
            catch (CultureNotFoundException)
            {
                return key;
            }
        }

        /// <summary>
        /// The cues in order of start; none when there is no path or it can't be read.
        /// </summary>
        public static List<Cue> Load(string path, string charset, string language)
        {
            var cues = new List<Cue>();
            if (string.IsNullOrEmpty(path))
                return cues;
            byte[] bytes;
            try
            {
                bytes = MediaProbe.IsHttp(path) ? MediaProbe.Http.GetByteArrayAsync(path).GetAwaiter().GetResult() : File.ReadAllBytes(MediaProbe.LocalPath(path));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("AVEngine: can't read subtitle {0}: {1}", path, e.Message);
                return cues;
            }
            string text = Decode(bytes, charset, language).Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string block in Regex.Split(text, @"\n[ \t]*\n"))
            {
                string[] lines = block.Trim('\n').Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    Match m = Timing.Match(lines[i]);
                    if (!m.Success)
                        continue;
                    string cueText = string.Join("\n", lines.Skip(i + 1)).Trim();
                    if (cueText.Length > 0)
                        cues.Add(new Cue { Start = Seconds(m, 1), End = Seconds(m, 5), Text = cueText });
                    break;
                }
            }
            return cues.OrderBy(cue => cue.Start).ToList();
        }

        static double Seconds(Match m, int group)
        {
            return int.Parse(m.Groups[group].Value) * 3600 + int.Parse(m.Groups[group + 1].Value) * 60
                + int.Parse(m.Groups[group + 2].Value) + int.Parse(m.Groups[group + 3].Value.PadRight(3, '0')) / 1000.0;
        }

        static string Decode(byte[] b, string charset, string language)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            try
            {
                return new UTF8Encoding(false, true).GetString(b);
            }
            catch (DecoderFallbackException)
            {
            }
            Encoding legacy = null;
            try
            {
                if (!string.IsNullOrEmpty(charset))
                    legacy = Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            if (legacy == null && language != null && CodePages.ContainsKey(language))
                legacy = LegacyEncoding(CodePages[language]);
            return (legacy ?? Encoding.Latin1).GetString(b);
        }

        static Encoding LegacyEncoding(int codePage)
        {
            try
            {
                return Encoding.GetEncoding(codePage);
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
