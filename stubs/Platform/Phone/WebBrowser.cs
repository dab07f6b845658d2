// Stand-in for the phone's browser control (Microsoft.Phone.Controls.WebBrowser), over AngleSharp
// and AngleSharp.Js: a page is fetched (a relative address: a page of the app's install folder) and
// its scripts run off the UI thread, on one script thread that every browser shares; the control's
// events are raised on the UI dispatcher. The pages shown before are kept for going back (a page
// loaded again is not one more); the cookies pages set are kept for the run, shared by every browser.
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Navigation;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Js;
using AngleSharp.Scripting;
using Jint;

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    public class NotifyEventArgs : EventArgs
    {
        internal NotifyEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class WebBrowser : Control
    {
        static readonly IEventLoop ScriptThread = new JsEventLoop();
        static readonly HttpClient Http = new HttpClient();
        static readonly AngleSharp.Io.MemoryCookieProvider Cookies = new AngleSharp.Io.MemoryCookieProvider();

        int _navigation;
        int _backNavigation;
        IDocument _document;
        Uri _source;
        readonly System.Collections.Generic.List<Uri> _back = new System.Collections.Generic.List<Uri>();

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;
        public event EventHandler<NavigationEventArgs> LoadCompleted;
        public event EventHandler<NotifyEventArgs> ScriptNotify;

        /// <summary>
        /// Whether pages loaded from now on run scripts and take InvokeScript.
        /// </summary>
        public bool IsScriptEnabled { get; set; }

        /// <summary>
        /// The address of the page shown; setting it navigates there.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set { Navigate(value); }
        }

        public void Navigate(Uri uri)
        {
            Navigate(uri, null, null);
        }

        public bool CanGoBack
        {
            get { return _back.Count > 0; }
        }

        /// <summary>
        /// Navigates to the page shown before the current one, which is not kept for going back.
        /// </summary>
        public void GoBack()
        {
            var uri = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            Navigate(uri);
            _backNavigation = _navigation;
        }

        /// <summary>
        /// Raises Navigating on the UI thread; unless a handler cancels it or a later navigation
        /// takes its place, the page is fetched (posted when postData is given, with the
        /// "Name: value" lines of additionalHeaders) and loaded off the UI thread.
        /// </summary>
        public void Navigate(Uri uri, byte[] postData, string additionalHeaders)
        {
            int navigation = Interlocked.Increment(ref _navigation);
            Dispatcher.BeginInvoke(() =>
            {
                var e = new NavigatingEventArgs(uri);
                if (Navigating != null)
                    Navigating(this, e);
                if (!e.Cancel && navigation == _navigation)
                    Task.Run(() => LoadAsync(uri, postData, additionalHeaders, navigation));
            });
        }

        async Task LoadAsync(Uri uri, byte[] postData, string additionalHeaders, int navigation)
        {
            IDocument document;
            try
            {
                document = uri.IsAbsoluteUri ? await FetchAsync(uri, postData, additionalHeaders, navigation)
                    : await Open(File.OpenRead(Path.Combine(AppContext.BaseDirectory, uri.OriginalString.TrimStart('/'))), null, System.Net.HttpStatusCode.OK, "text/html", navigation);
            }
            catch (Exception ex)
            {
                Raise(navigation, () => NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(uri, ex)));
                return;
            }
            var reached = uri.IsAbsoluteUri ? new Uri(document.Url) : uri;
            Raise(navigation, () =>
            {
                _document = document;
                if (_source != null && navigation != _backNavigation && _source != reached)
                    _back.Add(_source);
                _source = reached;
                if (Navigated != null)
                    Navigated(this, new NavigationEventArgs(reached));
            });
            await document.WaitUntilAvailable();
            Raise(navigation, () => LoadCompleted?.Invoke(this, new NavigationEventArgs(reached)));
        }

        async Task<IDocument> FetchAsync(Uri uri, byte[] postData, string additionalHeaders, int navigation)
        {
            var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, uri);
            if (postData != null)
                request.Content = new ByteArrayContent(postData);
            foreach (var line in (additionalHeaders ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && !request.Headers.TryAddWithoutValidation(line.Substring(0, colon), line.Substring(colon + 1).Trim()) && request.Content != null)
                    request.Content.Headers.TryAddWithoutValidation(line.Substring(0, colon), line.Substring(colon + 1).Trim());
            }
            using (var response = await Http.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                var content = new MemoryStream(await response.Content.ReadAsByteArrayAsync());
                return await Open(content, response.RequestMessage.RequestUri.AbsoluteUri, response.StatusCode,
                    response.Content.Headers.ContentType == null ? "text/html" : response.Content.Headers.ContentType.ToString(), navigation);
            }
        }

        /// <summary>
        /// Loads a page's content as a document of its address (none for a page of the app),
        /// running its scripts when they are enabled.
        /// </summary>
        Task<IDocument> Open(Stream content, string address, System.Net.HttpStatusCode status, string contentType, int navigation)
        {
            var config = Configuration.Default.With(Cookies)
                .WithDefaultLoader(new AngleSharp.Io.LoaderOptions { IsResourceLoadingEnabled = true })
                .WithEventLoop(ScriptThread);
            var context = BrowsingContext.New(IsScriptEnabled ? config.WithJs() : config);
            var scripting = context.GetService<JsScriptingService>();
            if (scripting != null)
                scripting.External["external"] = new External(this, navigation);
            return context.OpenAsync(r => (address == null ? r.Content(content, true) : r.Content(content, true).Address(address)).Status(status).Header("Content-Type", contentType));
        }

        /// <summary>
        /// Raises an event of the given navigation on the UI thread, unless a later one took its
        /// place.
        /// </summary>
        void Raise(int navigation, Action raise)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (navigation == _navigation)
                    raise();
            });
        }

        /// <summary>
        /// Calls the page's global function scriptName with args ("eval" evaluates args[0]) on the
        /// script thread, and returns its value as text; null for undefined or null.
        /// </summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            var document = _document;
            var scripting = document == null ? null : document.Context.GetService<JsScriptingService>();
            if (scripting == null)
                throw new InvalidOperationException("The page shown takes no scripts.");
            var value = ScriptThread.EnqueueAsync(_ => scripting.GetOrCreateJint(document).Invoke(scriptName, args), TaskPriority.Critical).GetAwaiter().GetResult();
            return value.IsNull() || value.IsUndefined() ? null : value.ToString();
        }

        /// <summary>
        /// What a page sees as window.external.
        /// </summary>
        public sealed class External
        {
            readonly WebBrowser _browser;
            readonly int _navigation;

            internal External(WebBrowser browser, int navigation)
            {
                _browser = browser;
                _navigation = navigation;
            }

            public void Notify(string value)
            {
                _browser.Raise(_navigation, () => _browser.ScriptNotify?.Invoke(_browser, new NotifyEventArgs(value)));
            }
        }
    }
}
