// Stand-in for the phone's browser control (Microsoft.Phone.Controls.WebBrowser), over AngleSharp
// and AngleSharp.Js: a page is fetched and its scripts run off the UI thread, on one script thread
// that every browser shares; the control's events are raised on the UI dispatcher.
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

        int _navigation;
        IDocument _document;
        Uri _source;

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
                    var config = Configuration.Default
                        .WithDefaultLoader(new AngleSharp.Io.LoaderOptions { IsResourceLoadingEnabled = true })
                        .WithEventLoop(ScriptThread);
                    var context = BrowsingContext.New(IsScriptEnabled ? config.WithJs() : config);
                    var scripting = context.GetService<JsScriptingService>();
                    if (scripting != null)
                        scripting.External["external"] = new External(this, navigation);
                    document = await context.OpenAsync(r => r.Content(content, true)
                        .Address(response.RequestMessage.RequestUri.AbsoluteUri)
                        .Status(response.StatusCode)
                        .Header("Content-Type", response.Content.Headers.ContentType == null ? "text/html" : response.Content.Headers.ContentType.ToString()));
                }
            }
            catch (Exception ex)
            {
                Raise(navigation, () => NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(uri, ex)));
                return;
            }
            var reached = new Uri(document.Url);
            Raise(navigation, () =>
            {
                _document = document;
                _source = reached;
                if (Navigated != null)
                    Navigated(this, new NavigationEventArgs(reached));
            });
            await document.WaitUntilAvailable();
            Raise(navigation, () => LoadCompleted?.Invoke(this, new NavigationEventArgs(reached)));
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
