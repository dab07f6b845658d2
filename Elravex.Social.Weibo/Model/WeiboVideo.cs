/*
 * Tracks one video found in a post as it moves from short link to parsed address to download.
 * Parsing sets Status, VideoUrl and Title, a download is attached through Downloading, and
 * UpdateDownloadProgress copies each progress report onto that download. Status, VideoUrl, Title
 * and Downloading raise PropertyChanged so bound views follow; ShortUrl, PageUrl and Number do
 * not. ToMediaSource turns the video into something the player can open.
 */
using System;
using System.ComponentModel;
using Elravex.Download;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;

namespace Elravex.Social.Weibo.Model
{
    /// <summary>
    /// One video linked from a post: its short link, the page that link leads to, what parsing
    /// the page found, and the download made of it.
    /// </summary>
    public class WeiboVideo : INotifyPropertyChanged
    {
        private WeiboVideoStatus _status = WeiboVideoStatus.None;
        private string _videoUrl = null;
        private string _title = null;
        private Downloading _downloading = null;

        public string ShortUrl { get; set; }

        public string PageUrl { get; set; }

        public int Number { get; set; }

        public WeiboVideoStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;

                NotifyPropertyChanged("Status");
            }
        }

        public string VideoUrl
        {
            get { return _videoUrl; }
            set
            {
                _videoUrl = value;

                NotifyPropertyChanged("VideoUrl");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;

                NotifyPropertyChanged("Title");
            }
        }

        public Downloading Downloading
        {
            get { return _downloading; }
            set
            {
                _downloading = value;

                NotifyPropertyChanged("Downloading");
                // HasDownloading is computed from the field and has no setter, so its notice has
                // to be raised here, where the field changes.
                NotifyPropertyChanged("HasDownloading");
            }
        }

        public bool HasDownloading
        {
            get { return _downloading != null; }
        }

        public void UpdateDownloadProgress(DownloadProgress progress)
        {
            // Read once into a local, so all five assignments reach the same object even if
            // Downloading is replaced or cleared meanwhile. A report that arrives with no download
            // attached is dropped.
            var downloading = _downloading;
            if (downloading != null)
            {
                downloading.Status = progress.State;
                downloading.Speed = progress.Speed;
                downloading.Duration = progress.Duration;
                downloading.FileSize = (long)progress.FileSize;
                downloading.Progress = progress.Progress;
            }
        }

        /// <summary>
        /// The video's address when parsing has found it; else the page, which the player parses.
        /// </summary>
        public IMediaSource ToMediaSource()
        {
            // VideoUrl may still be null before parsing. The third argument falls back to ShortUrl
            // while PageUrl is null or empty.
            return new MediaSource(Title, VideoUrl, string.IsNullOrEmpty(PageUrl) ? ShortUrl : PageUrl)
            {
                SourceSubType = MediaSourceSubType.Weibo
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
