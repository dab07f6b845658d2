// Stand-in for Silverlight's media elements (System.Windows.Media, System.Windows.Controls): a
// MediaElement that opens its source, reports opened, failed and ended, and moves its position
// with time, and the MediaStreamSource types that a custom source implements. Nothing is decoded
// or drawn; durations come from the file's own headers.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace System.Windows.Media
{
    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public enum MediaStreamType
    {
        Audio,
        Video,
        Script
    }

    public enum MediaStreamAttributeKeys
    {
        CodecPrivateData,
        VideoFourCC,
        Width,
        Height
    }

    public enum MediaSourceAttributesKeys
    {
        CanSeek,
        Duration,
        DRMHeader
    }

    public enum MediaSampleAttributeKeys
    {
        KeyFrameFlag,
        DRMInitializationVector,
        BufferWidth,
        BufferHeight
    }

    public enum MediaStreamSourceDiagnosticKind
    {
        DownloadProgressAsPercent,
        BufferLevelInMilliseconds,
        BufferLevelInBytes
    }

    public class MediaStreamDescription
    {
        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            Type = type;
            MediaAttributes = mediaStreamAttributes;
        }

        public MediaStreamType Type { get; private set; }
        public IDictionary<MediaStreamAttributeKeys, string> MediaAttributes { get; private set; }
    }

    public class MediaStreamSample
    {
        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count, long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            MediaStreamDescription = mediaStreamDescription;
            Stream = stream;
            Offset = offset;
            Count = count;
            Timestamp = timestamp;
            Attributes = attributes;
        }

        public MediaStreamDescription MediaStreamDescription { get; private set; }
        public Stream Stream { get; private set; }
        public long Offset { get; private set; }
        public long Count { get; private set; }
        /// <summary>
        /// In 100-ns units.
        /// </summary>
        public long Timestamp { get; private set; }
        public IDictionary<MediaSampleAttributeKeys, string> Attributes { get; private set; }
    }

    /// <summary>
    /// A source the player pulls from: it is opened, asked for samples in turn and sought; its
    /// answers come back through the Report methods, which the player that drives it hears.
    /// </summary>
    public abstract class MediaStreamSource
    {
        internal event Action<IDictionary<MediaSourceAttributesKeys, string>, IEnumerable<MediaStreamDescription>> Opened;
        internal event Action<MediaStreamSample> SampleReported;
        internal event Action<long> SeekReported;
        internal event Action<string> Failed;

        protected abstract void OpenMediaAsync();
        protected abstract void GetSampleAsync(MediaStreamType mediaStreamType);
        protected abstract void SeekAsync(long seekToTime);
        protected abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);
        protected abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);
        protected abstract void CloseMedia();

        internal void Open() { OpenMediaAsync(); }
        internal void RequestSample(MediaStreamType type) { GetSampleAsync(type); }
        internal void Seek(long time) { SeekAsync(time); }
        internal void Close() { CloseMedia(); }

        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes, IEnumerable<MediaStreamDescription> availableMediaStreams)
        {
            if (Opened != null)
                Opened(mediaStreamAttributes, availableMediaStreams);
        }

        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample)
        {
            if (SampleReported != null)
                SampleReported(mediaStreamSample);
        }

        protected void ReportSeekCompleted(long timeSeekedTo)
        {
            if (SeekReported != null)
                SeekReported(timeSeekedTo);
        }

        protected void ErrorOccurred(string errorDescription)
        {
            if (Failed != null)
                Failed(errorDescription);
        }
    }
}

namespace System.Windows
{
    /// <summary>
    /// Holds only a time span in this stub; Silverlight's Duration can also be Automatic or
    /// Forever, with HasTimeSpan telling which.
    /// </summary>
    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; private set; }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Media;

    public enum MediaElementState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Individualizing,
        AcquiringLicense
    }

    /// <summary>
    /// Plays its Source without decoding: opening reads the duration from the file's headers
    /// (or fails), and the position then moves with time to the end. With AutoPlay it goes from
    /// opening through buffering to playing, as the phone's does; without, it stops when opened.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        readonly Platform.PlaybackClock _clock = new Platform.PlaybackClock();
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        Uri _source;
        int _opening;

        public MediaElement()
        {
            AutoPlay = true;
            Volume = 0.5;
            _timer.Tick += (s, e) => CheckEnd();
        }

        public event RoutedEventHandler MediaOpened;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler CurrentStateChanged;
        /// <summary>
        /// Never raised in this stub; Silverlight raises it as buffering progresses.
        /// </summary>
        public event RoutedEventHandler BufferingProgressChanged;

        public bool AutoPlay { get; set; }
        /// <summary>
        /// Only stored in this stub, where no sound is played; Silverlight's sets the playback
        /// volume, from 0 to 1.
        /// </summary>
        public double Volume { get; set; }
        /// <summary>
        /// Defaults to None in this stub, and with nothing drawn it changes nothing; Silverlight's
        /// MediaElement defaults to Uniform.
        /// </summary>
        public Stretch Stretch { get; set; }
        /// <summary>
        /// Fixed at 1.0 in this stub; Silverlight's reports the buffered fraction, from 0 to 1, as
        /// it changes.
        /// </summary>
        public double BufferingProgress { get { return 1.0; } }
        public Duration NaturalDuration { get; private set; }
        public MediaElementState CurrentState { get; private set; }

        public TimeSpan Position
        {
            get { return _clock.Position; }
            set { _clock.Seek(value); }
        }

        /// <summary>
        /// Setting it opens the media away from the UI thread; the outcome comes back on it.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                _timer.Stop();
                _clock.Pause();
                _clock.Seek(TimeSpan.Zero);
                if (value == null)
                {
                    SetState(MediaElementState.Closed);
                    return;
                }
                int opening = ++_opening;
                SetState(MediaElementState.Opening);
                string path = value.IsAbsoluteUri && !value.IsFile ? value.AbsoluteUri : Platform.PhoneStorage.TrackPath(value);
                Task.Run(() => Elravex.AVEngine.MediaProbe.Read(path, null)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
                {
                    if (opening != _opening)
                        return;
                    if (t.IsFaulted)
                    {
                        SetState(MediaElementState.Closed);
                        if (MediaFailed != null)
                            MediaFailed(this, new ExceptionRoutedEventArgs(t.Exception.InnerException));
                        return;
                    }
                    NaturalDuration = new Duration(TimeSpan.FromSeconds(t.Result.Duration));
                    SetState(AutoPlay ? MediaElementState.Buffering : MediaElementState.Stopped);
                    if (MediaOpened != null)
                        MediaOpened(this, new RoutedEventArgs { OriginalSource = this });
                    if (AutoPlay)
                        Play();
                }));
            }
        }

        public void Play()
        {
            if (CurrentState == MediaElementState.Opening || CurrentState == MediaElementState.Closed || CurrentState == MediaElementState.Playing)
                return;
            _clock.Start();
            _timer.Start();
            SetState(MediaElementState.Playing);
        }

        public void Pause()
        {
            if (CurrentState != MediaElementState.Playing)
                return;
            _clock.Pause();
            SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            if (CurrentState == MediaElementState.Opening || CurrentState == MediaElementState.Closed)
                return;
            _timer.Stop();
            _clock.Pause();
            _clock.Seek(TimeSpan.Zero);
            SetState(MediaElementState.Stopped);
        }

        void CheckEnd()
        {
            if (CurrentState != MediaElementState.Playing || _clock.Position < NaturalDuration.TimeSpan)
                return;
            _timer.Stop();
            _clock.Pause();
            _clock.Seek(NaturalDuration.TimeSpan);
            CurrentState = MediaElementState.Paused;
            if (MediaEnded != null)
                MediaEnded(this, new RoutedEventArgs { OriginalSource = this });
        }

        void SetState(MediaElementState state)
        {
            if (CurrentState == state)
                return;
            CurrentState = state;
            if (CurrentStateChanged != null)
                CurrentStateChanged(this, new RoutedEventArgs { OriginalSource = this });
        }
    }
}
