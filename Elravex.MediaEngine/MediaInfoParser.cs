/*
 * Queues media sources for parsing and works through them on background worker threads. AddJob
 * enqueues under syncQueueObj, and runJob dequeues under the same lock. For each job, runJob opens
 * the source with the native MediaInfo reader and fills in the duration, a thumbnail and the
 * metadata, then raises the job's completion or error event. Start and Stop are chained through
 * Control, so they run in call order; Stop clears mJobRunning, and that ends every worker loop.
 * GetImage turns raw pixel bytes into a JPEG file and returns its path, and runJob calls it on the
 * UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elravex.Utils;
using Elravex.MediaEngine.Utils;
using System.IO;
using Elravex.MediaEngine.Interface;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Elravex.AVEngine;
using Elravex.MediaEngine.Primitives;

namespace Elravex.MediaEngine
{
    /// <summary>
    /// Error is null when the one-argument constructor is used, which is how completion events are
    /// raised.
    /// </summary>
    public class MediaParserEventArg : RoutedEventArgs
    {
        public IMediaSource Source { get; internal set; }
        public Exception Error { get; internal set; }
        public MediaParserEventArg(IMediaSource source) { this.Source = source; }
        public MediaParserEventArg(IMediaSource source, Exception error)
        {
            Source = source;
            Error = error;
        }
    }

    /// <summary>
    /// Both events are raised from the parser worker thread, so handlers run on that thread and not
    /// on the UI thread.
    /// </summary>
    public class ParserJob
    {
        public event EventHandler<MediaParserEventArg> ParserComplete;
        public event EventHandler<MediaParserEventArg> ParserError;
        public IMediaSource Source { get; set; }
        public ParserJob(IMediaSource source)
        {
            this.Source = source;
        }

        internal void RaiseCompleteEvent(object sender)
        {
            // With no subscribers, raising the event does nothing.
            if (ParserComplete != null)
                ParserComplete(sender, new MediaParserEventArg(Source));
        }
        internal void RaiseErrorEvent(object sender, Exception ex)
        {
            if (ParserError != null)
                ParserError(sender, new MediaParserEventArg(Source, ex));
        }
    }


    public class MediaInfoParser : Singleton<MediaInfoParser>
    {
        /// <summary>
        /// With one worker, jobs are handled one at a time in the order they were added.
        /// </summary>
        const int DefaultParserThreadCount = 1;
        /// <summary>
        /// Only Control actions write this flag, and those actions run one after another.
        /// </summary>
        bool _isRunning;
        public bool IsRunning { get { return _isRunning; } }

        private Queue<ParserJob> mJobQueue = new Queue<ParserJob>();
        private object syncQueueObj = new object();
        private List<Thread> mWorkThreads = new List<Thread>();
        /// <summary>
        /// Each worker's loop condition; once Stop clears it, workers exit after their current
        /// iteration.
        /// </summary>
        bool mJobRunning = true;
        /// <summary>
        /// Tail of the Start/Stop chain; it begins completed, so the first queued action runs at
        /// once.
        /// </summary>
        private Task mControl = Task.CompletedTask;

        public MediaInfoParser()
        {

        }

        public void Start()
        {
            Control(() =>
            {
                // A Start while already running is ignored, so no extra threads are created.
                if (_isRunning) return;
                _isRunning = true;
                mJobRunning = true;
                lock (mWorkThreads)
                {
                    for (int i = 0; i < DefaultParserThreadCount; i++)
                    {
                        // New Thread objects are made on each Start because a finished thread
                        // cannot be started again; Stop empties this list.
                        mWorkThreads.Add(new Thread(runJob));
                    }
                    foreach (var thread in mWorkThreads)
                    {
                        thread.Start();
                    }
                }
            });
        }

        public void Stop()
        {
            Control(() =>
            {
                if (!_isRunning) return;
                mJobRunning = false;
                lock (mWorkThreads)
                {
                    foreach (var thread in mWorkThreads)
                    {
                        // A worker whose state is not Running, such as WaitSleepJoin during its
                        // sleeps, is not waited for here.
                        if (thread.ThreadState == ThreadState.Running)
                            thread.Join();
                    }
                    mWorkThreads.Clear();
                }
                _isRunning = false;
            });
        }

        /// <summary>
        /// Start and Stop run on pool tasks one after another, in the order they were called, so a
        /// Start called after a Stop finds the workers stopped and starts them again.
        /// </summary>
        private void Control(Action action)
        {
            // ContinueWith with default options runs the next action whatever the previous one
            // ended with, so a throwing action does not block later ones.
            lock (syncQueueObj)
                mControl = mControl.ContinueWith(_ => action(), TaskScheduler.Default);
        }

        /// <summary>
        /// Stop only schedules the stop, so pending jobs are dropped at once while workers may
        /// still be running.
        /// </summary>
        public void Destory()
        {
            Stop();
            mJobQueue.Clear();
        }

        public void AddJob(ParserJob job)
        {
            lock (syncQueueObj)
            {
                // Jobs added before Start wait in the queue until a worker runs.
                mJobQueue.Enqueue(job);
            }
        }


        /// <summary>
        /// Fits a 4:3 box inside the original size, then clamps each side to the maximum
        /// separately. Example: 1920x1080 gives height 1440, which exceeds 1080, so the box becomes
        /// 1440x1080 before clamping.
        /// </summary>
        public static Size GetTumbnailSize(double origWidth, double origHeight)
        {
            double newWidth = origWidth;
            double newHeight = newWidth * 3 / 4;
            if (newHeight > origHeight)
            {
                newHeight = origHeight;
                newWidth = newHeight * 4 / 3;
            }

            newWidth = newWidth > AppSetting.Instance.MaxThumbnailSize.Width ? AppSetting.Instance.MaxThumbnailSize.Width : newWidth;
            newHeight = newHeight > AppSetting.Instance.MaxThumbnailSize.Height ? AppSetting.Instance.MaxThumbnailSize.Height : newHeight;
            return new Size(newWidth, newHeight);
        }
        /// <summary>
        /// Returns the saved file path, or null when the bytes are null or any step throws; errors
        /// are logged. The bytes are copied straight into the int pixel array, which assumes four
        /// bytes per pixel.
        /// </summary>
        public static string GetImage(Byte[] rawImageBytes, int width, int height, string savePath = null, bool forceOrignalSize = false)
        {
            string result = null;
            if (rawImageBytes != null)
            {
                try
                {
                    WriteableBitmap bmoImg = new WriteableBitmap(width, height);
                    Buffer.BlockCopy(rawImageBytes, 0, bmoImg.Pixels, 0, rawImageBytes.Length);
                    string thumbSavePath = null;
                    if (string.IsNullOrEmpty(savePath))
                    {
                        // Without a save path, the file is named after the current tick count and
                        // placed in a subfolder named by its last digit, for example folder 7 for
                        // ticks ending in 7.
                        var time = DateTime.Now.Ticks.ToString();
                        var mFolder = Path.Combine(FileManager.Instance.ThumbnailFolder, time.Substring(time.Length - 1, 1));
                        if (!Directory.Exists(mFolder))
                            FileManager.createFolder(mFolder);
                        thumbSavePath = Path.Combine(mFolder, time + ".jpg");
                    }
                    else
                    {
                        thumbSavePath = savePath;
                    }
                    // FileMode.Create overwrites an existing file at that path.
                    var thumb = new FileStream(thumbSavePath, FileMode.Create);
                    Size tumbSize;
                    if (!forceOrignalSize)
                    {
                        tumbSize = GetTumbnailSize(width, height);
                    }
                    else
                    {
                        tumbSize = new Size(width, height);
                    }
                    // The bitmap is scaled to tumbSize and saved at quality 100.
                    bmoImg.SaveJpeg(thumb, (int)tumbSize.Width, (int)tumbSize.Height, 0, 100);
                    thumb.Flush(true);
                    thumb.Close();
                    result = thumbSavePath;
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("GetImage error {0}", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Same pixel copy as GetImage, but the bitmap is returned without being saved; returns
        /// null on null input or failure.
        /// </summary>
        public static BitmapSource GetSource(Byte[] rawImageBytes, int width, int height)
        {
            if (rawImageBytes != null)
            {
                try
                {
                    WriteableBitmap bmoImg = new WriteableBitmap(width, height);
                    Buffer.BlockCopy(rawImageBytes, 0, bmoImg.Pixels, 0, rawImageBytes.Length);
                    return bmoImg;
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("GetImage error {0}", ex);
                }
            }
            return null;
        }

        private void runJob()
        {
            while (mJobRunning)
            {
                ParserJob job = null;
                lock (syncQueueObj)
                {
                    if (mJobQueue.Count > 0)
                    {
                        job = mJobQueue.Dequeue();
                    }
                    else
                    {
                        // With an empty queue, the worker waits here and then again in finally
                        // before it checks mJobRunning.
                        Thread.Sleep(100);
                    }
                }
                try
                {
                    if (job != null)
                    {
                        // Set first so the source holds an empty root element if opening fails or
                        // parsing throws.
                        job.Source.MediaInfo = "<root></root>";
                        // Unescaping turns sequences such as %20 into characters, and each '/'
                        // becomes the platform directory separator.
                        string path = Uri.UnescapeDataString(job.Source.Source.AbsolutePath).Replace('/', Path.DirectorySeparatorChar);
                        MediaInfo nativeParser = new MediaInfo(path);
                        bool ret = false;
                        // Web sources are opened with OpenDownload and must be closed with
                        // CloseDownload further down; the two pairs must stay matched.
                        if (job.Source.SourceType == Elravex.MediaEngine.Primitives.MediaSourceType.Web)
                            ret = nativeParser.OpenDownload();
                        else
                            ret = nativeParser.Open();

                        // When opening fails, the error event is raised for the job.
                        if (ret == true)
                        {
                            job.Source.Duration = nativeParser.GetDuration();


                            if (!job.Source.IsMusic)
                            {
                                // The bitmap is built on the UI thread through the dispatcher, and
                                // the worker blocks until the callback signals this event.
                                AutoResetEvent completeEvt = new AutoResetEvent(false);
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    job.Source.Thumbnail = MediaInfoParser.GetImage(nativeParser.GetThumbnailBits(), nativeParser.GetThumbnailWidth(), nativeParser.GetThumbnailHeight());
                                    completeEvt.Set();
                                });
                                completeEvt.WaitOne();
                            }
                            job.Source.MediaInfo = nativeParser.GetMetaData();
                            // The change notification for MediaInfo is raised explicitly after the
                            // value is set.
                            job.Source.NotifyMediaSourcePropertyChanged("MediaInfo");

                            // Handlers run before the native reader is closed.
                            job.RaiseCompleteEvent(this);

                            if (job.Source.SourceType == MediaSourceType.Web)
                                nativeParser.CloseDownload();
                            else
                                nativeParser.Close();
                        }
                        else
                        {
                            job.RaiseErrorEvent(this, new IOException("Unable to open media source: " + path));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and reported to the job, and the worker keeps looping.
                    Log.Instance.WriteLog(ex.ToString());
                    if (job != null)
                        job.RaiseErrorEvent(this, ex);
                }
                finally
                {
                    // Runs after every iteration, so there is at least a 500 ms gap between jobs.
                    Thread.Sleep(500);
                }
            }
        }
    }
}
