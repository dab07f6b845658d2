/*
 * Holds one playable file's database row together with the player's view of it. Members marked
 * Column are stored through DataBaseHelper's main database, while members marked Ignore are
 * computed or transient and serve only playback and lists. Title and Caption both read and write
 * FileName, Source converts to and from FullName as a local path, and Thumbnail writes Sample and
 * raises ThumbnailChanged. Only the FileName setter, ClearHistory and
 * NotifyMediaSourcePropertyChanged raise PropertyChanged here. SortBy orders VideoFile lists for
 * display.
 */
using Microsoft.Phone.BackgroundAudio;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Model.Base;
using Elravex.SQLite;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Elravex.Model
{
    /// <summary>
    /// A playable file with its row: the base of the library's VideoFile and of a Downloading.
    /// Thumbnail and Sample are one value, the path of the item's picture.
    /// </summary>
    public class VideoFileBase : IMediaSource, IHistory, INotifyPropertyChanged
    {
        /// <summary>
        /// These protected fields back the virtual properties below. ClearHistory, HasMediaInfo and
        /// HasSample use the fields directly, so an override of one of those properties does not
        /// change what they read or write.
        /// </summary>
        protected string _fullName;
        protected string _sample;
        protected string _mediaInfo;
        protected double _playPosition;
        protected long _playTime;

        public event PropertyChangedEventHandler PropertyChanged;
        public event RoutedEventHandler ThumbnailChanged;
        public event RoutedEventHandler LastPlayedPositionChanged;
        public event RoutedEventHandler DurationChanged;

        /// <summary>
        /// New items play as soon as they are loaded, allow seeking and allow hardware decoding;
        /// AutoLoad stays false.
        /// </summary>
        public VideoFileBase()
        {
            AutoPlay = true;
            CanSeek = true;
            SupportHardDecode = true;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            // The handler is copied first, so a subscriber removed on another thread between the
            // null check and the call cannot leave a null handler to invoke.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #region columns
        /// <summary>
        /// Nullable because an item that has not been inserted has no id yet; AutoIncrement lets
        /// the database assign it.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        [Column("Id")]
        public int? Id { get; set; }

        private string _fileName;

        [Column("FileName")]
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                // Title and Caption both go through this setter, so a change to either of them is
                // announced as "FileName", not under its own name.
                NotifyPropertyChanged("FileName");
            }
        }

        [Column("FullName")]
        public virtual string FullName
        {
            get { return _fullName; }
            set { _fullName = value; }
        }

        [Column("Duration")]
        public double Duration { get; set; }

        [Column("FileSize")]
        public long FileSize { get; set; }

        [Column("Sample")]
        public virtual string Sample
        {
            get { return _sample; }
            set { _sample = value; }
        }

        [Column("MediaInfo")]
        public virtual string MediaInfo
        {
            get { return _mediaInfo; }
            set { _mediaInfo = value; }
        }

        /// <summary>
        /// Uses the same unit as Duration; StartupPosition compares the two, and ClearHistory
        /// resets this value to 0.
        /// </summary>
        [Column("PlayPosition")]
        public virtual double PlayPosition
        {
            get { return _playPosition; }
            set { _playPosition = value; }
        }

        /// <summary>
        /// This is the key for OrderByLastPlayTime in SortBy, so an item whose history was cleared
        /// (0) sorts as the least recently played.
        /// </summary>
        [Column("PlayTime")]
        public virtual long PlayTime
        {
            get { return _playTime; }
            set { _playTime = value; }
        }

        [Column("Sub")]
        public virtual string Sub { get; set; }

        [Column("Decoder")]
        public virtual DecoderType Decoder { get; set; }

        [Column("AudioTrackInfo")]
        public virtual string AudioTrackInfo { get; set; }

        [Column("IsMusic")]
        public virtual bool IsMusic { get; set; }
        #endregion

        [Ignore]
        public virtual string ReferrerUrl { get; set; }

        [Ignore]
        public virtual bool SupportHardDecode { get; set; }

        [Ignore]
        public virtual MediaSourceType SourceType
        {
            // Always File here; the property is virtual so a derived class can report another
            // source type.
            get { return MediaSourceType.File; }
        }

        [Ignore]
        public virtual MediaSourceSubType SourceSubType { get; set; }

        [Ignore]
        public bool CanSeek { get; set; }

        [Ignore]
        public bool AutoLoad { get; set; }

        [Ignore]
        public bool AutoPlay { get; set; }

        [Ignore]
        public InnerSubInfo InnerSub { get; set; }

        /// <summary>
        /// Position in its list, for next and previous.
        /// </summary>
        [Ignore]
        public int Num { get; set; }

        [Ignore]
        public string Title
        {
            get { return FileName; }
            set { FileName = value; }
        }

        [Ignore]
        public string Caption
        {
            get { return FileName; }
            set { FileName = value; }
        }

        /// <summary>
        /// Lower case, without the dot; it follows FullName.
        /// </summary>
        [Ignore]
        public string Extension
        {
            get { return Utility.GetExtension(FullName); }
            // The setter is empty, so the extension is always derived from the current FullName.
            set { }
        }

        [Ignore]
        public Uri Source
        {
            // An empty path gives null; a relative path such as "a.mp4" makes the Uri constructor
            // throw, so FullName must be absolute. The setter keeps only the Uri's LocalPath.
            get { return string.IsNullOrEmpty(FullName) ? null : new Uri(FullName); }
            set { FullName = value == null ? null : value.LocalPath; }
        }

        [Ignore]
        public string Thumbnail
        {
            get { return Sample; }
            set
            {
                Sample = value;
                // Only ThumbnailChanged is raised, not PropertyChanged, so bindings to Thumbnail
                // are not told about the change.
                if (ThumbnailChanged != null)
                    ThumbnailChanged(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Where playback starts: the saved position, unless less than a second of the item is
        /// left after it.
        /// </summary>
        [Ignore]
        public double StartupPosition
        {
            get
            {
                // Example: with Duration 60000 and PlayPosition 59500 only 500 is left, so
                // playback starts at 0; with PlayPosition 30000 it starts at 30000. A Duration of
                // 0 also gives 0.
                if (Duration > 0 && PlayPosition < Duration && (Duration - PlayPosition >= 1000))
                    return PlayPosition;
                return 0d;
            }
            // Assignments are ignored; the value is always derived from Duration and PlayPosition.
            set { }
        }

        [Ignore]
        public DateTime CreationTime
        {
            // Reads the file system on every get.
            get { return File.GetCreationTime(FullName); }
        }

        public virtual bool SaveToDb()
        {
            // Returns true only when Update reports at least one changed row.
            return DataBaseHelper.InstanceMainDb.Update(this) > 0;
        }

        /// <summary>
        /// Clears the fields, not the properties, so clearing writes nothing and does not put the
        /// item back into the history.
        /// </summary>
        public virtual void ClearHistory()
        {
            _playTime = 0;
            _playPosition = 0;
            // The setters were bypassed, so both notifications are raised here to make bound views
            // show the cleared values.
            NotifyPropertyChanged("PlayTime");
            NotifyPropertyChanged("PlayPosition");
        }

        public virtual AudioTrack ToTrack()
        {
            // The base returns null, so callers must handle a missing track.
            return null;
        }

        public virtual void NotifyMediaSourcePropertyChanged(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        public virtual bool HasMediaInfo()
        {
            return !string.IsNullOrEmpty(_mediaInfo);
        }

        public bool HasSample()
        {
            return !string.IsNullOrEmpty(_sample);
        }

        /// <summary>
        /// The files in the order a SortOrderType names, ascending or not; the file name orders
        /// equal keys.
        /// </summary>
        public static IEnumerable<VideoFile> SortBy(IEnumerable<VideoFile> files, SortOrderType order, bool ascending)
        {
            // The key is typed as object so one variable can hold long, double, DateTime and
            // string keys. OrderBy then compares the boxed values with the default comparer; all
            // keys in one call share a runtime type.
            Func<VideoFile, object> key;
            switch (order)
            {
                case SortOrderType.OrderByFileSize:
                    key = a => a.FileSize;
                    break;
                case SortOrderType.OrderByTimeLong:
                    key = a => a.Duration;
                    break;
                case SortOrderType.OrderByCreationTime:
                    key = a => a.CreationTime;
                    break;
                case SortOrderType.OrderByLastPlayTime:
                    key = a => a.PlayTime;
                    break;
                default:
                    // The primary name key uses the default string comparison, which is
                    // case-sensitive; the case-insensitive ThenBy below decides only among names
                    // that are equal under it.
                    key = a => a.FileName;
                    break;
            }
            // ThenBy always ascends, so ties stay in name order even for a descending sort.
            // Example: two files of 10 MB sorted by size, descending, still come out as "a.mp4"
            // before "b.mp4".
            var sorted = ascending ? files.OrderBy(key) : files.OrderByDescending(key);
            // ToList runs the sort once here, so key values such as CreationTime are read at this
            // point, not on each later enumeration.
            return sorted.ThenBy(a => a.FileName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
