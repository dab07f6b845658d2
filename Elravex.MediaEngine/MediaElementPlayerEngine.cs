/*
 * Drives video playback through a MediaElement behind the common player-engine interface, with a
 * separate AVPlayer used only for subtitles. Public commands such as play, pause, seek and
 * setSource are queued through the base class's queueAction. The MediaElement's events feed back
 * into CurrentState, Position, the duration and buffering notifications. A 500 ms timer starts
 * once media opens and stops on end, failure or close. While it runs, it copies the element's
 * position into Position and keeps the subtitle player's clock aligned. The subtitle player is
 * created when a source with a subtitle is set and is discarded on stop or close.
 */
using Elravex.AVEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.MediaEngine.Utils;
using Elravex.Utils;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Elravex.MediaEngine
{
    /// <summary>
    /// 基于MediaElement引擎
    /// </summary>
    public class MediaElementPlayerEngine : MediaPlayerEngineBase
    {
        /// <summary>
        /// The element that drives playback; it is assigned only through InternalRenderUI so that
        /// subscribing and unsubscribing its handlers stay paired.
        /// </summary>
        private MediaElement _mediaElement;
        /// <summary>
        /// Volume as the caller last set it, before the mapping that is applied to the element.
        /// </summary>
        private double _currentVolume = 1;

        /// <summary>
        /// Polls the playback position. It is not started here but in MediaOpened; it is stopped on
        /// end, failure, close and Dispose, and Dispose sets it to null.
        /// </summary>
        protected DispatcherTimer m_posChkTimer;
        
        /// <summary>
        /// Subtitle-only player kept in step with the MediaElement's clock; it is null while no
        /// subtitle is active.
        /// </summary>
        private AVPlayer m_subPlayer;

        /// <summary>
        /// 初始化 <see cref="MediaElementPlayerEngine"/> 实例。
        /// </summary>
        public MediaElementPlayerEngine()
            : base()
        {
            // Assigning through the property setter subscribes the element's events.
            InternalRenderUI = new MediaElement();
            m_posChkTimer = new DispatcherTimer();
            m_posChkTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_posChkTimer.Tick += new EventHandler(checkPoistion);
            PlayInBG = false;
        }

        private void checkPoistion(object sender, EventArgs e)
        {
            // Ticks from any other timer are ignored.
            if (sender == m_posChkTimer)
            {
                // Position is not refreshed while stopped, so the value written by stopAction or
                // MediaEnded is kept.
                if (CurrentState != PlayerState.Stopped)
                {
                    Position = _mediaElement.Position;
                    if (m_subPlayer != null)
                    {
                        // Passes false here, whereas the Playing transition and seek pass true.
                        m_subPlayer.SetSubClock(_mediaElement.Position.TotalSeconds, false);
                    }
                }
            }
        }

        public override FrameworkElement InternalRenderUI
        {
            get
            {
                return _mediaElement;
            }
            set
            {
                // Reassigning the same element does nothing, so handlers are never attached twice.
                if (_mediaElement != value)
                {
                    // 如果当前对象已经存在，先把原对象注销掉
                    if (_mediaElement != null)
                    {
                        UninitializeUIDefines();
                    }
                    // 赋值
                    _mediaElement = value as MediaElement;
                    // 如果最新的对象有效，初始化最新对象
                    if (_mediaElement != null)
                    {
                        InitializeUIDefines();
                    }
                }
            }
        }

        public override double Volume
        {
            get
            {
                return _currentVolume;
            }
            set
            {
                // Maps 0..1 onto 0.5..1, then the next two lines silence anything at or below half
                // and cap at 1. For example, 0.4 gives 0.7, 1 gives 1, 0 gives 0.5 which becomes
                // 0, and 1.4 gives 1.2 which becomes 1.
                double to = 0.5 + value/2;
                to = to <= 0.5 ? 0 : to;
                to = to > 1 ? 1 : to;
                Singleton<Log>.Instance.WriteLog("-- hd player set volume {0}", to);
                // The getter returns this unmapped value, not the element's volume.
                _currentVolume = value;
                _mediaElement.Volume = to;
            }
        }

        private void InitializeUIDefines()
        {
            // An element already in a visual tree may have raised Loaded before this subscription,
            // so the handler is run directly.
            if (_mediaElement.Parent != null)
            {
                InternalRenderUI_Loaded(this, null);
            }
            _mediaElement.Loaded += new RoutedEventHandler(InternalRenderUI_Loaded);
            _mediaElement.MediaOpened += new RoutedEventHandler(this._mediaElement_MediaOpened);
            _mediaElement.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(this._mediaElement_MediaFailed);
            _mediaElement.MediaEnded += new RoutedEventHandler(this._mediaElement_MediaEnded);
            _mediaElement.CurrentStateChanged += new RoutedEventHandler(this._mediaElement_CurrentStateChanged);
            _mediaElement.BufferingProgressChanged += new RoutedEventHandler(_mediaElement_BufferingProgressChanged);
        }

        private void UninitializeUIDefines()
        {
            if (_mediaElement != null)
            {
                // Removing a freshly built delegate works because delegates compare equal by
                // target and method.
                _mediaElement.Loaded -= new RoutedEventHandler(InternalRenderUI_Loaded);
                _mediaElement.MediaOpened -= new RoutedEventHandler(this._mediaElement_MediaOpened);
                _mediaElement.MediaFailed -= new EventHandler<ExceptionRoutedEventArgs>(this._mediaElement_MediaFailed);
                _mediaElement.MediaEnded -= new RoutedEventHandler(this._mediaElement_MediaEnded);
                _mediaElement.CurrentStateChanged -= new RoutedEventHandler(this._mediaElement_CurrentStateChanged);
                _mediaElement.BufferingProgressChanged -= new RoutedEventHandler(_mediaElement_BufferingProgressChanged);
            }
        }

        private void _mediaElement_BufferingProgressChanged(object sender, RoutedEventArgs e)
        {
            OnBufferChangedEvent(_mediaElement.BufferingProgress);
        }

        private void _mediaElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            if (_mediaElement != null)
            {
                var state = _mediaElement.CurrentState;
                // The element's Opening is reported as Buffering; the engine's own Opening state
                // is set later by MediaOpened. Element states not listed leave CurrentState
                // unchanged.
                switch (state)
                {
                    case MediaElementState.Opening:
                        CurrentState = PlayerState.Buffering;
                        break;
                    case MediaElementState.Paused:
                        CurrentState = PlayerState.Paused;
                        break;
                    case MediaElementState.Stopped:
                        CurrentState = PlayerState.Stopped;
                        break;
                    case MediaElementState.Playing:
                        CurrentState = PlayerState.Playing;
                        if (m_subPlayer != null)
                        {
                            // Resynchronises the subtitle clock each time playback starts or
                            // resumes.
                            m_subPlayer.SetSubClock(_mediaElement.Position.TotalSeconds, true);
                        }
                        break;
                    default:
                        break;
                }

            }
        }

        private void _mediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_posChkTimer != null)
                {
                    // Position polling stops before the final position is written below.
                    m_posChkTimer.Stop();
                }

                if (CurrentMediaSource != null)
                {
                    // Stores the full duration as the saved position. For example, an item of
                    // 600000 ms that ends at 599800 ms is stored as 600000, and the notification
                    // is raised only when the value changes.
                    if (CurrentMediaSource.PlayPosition != CurrentDuration.TotalMilliseconds)
                    {
                        CurrentMediaSource.PlayPosition = CurrentDuration.TotalMilliseconds;
                        CurrentMediaSource.NotifyMediaSourcePropertyChanged("PlayPosition");
                        Position = CurrentDuration;
                    }
                }
                CurrentState = PlayerState.Stopped;
            }
            catch (Exception)
            {
                // Exceptions from the update are swallowed, so the handler never throws; an
                // attached debugger breaks here.
                if (Debugger.IsAttached)
                    Debugger.Break();
            }
        }

        private void _mediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // An error message containing that code maps to the MP3 file error, and any other
            // message maps to the unknown error.
            if (e.ErrorException.Message.Contains("3100"))
            {
                LastErrorCode = PlayerErrorCode.HWErrorMP3FileError;
            }
            else
            {
                LastErrorCode = PlayerErrorCode.HWErrorUNKNOW;
            }
            CurrentState = PlayerState.HWPlayerError;
            if (m_posChkTimer != null)
            {
                m_posChkTimer.Stop();
            }
        }

        private void _mediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            CurrentState = PlayerState.Opening;
            // Without a source, the timer is not started and no start position or rate is applied.
            if (null == CurrentMediaSource)
                return;

            // The duration is kept on the engine and also copied to the source in milliseconds.
            CurrentDuration = _mediaElement.NaturalDuration.TimeSpan;
            CurrentMediaSource.Duration = CurrentDuration.TotalMilliseconds;
            OnDurationChanged();

            if (m_posChkTimer != null)
            {
                m_posChkTimer.Start();
            }
            double startPos;
            if (_mediaElement != null)
            {
                // Resumes from the source's history position when it is above zero; for example,
                // 90000 resumes at 1:30.
                startPos = CurrentMediaSource.GetStartPosHistoryMode();
                if (startPos > 0)
                {
                    _mediaElement.Position = TimeSpan.FromMilliseconds(startPos);
                }
            }
            // Reapplies the shared playback rate to each newly opened item.
            SetPlaybackRate(MediaPlayerLoader.CurrentPlaybackRate);
        }

        public override void setSource(IMediaSource source)
        {
            // The source is stored at once, and loading it into the element happens later in
            // setSourceAction.
            CurrentMediaSource = source;
            queueAction(setSourceAction);            
        }

        public override void play()
        {
            queueAction(delegate()
            {
                if (_mediaElement != null)
                {
                    _mediaElement.Play();
                }

                // The subtitle player mirrors the same command.
                if (m_subPlayer != null)
                {
                    m_subPlayer.Play();
                }
            });
        }

        public override void pause()
        {
            queueAction(delegate()
            {
                if (_mediaElement != null)
                {
                    _mediaElement.Pause();
                }
                if (m_subPlayer != null)
                {
                    m_subPlayer.Pause();
                }
            });
        }

        public override void stop()
        {
            queueAction(stopAction);
        }

        public override void close()
        {
            if (m_subPlayer != null)
            {
                // Unsubscribing before the reference is dropped stops further subtitle callbacks
                // from the stopped player.
                m_subPlayer.Stop();
                m_subPlayer.SubTitleEvent -= OnSubTitleEvent;
                m_subPlayer = null;
            }

            if (m_posChkTimer != null)
            {
                m_posChkTimer.Stop();
            }
            base.close();
        }

        public override void seek(TimeSpan pos)
        {
            queueAction(delegate()
            {
                if (_mediaElement != null)
                {
                    _mediaElement.Position = pos;
                    if (m_subPlayer != null)
                    {
                        // The clock is read back from the element after the assignment and passed
                        // with true, as in the Playing transition.
                        m_subPlayer.SetSubClock(_mediaElement.Position.TotalSeconds, true);
                    }
                }
            });
        }

        public override void forward()
        {
            // Works in milliseconds: ByRateAuto jumps by a fraction of the duration, and other
            // policies jump by SeekStep. For example, with a duration of 600000, a SeekRate of
            // 0.05 and a position of 590000, the result is 620000, clamped to 600000.
            double duration = CurrentDuration.TotalMilliseconds;
            double newPos = 0;
            if (SeekType == SeekPolicy.ByRateAuto)
            {
                newPos = _mediaElement.Position.TotalMilliseconds + duration * SeekRate;
            }
            else
            {
                newPos = _mediaElement.Position.TotalMilliseconds + SeekStep.TotalMilliseconds;
            }

            newPos = newPos > duration ? duration : newPos;

            seek(TimeSpan.FromMilliseconds(newPos));
        }

        public override void backward()
        {
            double duration = CurrentDuration.TotalMilliseconds;
            double newPos = 0;
            if (SeekType == SeekPolicy.ByRateAuto)
            {
                newPos = _mediaElement.Position.TotalMilliseconds - duration * SeekRate;
            }
            else
            {
                newPos = _mediaElement.Position.TotalMilliseconds - SeekStep.TotalMilliseconds;
            }

            // Clamps at zero; for example, a position of 10000 minus a step of 30000 gives 0.
            newPos = newPos > 0 ? newPos : 0;

            seek(TimeSpan.FromMilliseconds(newPos));
        }

        public override void Dispose()
        {
            if (m_posChkTimer.IsEnabled)
            {
                m_posChkTimer.Stop();
            }
            // From here on the timer is null, and the open, end, failure and close handlers check
            // for that.
            m_posChkTimer = null;
            base.Dispose();
        }

        protected override void OnStretchChanged(Stretch oldValue, Stretch newValue)
        {
            // The value is written only when it differs.
            if (_mediaElement.Stretch != newValue)
                _mediaElement.Stretch = newValue;
        }

        public override void SetPlaybackRate(float rate)
        {
            // The queued action only raises the base class's rate notification, and rate is not
            // read in this method.
            queueAction(delegate
            {
                OnPlaybackRateEvnt();
            });
        }

        public override float GetPlaybackRate()
        {
            return base.GetPlaybackRate();
        }

        public override bool isMusic()
        {
            return false;
        }

        private void setSourceAction()
        {
            // Does nothing when there is no source or no URI.
            if (CurrentMediaSource == null || CurrentMediaSource.Source == null)
                return;
            Singleton<Log>.Instance.WriteLog("-- hwplayer begin setSource {0}", CurrentMediaSource.Caption);

            if (AppSetting.Instance.IsEnableSubTitle)
            {
                var subName = string.Empty;
                if (CurrentMediaSource.Sub != null)
                {
                    // The subtitle name is resolved to a full path against the media URI, and an
                    // empty result skips the subtitle player.
                    subName = Utility.GetSubTitleFullPath(CurrentMediaSource.Source, CurrentMediaSource.Sub);
                }

                if (!string.IsNullOrEmpty(subName))
                {
                    var videoName = Utility.GetVideoFileFullPath(CurrentMediaSource.Source);

                    if (m_subPlayer != null)
                    {
                        // Any earlier subtitle player is stopped and dropped before a new one is
                        // built.
                        m_subPlayer.Stop();
                        m_subPlayer = null;
                    }

                    m_subPlayer = new AVPlayer(1, true);
                    m_subPlayer.SubTempFolder = Singleton<FileManager>.Instance.TempFolder;
                    m_subPlayer.SystemCharset = AppSetting.Instance.SubCharset;
                    m_subPlayer.SystemLanguage = AppSetting.Instance.SubSupportLan;
                    m_subPlayer.SubTitleEvent += new PlaySubTitleHandler(OnSubTitleEvent);
                    
                    // Opened with both the video path and the subtitle path so it can time
                    // subtitles, while the element itself plays the media.
                    m_subPlayer.SetUrl(videoName, 0, subName, "");
                }
            }

            if (_mediaElement != null && CurrentMediaSource != null)
            {
                // Assigning Source makes the element load the media, and its MediaOpened or
                // MediaFailed handler continues from there.
                _mediaElement.Source = CurrentMediaSource.Source;
            }
        }

        private void stopAction()
        {
            // Only a Playing or Paused session is stopped; in any other state the call does
            // nothing and leaves the subtitle player in place.
            if (CurrentState == PlayerState.Playing || CurrentState == PlayerState.Paused)
            {
                if (_mediaElement != null)
                {
                    if (CurrentMediaSource != null)
                    {
                        // Saves the last polled position, which can be up to one 500 ms tick old,
                        // and notifies only when it changed.
                        if (CurrentMediaSource.PlayPosition != Position.TotalMilliseconds)
                        {
                            CurrentMediaSource.PlayPosition = Position.TotalMilliseconds;
                            CurrentMediaSource.NotifyMediaSourcePropertyChanged("PlayPosition");
                        }
                    }
                    _mediaElement.Stop();
                    if (m_subPlayer != null)
                    {
                        m_subPlayer.Stop();
                        m_subPlayer.SubTitleEvent -= OnSubTitleEvent;
                        m_subPlayer = null;
                    }
                }
            }
        }
    }
}
