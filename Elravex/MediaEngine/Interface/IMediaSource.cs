/*
 * Describes a playable media item as the rest of the engine sees it: its origin (Source,
 * ReferrerUrl, and the read-only SourceType and SourceSubType), its decoder, duration and resume
 * position, caption, subtitles and track info. Three RoutedEventHandler events report changes to
 * the thumbnail, last-played position and duration. ToTrack turns the item into a background-audio
 * AudioTrack.
 */
using Microsoft.Phone.BackgroundAudio;
using Elravex.MediaEngine.Primitives;
using System;
using System.Windows;

namespace Elravex.MediaEngine.Interface
{
    public interface IMediaSource
    {
        string Thumbnail { get; set; }

        bool AutoLoad { get; set; }
        bool AutoPlay { get; set; }
        bool CanSeek { get; set; }
        double StartupPosition { get; set; }

        Uri Source { get; set; }
        string Caption { get; set; }
        DecoderType Decoder { get; set; }
        double Duration { get; set; }
        double PlayPosition { get; set; }

        long PlayTime { get; set; }

        event RoutedEventHandler ThumbnailChanged;
        event RoutedEventHandler LastPlayedPositionChanged;
        event RoutedEventHandler DurationChanged;
        string MediaInfo { get; set; }
        string Sub { get; set; }
        bool SupportHardDecode { get; set; }
        bool IsMusic { get; set; }
        string AudioTrackInfo { get; set; }
        AudioTrack ToTrack();
        InnerSubInfo InnerSub { get; set; }
        MediaSourceType SourceType { get; }
        MediaSourceSubType SourceSubType { get; }
        String ReferrerUrl { get; set; }
        void NotifyMediaSourcePropertyChanged(string propertyName);
    }
}
