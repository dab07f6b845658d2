// Stand-in for Silverlight's navigation (System.Windows.Navigation, System.Windows.Controls.Frame
// and Page): a frame shows the page that a .xaml address names. A navigation maps the address with
// the frame's UriMapper, asks the page it leaves (OnNavigatingFrom) and the Navigating handlers,
// which may cancel it, then, on the UI thread, makes the page (a new one, or the one kept in the
// back stack when going back), calls OnNavigatedFrom on the old page, raises Navigated (sender: the
// NavigationService) and calls OnNavigatedTo on the new one, whose NavigationContext holds the
// query string of the mapped address.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh,
        Reset
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }

    /// <summary>
    /// A page left behind: its address, and the page itself, shown again when the user goes back.
    /// </summary>
    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, object content)
        {
            Source = source;
            Content = content;
        }

        public Uri Source { get; private set; }

        internal object Content { get; private set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        readonly Frame _frame;

        internal NavigationService(Frame frame)
        {
            _frame = frame;
        }

        public Uri Source
        {
            get { return _frame.Source; }
            set { _frame.Navigate(value); }
        }

        public Uri CurrentSource
        {
            get { return _frame.CurrentSource; }
        }

        public bool CanGoBack
        {
            get { return _frame.CanGoBack; }
        }

        public IEnumerable<JournalEntry> BackStack
        {
            get { return _frame.BackStack; }
        }

        public bool Navigate(Uri source)
        {
            return _frame.Navigate(source);
        }

        public void GoBack()
        {
            _frame.GoBack();
        }

        public JournalEntry RemoveBackEntry()
        {
            return _frame.RemoveBackEntry();
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri)
            : this(uri, null, NavigationMode.New)
        {
        }

        internal NavigationEventArgs(Uri uri, object content, NavigationMode mode)
        {
            Uri = uri;
            Content = content;
            NavigationMode = mode;
        }

        public Uri Uri { get; private set; }
        public object Content { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        internal NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }

        public bool IsCancelable
        {
            get { return true; }
        }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Navigation;

    /// <summary>
    /// A page shown in a frame; the frame tells it where it was navigated from and to.
    /// </summary>
    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatingFrom(NavigatingCancelEventArgs e)
        {
            OnNavigatingFrom(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }

    public class Frame : ContentControl
    {
        readonly List<JournalEntry> _backStack = new List<JournalEntry>();

        public Frame()
        {
            NavigationService = new NavigationService(this);
        }

        internal NavigationService NavigationService { get; private set; }

        public UriMapperBase UriMapper { get; set; }

        /// <summary>
        /// Where the frame is, or is going.
        /// </summary>
        public Uri Source { get; private set; }

        public Uri CurrentSource { get; private set; }

        public bool CanGoBack
        {
            get { return _backStack.Count > 0; }
        }

        /// <summary>
        /// The pages to go back to, the most recent first.
        /// </summary>
        public IEnumerable<JournalEntry> BackStack
        {
            get { return _backStack.AsEnumerable().Reverse().ToList(); }
        }

        public event NavigatingCancelEventHandler Navigating;
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Uri source)
        {
            return Start(source, NavigationMode.New);
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("No page to go back to");
            Start(_backStack[_backStack.Count - 1].Source, NavigationMode.Back);
        }

        public JournalEntry RemoveBackEntry()
        {
            if (_backStack.Count == 0)
                return null;
            var entry = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            return entry;
        }

        int _started;

        /// <summary>
        /// Asks the page being left and the Navigating handlers; when none cancels, the navigation
        /// completes on the UI thread, unless another one has started meanwhile and replaces it.
        /// </summary>
        bool Start(Uri source, NavigationMode mode)
        {
            var args = new NavigatingCancelEventArgs(source, mode);
            var page = Content as Page;
            if (page != null)
                page.NavigatingFrom(args);
            if (!args.Cancel && Navigating != null)
                Navigating(NavigationService, args);
            if (args.Cancel)
                return false;
            Source = source;
            int started = ++_started;
            Dispatcher.BeginInvoke(() =>
            {
                if (started == _started)
                    Complete(source, mode);
            });
            return true;
        }

        void Complete(Uri source, NavigationMode mode)
        {
            object content;
            var mapped = UriMapper == null ? source : UriMapper.MapUri(source);
            if (mode == NavigationMode.Back)
            {
                content = _backStack[_backStack.Count - 1].Content;
                _backStack.RemoveAt(_backStack.Count - 1);
            }
            else
            {
                var pageType = Markup.XamlLoader.ClassOf(mapped);
                if (pageType == null)
                {
                    var failed = new NavigationFailedEventArgs(source, new InvalidOperationException("No page for " + mapped));
                    if (NavigationFailed != null)
                        NavigationFailed(this, failed);
                    if (!failed.Handled)
                        throw failed.Exception;
                    return;
                }
                content = Activator.CreateInstance(pageType);
                if (CurrentSource != null)
                    _backStack.Add(new JournalEntry(CurrentSource, Content));
            }

            var oldPage = Content as Page;
            var newPage = content as Page;
            if (newPage != null)
            {
                newPage.NavigationService = NavigationService;
                newPage.NavigationContext = new NavigationContext(QueryString(mapped));
            }
            Content = content;
            CurrentSource = source;
            var args = new NavigationEventArgs(source, content, mode);
            if (oldPage != null)
                oldPage.NavigatedFrom(args);
            if (Navigated != null)
                Navigated(NavigationService, args);
            if (newPage != null)
                newPage.NavigatedTo(args);
        }

        /// <summary>
        /// The user leaves the app for the outside (app://external/): the page and the Navigated
        /// handlers hear it, as on the phone.
        /// </summary>
        internal void Deactivate()
        {
            var args = new NavigationEventArgs(new Uri("app://external/"), null, NavigationMode.New);
            var page = Content as Page;
            if (page != null)
                page.NavigatedFrom(args);
            if (Navigated != null)
                Navigated(NavigationService, args);
        }

        /// <summary>
        /// The user comes back to the app: its page is shown again, as after going back to it (or,
        /// for a relaunch, after a Reset).
        /// </summary>
        internal void Activate(NavigationMode mode = NavigationMode.Back)
        {
            var args = new NavigationEventArgs(CurrentSource, Content, mode);
            if (Navigated != null)
                Navigated(NavigationService, args);
            var page = Content as Page;
            if (page != null)
                page.NavigatedTo(args);
        }

        /// <summary>
        /// The phone starts the kept app again at the address (a tile, a Media Hub entry): the page
        /// shown hears a Reset navigation, kept with nothing pushed, then the address is navigated
        /// to as New, which the Navigating handlers may cancel.
        /// </summary>
        internal void Relaunch(Uri source)
        {
            if (Navigating != null)
                Navigating(NavigationService, new NavigatingCancelEventArgs(CurrentSource, NavigationMode.Reset));
            Activate(NavigationMode.Reset);
            Navigate(source);
        }

        /// <summary>
        /// The decoded name=value pairs after the address's '?'.
        /// </summary>
        static IDictionary<string, string> QueryString(Uri uri)
        {
            var query = new Dictionary<string, string>();
            string text = uri.OriginalString;
            int mark = text.IndexOf('?');
            if (mark < 0)
                return query;
            foreach (var pair in text.Substring(mark + 1).Split('&').Where(p => p.Length > 0))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                query[Uri.UnescapeDataString(name)] = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            return query;
        }
    }
}
