/*
 * Drives a WebBrowser control to load a page, inject a remote parser script and extract a playable
 * video URL, then raises success, failure or title events. Parse resets state and navigates on the
 * UI dispatcher. Navigating records the URI and start time, re-issuing the request with a
 * User-Agent header when one is set, and Navigated starts two timers. The half-second inject timer
 * retries until the script tag and version variable go in, while the poll timer queries the page
 * until a URL turns up or TimeoutSeconds passes. Page script can also push a result through
 * ScriptNotify, and each reported outcome calls Reset before its event is raised.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

using Microsoft.Phone.Controls;

using Elravex.Utils;

namespace Elravex.Net.Utils
{
    public class VideoUrlParserBrowser
    {
        private const string USERAGENT = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:15.0) Gecko/20120427 Firefox/15.0a1";

        public event VideoUrlParseSuccessEventHandler VideoUrlParseSuccess;

        public event VideoUrlParseFailedEventHandler VideoUrlParseFailed;

        public event VideoUrlParseTitleSuccessEventHandler VideoUrlParseTitleSuccess;

        private WebBrowser _browser;
        /// <summary>
        /// URI of the navigation in progress: Navigating sets it, while Navigated and Reset clear
        /// it, and NavigationFailed ignores failures while it is null.
        /// </summary>
        private Uri _currentUri;
        /// <summary>
        /// URL handed to Parse and reported in the title, failure and success events; Reset clears
        /// it, so callers read it before calling Reset.
        /// </summary>
        private string _currentPageUrl;
        private DispatcherTimer _lookForVideoTimer;
        private DispatcherTimer _injectJsTimer;
        /// <summary>
        /// Set whenever a navigation starts; the polling timeout counts from here.
        /// </summary>
        private DateTime _parseStartTime;

        /// <summary>
        /// When non-empty, every new navigation is cancelled and re-issued with this value as a
        /// User-Agent header.
        /// </summary>
        public string UserAgent { get; set; }

        public bool IsParsing { get; set; }

        /// <summary>
        /// Seconds after a navigation starts before polling gives up and raises a failure with
        /// reason "timeout".
        /// </summary>
        public int TimeoutSeconds { get; set; }

        /// <summary>
        /// Never assigned in this class, so it stays 0 and the poll timer falls back to one second.
        /// </summary>
        private int CheckVideoUrlSeconds { get; set; }

        /// <summary>
        /// Leaves the browser unset; Parse creates and hooks one on first use.
        /// </summary>
        public VideoUrlParserBrowser()
        {
            this.TimeoutSeconds = 30;
        }

        /// <summary>
        /// Hooks the given browser's events now; a null browser behaves like the parameterless
        /// constructor.
        /// </summary>
        public VideoUrlParserBrowser(WebBrowser browser)
        {
            _browser = browser;

            if (_browser != null)
            {
                _browser.Navigating += WBBrowser_Navigating;
                _browser.Navigated += WBBrowser_Navigated;
                _browser.NavigationFailed += WBBrowser_NavigationFailed;
                _browser.ScriptNotify += WBBrowser_ScriptNotify;
                // InvokeScript and the page's notify messages both depend on script being enabled.
                _browser.IsScriptEnabled = true;
            }

            this.TimeoutSeconds = 30;
        }

        /// <summary>
        /// Queues the work on the UI dispatcher, where the WebBrowser must be used, so this returns
        /// before navigation starts.
        /// </summary>
        public void Parse(string pageUrl)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // Stops timers left from an earlier page so they can't fire against the new one.
                this.Reset();

                if (null == _browser)
                {
                    _browser = new WebBrowser();
                    _browser.Navigating += WBBrowser_Navigating;
                    _browser.Navigated += WBBrowser_Navigated;
                    _browser.NavigationFailed += WBBrowser_NavigationFailed;
                    _browser.ScriptNotify += WBBrowser_ScriptNotify;
                    _browser.IsScriptEnabled = true;

                    // Stored before navigating so the later events can report it.
                    this._currentPageUrl = pageUrl;
                    _browser.Navigate(new Uri(pageUrl));
                }
                else
                {
                    if (_currentUri == null || _currentUri.OriginalString != pageUrl)
                    {
                        this._currentPageUrl = pageUrl;
                        _browser.Navigate(new Uri(pageUrl));
                    }
                }
            });
        }

        private void WBBrowser_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("WBBrowser_NavigationFailed " + this._currentPageUrl);

            // Null once Navigated has run or after Reset, so late failures for a finished or
            // abandoned page are dropped.
            if (this._currentUri == null)
            {
                return;
            }

            // Read before Reset, which clears it.
            string url = this._currentUri.OriginalString;
            this.Reset();

            if (this.VideoUrlParseFailed != null)
            {
                // The reason is the exception message, or null when there is no exception.
                this.VideoUrlParseFailed(url, e.Exception == null ? null : e.Exception.Message);
            }
        }

        private void WBBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("WBBrowser_Navigated " + this._currentPageUrl);

            // Polling timeout still counts from Navigating, not from here.
            this.StartInjectJsTimer();
            this.StartCheckVideoTimer();

            // Clearing the URI lets a later navigation to the same address pass the Navigating
            // guard, and makes NavigationFailed ignore this page from now on.
            this._currentUri = null;
        }

        private void WBBrowser_Navigating(object sender, NavigatingEventArgs e)
        {
            // Events for the URI already being handled are left alone, such as the re-issued
            // request below once _currentUri holds it, so it isn't cancelled again.
            if (this._currentUri != e.Uri)
            {
                Singleton<Log>.Instance.WriteLog("WBBrowser_Navigating " + e.Uri.OriginalString);

                if (!string.IsNullOrEmpty(this.UserAgent))
                {
                    // Cancels the plain request; it is sent again with the header further down.
                    e.Cancel = true;
                }

                // A new page restarts injection and polling from scratch once Navigated fires.
                if (this._injectJsTimer != null)
                {
                    this._injectJsTimer.Stop();
                    this._injectJsTimer = null;
                }

                if (this._lookForVideoTimer != null)
                {
                    this._lookForVideoTimer.Stop();
                    this._lookForVideoTimer = null;
                }

                if (!string.IsNullOrEmpty(this.UserAgent))
                {
                    _browser.Navigate(e.Uri, null, "User-Agent: " + UserAgent);
                }

                // Any new navigation, including one the page starts itself, restarts the timeout
                // clock.
                this.IsParsing = true;
                this._currentUri = e.Uri;
                this._parseStartTime = DateTime.Now;
            }
        }

        private void WBBrowser_ScriptNotify(object sender, NotifyEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("WBBrowser_ScriptNotify: " + e.Value);

            string text = e.Value;
            // Without a success subscriber the message is dropped and polling keeps going.
            if (this.VideoUrlParseSuccess == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            if (text.StartsWith("videourl://"))
            {
                string content = text.Substring("videourl://".Length);
                if (content.Length > 0)
                {
                    string[] values = content.Split(new string[] { "#####" }, StringSplitOptions.None);
                    if (values.Length < 3)
                    {
                        return;
                    }

                    // Stops polling before the event, so no second result or timeout follows.
                    this.Reset();
                    string sourceUrl = values[0];
                    string pageUrl = values[1];
                    string title = values[2].Trim();
                    // The page goes in as sourceUrl and pageUrl and the video as videoUrl, in the
                    // order of the DOM path.
                    this.VideoUrlParseSuccess(pageUrl, title, sourceUrl, pageUrl);
                }
            }
        }

        private void StartInjectJsTimer()
        {
            // Created only when none exists; Navigating and Reset null it, so each page gets one.
            if (this._injectJsTimer == null)
            {
                this._injectJsTimer = new DispatcherTimer();
                this._injectJsTimer.Interval = TimeSpan.FromSeconds(0.5);
                this._injectJsTimer.Tick += InjectJs_Tick;

                this._injectJsTimer.Start();
            }
        }

        /// <summary>
        /// Posted to the dispatcher and retried every half second until one pass injects without an
        /// exception, which then stops this timer; exceptions are swallowed and the next tick tries
        /// again.
        /// </summary>
        private void InjectJs_Tick(object sender, EventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    if (this._browser != null)
                    {
                        this._browser.IsScriptEnabled = true;

                        // The random query value makes each load a distinct URL so a cached copy
                        // of the parser script isn't reused.
                        this._browser.InvokeScript("eval", "var s=document.createElement('script');s.src='" + AppSetting.Instance.VideoParserScriptUrl + "?r=' + Math.random();document.body.appendChild(s);");
                        // Exposes the app version to page script as __v.
                        this._browser.InvokeScript("eval", "var __v='" + AppManifest.Version + "'");

                        if (this.VideoUrlParseTitleSuccess != null)
                        {
                            // Reported against the URL given to Parse, and only when non-empty.
                            string title = this._browser.InvokeScript("eval", "document.title") as string;
                            if (!string.IsNullOrEmpty(title))
                            {
                                this.VideoUrlParseTitleSuccess(this._currentPageUrl, title);
                            }
                        }

                        if (this._injectJsTimer != null)
                        {
                            this._injectJsTimer.Stop();
                            this._injectJsTimer = null;
                        }
                    }
                }
                catch
                {
                }
            });
        }

        private void StartCheckVideoTimer()
        {
            if (this._lookForVideoTimer == null)
            {
                this._lookForVideoTimer = new DispatcherTimer();
                this._lookForVideoTimer.Interval = TimeSpan.FromSeconds(this.CheckVideoUrlSeconds > 0 ? this.CheckVideoUrlSeconds : 1);
                this._lookForVideoTimer.Tick += LookForVideoTimer_Tick;
                this._lookForVideoTimer.Start();
            }
        }

        private void LookForVideoTimer_Tick(object sender, EventArgs e)
        {
            this.LookForVideo();
        }

        /// <summary>
        /// Asks the page for a video URL and raises success on a non-empty string; otherwise it
        /// raises a timeout failure once TimeoutSeconds have passed since Navigating.
        /// </summary>
        private void LookForVideo()
        {
            bool succeed = false;
            try
            {
                if (this._browser == null)
                {
                    return;
                }
                this._browser.IsScriptEnabled = true;

                // Finds nothing until the injected script defines __getPageInfor; it then uses
                // window.__videoUrl, falling back to the first video element's first source, or
                // the video's own src, unless that equals the page address.
                string js = @"
function __media_url() {
    var result = '';
    if(typeof __getPageInfor != 'undefined') {
        try {
            __getPageInfor();
            result = window.__videoUrl;
        }
        catch(e) {
        }
        if(result == '') {
            var videos = document.getElementsByTagName('video');
            if(videos.length > 0) {
                var sources = document.getElementsByTagName('video')[0].getElementsByTagName('source');
                if(sources.length > 0) { 
                    if(sources[0].src != document.location.href) {
                        result = sources[0].src;
                    }
                }
                else if(videos[0].src != document.location.href){
                    result = videos[0].src;
                }
            }
        }
    }
    return result;
}
__media_url();";

                object obj = this._browser.InvokeScript("eval", js);
                if (obj != null && (obj is string) && ((string)obj).Length > 0)
                {
                    Singleton<Log>.Instance.WriteLog("LookForVideo => " + obj);
                    string videoUrl = (string)obj;
                    // Captured before Reset, which clears it.
                    string pageUrl = _currentPageUrl;
                    this.Reset();
                    // Page-set __title and __pageUrl take priority over document.title and the
                    // location, read from the still-loaded page after Reset.
                    string title = this._browser.InvokeScript("eval", "window.__title && window.__title.length > 0 ? window.__title : document.title") as string;
                    string __pageUrl = this._browser.InvokeScript("eval", "window.__pageUrl && window.__pageUrl.length > 0 ? window.__pageUrl : document.location.href") as string;
                    if (this.VideoUrlParseSuccess != null)
                    {
                        // Arguments are the URL given to Parse, the title, the found video URL and
                        // the page-reported URL.
                        this.VideoUrlParseSuccess(pageUrl, title, videoUrl, __pageUrl);
                    }

                    succeed = true;
                }
            }
            catch
            {
            }

            if (!succeed)
            {
                // With TimeoutSeconds 30 and one-second ticks, the first tick more than 30 seconds
                // after Navigating, around the 31st, raises failure "timeout".
                if (DateTime.Now.Subtract(this._parseStartTime).TotalSeconds > this.TimeoutSeconds)
                {
                    Singleton<Log>.Instance.WriteLog("LookForVideo timeout " + this._currentPageUrl);
                    string url = this._currentPageUrl;
                    this.Reset();

                    if (this.VideoUrlParseFailed != null)
                    {
                        this.VideoUrlParseFailed(url, "timeout");
                    }
                }
            }
        }

        /// <summary>
        /// Stops both timers and clears the per-parse state, while the browser keeps its page and
        /// its handlers.
        /// </summary>
        public void Reset()
        {
            Singleton<Log>.Instance.WriteLog("Reset " + this._currentPageUrl);

            if (this._lookForVideoTimer != null)
            {
                this._lookForVideoTimer.Stop();
                this._lookForVideoTimer = null;
            }
            if (this._injectJsTimer != null)
            {
                this._injectJsTimer.Stop();
                this._injectJsTimer = null;
            }

            this._currentUri = null;
            this._currentPageUrl = null;
            // At MinValue, any poll before the next Navigating would count as timed out at once.
            this._parseStartTime = DateTime.MinValue;
            this.IsParsing = false;
        }

        /// <summary>
        /// Lets go of the browser, and of its events, so a browser that lives on stops calling here.
        /// </summary>
        public void Close()
        {
            // Stops the timers before the browser is dropped.
            this.Reset();
            if (_browser != null)
            {
                _browser.Navigating -= WBBrowser_Navigating;
                _browser.Navigated -= WBBrowser_Navigated;
                _browser.NavigationFailed -= WBBrowser_NavigationFailed;
                _browser.ScriptNotify -= WBBrowser_ScriptNotify;
            }
            this._browser = null;
        }
    }
}
