/*
 * Defines the data passed around a download (event arguments, progress and notification payloads)
 * and a singleton that retries failed downloads. QueueFailDownloading loads the record by id and
 * queues its referrer page with VideoUrlParser, passing the record as context. The parser then
 * calls back ParsedSuccess or ParsedFailed. On success the record is saved and DownloadHelper is
 * told to redownload and move to the next item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Elravex.Model;
using Elravex.Common;
using Elravex.Net.Utils;
using Elravex.Utils;

namespace Elravex.Download
{
    //-------------------------------------------------------------------------
    // Params
    public class DownloadEventArgs : EventArgs
    {
        public System.Object Object { get; set; }

        public DownloadEventArgs() : base() { Object = null; }
    }
    //-------------------------------------------------------------------------

    /// <summary>
    /// 下载失败处理，在常规下载失败后，重新解析视频链接，再次添加下载队列，进行第二次下载
    /// </summary>
    public class DownloadFailHandler : Singleton<DownloadFailHandler>,
                                       IVideoUrlParsedCallback
    {
        public VideoUrlParser Parser{ get; private set;}

        public DownloadFailHandler() : base() 
        {
        }

        /// <summary>
        /// 下载失败，重新解析视频地址
        /// </summary>
        public void QueueFailDownloading( int downloadId )
        {
            Downloading d = Downloading.DatabaseOperation.GetDownloading(downloadId);
            // A record is re-parsed only when NeedDownload allows it and it has a referrer page;
            // with no ReferrerUrl nothing is queued.
            if (NeedDownload(d) && !string.IsNullOrEmpty( d.ReferrerUrl ) )
            {
                VideoUrlParser.Instance.Queue(d.ReferrerUrl, this, d);
            }
        }

        /// <summary>
        /// Returns true when the record has no video URL yet, whatever its status; otherwise true
        /// only when its status is Failed.
        /// </summary>
        private bool NeedDownload(Downloading download)
        {
            if (string.IsNullOrEmpty(download.VideoUrl))
                return true;

            if (download.Status != DownloadStatus.Failed)
                return false;
            
            return true;
        }

        //-- IVideoUrlParsedCallback 
        public void ParsedSuccess(string sourceUrl, string title, string videoUrl, string pageUrl, object context)
        {
            // The context is the Downloading passed to Queue; any other context is ignored.
            if (context is Downloading)
            {
                Singleton<Log>.Instance.WriteLog("-- parse Failed {0} download complete. ", sourceUrl);

                Downloading d = context as Downloading;
                // The same video URL means there is nothing new to try, so the record is only
                // stored with the FailedCount set here and is not redownloaded.
                if (videoUrl == d.VideoUrl)
                {
                    d.FailedCount =103;
                    Downloading.DatabaseOperation.Update(d);
                }
                else
                {
                    // The new URL and title are written to the database before Redownload, so the
                    // retry starts from the updated record.
                    d.VideoUrl = videoUrl;
                    d.FileName = title;
                    d.FailedCount = DownloadHelper.FAILEDRETRYMOD;
                    Downloading.DatabaseOperation.Update(d);

                    Singleton<DownloadHelper>.Instance.Redownload(d.Id.Value);
                }

                // Runs after both branches, so the queue advances whether or not this item was
                // retried.
                Singleton<DownloadHelper>.Instance.DownloadNext();
            }
        }

        public void ParsedFailed(string sourceUrl, object context)
        {
            // A failed parse is only logged; the stored record is left unchanged.
            if (context is Downloading)
            {
                Singleton<Log>.Instance.WriteLog("-- parse Failed {0} download Error. ", sourceUrl);
            }
        }
    }
    //-------------------------------------------------------------------------
    /// <summary>
    /// Task/Download progress object.
    /// </summary>
    public class DownloadProgress
    {
        public int Id { get; set; }

        public DownloadStatus State { get; set; }

        public int Speed { get; set; }

        public int Progress { get; set; }

        public ulong Duration { get; set; }

        public ulong FileSize { get; set; }
    }
    //-------------------------------------------------------------------------
    /// <summary>
    /// Download notification object.
    /// </summary>
    public class DownloadNotification : Notification
    {
        public const int kUnknownId = -1;

        public DownloadOperation Operation { get; set; }

        public List<PropertyInfo> PropertyList { get; set; }

        public int TargetId { get; set; }

        public Downloading Target { get; set; }

        public DownloadProgress Progress { get; set; }


        public DownloadNotification()
            : base()
        {
            // TargetId and Operation start as unknown until the sender sets them.
            TargetId = kUnknownId;

            Operation = DownloadOperation.Unknown;
        }
    }
}
