/*
 * Wraps a native audio/video player behind the MediaPlayerEngineBase interface and draws its
 * frames through a Direct3D background attached to a DrawingSurfaceBackgroundGrid. Commands such
 * as setSource, play, pause, seek and stop are wrapped in actions and passed to queueAction. The
 * native player reports back through numeric PlayEvent codes, which are turned into CurrentState,
 * LastErrorCode, duration, buffering and track updates, mostly posted through
 * runOnDispatcherAsync. A 500 ms timer polls the native position into Position; it starts once the
 * length is known and stops on end, errors and close. close queues a teardown that unbinds the
 * surface and detaches the native handlers, after which this instance cannot render again.
 */
using Coding4Fun.Toolkit.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Elravex.AVEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.MediaEngine.Utils;
using Elravex.Utils;
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Elravex.MediaEngine;
using Elravex.Common;

namespace Elravex.MediaEngine
{    
    public class AVPlayerEngine : MediaPlayerEngineBase
    {
        #region Play Event

        /// <summary>
        /// Units per second used when converting to the native time value: milliseconds * 1000 /
        /// AV_TIME_BASE is milliseconds / 1000, so 65000 ms becomes 65.
        /// </summary>
        private const int AV_TIME_BASE = 1000000;

        /// <summary>
        /// Codes the native player passes as evtCode to PlayEvent. The dispatcher below maps each
        /// one to a handler; code 309 has no name here and is ignored.
        /// </summary>
        private const int PLAYEVENT_MEDIA_PLAY = 300;
        private const int PLAYEVENT_MEDIA_STOP = 301;
        private const int PLAYEVENT_MEDIA_PAUSE = 302;
        private const int PLAYEVENT_MEDIA_POSCHANGE = 303;
        private const int PLAYEVENT_MEDIA_END = 304;
        private const int PLAYEVENT_MEDIA_ERROR = 305;
        private const int PLAYEVENT_MEDIA_LENGTHCHANGED = 306;
        private const int PLAYEVENT_MEDIA_SUBTITLE = 307;
        private const int PLAYEVENT_MEDIA_BUFFERINGCHANGED = 308;
        private const int PLAYEVENT_MEDIA_SEEKCHANGE = 310;
        private const int PLAYEVENT_MEDIA_CACHECHANGE = 311;
        private const int PLAYEVENT_MEDIA_AUDIOCODEC = 312;

        /// <summary>
        /// Raised when the stream's pixel format cannot be handled; it becomes
        /// PlayerErrorCode.UnsupportFormat.
        /// </summary>
        private const int PLAYEVENT_PIXFMT_UNSUPPORT = 1001;

        private const int PLAYEVENT_EXCEPTION = 1002;        

        #endregion

        /// <summary>
        /// Native player that does all decoding. It is bound to m_d3dBackground in the constructor
        /// and is never reassigned, so the null checks below only guard the field, not a teardown.
        /// </summary>
        private Elravex.AVEngine.AVPlayer m_nativeAVPlayer;
        /// <summary>
        /// Direct3D content provider that the native player renders into. UnBindSurface sets it to
        /// null, so bindSurface must not run after close.
        /// </summary>
        private Elravex.AVEngine.Direct3DBackground m_d3dBackground;
        /// <summary>
        /// Backing field for InternalRenderUI. It only holds a DrawingSurfaceBackgroundGrid; any
        /// other value assigned to InternalRenderUI is stored as null.
        /// </summary>
        private System.Windows.Controls.DrawingSurfaceBackgroundGrid m_d3dUIElment;

        #region 播放监听timer
        /// <summary>
        /// Polls the native position every 500 ms through checkPoistion. It is started by
        /// onMediaLengthChanged and stopped on end, errors, Dispose and close.
        /// </summary>
        protected DispatcherTimer m_posChkTimer;
        #endregion

        /// <summary>
        /// Builds the native player, applies codec and subtitle settings, binds it to a new
        /// Direct3D background and creates the render grid. Assigning InternalRenderUI here runs
        /// the setter, so the surface binds as soon as the grid is loaded.
        /// </summary>
        public AVPlayerEngine()
        {
            // Decoder thread count starts at the core count and is doubled when the app may use
            // more than 200 MiB (209,715,200 bytes). For example, 2 cores with a 300 MB limit give
            // 4 threads, and 2 cores with a 150 MB limit give 2.
            long appMemoryUsageLimit = DeviceStatus.ApplicationMemoryUsageLimit;
            int threadCount = System.Environment.ProcessorCount;
            if (appMemoryUsageLimit > 200 * 1024 * 1024)
            {
                threadCount *= 2;
            }            
            m_nativeAVPlayer = new Elravex.AVEngine.AVPlayer(threadCount);

            m_nativeAVPlayer.CanPlayAC3 = CanPlayAC3;
            m_nativeAVPlayer.CanPlayDTS = CanPlayDTS;

            m_nativeAVPlayer.SubTempFolder = Singleton<FileManager>.Instance.TempFolder;
            m_nativeAVPlayer.SystemCharset = AppSetting.Instance.SubCharset;
            m_nativeAVPlayer.SystemLanguage = AppSetting.Instance.SubSupportLan;

            m_d3dBackground = new Elravex.AVEngine.Direct3DBackground();            
            InternalRenderUI = new DrawingSurfaceBackgroundGrid();
            
            // The background must be bound before any source is set, because SetUrl in setSource
            // renders into it.
            m_nativeAVPlayer.Bind(m_d3dBackground);
            m_nativeAVPlayer.PlayEvent += m_nativeAVPlayer_PlayEvent;
            m_nativeAVPlayer.SubTitleEvent += OnSubTitleEvent;

            m_posChkTimer = new DispatcherTimer();
            m_posChkTimer.Interval = TimeSpan.FromMilliseconds(500);
            // Subtitles arrive through SubTitleEvent, so the PLAYEVENT_MEDIA_SUBTITLE code is
            // ignored in the PlayEvent dispatcher.
            m_posChkTimer.Tick += checkPoistion;

            PlayInBG = false;

            VideoScale = ScaleInfo.GetDefault();
        }
        #region IVideoPlayer
        /// <summary>
        /// Reads and writes the native volume. An AccessViolationException from the native side is
        /// caught: the getter then returns MediaPlayerLoader.CurrentVolume, and the setter drops
        /// the change. Both break into an attached debugger first.
        /// </summary>
        public override double Volume
        {
            get
            {
                try
                {
                    return m_nativeAVPlayer.GetVolume();
                }
                catch (System.AccessViolationException e)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    return MediaPlayerLoader.CurrentVolume;
                }
            }
            set
            {
                try
                {
                    m_nativeAVPlayer.SetVolume((float)value);
                }
                catch (System.AccessViolationException e)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Copies the native position into Position. GetPos() * 1000000 / 1000 is GetPos() * 1000,
        /// so a native value of 12 becomes 12000 ms. Any exception is swallowed so that a timer
        /// tick can never throw. forward and backward also call it to refresh Position before
        /// computing a jump.
        /// </summary>
        private void checkPoistion(object sender, EventArgs e)
        {
            try
            {
                if (m_nativeAVPlayer != null)
                {
                    Position = TimeSpan.FromMilliseconds(m_nativeAVPlayer.GetPos() * 1000000 / 1000);
                }
            }
            catch
            {
            }
        }


        #region nativeAVPlayer_playevent
        /// <summary>
        /// Entry point for every native notification, where evtCode selects the handler and evtData
        /// carries its argument. The handlers that change player state post their work through
        /// runOnDispatcherAsync instead of touching the state directly from this callback.
        /// </summary>
        private void m_nativeAVPlayer_PlayEvent(int evtCode, int evtData)
        {
            Singleton<Log>.Instance.WriteLog("native engine on event {0}", evtCode);
            switch (evtCode)
            {
                case PLAYEVENT_MEDIA_PLAY:
                    {
                        onMediaPlayed(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_STOP:
                    {
                        onMediaStoped(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_PAUSE:
                    {
                        onMediaPaused(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_END:
                    {
                        onMediaEnded(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_ERROR:
                    {
                        onMediaError(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_LENGTHCHANGED:
                    {
                        onMediaLengthChanged(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_BUFFERINGCHANGED:
                    {
                        onMediaBufferingChanged(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_SEEKCHANGE:
                    {
                        onMediaSeekChanged(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_CACHECHANGE:
                    {
                        onMediaCacheChanged(evtData);
                        break;
                    }
                case PLAYEVENT_MEDIA_AUDIOCODEC:
                    {
                        onMediaAudoCodecChanged(evtData);
                        break;
                    }
                case PLAYEVENT_PIXFMT_UNSUPPORT:
                    onMediaFormatUnSupport(evtData);
                    break;
                case PLAYEVENT_EXCEPTION:
                    onMediaPlayEventException(evtData);
                    break;
                // Position comes from the timer, and subtitles come from SubTitleEvent, so these
                // codes and 309 do nothing here.
                case PLAYEVENT_MEDIA_POSCHANGE:
                case PLAYEVENT_MEDIA_SUBTITLE:
                case 309:
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Native exception: stops polling, records NativeException and moves to Error. The state
        /// check avoids reassigning Error when the player is already in it.
        /// </summary>
        private void onMediaPlayEventException(int evtData)
        {
            runOnDispatcherAsync(() =>
            {
                if (m_posChkTimer != null) m_posChkTimer.Stop();
                LastErrorCode = PlayerErrorCode.NativeException;
                if(CurrentState!=PlayerState.Error)
                CurrentState = PlayerState.Error;
            });
        }
        /// <summary>
        /// An evtData of 0 means the audio codec could not be used, and it is handled as a fatal
        /// error. Any other value is ignored.
        /// </summary>
        private void onMediaAudoCodecChanged(int evtData)
        {
            if (evtData == 0)
            {
                runOnDispatcherAsync(() =>
                {
                    if (m_posChkTimer != null) m_posChkTimer.Stop();
                    LastErrorCode = PlayerErrorCode.AudoCodecUnsupport;
                    if (CurrentState!=PlayerState.Error)
                    CurrentState = PlayerState.Error;
                });                
            }
        }
        private void onMediaCacheChanged(int evtData)
        {
        }
        /// <summary>
        /// Ends the seek that seek() started by setting IsSeeking; this code is the only place that
        /// clears it after a seek.
        /// </summary>
        private void onMediaSeekChanged(int evtData)
        {
            Singleton<Log>.Instance.WriteLog("-- avplayer on seek changed.");
            runOnDispatcherAsync(() =>
            {
                IsSeeking = false;
            });
        }        

        /// <summary>
        /// The native value is a percentage from 0 to 100 and is scaled to 0.0 to 1.0. For example,
        /// 45 becomes 0.45.
        /// </summary>
        private void onMediaBufferingChanged(int evtData)
        {
            //00 - 100
            OnBufferChangedEvent(((double)evtData) / 100);
        }

        /// <summary>
        /// Stops polling and, if the saved PlayPosition is not already the full duration, moves
        /// Position and the source's PlayPosition to the end and raises the property change. The
        /// state is set to PlayEnded even when nothing needed saving.
        /// </summary>
        private void onMediaEnded(int evtData)
        {
            runOnDispatcherAsync(() =>
                {
                    if (m_posChkTimer != null) m_posChkTimer.Stop();
                    if (CurrentMediaSource != null && CurrentMediaSource.PlayPosition != CurrentDuration.TotalMilliseconds)
                    {
                        Singleton<Log>.Instance.WriteLog("--onMediaEnded");
                        Position = CurrentDuration;
                        CurrentMediaSource.PlayPosition = CurrentDuration.TotalMilliseconds;
                        CurrentMediaSource.NotifyMediaSourcePropertyChanged("PlayPosition");
                    }
                    CurrentState = PlayerState.PlayEnded;
                });
        }
        /// <summary>
        /// Both events only mirror the native state into CurrentState; the native call that caused
        /// them was made by pause() or play().
        /// </summary>
        private void onMediaPaused(int evtData)
        {
            runOnDispatcherAsync(() =>
            {
                CurrentState = PlayerState.Paused;
            });
        }

        /// <summary>
        /// Only logged. CurrentState is not changed here; stop() saves the position before stopping
        /// the native player.
        /// </summary>
        private void onMediaStoped(int evtData)
        {
            Singleton<Log>.Instance.WriteLog("-- avplayer stoped");
        }

        private void onMediaPlayed(int evtData)
        {
            runOnDispatcherAsync(() =>
                {
                    CurrentState = PlayerState.Playing;
                });
        }
        /// <summary>
        /// Sent once the stream's length is known, which is treated as the point where the media is
        /// ready. It starts position polling, publishes the duration, sets up audio tracks and
        /// inner subtitles, and reapplies the current playback rate. Any exception is logged and
        /// ignored so the dispatcher keeps running.
        /// </summary>
        private void onMediaLengthChanged(int evtData)
        {
            runOnDispatcherAsync(() =>
            {
                try
                {
                    if (m_posChkTimer != null) m_posChkTimer.Start();

                    if (m_nativeAVPlayer != null && CurrentMediaSource != null)
                    {
                        Singleton<Log>.Instance.WriteLog("onMediaLengthChanged " + evtData);

                        // Same conversion as checkPoistion: the native duration multiplied by 1000
                        // gives milliseconds, so 5400 becomes 5,400,000 ms, which is 90 minutes.
                        CurrentDuration = TimeSpan.FromMilliseconds(m_nativeAVPlayer.GetDuration() * 1000000 / 1000);
                        CurrentMediaSource.Duration = CurrentDuration.TotalMilliseconds;
                        OnDurationChanged();
                        // With no saved track choice, the native track list is read and offered to
                        // listeners only when there are at least two tracks to choose from. With a
                        // saved choice, it is parsed and reapplied through setAudioTrack, which
                        // waits about a second before switching.
                        if (string.IsNullOrEmpty(CurrentMediaSource.AudioTrackInfo))
                        {
                            string audioinfo = m_nativeAVPlayer.GetAudioTracks();
                            AudioTrackInfo info = AudioTrackInfo.Parse(audioinfo);
                            if (info != null && info.TrackList.Count > 1)
                            {
                                info.CurrentTrackIndex = m_nativeAVPlayer.GetCurrentAudioTrack();
                                Singleton<Log>.Instance.WriteLog("-- get audio track info {0}, current track {1}", audioinfo, info.CurrentTrackIndex);
                                OnAudioTrackEvent(info);
                            }
                        }
                        else
                        {
                            AudioTrackInfo info = AudioTrackInfo.Parse(CurrentMediaSource.AudioTrackInfo);
                            setAudioTrack(info);                           
                        }

                        //!!!!inner subtitle
                        string subtitle = m_nativeAVPlayer.GetInnerSubtitles();
                        // The index is read again below when the subtitle list is not empty, so
                        // this value is only used for the log line.
                        int curISIdx = m_nativeAVPlayer.GetCurrentInnerSubIndex();
                        Singleton<Log>.Instance.WriteLog("get not innersubtitle {0}, current {1}", subtitle, curISIdx);
                        InnerSubInfo insubinfo = InnerSubInfo.Parse(subtitle);
                        // Inner subtitles are attached to the source and announced only when the
                        // stream has at least one.
                        if (insubinfo != null && insubinfo.SubList.Count > 0)
                        {
                            insubinfo.CurrentIndex = m_nativeAVPlayer.GetCurrentInnerSubIndex();
                            CurrentMediaSource.InnerSub = insubinfo;
                            OnGetInnerSubEvent();
                        }
                        // The rate has to be applied again for each new stream, so the globally
                        // chosen rate carries over between items.
                        SetPlaybackRate(MediaPlayerLoader.CurrentPlaybackRate);
                    }
                }
                catch (Exception e)
                {
                    Singleton<Log>.Instance.WriteLog("-- avplayer onMediaLengthChanged error {0}", e);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }
            });
        }

        /// <summary>
        /// Marks the format as unsupported. Unlike the other error handlers, it does not stop the
        /// position timer.
        /// </summary>
        private void onMediaFormatUnSupport(int evtData)
        {
            runOnDispatcherAsync(() =>
                {
                    LastErrorCode = PlayerErrorCode.UnsupportFormat;
                    if(CurrentState!=PlayerState.Error)
                    CurrentState = PlayerState.Error;
                });
        }
        private void onMediaError(int evtData)
        {
            runOnDispatcherAsync(() =>
                {
                    if (m_posChkTimer != null) m_posChkTimer.Stop();                    
                    LastErrorCode = PlayerErrorCode.NativeError;
                    if (CurrentState != PlayerState.Error)
                        CurrentState = PlayerState.Error;
                });
        }

        private void onMediaPositionChanged(int evtData)
        {

        }
        #endregion
        /// <summary>
        /// Swapping the element unhooks Loaded from the old grid before the new one is stored. A
        /// value that is not a DrawingSurfaceBackgroundGrid is stored as null and gets no hooks.
        /// </summary>
        public override FrameworkElement InternalRenderUI
        {
            get
            {
                return m_d3dUIElment;
            }
            set
            {
                if (m_d3dUIElment != value)
                {
                    if (m_d3dUIElment != null)
                    {
                        UninitializeUIDefines();
                    }
                    m_d3dUIElment = value as DrawingSurfaceBackgroundGrid;
                    if (m_d3dUIElment != null)
                    {
                        InitializeUIDefines();
                    }
                }
            }
        }
        /// <summary>
        /// If the grid already has a parent, it is bound right away. It is also subscribed to
        /// Loaded so it binds again each time it loads, which means bindSurface can run more than
        /// once for one element.
        /// </summary>
        private void InitializeUIDefines()
        {
            if (m_d3dUIElment.Parent != null)
            {
                InternalRenderUI_Loaded(this, null);
            }
            m_d3dUIElment.Loaded += InternalRenderUI_Loaded;
        }
        private void UninitializeUIDefines()
        {
            m_d3dUIElment.Loaded -= InternalRenderUI_Loaded;
        }
      
        /// <summary>
        /// The surface is bound before the base handler runs, so the Direct3D content is in place
        /// when the base class reacts to the load.
        /// </summary>
        protected override void InternalRenderUI_Loaded(object sender, RoutedEventArgs e)
        {
            bindSurface();
            base.InternalRenderUI_Loaded(sender, e);
        }
        /// <summary>
        /// WindowBounds uses logical pixels. NativeResolution scales them by ScaleFactor / 100 and
        /// rounds to the nearest whole pixel; for example, 480 x 800 at a scale factor of 150 gives
        /// 720 x 1200. Rendering uses that full physical resolution. This needs m_d3dBackground and
        /// m_d3dUIElment to be non-null.
        /// </summary>
        private void bindSurface()
        {
            m_d3dBackground.WindowBounds = new Windows.Foundation.Size((float)Application.Current.Host.Content.ActualWidth, (float)Application.Current.Host.Content.ActualHeight);
            m_d3dBackground.NativeResolution = new Windows.Foundation.Size((float)Math.Floor(Application.Current.Host.Content.ActualWidth * Application.Current.Host.Content.ScaleFactor / 100 + 0.5), (float)Math.Floor(Application.Current.Host.Content.ActualHeight * Application.Current.Host.Content.ScaleFactor / 100.0 + 0.5));
            m_d3dBackground.RenderResolution = m_d3dBackground.NativeResolution;
            m_d3dUIElment.SetBackgroundContentProvider(m_d3dBackground.CreateContentProvider());
            m_d3dUIElment.SetBackgroundManipulationHandler(m_d3dBackground);
        }

        /// <summary>
        /// Detaches the provider and the manipulation handler from the grid and drops both
        /// references. After this, InternalRenderUI is null and bindSurface cannot be used again.
        /// </summary>
        private void UnBindSurface()
        {
            if (m_d3dUIElment != null)
            {
                m_d3dUIElment.SetBackgroundContentProvider(null);
                m_d3dUIElment.SetBackgroundManipulationHandler(null);
            }
            m_d3dBackground = null;
            m_d3dUIElment = null;
        }

        /// <summary>
        /// CurrentMediaSource is assigned at once so that callers see the new source, but the
        /// opening work is queued. Inside the action, the native SetUrl runs on a separate Task. A
        /// continuation then auto-plays the media and checks whether it has no video. The state
        /// moves to ReadingHeader right after that Task starts, not after it finishes.
        /// </summary>
        public override void setSource(IMediaSource source)
        {
            CurrentMediaSource = source;
            var action = new System.Action(() =>{

                // The action reads CurrentMediaSource when it runs, not when it was queued, so a
                // later setSource or a null source changes what gets opened.
                if (CurrentMediaSource == null || CurrentMediaSource.Source == null) return;
                Singleton<Log>.Instance.WriteLog("-- avplayer begin setSource {0}", CurrentMediaSource.Caption);
                
                string path = Elravex.Utils.Utility.GetVideoFileFullPath(CurrentMediaSource.Source);
                m_nativeAVPlayer.SetVideoStretch(toVideoStretch(Stretch));

                // The resume point is converted as value * 1000 / 1000000, which is the value
                // divided by 1000; for example, 90000 becomes 90, matching the unit that Seek
                // uses.
                long pos = (long)((CurrentMediaSource.GetStartPosHistoryMode() * 1000) / 1000000);

                string subTitlePath = string.Empty;
                if (AppSetting.Instance.IsEnableSubTitle && !string.IsNullOrEmpty(CurrentMediaSource.Sub))
                {
                    subTitlePath = Elravex.Utils.Utility.GetSubTitleFullPath(CurrentMediaSource.Source, CurrentMediaSource.Sub);
                }
                // Caching is turned on only for play-queue sources and is set again for every
                // source.
                m_nativeAVPlayer.UseCache = CurrentMediaSource.SourceType == MediaSourceType.PlayQueue;

                Task task = new Task(() =>
                    {
                        StringBuilder sbh = new StringBuilder();
                        if (path != null && path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        {
                            int index = path.IndexOf("/", 8);
                            if (index > 0)
                            {
                                String refererServer = path.Substring(0, index);
                                sbh.AppendFormat("Referer: {0}\r\n", refererServer);
                                // An empty cookie or a failed Uri or cookie lookup just leaves the
                                // Cookie header out.
                                try
                                {
                                    Uri uri = new Uri(refererServer);
                                    string cookie = Net.Utils.CookieStore.Get(uri.Host);
                                    if (!string.IsNullOrEmpty(cookie))
                                    {
                                        sbh.AppendFormat("Cookie: {0}\r\n", cookie);
                                    }
                                }
                                catch{}
                            }
                            sbh.AppendFormat("User-Agent: Mozilla/5.0 (compatible; MSIE 10.0; Windows Phone 8.0; Trident/6.0; IEMobile/10.0; ARM; Touch; NOKIA; Lumia 920)\r\n");
                        }

                        m_nativeAVPlayer.SetUrl(path, pos, subTitlePath, sbh.ToString());
                    });
                // Runs after SetUrl has returned and moves to the dispatcher. It re-checks the
                // source, which may have been cleared while opening. The music flag and its
                // notification are raised only once per source, when the stream has no video.
                task.ContinueWith(t => {
                    runOnDispatcherAsync(() =>
                        {
                            if (CurrentMediaSource == null) return;
                            if (CurrentMediaSource.AutoPlay)
                            {
                                m_nativeAVPlayer.Play();
                            }
                            if (!CurrentMediaSource.IsMusic && isMusic())
                            {
                                CurrentMediaSource.IsMusic = true;
                                NotificationCenter.Default.PostNotification("notify_player_ismusic", null, true);
                            }
                        });
                });
                task.Start();

                IsSeeking = false;
                CurrentState = PlayerState.ReadingHeader;
                VideoScale = ScaleInfo.GetDefault();
            });
            queueAction(action);
        }
        /// <summary>
        /// play, pause and the other transport commands are queued so they run in order after any
        /// pending setSource.
        /// </summary>
        public override void play()
        {
            var action = new System.Action(()=>{
                if (m_nativeAVPlayer != null)
                {
                    m_nativeAVPlayer.Play();
                }
            });
            queueAction(action);
        }
        public override void pause()
        {
            var action = new System.Action(() =>
            {
                if (m_nativeAVPlayer != null)
                {
                    m_nativeAVPlayer.Pause();
                }
            });
            queueAction(action);
        }
        /// <summary>
        /// The current Position is saved into the source, with a change notification, before the
        /// native stop, so playback can resume from there. Nothing is written when the position has
        /// not changed.
        /// </summary>
        public override void stop()
        {
            var action = new System.Action(()=>{
                if (CurrentMediaSource != null)
                {
                    if (CurrentMediaSource.PlayPosition != Position.TotalMilliseconds)
                    {
                        CurrentMediaSource.PlayPosition = Position.TotalMilliseconds;//保存播放位置
                        CurrentMediaSource.NotifyMediaSourcePropertyChanged("PlayPosition");
                    }
                }
                m_nativeAVPlayer.Stop();
            });
            queueAction(action);
        }

        /// <summary>
        /// The teardown is queued rather than run directly, so it runs after commands already
        /// queued, and before base.close.
        /// </summary>
        public override void close()
        {
            base.queueAction(ct);  
            base.close();
        }
        /// <summary>
        /// IsSeeking stays true until the native seek-change event clears it. The target is
        /// converted from milliseconds by dividing by 1000 through AV_TIME_BASE.
        /// </summary>
        public override void seek(TimeSpan pos)
        {
            var action = new System.Action(()=>{
                IsSeeking = true;
                m_nativeAVPlayer.Seek((long)((pos.TotalMilliseconds * 1000) / (AV_TIME_BASE)));
            });

            queueAction(action);
        }
        /// <summary>
        /// Position is refreshed first, and nothing happens at position 0. Rate mode jumps by a
        /// fraction of the total: 600,000 ms with a SeekRate of 0.05 moves 30,000 ms. Step mode
        /// adds SeekStep. The result is capped at the duration.
        /// </summary>
        public override void forward()
        {
            checkPoistion(null, null);
            if (Position.TotalMilliseconds > 0)
            {
                double total = CurrentDuration.TotalMilliseconds;
                double toPos = 0;
                if (SeekType == SeekPolicy.Rate)
                {
                    toPos = Position.TotalMilliseconds + total * SeekRate;
                }
                else
                {
                    toPos = Position.TotalMilliseconds + SeekStep.TotalMilliseconds;
                }
                toPos = toPos > total ? total : toPos;
                seek(TimeSpan.FromMilliseconds(toPos));
            }
        }
        /// <summary>
        /// Mirror of forward. The target is clamped at 0, so 10,000 ms minus a 30,000 ms step seeks
        /// to 0.
        /// </summary>
        public override void backward()
        {
            checkPoistion(null, null);
            if (Position.TotalMilliseconds > 0)
            {
                double total = CurrentDuration.TotalMilliseconds;
                double toPos = 0;
                if (SeekType == SeekPolicy.Rate)
                {
                    toPos = Position.TotalMilliseconds - total * SeekRate;
                }
                else
                {
                    toPos = Position.TotalMilliseconds - SeekStep.TotalMilliseconds;
                }
                toPos = toPos > 0 ? toPos : 0;
                seek(TimeSpan.FromMilliseconds(toPos));
            }
        }
        /// <summary>
        /// Stops polling so timer ticks do not outlive the engine. The native player and the
        /// surface are released only by close.
        /// </summary>
        public override void Dispose()
        {
            if (m_posChkTimer != null && m_posChkTimer.IsEnabled)
            {
                m_posChkTimer.Stop();
            }
            base.Dispose();
        }
        /// <summary>
        /// The switch itself is delayed by one second on a worker task, while base.setAudioTrack
        /// runs at once. Listeners of the base call therefore see the new choice before the native
        /// player applies it.
        /// </summary>
        public override void setAudioTrack(AudioTrackInfo info)
        {
            var action = new System.Action(()=>{
                if (m_nativeAVPlayer != null && info != null)
                {
                    var task = Task.Run(()=>{
                        Thread.Sleep(1000);
                        m_nativeAVPlayer.SetAudioTrack(info.CurrentTrackIndex);
                    });
                }
            });
            queueAction(action);
            base.setAudioTrack(info);
        }

        protected override void OnStretchChanged(Stretch oldValue, Stretch newValue)
        {
            m_nativeAVPlayer.SetVideoStretch(toVideoStretch(newValue));
        }

        /// <summary>
        /// Maps the control's stretch modes to the native ones. Stretch.None and any unknown value
        /// become VideoStretch.None.
        /// </summary>
        private VideoStretch toVideoStretch(Stretch val)
        {
            switch (val)
            {
                case Stretch.Fill:
                    return AVEngine.VideoStretch.Fill;
                case Stretch.Uniform:
                    return AVEngine.VideoStretch.Uniform;
                case Stretch.UniformToFill:
                    return AVEngine.VideoStretch.UniformToFill;
                case Stretch.None:
                default:
                    return AVEngine.VideoStretch.None;
            }

        }

        /// <summary>
        /// Portrait and PortraitUp become Portrait. Landscape, LandscapeLeft and any other value
        /// become Landscape.
        /// </summary>
        private Elravex.AVEngine.VideoOrientation toVideoOrientation(Microsoft.Phone.Controls.PageOrientation orig)
        {
            switch (orig)
            {
                case Microsoft.Phone.Controls.PageOrientation.Portrait:
                case Microsoft.Phone.Controls.PageOrientation.PortraitUp:
                    {
                        return Elravex.AVEngine.VideoOrientation.Portrait;
                    }
                case Microsoft.Phone.Controls.PageOrientation.PortraitDown:
                    {
                        return Elravex.AVEngine.VideoOrientation.PortraitDown;
                    }
                case Microsoft.Phone.Controls.PageOrientation.LandscapeRight:
                    {
                        return Elravex.AVEngine.VideoOrientation.LandscapeRight;
                    }
                case Microsoft.Phone.Controls.PageOrientation.Landscape:
                case Microsoft.Phone.Controls.PageOrientation.LandscapeLeft:
                default:
                    {
                        return Elravex.AVEngine.VideoOrientation.Landscape;
                    }
            }
        }
        /// <summary>
        /// The native orientation is taken from the Orientation property, not from newValue.
        /// </summary>
        public override void OnOrientationChanged(Microsoft.Phone.Controls.PageOrientation oldValue, Microsoft.Phone.Controls.PageOrientation newValue)
        {
            if (m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.SetVideoOrientation(toVideoOrientation(Orientation));
            }
        }

        /// <summary>
        /// Queued like the transport commands. OnPlaybackRateEvnt is raised after the native call,
        /// even when no native player exists.
        /// </summary>
        public override void SetPlaybackRate(float rate)
        {
            var action = new System.Action(() =>
            {
                if (m_nativeAVPlayer != null)
                {
                    m_nativeAVPlayer.SetPlaybackRate(rate);
                }
                OnPlaybackRateEvnt();
            });
            queueAction(action);
        }
        /// <summary>
        /// The native player is asked for the actual rate, and the base value is used only without
        /// one.
        /// </summary>
        public override float GetPlaybackRate()
        {
            if (m_nativeAVPlayer != null)
            {
                return m_nativeAVPlayer.GetPlaybackRate();
            }
            return base.GetPlaybackRate();
        }

        /// <summary>
        /// Works like setAudioTrack: it waits one second, switches the subtitle, then waits another
        /// 500 ms before raising OnInnerSubChangedEvent, all on a worker task. base.SetInerSub runs
        /// at once.
        /// </summary>
        public override void SetInerSub(InnerSubInfo info)
        {
            var action = new System.Action(() =>
            {
                if (m_nativeAVPlayer != null && info != null)
                {
                    var task = Task.Run(() =>
                    {
                        Thread.Sleep(1000);
                        m_nativeAVPlayer.SetInnerSubtitle(info.CurrentIndex);
                        Thread.Sleep(500);
                        OnInnerSubChangedEvent();
                    });
                }
            });
            queueAction(action);
            base.SetInerSub(info);
        }

        #region 视频缩放
        /// <summary>
        /// Reset to the default in the constructor and on every setSource. VideoZoomStart reads its
        /// MaxScale.
        /// </summary>
        public ScaleInfo VideoScale
        {
            get;set;
        }

        public void VideoZoomStart()
        {
            if (m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.VideoZoomStart((float)VideoScale.MaxScale);
            }
        }
        /// <summary>
        /// Returns the scale reported by the native player, or 1 when there is no native player.
        /// </summary>
        public float VideoZoomChange(double scale)
        {
            if (m_nativeAVPlayer != null)
            {
                return m_nativeAVPlayer.VideoZoomChange((float)scale);
            }
            return 1;
        }
        
        public void VideoPan(float deltaX,float deltaY)
        {
            if (m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.VideoPan(deltaX, deltaY);
            }
        }
        #endregion
       
        #region 截图
        /// <summary>
        /// Runs synchronously on the caller's thread. completeAction is invoked only when the
        /// native capture returns a frame, and it is not checked for null.
        /// </summary>
        public void Capture(Action<AVCaptureInfo> completeAction)
        {
            if (m_nativeAVPlayer != null)
            {
                AVCaptureInfo info = m_nativeAVPlayer.Capture();
                if (info != null)
                {
                    completeAction.Invoke(info);
                }
            }
        }
        #endregion
        
        /// <summary>
        /// 视频略图模式
        /// </summary>
        public void SetSteppingMode(bool on)
        {
            if (this.CurrentMediaSource != null && m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.SetSteppingMode(on ? 1 : 0);
            }
        }
        public void SetSeekingMode(bool on)
        {
            if (this.CurrentMediaSource != null && m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.SetSeekingMode(on ? 1 : 0);
            }
        }
        /// <summary>
        /// Unlike seek, this is not queued and does not set IsSeeking. The position is passed as a
        /// fractional value in the same unit as seek, so 1500 ms becomes 1.5.
        /// </summary>
        public void SeekPreview(TimeSpan pos, bool backward = false)
        {
            if (this.CurrentMediaSource != null && m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.SeekPreview((pos.TotalMilliseconds * 1000) / (AV_TIME_BASE), backward ? 1 : 0);
            }
        }
        public void FrameStep(bool backward = false)
        {
            if (this.CurrentMediaSource != null && m_nativeAVPlayer != null)
            {
                m_nativeAVPlayer.FrameStep(backward ? 1 : 0);
            }
        }
        
        /// <summary>
        /// A HasVideo result of 0 means audio only. The continuation in setSource uses this to flag
        /// music sources.
        /// </summary>
        public override bool isMusic()
        {
            if (m_nativeAVPlayer != null)
            {
                int hasvideo = m_nativeAVPlayer.HasVideo();
                return hasvideo == 0;
            }
            return false;
        }

        /// <summary>
        /// Teardown queued by close. Polling stops first so no tick reads a closing player. The
        /// surface is unbound before the native stop disconnects rendering. The handlers are
        /// removed last so that no further native events reach this instance.
        /// </summary>
        void ct()
        {
            //close player
            if (m_posChkTimer != null) m_posChkTimer.Stop();
            UnBindSurface();
            m_nativeAVPlayer.StopWithRenderDisconnect();
            m_nativeAVPlayer.PlayEvent -= m_nativeAVPlayer_PlayEvent;
            m_nativeAVPlayer.SubTitleEvent -= OnSubTitleEvent;
        }
    }
}
