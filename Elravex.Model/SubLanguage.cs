using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elravex.Model
{
    /// <summary>
    /// A language subtitles are read in: its key (a culture name such as "zh-CN"), shown name and
    /// culture.
    /// </summary>
    public class SubLanguage
    {
        public SubLanguage()
        {
        }

        public SubLanguage(CultureInfo culture)
        {
            Culture = culture;
            Key = culture.Name;
            Name = culture.NativeName;
        }

        public string Key { get; set; }
        public string Name { get; set; }
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// The languages of a JSON array such as [{"key": "zh-CN", "name": "..."}], each with the
        /// culture its key names, if any; null for text that is no such array.
        /// </summary>
        public static IList<SubLanguage> ParseArray(string json)
        {
            try
            {
                return JArray.Parse(json).Select(item => new SubLanguage
                {
                    Key = (string)item["key"],
                    Name = (string)item["name"],
                    Culture = CultureOf((string)item["key"])
                }).ToList<SubLanguage>();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static CultureInfo CultureOf(string key)
        {
            try
            {
                return CultureInfo.GetCultureInfo(key);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// The phone's display language.
        /// </summary>
        public static SubLanguage CurrentSubLan
        {
            get { return new SubLanguage(CultureInfo.CurrentUICulture); }
        }
    }
}
