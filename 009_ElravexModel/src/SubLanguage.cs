using System.Globalization;

namespace Elravex.Model
{
    /// <summary>
    /// A language subtitles are read in: its key (a culture name such as "zh-CN"), shown name and
    /// culture.
    /// </summary>
    public class SubLanguage
    {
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
        /// The phone's display language.
        /// </summary>
        public static SubLanguage CurrentSubLan
        {
            get { return new SubLanguage(CultureInfo.CurrentUICulture); }
        }
    }
}
