/*
 * Holds the state, settings and events every playback engine shares, and gives engines helpers
 * that raise those events and run their commands in order on the UI thread. Setting CurrentState
 * raises PlayerStateChanged and then the event for the new state. Position raises
 * MediaPositionChanged, while Stretch and Orientation call overridable hooks. Commands go in
 * through queueAction and are drained one at a time by RunActions; Dispose drops the commands
 * still waiting.
 */
using Microsoft.Phone.Controls;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Elravex.MediaEngine
{
    /// <summary>
    /// What the playback engines share: the IMediaPlayerEngine state and events, and a serial
    /// queue that runs the engines' commands in order on the UI thread.
    /// </summary>
    public abstract class MediaPlayerEngineBase : DependencyObject, IMediaPlayerEngine
    {
        /// <summary>
        /// Commands waiting to run. It is locked because queueAction may be called from any thread
        /// while RunActions drains it on the UI thread.
        /// </summary>
        private readonly Queue<Action> _actions = new Queue<Action>();
        /// <summary>
        /// Guards against nested draining: an action that queues another on the UI thread returns
        /// at once, and the outer loop then runs the new one.
        /// </summary>
        private bool _runningActions;
        private PlayerState _currentState = PlayerState.Unloaded;
        private TimeSpan _position;
        private Stretch _stretch = Stretch.Uniform;
        private PageOrientation _orientation = PageOrientation.Portrait;

        protected MediaPlayerEngineBase()
        {
            // The app settings are read once, here; the engine keeps these copies until they are
            // set again.
            SeekType = AppSetting.Instance.SeekType;
            SeekRate = AppSetting.Instance.SeekRate;
            SeekStep = TimeSpan.FromSeconds(AppSetting.Instance.SeekStep);
            AutoPlayNext = AppSetting.Instance.AutoPlayNext;
            Brightness = 1;
        }

        #region properties

        /// <summary>
        /// A change raises PlayerStateChanged, then the Engine_ event of the new state.
        /// </summary>
        public PlayerState CurrentState
        {
            get { return _currentState; }
            set
            {
                // Setting the same state raises nothing, so the per-state events fire only on a
                // real change.
                if (_currentState == value)
                    return;
                var old = _currentState;
                _currentState = value;
                // Example: going from Opened to Started raises PlayerStateChanged(Opened,
                // Started), then Engine_Started. A state with no case below, such as Unloaded,
                // raises only PlayerStateChanged.
                Raise(PlayerStateChanged, new RoutedPropertyChangedEventArgs<PlayerState>(old, value));
                switch (value)
                {
                    case PlayerState.Failed:
                        Raise(Engine_Failed);
                        break;
                    case PlayerState.Loaded:
                        Raise(Engine_Loaded);
                        break;
                    case PlayerState.Opened:
                        Raise(Engine_Opened);
                        break;
                    case PlayerState.Started:
                        Raise(Engine_Started);
                        break;
                    case PlayerState.Paused:
                        Raise(Engine_Paused);
                        break;
                    case PlayerState.Stoped:
                        Raise(Engine_Stoped);
                        break;
                    case PlayerState.Closed:
                        Raise(Engine_Closed);
                        break;
                }
            }
        }

        public virtual FrameworkElement InternalRenderUI { get; set; }

        public virtual IMediaSource CurrentMediaSource { get; set; }

        public TimeSpan Position
        {
            get { return _position; }
            protected set
            {
                // Only engines set the position, and an unchanged value raises no event.
                if (_position == value)
                    return;
                _position = value;
                Raise(MediaPositionChanged);
            }
        }

        public TimeSpan CurrentDuration { get; set; }

        public SeekPolicy SeekType { get; set; }

        public float SeekRate { get; set; }

        public TimeSpan SeekStep { get; set; }

        public Stretch Stretch
        {
            get { return _stretch; }
            set
            {
                if (_stretch == value)
                    return;
                var old = _stretch;
                _stretch = value;
                // The hook runs only on a real change and gets both the old and the new value;
                // Orientation follows the same rule.
                OnStretchChanged(old, value);
            }
        }

        public PageOrientation Orientation
        {
            get { return _orientation; }
            set
            {
                if (_orientation == value)
                    return;
                var old = _orientation;
                _orientation = value;
                OnOrientationChanged(old, value);
            }
        }

        public abstract double Volume { get; set; }

        public double Brightness { get; set; }

        public virtual bool CanPause
        {
            get { return true; }
        }

        public virtual bool CanSeek
        {
            // False while no source is set, whatever a source would allow.
            get { return CurrentMediaSource != null && CurrentMediaSource.CanSeek; }
        }

        public bool IsSeeking { get; protected set; }

        public bool AutoPlayNext { get; set; }

        /// <summary>
        /// AC3 and DTS audio are for the Pro edition: off unless someone turns them on.
        /// </summary>
        public bool CanPlayAC3 { get; set; }

        public bool CanPlayDTS { get; set; }

        /// <summary>
        /// Set only by OnBufferChangedEvent, on the UI thread.
        /// </summary>
        public double BufferingProgress { get; private set; }

        public bool PlayInBG { get; set; }

        public PlayerErrorCode LastErrorCode { get; set; }

        #endregion

        #region events

        public event EventHandler<AudioTrackInfoChangedEventArgs> AudioTrackInfoChanged;
        public event RoutedEventHandler Engine_GetInnerSub;
        public event RoutedEventHandler Engine_InnerSubChanged;
        public event RoutedPropertyChangedEventHandler<PlayerState> PlayerStateChanged;
        public event EventHandler<SubTitleChangedEventArgs> SubTitleChanged;
        public event RoutedEventHandler PlaybackRateChanged;
        public event RoutedEventHandler Engine_Failed;
        public event RoutedEventHandler Engine_Loaded;
        public event RoutedEventHandler Engine_Opened;
        public event RoutedEventHandler Engine_Started;
        public event RoutedEventHandler Engine_Paused;
        public event RoutedEventHandler Engine_Stoped;
        public event RoutedEventHandler Engine_Closed;
        public event EventHandler<BufferProgressChangedEventArgs> BufferingProgressChanged;
        public event RoutedEventHandler DurationChanged;
        public event RoutedEventHandler MediaPositionChanged;
        public event RoutedEventHandler Begin_Seek;
        public event RoutedEventHandler End_Seek;

        private void Raise(RoutedEventHandler handler)
        {
            if (handler != null)
                handler(this, new RoutedEventArgs { OriginalSource = this });
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                handler(this, args);
        }

        private void Raise(RoutedPropertyChangedEventHandler<PlayerState> handler, RoutedPropertyChangedEventArgs<PlayerState> args)
        {
            if (handler != null)
                handler(this, args);
        }

        #endregion

        #region commands

        public abstract void setSource(IMediaSource source);

        public abstract void play();

        public abstract void pause();

        public abstract void stop();

        public abstract void seek(TimeSpan pos);

        public abstract void forward();

        public abstract void backward();

        /// <summary>
        /// Ends playback for good; commands queued after this still run.
        /// </summary>
        public virtual void close()
        {
            // The close is queued like the other commands, so it takes effect after those already
            // waiting.
            queueAction(() => CurrentState = PlayerState.Closed);
        }

        public virtual void Dispose()
        {
            // Only waiting commands are dropped; one that RunActions has already dequeued still
            // runs.
            lock (_actions)
                _actions.Clear();
        }

        /// <summary>
        /// Keeps the chosen audio track with the source, so its next opening uses it again.
        /// </summary>
        public virtual void setAudioTrack(AudioTrackInfo info)
        {
            if (CurrentMediaSource != null && info != null)
            {
                // The track goes onto the source as a JSON string, followed by a property change
                // for AudioTrackInfo; with no source or a null info, nothing changes.
                CurrentMediaSource.AudioTrackInfo = info.SerializeToJsonString();
                CurrentMediaSource.NotifyMediaSourcePropertyChanged("AudioTrackInfo");
            }
        }

        public virtual void SetInerSub(InnerSubInfo info)
        {
            if (CurrentMediaSource != null)
                CurrentMediaSource.InnerSub = info;
        }

        public virtual void SetPlaybackRate(float rate)
        {
            // The base class only raises PlaybackRateChanged; the rate itself stays at the 1 that
            // GetPlaybackRate reports.
            OnPlaybackRateEvnt();
        }

        /// <summary>
        /// An engine that can't change the rate plays at normal speed.
        /// </summary>
        public virtual float GetPlaybackRate()
        {
            return 1.0f;
        }

        public virtual bool isMusic()
        {
            return false;
        }

        protected virtual void OnStretchChanged(Stretch oldValue, Stretch newValue)
        {
        }

        public virtual void OnOrientationChanged(PageOrientation oldValue, PageOrientation newValue)
        {
        }

        protected virtual void InternalRenderUI_Loaded(object sender, RoutedEventArgs e)
        {
            // Raises Engine_Loaded directly, without changing CurrentState.
            Raise(Engine_Loaded);
        }

        #endregion

        #region helpers for the engines

        /// <summary>
        /// Runs the engines' commands one after another, in the order they were given, on the UI
        /// thread: at once when called there with nothing waiting, else after what waits.
        /// </summary>
        protected void queueAction(Action action)
        {
            // Enqueuing happens before deciding where to run, so commands from every thread keep
            // the order they were enqueued in.
            lock (_actions)
                _actions.Enqueue(action);
            // On the UI thread the queue drains now, inside this call. From any other thread a
            // drain is posted, and it runs whatever is queued by the time it starts.
            if (Dispatcher.CheckAccess())
                RunActions();
            else
                Dispatcher.BeginInvoke(RunActions);
        }

        private void RunActions()
        {
            // A drain already running further up this thread's stack will reach the new action.
            if (_runningActions)
                return;
            _runningActions = true;
            try
            {
                while (true)
                {
                    Action next;
                    // Only the dequeue holds the lock; each action runs outside it, so other
                    // threads can keep enqueuing while it runs.
                    lock (_actions)
                    {
                        if (_actions.Count == 0)
                            break;
                        next = _actions.Dequeue();
                    }
                    // An exception from an action leaves the loop. The finally clears the flag, so
                    // the actions still queued run at the next queueAction.
                    next();
                }
            }
            finally
            {
                _runningActions = false;
            }
        }

        protected void runOnDispatcherAsync(Action action)
        {
            // Posted without waiting, so the helpers below raise their events on the UI thread,
            // whatever thread calls them.
            Dispatcher.BeginInvoke(action);
        }

        protected void OnBufferChangedEvent(double progress)
        {
            runOnDispatcherAsync(() =>
            {
                // The property is set on the UI thread right before the event, so listeners read
                // the new value.
                BufferingProgress = progress;
                Raise(BufferingProgressChanged, new BufferProgressChangedEventArgs(progress));
            });
        }

        protected void OnDurationChanged()
        {
            // Raised at once on the caller's thread, unlike the posted helpers.
            Raise(DurationChanged);
        }

        protected void OnAudioTrackEvent(AudioTrackInfo info)
        {
            Raise(AudioTrackInfoChanged, new AudioTrackInfoChangedEventArgs(info));
        }

        protected void OnGetInnerSubEvent()
        {
            Raise(Engine_GetInnerSub);
        }

        protected void OnInnerSubChangedEvent()
        {
            runOnDispatcherAsync(() => Raise(Engine_InnerSubChanged));
        }

        protected void OnPlaybackRateEvnt()
        {
            Raise(PlaybackRateChanged);
        }

        /// <summary>
        /// A subtitle line from the decoder, with how long it shows in milliseconds.
        /// </summary>
        protected void OnSubTitleEvent(string text, double duration)
        {
            // The text and duration are captured now and raised later on the UI thread, after this
            // call has returned.
            runOnDispatcherAsync(() => Raise(SubTitleChanged, new SubTitleChangedEventArgs(text, duration)));
        }

        #endregion
    }
}
