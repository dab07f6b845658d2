/*
 * Describes one playable item as a row in the main SQLite database: properties marked Column are
 * stored, and those marked Ignore live only in memory. Source and SourceString each update the
 * other, so the Uri survives a save and load as text. StartupPosition turns the saved PlayPosition
 * into the point where playback should resume. ToTrack turns a music item into a background
 * AudioTrack, and NotifyMediaSourcePropertyChanged writes the row back for items that already have
 * an Id.
 */
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using System;
using System.Windows;
using Microsoft.Phone.BackgroundAudio;
using Elravex.SQLite;
using Elravex.Utils;


using System.Runtime.Serialization.Json;
using System.Text;

namespace Elravex.MediaEngine
{
    public class MediaSource : IMediaSource
    {
        public event RoutedEventHandler ThumbnailChanged;
        public event RoutedEventHandler LastPlayedPositionChanged;
        public event RoutedEventHandler DurationChanged;

        private Uri _source;

        private string _sourceString;

        private bool? _isMusic;

        #region IMediaSource
        [Column("Id")]
        [PrimaryKey]
        [AutoIncrement]
        public int? Id
        {
            get;
            set;
        }

        [Ignore]
        public string Thumbnail
        {
            get;
            set;
        }


        [Ignore]
        public bool AutoLoad
        {
            get;
            set;
        }

        [Ignore]
        public bool AutoPlay
        {
            // 自动播放，默认为true
            get;
            set;
        }


        [Ignore]
        public double StartupPosition
        {
            // Resumes only when at least 1000 is left. With Duration 60000, a PlayPosition of
            // 30000 gives 30000, but 59500 gives 0, as do a zero Duration and a position at or
            // past the end.
            get
            {
                // 已经播放了一定的时间,判断是否播放完了
                if (Duration > 0 && PlayPosition < Duration && (Duration - PlayPosition >= 1000))
                    return PlayPosition;
                return 0d;
            }
            // Assignments are discarded; the value is always derived from Duration and
            // PlayPosition.
            set
            {

            }
        }

        [Ignore]
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                // Keeps the persisted string column in step with the Uri; a web item not yet
                // parsed has none.
                _sourceString = _source != null ? _source.ToString() : null;
            }
        }

        [Column]
        public string SourceString
        {
            get { return _sourceString; }
            set
            {
                try
                {
                    // A string that fails to parse, null included, is still kept here while Source
                    // keeps its previous Uri.
                    _sourceString = value;
                    _source = new Uri(_sourceString);
                }
                catch (Exception) { }

            }
        }


        [Ignore]
        public string AudioTrackInfo
        {
            get;
            set;
        }

        [Column]
        public string Caption
        {
            get;
            set;
        }

        [Column]
        public DecoderType Decoder { get; set; }

        [Column]
        public double Duration
        {
            get;
            set;
        }

        [Column]
        public double PlayPosition
        {
            get;
            set;
        }


        [Column]
        public string MediaInfo { get; set; }

        [Column]
        public string Sub { get; set; }

        [Column]
        public Int64 PlayTime { get; set; }

        [Column]
        public bool SupportHardDecode { get; set; }

        [Ignore]
        public bool IsMusic
        {
            get
            {
                // Worked out from Source on the first read and then cached, so a later Source
                // change does not update it unless IsMusic is set.
                if (_isMusic == null)
                {
                    _isMusic = ((Source != null) && Utility.IsMusic(Source.ToString()));
                }
                return _isMusic.Value;
            }
            set { _isMusic = value; }
        }

        [Ignore]
        public string ReferrerUrl { get; set; }
        #endregion

        [Ignore]
        public InnerSubInfo InnerSub { get; set; }


        [Ignore]
        public MediaSourceType SourceType { get; set; }

        [Ignore]
        public MediaSourceSubType SourceSubType { get; set; }

        [Ignore]
        public bool CanSeek
        {
            get
            {
                // Only MMS streams count as unseekable; the setter ignores its value, so this
                // depends on SourceSubType alone.
                return SourceSubType != MediaSourceSubType.Mms;
            }
            set
            {

            }
        }

        public MediaSource()
        {
            AutoPlay = true;
            Decoder = DecoderType.Ffmpeg;
            CanSeek = true;
        }

        public MediaSource(IMediaSource source)
        {
            // Copies the shared fields but not Id, so NotifyMediaSourcePropertyChanged does
            // nothing for the copy; ReferrerUrl, InnerSub, AudioTrackInfo and IsMusic are not
            // copied either.
            AutoPlay = source.AutoPlay;
            AutoLoad = source.AutoLoad;
            Decoder = source.Decoder;
            Thumbnail = source.Thumbnail;

            // Goes through the setter, so SourceString is filled as well.
            Source = source.Source;
            MediaInfo = source.MediaInfo;
            Sub = source.Sub;
            PlayPosition = source.PlayPosition;
            PlayTime = source.PlayTime;
            SupportHardDecode = source.SupportHardDecode;
            Duration = source.Duration;
            Caption = source.Caption;
            SourceType = source.SourceType;
            SourceSubType = source.SourceSubType;
        }

        public MediaSource(string title, string videoUrl, string pageUrl)
        {
            AutoPlay = true;
            // Items built from a page URL play with DecoderType.System instead of the
            // DecoderType.Ffmpeg that the default constructor sets.
            Decoder = DecoderType.System;
            Caption = title;
            ReferrerUrl = pageUrl;
            if (!string.IsNullOrEmpty(videoUrl))
            {
                // new Uri throws for text that is not an absolute URI; an empty videoUrl leaves
                // Source null and types the item as Web.
                Source = new Uri(videoUrl);
                SourceType = Source.IsFile ? MediaSourceType.Local : MediaSourceType.Web;
            }
            else
                SourceType = MediaSourceType.Web;
        }


        public AudioTrack ToTrack()
        {
            // Callers get null for anything IsMusic rejects and must check for it.
            if (!IsMusic)
                return null;

            // The full local path goes in the tag argument below, while the track's source Uri is
            // null.
            var filePath = Utility.GetVideoFileFullPath(this.Source);

            var track = new AudioTrack(
                            null,                         // Source
                            this.Caption,                 // Title
                            null,                         // Artist
                            "internal",                        // Album
                            null,                        // Album cover
                            filePath,
                            EnabledPlayerControls.All);
            return track;
        }

        /// <summary>
        /// An item of the saved play list writes its row back, so a position saved on stop is
        /// there when the list is loaded again.
        /// </summary>
        public void NotifyMediaSourcePropertyChanged(string propertyName)
        {
            // propertyName is not used, and the whole row is updated; a null Id means the item has
            // no row to update.
            if (Id != null)
            {
                DataBaseHelper.InstanceMainDb.Update(this);
            }
        }
    }
}
