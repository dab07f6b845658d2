using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;

namespace Elravex.BGAudioPlaybackAgent
{
    /// <summary>
    /// A class for interaction between the currently playing song and the foreground application. 
    /// Also handles playback control when the phone is locked or the user is in another app.
    /// </summary>
    public class BGAudioPlayer : AudioPlayerAgent
    {
        private static volatile bool _classInitialized;
        /// <remarks>
        /// AudioPlayer instances can share the same process. 
        /// Static fields can be used to share state between AudioPlayer instances
        /// or to communicate with the Audio Streaming agent.
        /// </remarks>
        /// <remarks>
        /// AudioPlayer实例可以共享相同的进程。
        /// 静态字段可用于在AudioPlayer实例之间或与音频流代理通信。
        /// </remarks>
        public BGAudioPlayer()
        {

        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static BGAudioPlayer()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                // The handler is attached through the dispatcher instead of inside the static
                // constructor, and this happens once because the flag is set just before.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // Subscribe to the managed exception handler
                        Application.Current.UnhandledException += AudioPlayer_UnhandledException;
                    });

                // 启动播放列表监听
                PlayListManager.StartCheck();
            }
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~BGAudioPlayer()
        {
        }           

        /// <remarks>
        ///This catches any unhandled exceptions thrown by the background agent framework when an exception 
        ///propagates back up to the caller. When this event callback is invoked, the app can log the error 
        ///or report it to the developer through telemetry. When this app is under the debugger, 
        ///the debugger breaks into the debugger
        ///so the error can be examined.
        ///If this is not done, the default unhandled exception handler throws an exception and the background 
        ///agent process exits.
        ///</remarks>
        ///<remarks>
        ///      这将捕获由后台代理框架引发的任何未处理异常时，异常传播回到调用方。
        ///当调用此事件回调，则可以应用程序日志记录错误或向开发人员报告了遥测。
        ///当此应用程序是调试器，调试器中断到调试器，因此，可以检查错误。
        ///如果没有做到这一点，默认的未处理异常处理程序引发异常，后台代理进程退出。
        ///</remarks>
        private static void AudioPlayer_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // The handler only breaks into an attached debugger and otherwise does nothing with
            // the exception.
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region 框架事件

        /// <summary>
        /// 播放状态更改事件
        /// </summary>
        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            switch (playState)
            {
                case PlayState.TrackEnded:
                    {
                        // 播放结束, 播放下一首
                        if (PlayListManager.PlayList != null && PlayListManager.PlayList.GetPlayCount() > 0)
                        {
                            // The count was checked outside the lock. GetNextTrack checks it again
                            // under the lock and returns null if the list emptied in between.
                            AudioTrack _NextTrack = GetNextTrack();
                            // With no next track, the player keeps the ended track and nothing
                            // starts.
                            if (_NextTrack != null)
                            {
                                // Clearing the track before assigning the next one makes the
                                // player load it again. The TrackReady case below then starts
                                // playback.
                                player.Track = null;
                                player.Track = _NextTrack;
                            }
                        }
                    }
                    break;
                case PlayState.TrackReady:
                    {
                        // 曲目就绪, 开始播放
                        player.Volume = 1;
                        // Each track that becomes ready starts at full volume, whether it came
                        // from TrackEnded, SkipNext or SkipPrevious.
                        player.Play();
                    }
                    break;
                case PlayState.Paused:
                    {
                        // 播放暂停
                    }
                    break;
                case PlayState.Playing:
                    {
                        // 播放
                    }
                    break;
                case PlayState.Shutdown:
                    {
                        // 关闭
                    }
                    break;
                case PlayState.BufferingStarted:
                    {
                        // 缓冲开始
                    }
                    break;
                case PlayState.BufferingStopped:
                    {
                        // 缓冲结束
                    }
                    break;
                case PlayState.Rewinding:
                    {
                        // 快退开始
                    }
                    break;
                case PlayState.FastForwarding:
                    {
                        // 快进开始
                    }
                    break;
                case PlayState.Stopped:
                    {
                        // 播放停止
                    }
                    break;
                case PlayState.Unknown:
                default:
                    {
                        // 未知
                    }
                    break;
            }

            // Every case breaks to here, so every state change ends by telling the system the
            // agent has finished this callback.
            NotifyComplete();
        }

        /// <summary>
        /// 用户操作事件
        /// </summary>
        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            switch (action)
            {
                case UserAction.Play:
                    {
                        // 播放按钮
                        if (player.PlayerState != PlayState.Playing)
                        {
                            player.Play();
                        }
                    }
                    break;
                case UserAction.Stop:
                    {
                        // 停止按钮
                        if (player.Track != null && player.PlayerState != PlayState.Stopped)
                        {
                            player.Stop();
                        }
                    }
                    break;
                case UserAction.Pause:
                    {
                        // 暂停按钮
                        if (PlayState.Playing == player.PlayerState)
                        {
                            player.Pause();
                        }
                    }
                    break;
                case UserAction.Seek:
                    {
                        // Seek按钮
                        try
                        {
                            // 定位播放位置
                            if (param is TimeSpan)
                            {
                                // Only a TimeSpan parameter moves the position. Any other type is
                                // ignored, and an exception from setting Position is swallowed so
                                // the callback still reaches NotifyComplete.
                                player.Position = (TimeSpan)param;
                            }
                        }
                        catch
                        {

                        }
                    }
                    break;
                case UserAction.SkipNext:
                    {
                        // 播放下一首
                        AudioTrack _NextTrack = GetNextTrack();
                        if (_NextTrack != null)
                        {
                            // Same reload pattern as TrackEnded. When there is no next track, the
                            // current one stays loaded and keeps its state.
                            player.Track = null;
                            player.Track = _NextTrack;
                        }
                    }
                    break;
                case UserAction.SkipPrevious:
                    {
                        // 播放上一首
                        AudioTrack _PreviousTrack = GetPreviousTrack();
                        // Only a non-null track replaces the current one. When the list is empty,
                        // skipping back does nothing.
                        if (_PreviousTrack != null)
                        {
                            player.Track = null;
                            player.Track = _PreviousTrack;
                        }
                    }
                    break;
                default:
                    break;
            }

            // Every action, including ignored ones, ends the callback here.
            NotifyComplete();
        }

        #endregion

        #region 核心的方法

        #region 获得过渡模式下的下一首曲目

        /// <summary>
        /// 获得过渡模式下的下一首曲目
        /// </summary>
        /// <returns>下一首曲目</returns>
        private AudioTrack GetNextTrack()
        {
            AudioTrack _NextTrack = null;

            // Reading the next song and saving CurrentPos happen under the same lock, so the saved
            // index always belongs to the track that is returned.
            lock (PlayListManager.locker)
            {
                // PlayList不为空且当前播放列表不为空
                if (PlayListManager.PlayList != null && PlayListManager.PlayList.GetPlayCount() > 0)
                {
                    // 获得下一首本地曲目
                    var _MediaSource = PlayListManager.PlayList.GetNextMusic();
                    if (_MediaSource != null)
                    {
                        var _Track = _MediaSource.ToTrack();
                        // The index is saved only when a track came back. A null source or a
                        // failed conversion leaves the record untouched, and the method returns
                        // null.
                        if (_Track != null)
                        {
                            _NextTrack = _Track;

                            // 更新播放索引记录
                            Elravex.MediaEngine.PlayList.PlayListInfo.DBAction.UpdatePlayIndex(PlayListManager.PlayList.CurrentPos);
                        }
                    }
                }
            }
            return _NextTrack;
        }

        #endregion

        #region 获得过渡模式下的上一首曲目

        /// <summary>
        /// 获得过渡模式下的上一首曲目
        /// </summary>
        /// <returns>上一首曲目</returns>
        private AudioTrack GetPreviousTrack()
        {
            AudioTrack _PreviousTrack = null;

            lock (PlayListManager.locker)
            {
                // PlayList不为空且当前播放列表不为空
                if (PlayListManager.PlayList != null && PlayListManager.PlayList.GetPlayCount() > 0)
                {
                    // 获得上一首本地曲目
                    var _MediaSource = PlayListManager.PlayList.GetPreviewMusic();
                    if (_MediaSource != null)
                    {
                        var _Track = _MediaSource.ToTrack();
                        if (_Track != null)
                        {
                            _PreviousTrack = _Track;

                            // 更新播放索引记录
                            Elravex.MediaEngine.PlayList.PlayListInfo.DBAction.UpdatePlayIndex(PlayListManager.PlayList.CurrentPos);
                        }
                    }
                }
            }
            return _PreviousTrack;
        }

        #endregion

        #region OnError

        /// <summary>
        /// 错误事件
        /// </summary>
        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            // A fatal error ends the callback with Abort. Any other error ends it with
            // NotifyComplete, so the agent keeps running.
            if (isFatal)
            {
                // 重大错误
                Abort();
            }
            else
            {
                NotifyComplete();
            }
        }

        /// <summary>
        /// 取消事件
        /// </summary>
        protected override void OnCancel()
        {

        }

        #endregion

        #endregion
    }
}
