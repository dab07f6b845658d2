// Stand-in for Silverlight's System.Windows.Application: the running app, its unhandled-exception
// event and the package's resource streams (files of the install folder, or resources embedded in
// a loaded assembly).
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Resources;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public partial class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        /// <summary>
        /// The services App.xaml names, that live as long as the app (the phone's
        /// PhoneApplicationService).
        /// </summary>
        public Collections.IList ApplicationLifetimeObjects { get; } = new Collections.Generic.List<object>();

        /// <summary>
        /// The app ends at once (no Closing); the phone's host (the launcher) hears it.
        /// </summary>
        public void Terminate()
        {
            if (Terminated != null)
                Terminated(this, EventArgs.Empty);
        }

        internal event EventHandler Terminated;

        public SilverlightHost Host { get; } = new SilverlightHost();

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        UIElement _rootVisual;

        /// <summary>
        /// The tree on the screen: its elements are loaded.
        /// </summary>
        public UIElement RootVisual
        {
            get { return _rootVisual; }
            set
            {
                var old = _rootVisual as FrameworkElement;
                if (old != null)
                    old.SetLive(false);
                _rootVisual = value;
                var element = value as FrameworkElement;
                if (element != null)
                    element.SetLive(true);
            }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal static bool RaiseUnhandledException(Exception ex)
        {
            var app = Current;
            if (app == null || app.UnhandledException == null)
                return false;
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            app.UnhandledException(app, args);
            return args.Handled;
        }

        /// <summary>
        /// The install folder: where the program's files and its content files lie.
        /// </summary>
        internal static string InstallFolder
        {
            get { return AppContext.BaseDirectory; }
        }

        /// <summary>
        /// Splits "/Assembly;component/Path" or "/Path" into the assembly name (or null) and the
        /// path inside the package; a query ("?key=value") is no part of it.
        /// </summary>
        internal static string PackagePath(Uri uri, out string assemblyName)
        {
            string path = uri.OriginalString.Split('?')[0];
            path = Uri.UnescapeDataString(path).Replace('\\', '/').TrimStart('/');
            assemblyName = null;
            int component = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (component >= 0)
            {
                assemblyName = path.Substring(0, component);
                path = path.Substring(component + ";component/".Length);
            }
            return path;
        }

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string assemblyName;
            string path = PackagePath(uriResource, out assemblyName);
            string file = Path.Combine(InstallFolder, path);
            if (File.Exists(file))
                return new StreamResourceInfo(File.OpenRead(file), null);
            var stream = OpenEmbedded(path);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        /// <summary>
        /// A resource embedded in a loaded assembly whose logical name ends with the path.
        /// </summary>
        internal static Stream OpenEmbedded(string path)
        {
            string wanted = "/" + path.TrimStart('/');
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                var name = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => ("/" + n.Replace('\\', '/')).EndsWith(wanted, StringComparison.OrdinalIgnoreCase));
                if (name != null)
                    return assembly.GetManifestResourceStream(name);
            }
            return null;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Content Content { get; } = new Content();
        public Settings Settings { get; } = new Settings();
    }

    /// <summary>
    /// Debugging aids of the host: only kept.
    /// </summary>
    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    /// <summary>
    /// The phone's screen: 480 by 800 logical pixels at 150 % (a 720p phone).
    /// </summary>
    public class Content
    {
        public double ActualWidth { get { return 480; } }
        public double ActualHeight { get { return 800; } }
        public int ScaleFactor { get { return 150; } }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        public Stream Stream { get; private set; }
        public string ContentType { get; private set; }
    }
}
