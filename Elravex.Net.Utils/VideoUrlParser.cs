/*
 * Turns web page URLs into video URLs through a single VideoUrlParserBrowser, serving results from
 * an in-memory cache and queueing the rest. Callers queue a page URL with a callback and a
 * context, and the browser parses the task at the front of the list one page at a time. Its
 * success or failure event answers and removes every task for that URL and caches a success. It
 * then starts the next task, or closes the browser when none remain. Task-list changes take the
 * static _lockobj, the browser is created through the UI dispatcher, and Close empties the queue
 * and drops the singleton.
 */
using Elravex.Common;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elravex.Net.Utils
{
    public class VideoUrlParser
    {
        #region Consts
        public const int kDefaultCacheUrlInterval = 30; //Open Page And Parse Video Url 缓存时间为30分钟
        #endregion

        #region Fields

        private static VideoUrlParser _instance = null;
        private VideoUrlParserBrowser _videoUrlParserBrowser;
        /// <summary>
        /// Pending tasks, with index 0 the next one handed to the browser. A task stays in the list
        /// while its page is being parsed.
        /// </summary>
        private List<ParserTask> _tasks;

        #endregion

        #region Properties

        /// <summary>
        /// Double-checked creation under _lockobj. Close sets _instance back to null, so a later
        /// call builds a new parser with an empty queue and cache.
        /// </summary>
        public static VideoUrlParser Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockobj)
                    {
                        if (_instance == null)
                        {
                            _instance = new VideoUrlParser();
                        }
                    }
                }
                return _instance;
            }
        }


        #endregion

        #region Privates

        private class VideoUrlInfo
        {
            public string SourceUrl { get; set; }
            public string PageUrl { get; set; }
            public string VideoUrl { get; set; }
            public string Title { get; set; }
        }

        private class ParserTask
        {
            public string PageUrl { get; set; }
            public object Context { get; set; }
            /// <summary>
            /// Held weakly so a queued task doesn't keep its callback alive; a callback that has
            /// been collected is skipped when the result arrives.
            /// </summary>
            public WeakReference Callback { get; set; }
        }

        private ThreadSafeMemCache<string, VideoUrlInfo> _memCache = new ThreadSafeMemCache<string, VideoUrlInfo>();

        private static object _lockobj = new object();
        #endregion

        #region Constructor

        public VideoUrlParser()
        {
            _tasks = new List<ParserTask>();
        }

        #endregion

        #region API

        public void Queue(string pageUrl, IVideoUrlParsedCallback callback, object context)
        {
            if (String.IsNullOrEmpty(pageUrl) || (!pageUrl.StartsWith("http://") && !pageUrl.StartsWith("https://")))
                throw new ArgumentException("pageUrl");
            if (callback == null)
                throw new ArgumentNullException("callback");
            Queue(pageUrl, callback, context, false);
        }


        public void Queue(string pageUrl, IVideoUrlParsedCallback callback, object context, bool topOrAppend)
        {
            if (String.IsNullOrEmpty(pageUrl))
                throw new ArgumentException("pageUrls");
            if (callback == null)
                throw new ArgumentNullException("callback");
            lock (_lockobj)
            {
                // A cache hit calls back at once and queues nothing; an expired entry is no hit.
                var item = _memCache.GetCache(pageUrl);
                if (item != null)
                {
                    Elravex.Utils.Singleton<Elravex.Utils.Log>.Instance.WriteLog("-- get parser result from cache {0}", pageUrl);
                    if (callback != null)
                        callback.ParsedSuccess(item.SourceUrl, item.Title, item.VideoUrl, item.PageUrl, context);
                    return;
                }

                // A task counts as the same only if callback, page URL and context all match, so
                // one callback can own several tasks for different URLs or contexts.
                ParserTask task = _tasks.FirstOrDefault(t => t.Callback.Target == callback && t.PageUrl == pageUrl && t.Context == context);
                // Both a repeated task and a new one go to the front, so the latest request is
                // parsed next once the browser is free.
                if (task != null)
                {
                    if (_tasks[0] != task)
                    {
                        _tasks.Remove(task);
                        _tasks.Insert(0, task);
                    }
                }
                else
                {
                    task = new ParserTask()
                    {
                        PageUrl = pageUrl,
                        Callback = new WeakReference(callback),
                        Context = context
                    };
                    _tasks.Insert(0, task);
                }
                // True interrupts the page being parsed with Reset and starts the front task at
                // once. False lets the current parse finish and only starts a browser if none
                // exists.
                if (topOrAppend)
                {
                    if (_videoUrlParserBrowser != null)
                    {
                        _videoUrlParserBrowser.Reset();
                        ParseNext();
                    }
                    else
                    {
                        StartParser();
                    }
                }
                else if (_videoUrlParserBrowser == null)
                {
                    StartParser();
                }
            }
        }

        public void QueueToTop(string pageUrl, IVideoUrlParsedCallback callback, object context)
        {
            if (String.IsNullOrEmpty(pageUrl) || (!pageUrl.StartsWith("http://") && !pageUrl.StartsWith("https://")))
                throw new ArgumentException("pageUrl");
            if (callback == null)
                throw new ArgumentNullException("callback");
            Queue(pageUrl, callback, context, true);
        }

        /// <summary>
        /// Removes only the first task whose callback matches. Whenever the list is then empty,
        /// even if nothing was removed, Close tears down the browser and the singleton.
        /// </summary>
        public void Cancel(IVideoUrlParsedCallback callback)
        {
            if (callback == null)
                throw new ArgumentNullException("callback");

            lock (_lockobj)
            {
                ParserTask task = _tasks.FirstOrDefault(t => t.Callback.Target == callback);
                if (task != null)
                {
                    _tasks.Remove(task);
                }
                if (_tasks.Count == 0)
                {
                    Close();
                }
            }
        }

        #endregion

        #region Implement

        private void StartParser()
        {
            // The browser is created on the UI dispatcher. The null check is repeated inside
            // because several StartParser calls can be posted before the first one runs.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (_videoUrlParserBrowser == null)
                {
                    _videoUrlParserBrowser = new VideoUrlParserBrowser();
                    _videoUrlParserBrowser.VideoUrlParseSuccess += VideoUrlParserBrowser_VideoUrlParseSuccess;
                    _videoUrlParserBrowser.VideoUrlParseFailed += VideoUrlParserBrowser_VideoUrlParseFailed;
                    ParseNext();
                }
            });
        }

        private void ParseNext()
        {
            // A busy browser keeps its current page, and the event that ends that parse calls
            // ParseNext again.
            if (_videoUrlParserBrowser == null || _videoUrlParserBrowser.IsParsing)
                return;
            string nextUrl = null;
            lock (_lockobj)
            {
                if (_tasks.Count > 0)
                {
                    // The task is read but not removed; the success or failure handler removes it
                    // by matching its URL.
                    ParserTask nextTask = _tasks[0];
                    nextUrl = nextTask.PageUrl;
                }
                if (nextUrl != null)
                {
                    _videoUrlParserBrowser.Parse(nextUrl);
                }
            }
        }


        void VideoUrlParserBrowser_VideoUrlParseSuccess(string sourceUrl, string title, string videoUrl, string pageUrl)
        {
            Elravex.Utils.Singleton<Elravex.Utils.Log>.Instance.WriteLog("VideoUrlParseSuccess: " + pageUrl);
            lock (_lockobj)
            {
                // The cache key is sourceUrl, and the entry expires kDefaultCacheUrlInterval
                // minutes from now, so a Queue for that same URL within 30 minutes is answered
                // from the cache.
                _memCache.SetCache(sourceUrl, new VideoUrlInfo()
                {
                    SourceUrl = sourceUrl,
                    Title = title,
                    VideoUrl = videoUrl,
                    PageUrl = pageUrl
                }, DateTime.Now + TimeSpan.FromMinutes(kDefaultCacheUrlInterval));
                Elravex.Utils.Singleton<Elravex.Utils.Log>.Instance.WriteLog("-- set parser result to cache {0}", sourceUrl);
                // Walking backwards keeps RemoveAt from skipping entries. Every task with this
                // URL, whatever its callback or context, gets the result and is removed.
                for (int i = _tasks.Count - 1; i >= 0; i--)
                {
                    ParserTask task = _tasks[i];
                    if (task.PageUrl == sourceUrl)
                    {
                        if (task.Callback != null)
                        {
                            var callback = task.Callback.Target as IVideoUrlParsedCallback;
                            if (callback != null)
                                callback.ParsedSuccess(sourceUrl, title, videoUrl, pageUrl, task.Context);
                        }
                        _tasks.RemoveAt(i);
                    }
                }
                // With no tasks left the browser is closed and dropped, so the next Queue goes
                // through StartParser again.
                if (_tasks.Count == 0)
                {
                    if (_videoUrlParserBrowser != null)
                    {
                        _videoUrlParserBrowser.Close();
                        _videoUrlParserBrowser = null;
                    }
                }
                else
                {
                    ParseNext();
                }
            }
        }

        void VideoUrlParserBrowser_VideoUrlParseFailed(string sourceUrl, string errorMessage)
        {
            Elravex.Utils.Singleton<Elravex.Utils.Log>.Instance.WriteLog("VideoUrlParseFailed: " + sourceUrl);
            lock (_lockobj)
            {
                // Failures are not cached, so the same URL queued again is parsed again.
                for (int i = _tasks.Count - 1; i >= 0; i--)
                {
                    ParserTask task = _tasks[i];
                    if (task.PageUrl == sourceUrl)
                    {
                        if (task.Callback != null)
                        {
                            var callback = task.Callback.Target as IVideoUrlParsedCallback;
                            if (callback != null)
                                callback.ParsedFailed(sourceUrl, task.Context);
                        }
                        _tasks.RemoveAt(i);
                    }
                }
                if (_tasks.Count == 0)
                {
                    if (_videoUrlParserBrowser != null)
                    {
                        _videoUrlParserBrowser.Close();
                        _videoUrlParserBrowser = null;
                    }
                }
                else
                {
                    ParseNext();
                }
            }
        }

        /// <summary>
        /// Clears every task without calling its callback, closes the browser and resets the
        /// singleton, so the next Instance call creates a fresh parser.
        /// </summary>
        public void Close()
        {
            Singleton<Log>.Instance.WriteLog("VideoUrlParser Close");
            lock (_lockobj)
            {
                _tasks.Clear();
                if (_videoUrlParserBrowser != null)
                {
                    _videoUrlParserBrowser.Close();
                    _videoUrlParserBrowser = null;
                }
                _instance = null;
            }
        }

        #endregion

    }
}
