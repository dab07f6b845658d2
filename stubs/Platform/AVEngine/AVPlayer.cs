// Stand-in for the native Elravex.AVEngine.AVPlayer (the app's own decoder and renderer). A plain
// renderer: it opens the source (a local file, or an http(s) URL requested with the given
// headers), reads the length from the container headers, moves its position with the clock times
// the playback rate, and raises the native event codes (300 play, 301 stop, 302 pause, 304 end,
// 305 error, 306 length, 308 buffering, 310 seek done) and the subtitle cues of an external
// subtitle file from a background thread, as the native callbacks came. Times are in seconds.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Elravex.AVEngine
{
    public delegate void PlayEventHandler(int evtCode, int evtData);

    /// <summary>
    /// A subtitle cue: its text and how long it shows, in milliseconds.
    /// </summary>
    public delegate void PlaySubTitleHandler(string text, double duration);

    public sealed class AVPlayer
    {
        enum State { Closed, Opened, Playing, Paused, Stopped, Ended }

        const double FrameSeconds = 0.04;

        readonly object _gate = new object();
        readonly object _eventGate = new object();
        readonly bool _subtitleOnly;
        readonly Stopwatch _clock = new Stopwatch();
        Task _events = Task.CompletedTask;
        Timer _timer;
        int _generation;
        State _state;
        MediaProbe _media;
        List<SubRip.Cue> _cues = new List<SubRip.Cue>();
        int _cueIndex;
        double _cuePos;
        bool _jump;
        double _base;
        float _rate = 1;
        float _volume = 1;
        bool _stepping;
        float _zoom = 1;
        float _zoomAtStart = 1;
        float _zoomMax = 1;

        public AVPlayer(int threads)
            : this(threads, false)
        {
        }

        /// <summary>
        /// A subtitle-only player reads no media; its clock is the one SetSubClock gives.
        /// </summary>
        public AVPlayer(int threads, bool subtitleOnly)
        {
            _subtitleOnly = subtitleOnly;
        }

        public event PlayEventHandler PlayEvent;
        public event PlaySubTitleHandler SubTitleEvent;

        public bool CanPlayAC3 { get; set; }
        public bool CanPlayDTS { get; set; }
        public string SubTempFolder { get; set; }
        public string SystemCharset { get; set; }
        public string SystemLanguage { get; set; }
        public bool UseCache { get; set; }
        internal int AudioTrack { get; private set; } = 1;
        internal int InnerSubtitle { get; private set; } = -1;

        /// <summary>
        /// JSON array of the subtitle languages whose legacy charset the subtitle reader decodes:
        /// [{"key":"zh-CN","name":"..."}].
        /// </summary>
        public static string GetSupportLanguage()
        {
            return JsonConvert.SerializeObject(SubRip.SupportedLanguages().Select(key => new { key = key, name = SubRip.LanguageName(key) }));
        }

        public void Bind(Direct3DBackground background)
        {
        }

        /// <summary>
        /// Returns once the source is open (the caller runs it on a worker and plays when it
        /// returns); raises 306 with the length in whole seconds, or 305 when the file can't be
        /// read or the request fails, then 312 with 0 when the sound is AC3 or DTS and the player
        /// may not decode it. The subtitle file, when given, is read for its cues. The player is
        /// left paused at startSec.
        /// </summary>
        public void SetUrl(string path, long startSec, string subPath, string httpHeaders)
        {
            int generation;
            lock (_gate)
            {
                generation = ++_generation;
                StopTimer();
                _state = State.Closed;
                _media = null;
                _cues = new List<SubRip.Cue>();
                _stepping = false;
                Rebase(0);
                _zoom = 1;
            }
            MediaProbe media = null;
            if (!_subtitleOnly)
            {
                try
                {
                    media = MediaProbe.Read(path, httpHeaders);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("AVEngine: can't open {0}: {1}", path, e.Message);
                    Raise(305, 0);
                    return;
                }
            }
            List<SubRip.Cue> cues = SubRip.Load(subPath, SystemCharset, SystemLanguage);
            lock (_gate)
            {
                if (generation != _generation)
                    return;
                _media = media;
                _cues = cues;
                _state = State.Opened;
                Rebase(Clamp(startSec));
                _jump = true;
            }
            if (media != null)
            {
                if (MediaProbe.IsHttp(path))
                    Raise(308, 100);
                Raise(306, (int)media.Duration);
                if ((media.AudioCodec == "ac-3" && !CanPlayAC3) || (media.AudioCodec == "dtsc" && !CanPlayDTS))
                    Raise(312, 0);
            }
            CheckClock();
        }

        public void Play()
        {
            lock (_gate)
            {
                if (_state == State.Closed || _state == State.Playing)
                    return;
                Rebase(_state == State.Ended || _state == State.Stopped ? 0 : _base);
                _jump |= _state == State.Ended || _state == State.Stopped;
                _state = State.Playing;
                _timer = new Timer(_ => CheckClock(), null, 50, 50);
            }
            Raise(300, 0);
        }

        public void Pause()
        {
            lock (_gate)
            {
                if (_state != State.Playing)
                    return;
                Rebase(Position());
                _state = State.Paused;
                StopTimer();
            }
            Raise(302, 0);
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (_state == State.Closed || _state == State.Stopped)
                    return;
                Rebase(0);
                _state = State.Stopped;
                StopTimer();
            }
            Raise(301, 0);
        }

        /// <summary>
        /// Stops and lets go of the drawing surface; a SetUrl still opening is dropped.
        /// </summary>
        public void StopWithRenderDisconnect()
        {
            lock (_gate)
            {
                _generation++;
                StopTimer();
                _state = State.Closed;
            }
        }

        public double GetPos()
        {
            lock (_gate)
            {
                return Position();
            }
        }

        public double GetDuration()
        {
            lock (_gate)
            {
                return _media != null ? _media.Duration : 0;
            }
        }

        public void Seek(long sec)
        {
            lock (_gate)
            {
                if (_state == State.Closed)
                    return;
                if (_state == State.Ended || _state == State.Stopped)
                    _state = State.Paused;
                Rebase(Clamp(sec));
                _jump = true;
            }
            Raise(310, 0);
            CheckClock();
        }

        /// <summary>
        /// The clock of a subtitle-only player: the playing media's position in seconds. force
        /// marks a jump (seek, resume), after which the cue under the new position shows again.
        /// </summary>
        public void SetSubClock(double sec, bool force)
        {
            lock (_gate)
            {
                _jump |= force;
                Rebase(sec);
            }
            CheckClock();
        }

        public void SetPlaybackRate(float rate)
        {
            lock (_gate)
            {
                if (rate <= 0)
                    return;
                Rebase(Position());
                _rate = rate;
            }
        }

        public float GetPlaybackRate()
        {
            return _rate;
        }

        public float GetVolume()
        {
            return _volume;
        }

        public void SetVolume(float volume)
        {
            _volume = Math.Clamp(volume, 0, 1);
        }

        public int HasVideo()
        {
            var media = _media;
            return media != null && media.HasVideo ? 1 : 0;
        }

        /// <summary>
        /// {"audiotracks":[{"index":1,"language":"und"}],"current":1}: each sound track of an MP4,
        /// else one track when the file has sound.
        /// </summary>
        public string GetAudioTracks()
        {
            var media = _media;
            var tracks = new List<object>();
            for (int i = 1; media != null && media.HasAudio && i <= Math.Max(1, media.AudioTracks); i++)
                tracks.Add(new { index = i, language = "und" });
            return JsonConvert.SerializeObject(new { audiotracks = tracks, current = GetCurrentAudioTrack() });
        }

        public int GetCurrentAudioTrack()
        {
            return AudioTrack;
        }

        public void SetAudioTrack(int index)
        {
            AudioTrack = index;
        }

        /// <summary>
        /// No embedded subtitle streams are read: {"subtitletracks":[]}.
        /// </summary>
        public string GetInnerSubtitles()
        {
            return "{\"subtitletracks\":[]}";
        }

        public int GetCurrentInnerSubIndex()
        {
            return InnerSubtitle;
        }

        public void SetInnerSubtitle(int index)
        {
            InnerSubtitle = index;
        }

        public void SetVideoStretch(VideoStretch stretch)
        {
        }

        public void SetVideoOrientation(VideoOrientation orientation)
        {
        }

        public void VideoZoomStart(float maxScale)
        {
            _zoomMax = Math.Max(1, maxScale);
            _zoomAtStart = _zoom;
        }

        /// <summary>
        /// Scales the zoom at the pinch's start by the pinch's cumulative scale, between 1 and the
        /// maximum given to VideoZoomStart; 0 resets to 1. Returns the zoom now.
        /// </summary>
        public float VideoZoomChange(float scale)
        {
            _zoom = scale <= 0 ? 1 : Math.Clamp(_zoomAtStart * scale, 1, _zoomMax);
            return _zoom;
        }

        public void VideoPan(float deltaX, float deltaY)
        {
        }

        /// <summary>
        /// The current frame (blank: opaque black, BGRA) at the video's size; null with no video.
        /// </summary>
        public AVCaptureInfo Capture()
        {
            var media = _media;
            if (media == null || !media.HasVideo || media.Width <= 0 || media.Height <= 0)
                return null;
            return new AVCaptureInfo(media.Width, media.Height, 0xFF000000);
        }

        /// <summary>
        /// Stepping mode holds the frame: the position stops moving until it is turned off, and
        /// FrameStep moves it one frame.
        /// </summary>
        public void SetSteppingMode(int on)
        {
            lock (_gate)
            {
                Rebase(Position());
                _stepping = on != 0;
            }
        }

        public void SetSeekingMode(int on)
        {
        }

        public void SeekPreview(double sec, int backward)
        {
        }

        public void FrameStep(int backward)
        {
            lock (_gate)
            {
                if (_state != State.Closed)
                    Rebase(Clamp(Position() + (backward != 0 ? -FrameSeconds : FrameSeconds)));
            }
        }

        double Position()
        {
            bool running = _state == State.Playing && !_stepping;
            return Clamp(_base + (running ? _clock.Elapsed.TotalSeconds * _rate : 0));
        }

        double Clamp(double sec)
        {
            double duration = _media != null ? _media.Duration : 0;
            return Math.Max(0, duration > 0 ? Math.Min(sec, duration) : sec);
        }

        void Rebase(double sec)
        {
            _base = sec;
            _clock.Restart();
        }

        void StopTimer()
        {
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }

        /// <summary>
        /// On the timer while playing, and after each clock change: raises the end at the duration,
        /// and each subtitle cue whose start the position has passed.
        /// </summary>
        void CheckClock()
        {
            lock (_gate)
            {
                double pos = Position();
                if (_state == State.Playing && _media != null && _media.Duration > 0 && pos >= _media.Duration)
                {
                    Rebase(_media.Duration);
                    _state = State.Ended;
                    StopTimer();
                    Raise(304, 0);
                }
                if (_cues.Count == 0)
                    return;
                if (_jump || pos < _cuePos - 1)
                {
                    _cueIndex = 0;
                    while (_cueIndex < _cues.Count && _cues[_cueIndex].End <= pos)
                        _cueIndex++;
                    _jump = false;
                }
                _cuePos = pos;
                while (_cueIndex < _cues.Count && _cues[_cueIndex].Start <= pos)
                {
                    var cue = _cues[_cueIndex++];
                    if (cue.End > pos)
                        Queue(() => SubTitleEvent?.Invoke(cue.Text, (cue.End - pos) * 1000));
                }
            }
        }

        void Raise(int code, int data)
        {
            Queue(() => PlayEvent?.Invoke(code, data));
        }

        /// <summary>
        /// Events run one after another, in order, on a pool thread.
        /// </summary>
        void Queue(Action raise)
        {
            lock (_eventGate)
            {
                _events = _events.ContinueWith(_ =>
                {
                    try
                    {
                        raise();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("AVEngine: event handler failed: {0}", e);
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}
