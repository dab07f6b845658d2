/*
 * Defines the contract a media player engine exposes to pages and controls: playback state and
 * source, position and duration, seek settings, display and audio settings, codec capability
 * flags, lifecycle and progress events, and the commands that drive playback. Callers give a media
 * source to setSource, then drive it with play, pause, seek and the other commands, and follow
 * progress through the events. It extends IDisposable, so owners can release an engine with
 * Dispose in addition to close.
 */
using Microsoft.Phone.Controls;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils;

using System;
using System.Windows;
using System.Windows.Media;

namespace Elravex.MediaEngine.Interface
{
    /// <summary>
    /// 定义了播放器的标准接口
    /// </summary>
    public interface IMediaPlayerEngine:IDisposable
    {
        PlayerState CurrentState { get; set; }

        /// <summary>
        /// UI element the engine renders into; a host places it in its own layout.
        /// </summary>
        FrameworkElement InternalRenderUI { get; set; }

        IMediaSource CurrentMediaSource { get; set; }

        /// <summary>
        /// Read-only to callers, unlike the settable CurrentDuration.
        /// </summary>
        TimeSpan Position { get; }

        TimeSpan CurrentDuration { get; set; }

        /// <summary>
        /// SeekType, SeekRate and SeekStep together configure seeking; how they combine depends on
        /// the implementation.
        /// </summary>
        SeekPolicy SeekType { get; set; }

        float SeekRate { get; set; }

        TimeSpan SeekStep { get; set; }

        Stretch Stretch { get; set; }

        PageOrientation Orientation { get; set; }

        double Volume { get; set; }

        double Brightness { get; set; }

        bool CanPause { get; }

        bool CanSeek { get; }

        bool IsSeeking { get; }
        /// <summary>
        /// 自动播放下一个
        /// </summary>
        bool AutoPlayNext { get; set; }

        /// <summary>
        /// Capability flags for AC3 and DTS audio, settable by the host.
        /// </summary>
        bool CanPlayAC3 { get; set; }

        bool CanPlayDTS { get; set; }

        double BufferingProgress { get; }

        bool PlayInBG { get; set; }

        PlayerErrorCode LastErrorCode { get; set; }

        event EventHandler<AudioTrackInfoChangedEventArgs> AudioTrackInfoChanged;
        event RoutedEventHandler Engine_GetInnerSub;

        event RoutedEventHandler Engine_InnerSubChanged;
        event RoutedPropertyChangedEventHandler<PlayerState> PlayerStateChanged;

        event EventHandler<SubTitleChangedEventArgs> SubTitleChanged;

        event RoutedEventHandler PlaybackRateChanged;

        event RoutedEventHandler Engine_Failed;

        event RoutedEventHandler Engine_Loaded;

        event RoutedEventHandler Engine_Opened;

        event RoutedEventHandler Engine_Started;

        event RoutedEventHandler Engine_Paused;

        event RoutedEventHandler Engine_Stoped;

        event RoutedEventHandler Engine_Closed;

        event EventHandler<BufferProgressChangedEventArgs> BufferingProgressChanged;

        event RoutedEventHandler DurationChanged;

        event RoutedEventHandler MediaPositionChanged;

        event RoutedEventHandler Begin_Seek;

        event RoutedEventHandler End_Seek;

        void setAudioTrack(AudioTrackInfo info);

        void setSource(IMediaSource source);

        void play();

        void pause();

        void stop();

        void forward();

        void backward();

        void seek(TimeSpan pos);

        void close();

        void SetPlaybackRate(float rate);

        float GetPlaybackRate();

        void SetInerSub(InnerSubInfo info);
    }
}
