using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Elravex.Utils
{
    /// <summary>
    /// The app's own entries in WMAppManifest.xml, read once from the install folder.
    /// </summary>
    public static class AppManifest
    {
        static readonly Lazy<XElement> _app = new Lazy<XElement>(() =>
            XDocument.Load(Path.Combine(Singleton<FileManager>.Instance.InstallFolder.Path, "WMAppManifest.xml"))
                .Descendants("App").First());

        /// <summary>
        /// As written in the manifest, e.g. "1.2.0.0".
        /// </summary>
        public static string Version
        {
            get { return (string)_app.Value.Attribute("Version"); }
        }

        /// <summary>
        /// The version as one number, its parts' digits in order: "1.2.0.0" gives 1200.
        /// </summary>
        public static int VersionCode
        {
            get { return int.Parse(Version.Replace(".", String.Empty)); }
        }

        /// <summary>
        /// The icon's path inside the install folder.
        /// </summary>
        public static string IconPath
        {
            get { return ((string)_app.Value.Element("IconPath")).Replace('\\', Path.DirectorySeparatorChar); }
        }
    }
}
