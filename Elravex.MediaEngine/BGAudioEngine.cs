/*
 * Adapts the phone's background audio player to the shared media-engine contract by turning its
 * play-state notifications into PlayerState, duration, buffering and position updates. The
 * constructor subscribes once to PlayStateChanged, and the handler first acts on the intermediate
 * state (buffering, track ready, track ended) and then on the current state. setSource, play,
 * pause and stop run through queueAction, while seek, forward and backward act on the player at
 * once. An optional AVPlayer renders subtitles, and a 500 ms timer started on track-ready polls
 * the position and feeds its clock. An auto-reset event lets WaitStartWavComplete block until a
 * track with a source ends, or until a 3-second timeout.
 */
using System;
using Microsoft.Phone.BackgroundAudio;
using System.Diagnostics;
using Elravex.Utils;
using Elravex.MediaEngine.Primitives;
using System.Threading.Tasks;
using Elravex.MediaEngine.Interface;
using System.Threading;
using Elravex.MediaEngine.Utils;
using Elravex.AVEngine;
using System.Windows;
using System.Windows.Threading;

namespace Elravex.MediaEngine
{
    public class BGAudioEngine : MediaPlayerEngineBase
    {
        #region static

        /// <summary>
        /// Timeout in milliseconds for the wait in WaitStartWavComplete.
        /// </summary>
        private const int _waitTimeout = 3000;

        private static BGAudioEngine _current;
        /// <summary>
        /// Created on first read and reused after that; the constructor stays public, so other
        /// instances can still be made directly.
        /// </summary>
        public static BGAudioEngine Current
        {
            get
            {
                if (_current == null)
                    _current = new BGAudioEngine();
                return _current;
            }
        }

        #endregion


        #region property

        public override double Volume
        {
            get
            {
                return _currentVolume;
            }
            set
            {
                // Maps the caller's value onto the upper half of the player's range, then clamps
                // it: 0 gives 0.5, which becomes 0 (mute); 0.5 gives 0.75; 1 gives 1.0; 2 gives
                // 1.5, which is capped at 1. The getter returns the unmapped value the caller set.
                double theVolume = 0.5 + value / 2.0;
                theVolume = theVolume <= 0.5 ? 0 : theVolume;
                theVolume = theVolume > 1.0 ? 1 : theVolume;
                Singleton<Log>.Instance.WriteLog("-- BGAudioEngine set volume {0}", theVolume);
                _currentVolume = value;
                BackgroundAudioPlayer.Instance.Volume = theVolume;
            }
        }
        private double _currentVolume = 1.0;

        #endregion

        #region field

        /// <summary>
        /// Set when setSource finds the same track already loaded, so that _bgPlayer_MediaOpened
        /// does not jump back to the history start position; Initial clears it.
        /// </summary>
        private bool m_isTrackReused;
        protected DispatcherTimer m_posChkTimer;
        private AVPlayer m_subPlayer;
        /// <summary>
        /// Auto-reset, so each Set releases one wait; a Set with no waiter stays signalled and lets
        /// the next WaitOne return at once.
        /// </summary>
        private EventWaitHandle _waitEnd = new EventWaitHandle(false, EventResetMode.AutoReset);

        #endregion

        #region ctor

        public BGAudioEngine()
        {
            Singleton<Log>.Instance.WriteLog("-- create BGAudioEngine {0}", GetHashCode());

            // Created stopped; _bgPlayer_MediaOpened starts it and the stop, end, close and error
            // paths stop it.
            m_posChkTimer = new DispatcherTimer();
            m_posChkTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_posChkTimer.Tick += checkPoistion;

            BackgroundAudioPlayer.Instance.PlayStateChanged += _bgPlayer_PlayStateChanged;
            Initial();
        }

        ~BGAudioEngine()
        {
            Singleton<Log>.Instance.WriteLog("-- destory BGAudioEngine {0}", GetHashCode());
        }

        private void Initial()
        {
            // Resetting to Opening lets the CurrentState != Opened guard in _bgPlayer_MediaOpened
            // accept the next track-ready notification.
            CurrentState = PlayerState.Opening;
            PlayInBG = AppSetting.Instance.PlayBGEnable;

            m_isTrackReused = false;
            AutoPlayNext = true;
        }

        #endregion

        #region private method

        /// <summary>
        /// Stops itself once the player has no track. Updates Position only when the timer raised
        /// the call and playback is not stopped.
        /// </summary>
        private void checkPoistion(object sender, EventArgs e)
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track == null && m_posChkTimer != null)
                {
                    m_posChkTimer.Stop();
                    return;
                }

                if (sender == m_posChkTimer && CurrentState != PlayerState.Stop)
                {
                    TimeSpan span = BackgroundAudioPlayer.Instance.Position;
                    // True on the first non-zero poll after Position was zero, e.g. stored 0 s and
                    // player at 1.2 s, which tells the subtitle clock to jump rather than advance
                    // smoothly.
                    bool isQuick = Position.TotalSeconds == 0 && span.TotalSeconds > 0;
                    Position = span;

                    if (m_subPlayer != null)
                    {
                        m_subPlayer.SetSubClock(Position.TotalSeconds, isQuick);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void _bgPlayer_PlayStateChanged(object sender, EventArgs e)
        {
            BackgroundAudioPlayer bgPlayer = sender as BackgroundAudioPlayer;
            if (bgPlayer == null) return;


            PlayStateChangedEventArgs s = e as PlayStateChangedEventArgs;
            if (s != null)
                Singleton<Log>.Instance.WriteLog("-- BGAudioEngine {0} state changed from {1} to {2}", GetHashCode(), s.IntermediatePlayState, s.CurrentPlayState);
            else
                Singleton<Log>.Instance.WriteLog("-- BGAudioEngine {0} state changed {1}", GetHashCode(), bgPlayer.PlayerState);

            // When the arguments carry no intermediate state, the intermediate state equals the
            // current one, so both dispatch stages below see the player's state.
            PlayState currentState = s != null ? s.CurrentPlayState : bgPlayer.PlayerState;
            PlayState intermediateState = s != null ? s.IntermediatePlayState : currentState;


            // Intermediate states are handled before the current-state switch, so one notification
            // can run two handlers, e.g. TrackEnded followed by the Stopped handling if the
            // current state is Stopped.
            if (intermediateState == PlayState.BufferingStarted)
            {
                _bgPlayer_BufferingProgressChanged(sender, true);
            }
            else if (intermediateState == PlayState.BufferingStopped)
            {
                _bgPlayer_BufferingProgressChanged(sender, false);
            }
            else if (intermediateState == PlayState.TrackReady)
            {
                _bgPlayer_MediaOpened(sender, e);
            }
            else if (intermediateState == PlayState.TrackEnded)
            {
                AudioTrack track = BackgroundAudioPlayer.Instance.Track;
                // Only an ending track that has a source releases WaitStartWavComplete.
                if (track != null && track.Source != null)
                    _waitEnd.Set();

                _bgPlayer_MediaEnded(sender, e);
            }

            switch (currentState)
            {
                case PlayState.Playing:
                    {
                        _bgPlayer_MediaPlaying(sender, e);
                    }
                    break;
                case PlayState.Paused:
                    {
                        _bgPlayer_MediaPaused(sender, e);
                    }
                    break;
                case PlayState.Stopped:
                    {
                        _bgPlayer_MediaStop(sender, e);
                    }
                    break;
                case PlayState.Shutdown:
                    {
                        _bgPlayer_MediaClosed(sender, e);
                    }
                    break;
                case PlayState.Error:
                    {
                        _bgPlayer_MediaFailed(sender, e);
                    }
                    break;
            }
        }

        private void _bgPlayer_MediaOpened(object sender, EventArgs e)
        {
            try
            {
                // Repeated track-ready notifications do nothing until Initial resets the state for
                // a new source.
                if (CurrentState != PlayerState.Opened)
                {
                    CurrentState = PlayerState.Opened;

                    if (BackgroundAudioPlayer.Instance.Track != null)
                    {
                        CurrentDuration = BackgroundAudioPlayer.Instance.Track.Duration;
                        if (CurrentMediaSource != null)
                        {
                            // The media source stores its duration in milliseconds.
                            CurrentMediaSource.Duration = CurrentDuration.TotalMilliseconds;

                            double startPos = CurrentMediaSource.GetStartPosHistoryMode();
                            // Resumes from the saved position only for a newly loaded track, not
                            // for one setSource reused.
                            if (startPos > 0 && !m_isTrackReused)
                            {
                                BackgroundAudioPlayer.Instance.Position = TimeSpan.FromMilliseconds(startPos);
                                Position = BackgroundAudioPlayer.Instance.Position;
                            }
                        }

                        if (m_posChkTimer != null)
                            m_posChkTimer.Start();

                        OnDurationChanged();
                    }
                    else
                        Singleton<Log>.Instance.WriteLog("-- BGAudioEngine _bgPlayer_MediaOpened, track null");
                }
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        private void _bgPlayer_MediaClosed(object sender, EventArgs e)
        {
            try
            {
                // Shutdown ends position polling; the timer is not restarted until the next
                // track-ready.
                CurrentState = PlayerState.Closed;
                if (m_posChkTimer != null)
                    m_posChkTimer.Stop();
            }
            catch (Exception)
            {
            }
        }

        private void _bgPlayer_MediaPaused(object sender, EventArgs e)
        {
            try
            {
                CurrentState = PlayerState.Pause;

            }
            catch (Exception)
            {
            }
        }

        private void _bgPlayer_MediaPlaying(object sender, EventArgs e)
        {
            try
            {
                // Position is re-sent to the subtitle clock as a jump on every Playing
                // notification, including resume after pause, so subtitles line up again.
                if (CurrentState != PlayerState.Playing)
                {
                    CurrentState = PlayerState.Playing;
                }

                if (m_subPlayer != null)
                    m_subPlayer.SetSubClock(Position.TotalSeconds, true);
            }
            catch (Exception)
            {
            }
        }

        private void _bgPlayer_BufferingProgressChanged(object sender, bool starting)
        {
            try
            {
                if (starting)
                {
                    // Reports the player's current buffering progress at buffering start;
                    // buffering stop always reports 1.0 (complete).
                    OnBufferChangedEvent(BackgroundAudioPlayer.Instance.BufferingProgress);
                }
                else
                {
                    OnBufferChangedEvent(1.0);
                }
            }
            catch (Exception)
            {
            }
        }

        private void _bgPlayer_MediaStop(object sender, EventArgs e)
        {
            try
            {
                // Does nothing when the player has no track, which makes repeated stop
                // notifications harmless. Clearing Track afterwards also makes the position timer
                // stop itself on its next tick.
                if (BackgroundAudioPlayer.Instance.Track != null)
                {
                    CurrentState = PlayerState.Stop;
                    if (m_posChkTimer != null)
                        m_posChkTimer.Stop();

                    BackgroundAudioPlayer.Instance.Track = null;
                }
            }
            catch (Exception)
            {
            }
        }


        private void _bgPlayer_MediaEnded(object sender, EventArgs e)
        {
            try
            {
                if (m_posChkTimer != null)
                    m_posChkTimer.Stop();

                if (CurrentMediaSource != null)
                {
                    // Snaps the saved play position to the full duration, e.g. a 180000 ms track
                    // last polled at 179500 ms is stored as 180000, and raises the property
                    // notification so bound views refresh.
                    if (CurrentMediaSource.PlayPosition != CurrentDuration.TotalMilliseconds)
                    {
                        CurrentMediaSource.PlayPosition = CurrentDuration.TotalMilliseconds;
                        CurrentMediaSource.NotifyMediaSourcePropertyChanged("PlayPosition");
                        Position = CurrentDuration;
                    }
                }

                CurrentState = PlayerState.Stop;
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        private void _bgPlayer_MediaFailed(object sender, EventArgs e)
        {
            try
            {
                // Every player error is reported with this one error code.
                LastErrorCode = PlayerErrorCode.SourceFormatNotSupported;
                CurrentState = PlayerState.Error;
                if (m_posChkTimer != null)
                {
                    m_posChkTimer.Stop();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion


        #region implement method

        public override void setSource(IMediaSource source)
        {
            // Runs at once, outside the queued action, so state and the reuse flag are reset
            // before the new source is processed.
            Initial();

            queueAction(() =>
            {
                Singleton<Log>.Instance.WriteLog("-- BGAudioEngine {0} begin setSource {1}", GetHashCode(), source.Caption);
                if (source == null || source.Source == null)
                {
                    throw new ArgumentNullException("media source");
                }

                CurrentMediaSource = source;
                if (CurrentMediaSource != null)
                {
                    // Any earlier subtitle player is stopped and replaced only when subtitles are
                    // enabled and a subtitle path resolves; otherwise the old one is left as it
                    // is.
                    if (AppSetting.Instance.IsEnableSubTitle)
                    {
                        String sSubTitlePath = String.Empty;
                        if (source.Sub != null)
                        {
                            sSubTitlePath = source.Source.GetSubTitleFullPath(source.Sub);
                        }
                        if (!String.IsNullOrEmpty(sSubTitlePath))
                        {
                            string sVideoFilePath = source.Source.GetVideoFileFullPath();

                            if (m_subPlayer != null)
                            {
                                m_subPlayer.Stop();
                                m_subPlayer = null;
                            }

                            m_subPlayer = new AVPlayer(1, true);
                            m_subPlayer.SubTempFolder = Singleton<FileManager>.Instance.TempFolder;
                            m_subPlayer.SystemCharset = AppSetting.Instance.SubCharset;
                            m_subPlayer.SystemLanguage = AppSetting.Instance.SubSupportLan;
                            m_subPlayer.SubTitleEvent += OnSubTitleEvent;
                            // The subtitle player opens the media file's own path together with
                            // the subtitle path, starting at offset 0.
                            m_subPlayer.SetUrl(sVideoFilePath, 0, sSubTitlePath, "");
                        }
                    }

                    AudioTrack track = source.ToTrack();
                    if (track != null)
                    {
                        AudioTrack musicTrack = BackgroundAudioPlayer.Instance.Track;
                        // Tracks are treated as the same when their Tag values match; a different
                        // or missing track means clearing the player and loading anew.
                        if (musicTrack == null || musicTrack.Tag != track.Tag)
                        {
                            BackgroundAudioPlayer.Instance.Track = null;

                            // Without AutoPlay the player is left with no track, so play and pause
                            // do nothing until another source is set.
                            if (source.AutoPlay)
                            {
                                // Sets the track after a 500 ms delay on a worker thread, then
                                // marshals the assignment back through the dispatcher, which
                                // follows the clearing assignment above.
                                Task.Run(() =>
                                {
                                    Thread.Sleep(500);
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        Singleton<Log>.Instance.WriteLog("-- BackgroundAudioPlayer set track {0}", track.Title);
                                        BackgroundAudioPlayer.Instance.Track = track;
                                    });
                                });
                            }
                        }
                        else
                        {
                            // Same track already loaded: no new track-ready will arrive, so the
                            // opened, paused or playing handling is run directly to sync this
                            // engine's state with the live player.
                            m_isTrackReused = true;
                            _bgPlayer_MediaOpened(this, new EventArgs());

                            PlayState ps = BackgroundAudioPlayer.Instance.PlayerState;
                            if (ps == PlayState.Paused)
                            {
                                _bgPlayer_MediaPaused(this, new EventArgs());
                            }
                            else if (ps == PlayState.Playing)
                            {
                                _bgPlayer_MediaPlaying(this, new EventArgs());
                            }
                        }
                    }
                }
            });
        }

        public override void play()
        {
            queueAction(() =>
            {
                // With no track loaded the command does nothing; the subtitle player follows the
                // audio player only when both exist.
                if (BackgroundAudioPlayer.Instance.Track != null)
                {
                    BackgroundAudioPlayer.Instance.Play();
                    if (m_subPlayer != null) m_subPlayer.Play();
                }
            });
        }

        public override void pause()
        {
            queueAction(() =>
            {
                if (BackgroundAudioPlayer.Instance.Track != null)
                {
                    BackgroundAudioPlayer.Instance.Pause();
                    if (m_subPlayer != null) m_subPlayer.Pause();
                }
            });
        }

        public override void stop()
        {
            queueAction(() =>
            {
                // Closes the player, then runs the stop handler directly with null arguments to
                // set the Stop state, stop the timer and clear the track; finally detaches and
                // drops the subtitle player.
                BackgroundAudioPlayer.Instance.Close();

                _bgPlayer_MediaStop(null, null);

                if (m_subPlayer != null)
                {
                    m_subPlayer.Stop();
                    m_subPlayer.SubTitleEvent -= OnSubTitleEvent;
                    m_subPlayer = null;
                }
            });
        }

        /// <summary>
        /// Not queued: applies at once when a track is loaded, and jumps the subtitle clock to the
        /// same second count.
        /// </summary>
        public override void seek(TimeSpan pos)
        {
            if (BackgroundAudioPlayer.Instance.Track != null)
            {
                BackgroundAudioPlayer.Instance.Position = pos;
                if (m_subPlayer != null)
                {
                    m_subPlayer.SetSubClock(pos.TotalSeconds, true);
                }
            }
        }

        public override void forward()
        {
            if (BackgroundAudioPlayer.Instance.Track != null)
            {
                // Only acts once the track is opened, playing or paused.
                if (CurrentState == PlayerState.Opened || CurrentState == PlayerState.Playing || CurrentState == PlayerState.Pause)
                {
                    double totalpos = CurrentDuration.TotalMilliseconds;
                    double pos = 0.0;
                    if (SeekType == SeekPolicy.Percent)
                        pos = BackgroundAudioPlayer.Instance.Position.TotalMilliseconds + totalpos * SeekRate;
                    else
                        pos = BackgroundAudioPlayer.Instance.Position.TotalMilliseconds + SeekStep.TotalMilliseconds;
                    pos = pos > totalpos ? totalpos : pos;
                    seek(TimeSpan.FromMilliseconds(pos));
                }
            }
        }

        public override void backward()
        {
            if (BackgroundAudioPlayer.Instance.Track != null)
            {
                if (CurrentState == PlayerState.Opened || CurrentState == PlayerState.Playing || CurrentState == PlayerState.Pause)
                {
                    double totalpos = CurrentDuration.TotalMilliseconds;
                    double pos = 0.0;
                    if (SeekType == SeekPolicy.Percent)
                        pos = BackgroundAudioPlayer.Instance.Position.TotalMilliseconds - totalpos * SeekRate;
                    else
                        pos = BackgroundAudioPlayer.Instance.Position.TotalMilliseconds - SeekStep.TotalMilliseconds;
                    pos = pos > 0 ? pos : 0.0;
                    seek(TimeSpan.FromMilliseconds(pos));
                }
            }
        }

        /// <summary>
        /// Audio output has no picture, so stretch changes are ignored.
        /// </summary>
        protected override void OnStretchChanged(System.Windows.Media.Stretch oldValue, System.Windows.Media.Stretch newValue)
        {
        }

        #endregion

        /// <summary>
        /// Blocks the calling thread until a track with a source ends or 3000 ms pass, whichever
        /// comes first; in both cases it then closes the player and runs stopAction.
        /// </summary>
        public void WaitStartWavComplete(Action stopAction)
        {
            _waitEnd.WaitOne(_waitTimeout);

            BackgroundAudioPlayer.Instance.Close();
            stopAction.Invoke();
        }


        /// <summary>
        /// Marks this engine as audio-only for callers.
        /// </summary>
        public override bool isMusic()
        {
            return true;
        }
    }
}
