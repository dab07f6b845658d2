// Stand-in for the phone's Microsoft.Phone.BackgroundAudio: the background audio player and the
// agents it drives. The agents are those WMAppManifest.xml names; as on the phone they run apart
// from the app (here on a thread of their own), get the player's state changes, and get the app's
// and the user's play, pause, stop, seek and skip requests, which they carry out on the player.
// A track with a Source plays that file; one without is streamed from the streaming agent's
// MediaStreamSource. Nothing is decoded: the position moves with time, to the track's duration.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace Microsoft.Phone.BackgroundAudio
{
    [Flags]
    public enum EnabledPlayerControls : long
    {
        None = 0,
        SkipNext = 1,
        SkipPrevious = 2,
        FastForward = 4,
        Rewind = 8,
        Pause = 16,
        All = 31
    }

    public class AudioTrack
    {
        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt)
            : this(source, title, artist, album, albumArt, null, EnabledPlayerControls.All)
        {
        }

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArt = albumArt;
            Tag = tag;
            PlayerControls = enabledControls;
        }

        /// <summary>
        /// These properties can be changed at any time here. The phone's AudioTrack only takes
        /// changes between BeginEdit and EndEdit.
        /// </summary>
        public Uri Source { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public Uri AlbumArt { get; set; }
        public string Tag { get; set; }
        public EnabledPlayerControls PlayerControls { get; set; }
        /// <summary>
        /// Anyone can set Duration here, and the player writes it when it loads or opens the track.
        /// On the phone it is read-only and the player fills it in.
        /// </summary>
        public TimeSpan Duration { get; set; }
    }
}

namespace Microsoft.Phone.BackgroundAudio
{
    public enum PlayState
    {
        Unknown,
        Stopped,
        Paused,
        Playing,
        BufferingStarted,
        BufferingStopped,
        TrackReady,
        TrackEnded,
        Rewinding,
        FastForwarding,
        Shutdown,
        Error
    }

    public enum UserAction
    {
        Stop = 1,
        Pause,
        Play,
        SkipNext,
        SkipPrevious,
        FastForward,
        Rewind,
        Seek
    }

    public class PlayStateChangedEventArgs : EventArgs
    {
        internal PlayStateChangedEventArgs(PlayState current, PlayState intermediate)
        {
            CurrentPlayState = current;
            IntermediatePlayState = intermediate;
        }

        public PlayState CurrentPlayState { get; private set; }
        public PlayState IntermediatePlayState { get; private set; }
    }

    public abstract class BackgroundAgent
    {
        /// <summary>
        /// This stub does nothing when NotifyComplete is called, so an agent that never calls it
        /// runs on unaffected. On the phone it tells the operating system that the agent has
        /// finished its work.
        /// </summary>
        protected void NotifyComplete()
        {
        }

        protected void Abort()
        {
        }

        /// <summary>
        /// Nothing in this stub ever calls OnCancel. On the phone the operating system calls it
        /// when it cancels the agent's work.
        /// </summary>
        protected virtual void OnCancel()
        {
        }
    }

    public class AudioPlayerAgent : BackgroundAgent
    {
        protected virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            NotifyComplete();
        }

        protected virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            NotifyComplete();
        }

        protected virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            NotifyComplete();
        }

        internal void PlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            OnPlayStateChanged(player, track, playState);
        }

        internal void UserActionRequested(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            OnUserAction(player, track, action, param);
        }

        internal void ErrorOccurred(BackgroundAudioPlayer player, AudioTrack track, Exception error)
        {
            // Every error here reaches the agent with isFatal false. The phone passes true for an
            // error the player can't recover from.
            OnError(player, track, error, false);
        }
    }

    public class AudioStreamingAgent : BackgroundAgent
    {
        protected virtual void OnBeginStreaming(AudioTrack track, AudioStreamer streamer)
        {
        }

        internal void BeginStreaming(AudioTrack track, AudioStreamer streamer)
        {
            OnBeginStreaming(track, streamer);
        }
    }

    public sealed class AudioStreamer
    {
        internal MediaStreamSource Source { get; private set; }

        public void SetSource(MediaStreamSource source)
        {
            Source = source;
        }
    }

    public sealed class BackgroundAudioPlayer
    {
        static readonly BackgroundAudioPlayer _instance = new BackgroundAudioPlayer();

        readonly object _lock = new object();
        readonly Platform.PlaybackClock _clock = new Platform.PlaybackClock();
        readonly BlockingCollection<Action> _agentQueue = new BlockingCollection<Action>();
        readonly Type _playerAgent;
        readonly Type _streamingAgent;
        readonly Timer _timer;
        Thread _agentThread;
        AudioTrack _track;
        PlayState _state = PlayState.Unknown;
        MediaStreamSource _stream;
        TimeSpan _sampledTo;
        bool _streamEnded;
        bool _ready;

        BackgroundAudioPlayer()
        {
            _playerAgent = AgentType("AudioPlayerAgent");
            _streamingAgent = AgentType("AudioStreamingAgent");
            _timer = new Timer(_ => Advance(), null, 100, 100);
            Volume = 1;
        }

        public static BackgroundAudioPlayer Instance { get { return _instance; } }

        public event EventHandler PlayStateChanged;

        public PlayState PlayerState { get { return _state; } }

        /// <summary>
        /// Volume is only stored here. It has no range check and no effect, since nothing is played
        /// out, whereas the phone's player plays at the volume set.
        /// </summary>
        public double Volume { get; set; }

        /// <summary>
        /// This is always 1 here, as if the track were fully buffered. The phone's player reports
        /// the fraction buffered so far, from 0 to 1.
        /// </summary>
        public double BufferingProgress { get { return 1.0; } }

        public AudioTrack Track
        {
            get { return _track; }
            set
            {
                lock (_lock)
                {
                    CloseStream();
                    _track = value;
                    _ready = false;
                    _clock.Pause();
                    _clock.Seek(TimeSpan.Zero);
                }
                if (value == null)
                {
                    _state = PlayState.Stopped;
                    return;
                }
                Load(value);
            }
        }

        public TimeSpan Position
        {
            get
            {
                lock (_lock)
                    return _track == null ? TimeSpan.Zero : _clock.Position;
            }
            set
            {
                lock (_lock)
                {
                    if (_track == null)
                        return;
                    _clock.Seek(value);
                    if (_stream != null)
                    {
                        _sampledTo = value;
                        _stream.Seek(value.Ticks);
                    }
                }
            }
        }

        public void Play()
        {
            if (Request(UserAction.Play, null))
                return;
            lock (_lock)
            {
                if (!_ready || _state == PlayState.Playing)
                    return;
                _clock.Start();
            }
            SetState(PlayState.Playing);
        }

        public void Pause()
        {
            if (Request(UserAction.Pause, null))
                return;
            lock (_lock)
            {
                if (_state != PlayState.Playing)
                    return;
                _clock.Pause();
            }
            SetState(PlayState.Paused);
        }

        public void Stop()
        {
            if (Request(UserAction.Stop, null))
                return;
            lock (_lock)
            {
                if (_track == null)
                    return;
                _clock.Pause();
                _clock.Seek(TimeSpan.Zero);
            }
            SetState(PlayState.Stopped);
        }

        public void SkipNext()
        {
            Request(UserAction.SkipNext, null);
        }

        public void SkipPrevious()
        {
            Request(UserAction.SkipPrevious, null);
        }

        /// <summary>
        /// Stops playing and lets go of the track.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                CloseStream();
                _track = null;
                _ready = false;
                _clock.Pause();
                _clock.Seek(TimeSpan.Zero);
            }
            SetState(PlayState.Shutdown);
        }

        /// <summary>
        /// A request made by the app, not by the agent, goes to the agent, which carries it out.
        /// </summary>
        bool Request(UserAction action, object param)
        {
            if (_playerAgent == null || Thread.CurrentThread == _agentThread)
                return false;
            var track = _track;
            RunAgent(() => ((AudioPlayerAgent)Activator.CreateInstance(_playerAgent)).UserActionRequested(this, track, action, param));
            return true;
        }

        void Load(AudioTrack track)
        {
            try
            {
                if (track.Source != null)
                {
                    track.Duration = TimeSpan.FromSeconds(Elravex.AVEngine.MediaProbe.Read(Platform.PhoneStorage.TrackPath(track.Source), null).Duration);
                    Ready(track);
                    return;
                }
                if (_streamingAgent == null)
                    throw new InvalidOperationException("No streaming agent for a track without a source.");
                RunAgent(() =>
                {
                    var streamer = new AudioStreamer();
                    ((AudioStreamingAgent)Activator.CreateInstance(_streamingAgent)).BeginStreaming(track, streamer);
                    Stream(track, streamer.Source);
                });
            }
            catch (Exception ex)
            {
                Fail(track, ex);
            }
        }

        void Stream(AudioTrack track, MediaStreamSource source)
        {
            string error = null;
            bool opened = false;
            source.Failed += e => error = e;
            source.Opened += (attributes, streams) =>
            {
                string duration;
                if (attributes.TryGetValue(MediaSourceAttributesKeys.Duration, out duration))
                    track.Duration = TimeSpan.FromTicks(long.Parse(duration));
                opened = true;
            };
            source.SampleReported += sample =>
            {
                if (sample.Stream == null)
                    _streamEnded = true;
                else
                    _sampledTo = TimeSpan.FromTicks(sample.Timestamp);
            };
            source.Open();
            if (!opened)
            {
                Fail(track, new Exception(error ?? "The stream did not open."));
                return;
            }
            lock (_lock)
            {
                if (_track != track)
                {
                    source.Close();
                    return;
                }
                _stream = source;
                _sampledTo = TimeSpan.Zero;
                _streamEnded = false;
            }
            Ready(track);
        }

        void Ready(AudioTrack track)
        {
            lock (_lock)
            {
                if (_track != track)
                    return;
                _ready = true;
            }
            SetState(PlayState.TrackReady);
        }

        void Fail(AudioTrack track, Exception error)
        {
            if (_track != track)
                return;
            SetState(PlayState.Error);
            if (_playerAgent != null)
                RunAgent(() => ((AudioPlayerAgent)Activator.CreateInstance(_playerAgent)).ErrorOccurred(this, track, error));
        }

        void CloseStream()
        {
            if (_stream != null)
            {
                var stream = _stream;
                _stream = null;
                stream.Close();
            }
        }

        /// <summary>
        /// While playing, pulls the stream's samples up to the position and ends the track at its
        /// end.
        /// </summary>
        void Advance()
        {
            bool ended;
            lock (_lock)
            {
                if (_state != PlayState.Playing || _track == null)
                    return;
                var position = _clock.Position;
                if (_stream != null)
                {
                    while (!_streamEnded && _sampledTo <= position && _stream != null)
                    {
                        var before = _sampledTo;
                        _stream.RequestSample(MediaStreamType.Audio);
                        if (_sampledTo == before && !_streamEnded)
                            break;
                    }
                    ended = _streamEnded;
                }
                else
                {
                    ended = position >= _track.Duration;
                }
                if (!ended)
                    return;
                _clock.Pause();
                _clock.Seek(_track.Duration);
            }
            SetState(PlayState.TrackEnded);
        }

        void SetState(PlayState state)
        {
            if (_state == state && state != PlayState.TrackReady)
                return;
            _state = state;
            var track = _track;
            var args = new PlayStateChangedEventArgs(state, state);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = PlayStateChanged;
                if (handler != null)
                    handler(this, args);
            });
            if (_playerAgent != null)
                RunAgent(() => ((AudioPlayerAgent)Activator.CreateInstance(_playerAgent)).PlayStateChanged(this, track, state));
        }

        void RunAgent(Action action)
        {
            lock (_agentQueue)
            {
                if (_agentThread == null)
                {
                    _agentThread = new Thread(() =>
                    {
                        foreach (var work in _agentQueue.GetConsumingEnumerable())
                        {
                            try
                            {
                                work();
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine("Background audio agent failed: " + ex);
                            }
                        }
                    }) { IsBackground = true, Name = "Background audio agent" };
                    _agentThread.Start();
                }
            }
            _agentQueue.Add(action);
        }

        /// <summary>
        /// The agent class that the app's WMAppManifest.xml names for the specifier, if any.
        /// </summary>
        static Type AgentType(string specifier)
        {
            string manifest = System.IO.Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml");
            if (!System.IO.File.Exists(manifest))
                return null;
            var agent = XDocument.Load(manifest).Descendants("BackgroundServiceAgent")
                .FirstOrDefault(a => (string)a.Attribute("Specifier") == specifier);
            if (agent == null)
                return null;
            string typeName = (string)agent.Attribute("Type");
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? Type.GetType(typeName + ", " + (string)agent.Attribute("Source"));
        }
    }
}
