/*
 * Holds one play-list item as a DependencyObject, so its fields can be bound and watched, while
 * the same properties map to a SQLite row through Column and Ignore. Most values live in
 * dependency properties whose change callbacks raise ThumbnailChanged, DurationChanged and
 * LastPlayedPositionChanged. Source and SourceUri each set the other, so the stored text and the
 * Uri stay in step. Sub, PlayTime, SupportHardDecode and the memory-only flags are plain
 * properties with no notification. As a DependencyObject, its GetValue and SetValue calls expect
 * the thread that created it.
 */
using System;
using System.Windows;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Microsoft.Phone.Controls;
using Microsoft.Phone.BackgroundAudio;
using Elravex.SQLite;
using Elravex.Utils;

namespace Elravex.MediaEngine
{
    public class PlayItem : DependencyObject, IMediaSource
    {
        public event RoutedEventHandler ThumbnailChanged;
        public event RoutedEventHandler LastPlayedPositionChanged;
        public event RoutedEventHandler DurationChanged;


        [Column("Id")]
        [PrimaryKey]
        [AutoIncrement]
        public int? Id
        {
            get;
            set;
        }


        /// <summary>
        /// Registered under the name Thumbnail with an empty string, not null, as its starting
        /// value.
        /// </summary>
        public static readonly DependencyProperty PosterSourceProperty =
            DependencyProperty.Register("Thumbnail", typeof(string), typeof(PlayItem), 
            new PropertyMetadata(string.Empty, OnThumbnailChanged));

        private static void OnThumbnailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as PlayItem;
            if (item != null)
            {
                var newValue = e.NewValue as string;
                // Setting Thumbnail to null changes the value but raises no event, and nothing
                // happens while no handler is attached.
                if (item.ThumbnailChanged != null && newValue != null)
                    item.ThumbnailChanged(item, new RoutedEventArgs());
            }
        }

        [Ignore]
        public string Thumbnail
        {
            get
            {
                return GetValue(PosterSourceProperty) as string;
            }
            set
            {
                SetValue(PosterSourceProperty, value);
            }
        }

        /// <summary>
        /// AutoLoad and AutoPlay both default to true through their metadata, even in the copy
        /// constructor before it assigns them.
        /// </summary>
        public static readonly DependencyProperty AutoLoadProperty =
            DependencyProperty.Register("AutoLoad", typeof(bool), typeof(PlayItem), new PropertyMetadata(true));

        [Ignore]
        public bool AutoLoad
        {
            get
            {
                return (bool)GetValue(AutoLoadProperty);
            }
            set
            {
                SetValue(AutoLoadProperty, value);
            }
        }


        public static readonly DependencyProperty AutoPlayProperty =
            DependencyProperty.Register("AutoPlay", typeof(bool), typeof(PlayItem), new PropertyMetadata(true));
        /// <summary>
        /// 自动播放，默认为true
        /// </summary>
        [Ignore]
        public bool AutoPlay
        {
            // 自动播放，默认为true
            get
            {
                return (bool)GetValue(AutoPlayProperty);
            }
            set
            {
                SetValue(AutoPlayProperty, value);
            }
        }


        [Ignore]
        public double StartupPosition
        {
            // Follows the same rule as MediaSource: with Duration 5400000 and PlayPosition
            // 5399500, only 500 is left, which is under the 1000 margin, so playback starts at 0.
            get
            {
                // 已经播放了一定的时间,判断是否播放完了
                if (Duration > 0 && PlayPosition < Duration && (Duration - PlayPosition >= 1000))
                    return PlayPosition;
                return 0d;
            }
            // Assignments are dropped, so the copy constructor's StartupPosition line has no
            // effect.
            set
            {

            }
        }

        private void OnSourceChanged(Uri oldSource, Uri newSource)
        {
            // newSource is read here, so Source must not go from a Uri back to null;
            // OriginalString keeps the text exactly as it was given.
            SourceUri = newSource.OriginalString;
        }
        /// <summary>
        /// Setting Source writes SourceUri, whose callback builds a Uri from that text and assigns
        /// Source, so either entry point leaves both properties set.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(Uri), typeof(PlayItem), new PropertyMetadata(null,
            (d, e) =>
            {
                ((PlayItem)d).OnSourceChanged(e.OldValue as Uri, e.NewValue as Uri);
            })
             );
        [Ignore]
        public Uri Source
        {
            get
            {
                return GetValue(SourceProperty) as Uri;
            }
            set
            {
                SetValue(SourceProperty, value);
            }
        }

        private void OnSourceUriChanged(string oldSourceUri, string newSourceUri)
        {
            // new Uri needs absolute text, so null or relative strings throw here.
            Source = new Uri(newSourceUri);
        }
        public static readonly DependencyProperty SourceUriProperty =
           DependencyProperty.Register("SourceUri", typeof(string), typeof(PlayItem), new PropertyMetadata(null,
           (d, e) =>
           {
               ((PlayItem)d).OnSourceUriChanged(e.OldValue as string, e.NewValue as string);
           })
            );

        /// <summary>
        /// This text form is the only stored copy of the source, and assigning it rebuilds Source.
        /// </summary>
        [Column]
        public string SourceUri
        {
            get
            {
                return GetValue(SourceUriProperty) as string;
            }
            set
            {
                SetValue(SourceUriProperty, value);
            }
        }


        public static readonly DependencyProperty CaptionProperty =
           DependencyProperty.Register("Caption", typeof(string), typeof(PlayItem), new PropertyMetadata(null)
            );
        [Column]
        public string Caption
        {
            get
            {
                return GetValue(CaptionProperty) as string;
            }
            set
            {
                SetValue(CaptionProperty, value);
            }
        }

        /// <summary>
        /// Defaults to Ffmpeg through the metadata, the same value the default constructor sets.
        /// </summary>
        public static readonly DependencyProperty DecoderProperty =
           DependencyProperty.Register("Decoder", typeof(DecoderType), typeof(PlayItem), new PropertyMetadata(DecoderType.Ffmpeg));
        [Column]
        public DecoderType Decoder
        {
            get
            {
                return (DecoderType)GetValue(DecoderProperty);
            }
            set
            {
                SetValue(DecoderProperty, value);
            }
        }


        /// <summary>
        /// The change callback below raises DurationChanged when Duration is assigned a different
        /// value.
        /// </summary>
        public static readonly DependencyProperty DurationProperty =
          DependencyProperty.Register("Duration", typeof(double), typeof(PlayItem), new PropertyMetadata(0.0,
          (d,e)=>{
             var item = d as PlayItem;
              if (item != null)
              {
                  if(e.NewValue != e.OldValue)
                    if (item.DurationChanged != null)
                     item.DurationChanged(item,new RoutedEventArgs());
              }                
          }
           )
           );
        [Column]
        public double Duration
        {
            get
            {
                return (double)GetValue(DurationProperty);
            }
            set
            {
                SetValue(DurationProperty, value);
            }
        }

        /// <summary>
        /// Registered as LastPlayedPosition but exposed and stored as PlayPosition; its callback
        /// raises LastPlayedPositionChanged on each change.
        /// </summary>
        public static readonly DependencyProperty LastPlayedPositionProperty =
           DependencyProperty.Register("LastPlayedPosition", typeof(double), typeof(PlayItem),
           new PropertyMetadata(0.0,OnLastPlayedPositionChanged)
            );

        private static void OnLastPlayedPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = d as PlayItem;
            if (item != null)
            {
                var newValue = (double)e.NewValue;
                var oldValue = (double)e.OldValue;
                    if (item.LastPlayedPositionChanged != null)
                        item.LastPlayedPositionChanged(item, new RoutedEventArgs());
            }
        }

        [Column]
        public double PlayPosition
        {
            get
            {
                return (double)GetValue(LastPlayedPositionProperty);
            }
            set
            {
                SetValue(LastPlayedPositionProperty, value);
            }
        }

        public static readonly DependencyProperty MediaInfoProperty =
           DependencyProperty.Register("MediaInfo", typeof(string), typeof(PlayItem), new PropertyMetadata(string.Empty));
        [Column]
        public string MediaInfo
        {
            get
            {
                return GetValue(MediaInfoProperty) as string;
            }
            set
            {
                SetValue(MediaInfoProperty, value);
            }
        }

        /// <summary>
        /// Plain auto-properties: changing them raises no event and does not touch the dependency
        /// property store.
        /// </summary>
        [Column]
        public string Sub { get; set; }

        [Column]
        public Int64 PlayTime { get; set; }

        [Column]
        public bool SupportHardDecode { get; set; }

        /// <summary>
        /// Unlike MediaSource, this is not derived from Source; it stays false unless something
        /// sets it.
        /// </summary>
        [Ignore]
        public bool IsMusic { get; set; }

        [Ignore]
        public string AudioTrackInfo { get; set; }

        [Ignore]
        public string ReferrerUrl { get; set; }


        public PlayItem()
        {
            AutoPlay = true;
            Decoder = DecoderType.Ffmpeg;
            // Hard decoding starts on here, whereas MediaSource leaves it false until set.
            SupportHardDecode = true;
            CanSeek = true;
        }

        /// <summary>
        /// Copies through the property setters, so a non-null Source also fills SourceUri, and a
        /// null one matches the default and runs no callback. Id, SourceSubType, IsMusic,
        /// ReferrerUrl, InnerSub and AudioTrackInfo are not copied.
        /// </summary>
        public PlayItem(IMediaSource source)
        {
            AutoPlay = source.AutoPlay;
            AutoLoad = source.AutoLoad;
            Decoder = source.Decoder;
            Thumbnail = source.Thumbnail;

            Source = source.Source;
            MediaInfo = source.MediaInfo;
            Sub = source.Sub;
            PlayPosition = source.PlayPosition;
            PlayTime = source.PlayTime;
            SupportHardDecode = source.SupportHardDecode;
            CanSeek = source.CanSeek;
            Duration = source.Duration;
            Caption = source.Caption;
            StartupPosition = source.StartupPosition;
        }

        /// <summary>
        /// Builds a track for any item, music or not; the full path goes in the tag argument, and
        /// the source Uri is null.
        /// </summary>
        public AudioTrack ToTrack()
        {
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

        [Ignore]
        public InnerSubInfo InnerSub { get; set; }

        [Ignore]
        public MediaSourceType SourceType
        {
            get
            {
                // Derived from Source on every read, so Source must already be set; a file URI
                // counts as Local and anything else as Web.
                return Source.IsFile ? MediaSourceType.Local : MediaSourceType.Web;
            }
        }

        [Ignore]
        public MediaSourceSubType SourceSubType { get; set; }

        /// <summary>
        /// Settable here, unlike in MediaSource, where it follows SourceSubType.
        /// </summary>
        [Ignore]
        public bool CanSeek { get; set; }

        /// <summary>
        /// Unlike MediaSource, this writes nothing back to the database.
        /// </summary>
        public void NotifyMediaSourcePropertyChanged(string propertyName)
        {
        }
    }
}
