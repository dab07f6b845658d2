/*
 * Chooses and swaps the playback engine for each media item, and hands the item to that engine
 * once its URL and subtitle choice are settled. Navigation calls accept only an engine that is
 * playing, paused or stopped. Each one pauses and stops that engine, switches engine by source
 * type, then calls SetSource. SetSource either continues at once or queues the item's referrer
 * page for URL parsing, and the parse callback resumes the same path. A subtitle dialog may defer
 * the path again. SetSubTitleCompleted is the one place that passes the item to Current and clears
 * IsPlayingNextOrPre.
 */
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Net.Utils;
using Elravex.Utils.Statistic;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Elravex.MediaEngine
{
    /// <summary>
    /// 播放控制引擎
    /// </summary>
    public class MediaEngineManager : DependencyObject, IVideoUrlParsedCallback
    {
        #region dependent properties

        /// <summary>
        /// 播放列表
        /// </summary>
        public readonly static DependencyProperty CurrentPlayListProperty =
            DependencyProperty.Register("CurrentPlayList", typeof(IPlayListProvider), typeof(MediaEngineManager), new PropertyMetadata(null));

        /// <summary>
        /// 播放列表
        /// </summary>
        public virtual IPlayListProvider CurrentPlayList
        {
            get { return GetValue(CurrentPlayListProperty) as IPlayListProvider; }
            set { SetValue(CurrentPlayListProperty, value); }
        }

        /// <summary>
        /// 是否正在切换到下一个或上一个
        /// </summary>
        public readonly static DependencyProperty IsPlayingNextOrPreProperty =
            DependencyProperty.Register("IsPlayingNextOrPre", typeof(bool), typeof(MediaEngineManager), new PropertyMetadata(false));

        /// <summary>
        /// 是否正在切换到下一个或上一个
        /// </summary>
        public bool IsPlayingNextOrPre
        {
            get { return (bool)GetValue(IsPlayingNextOrPreProperty); }
            set { SetValue(IsPlayingNextOrPreProperty, value); }
        }

        #endregion dependent properties

        #region properties

        private IMediaPlayerEngine _current;
        /// <summary>
        /// 当前引擎
        /// </summary>
        public IMediaPlayerEngine Current
        {
            get { return _current; }
            set
            {
                // The change event fires before the field is updated, carrying the old and new
                // engines, and it fires even when the same engine is assigned again.
                if (Engine_Changed != null)
                {
                    Engine_Changed(this, new RoutedPropertyChangedEventArgs<IMediaPlayerEngine>(_current, value));
                }
                _current = value;
                // A full garbage collection is forced on every assignment.
                System.GC.Collect();
            }
        }

        private AudioTrackInfo _trackInfo;
        /// <summary>
        /// 当前音轨信息
        /// </summary>
        public AudioTrackInfo TrackInfo
        {
            get { return _trackInfo; }
            set { _trackInfo = value; }
        }

        /// <summary>
        /// 当前播放的媒体源
        /// </summary>
        private IMediaSource CurrentMediaSource
        {
            // The item most recently accepted by SetSource after its network check; ParsedSuccess
            // compares against it to drop stale parse results.
            get;
            set;
        }

        #endregion properties

        #region events

        /// <summary>
        /// 播放引擎变化事件
        /// </summary>
        public event RoutedPropertyChangedEventHandler<IMediaPlayerEngine> Engine_Changed;

        #endregion events

        #region method

        /// <summary>
        /// 根据媒体源类型创建适宜的引擎
        /// </summary>
        /// <param name="mediaSource">媒体源</param>
        /// <returns></returns>
        public static IMediaPlayerEngine CreateEngineBySource(IMediaSource mediaSource)
        {
            IMediaPlayerEngine engine;
            if (mediaSource == null)
                return null;

            // NetRadio is checked before the music check, and background playback applies only to
            // music while the setting is on. For example, a music item with PlayBGEnable off falls
            // through to its Decoder.
            if (mediaSource.SourceType == MediaSourceType.NetRadio)
            {
                engine = new AVPlayerEngine();

            }
            else if (mediaSource.IsMusic && AppSetting.Instance.PlayBGEnable)
            {
                // The shared background engine instance is returned rather than a new one.
                engine = BGAudioEngine.Current;
            }
            else
            {
                switch (mediaSource.Decoder)
                {
                    case DecoderType.MediaElement:
                        engine = new MediaElementPlayerEngine();
                        break;
                    // Any decoder other than MediaElement gets AVPlayerEngine.
                    default:
                        engine = new AVPlayerEngine();
                        break;
                }
            }
            
            return engine;
        }

        /// <summary>
        /// 设置媒体源
        /// </summary>
        /// <param name="source"></param>
        public void SetSource(IMediaSource source)
        {
            // Without an engine the call is dropped, so Current must be set first, for example by
            // ChangeEngineBySource.
            if (source == null || Current == null)
                return;

            Log.LogValue = string.Format("SetSource sourceType={0}, sourceSubType={1}",
                source.SourceType.ToString(), source.SourceSubType.ToString());

            // Checks the resolved URI, or the referrer URL before parsing. A URL with no network
            // connection shows a message chosen by cellular state and returns without recording
            // the source.
            if (Utility.IsURL(source.Source == null ? source.ReferrerUrl : source.Source.OriginalString) && !Reachability.IsNetworkConnect())
            {
                MessageBox.Show(Utility.GetResourcesString(Reachability.IsCellularConnect() ? "NetworkAlertWWANOff" : "NetworkAlertNotConnectedPlaying"));
                return;
            }

            // Recorded before branching so that the parse callback can match it.
            CurrentMediaSource = source;
            if (source.Source != null)
            {
                SetMediaSourceReady(source);
            }
            else if (!string.IsNullOrEmpty(source.ReferrerUrl))
            {
                // The referrer URL doubles as the context that ParsedSuccess compares against. A
                // source with neither a URI nor a referrer is recorded but not played.
                VideoUrlParser.Instance.QueueToTop(source.ReferrerUrl, this, source.ReferrerUrl);
            }
        }

        private void SetMediaSourceReady(IMediaSource source)
        {
            if (source != null && Current != null && source.Source != null)
            {
                // Stays true unless a dialog is shown; in that case completion moves into the
                // dialog's Dismissing handler.
                bool finish = true;
                if (AppSetting.Instance.IsEnableSubTitle)
                {
                    // 如果字幕文件已经存在，不再检索字幕。
                    if (source.PlayTime <= 0)
                    {
                        List<string> subLst = CurrentPlayList.GetSubTitles(source.Source.OriginalString);
                        if (subLst != null && subLst.Count > 0)
                        {
                            var sv = new ScrollViewer();
                            var panel = new StackPanel();
                            foreach (var item in subLst)
                            {
                                var r = new RadioButton();
                                r.GroupName = "sub";
                                r.Content = item;
                                panel.Children.Add(r);
                            }

                            // Added last and checked by default; the Dismissing handler recognises
                            // it by its position, not its text.
                            var withoutSubtitleButton = new RadioButton();
                            withoutSubtitleButton.GroupName = "sub";
                            withoutSubtitleButton.Content = Utility.GetResourcesString("WithoutSubtitle");
                            withoutSubtitleButton.IsChecked = true;
                            panel.Children.Add(withoutSubtitleButton);

                            sv.Content = panel;
                            sv.SetValue(Grid.RowProperty, 1);
                            // The list height is capped at half the host's width.
                            sv.MaxHeight = Application.Current.Host.Content.ActualWidth / 2;

                            CustomMessageBox m = new CustomMessageBox()
                            {
                                Title = "",
                                Caption = Utility.GetResourcesString("SubtitleDialogTitle"),
                                Message = "",
                                Content = sv,
                                RightButtonContent = Utility.GetResourcesString("YesName"),
                                LeftButtonContent = Utility.GetResourcesString("CancelName"),
                                IsFullScreen = false,
                            };

                            m.Dismissing += (sender, eventArg) =>
                            {
                                // Any dismissal other than the right button leaves source.Sub
                                // unchanged but still continues to playback.
                                if (eventArg.Result == CustomMessageBoxResult.RightButton)
                                {
                                    foreach (var item in panel.Children)
                                    {
                                        var rbn = item as RadioButton;
                                        // The first checked button found is used.
                                        if (rbn.IsChecked.HasValue && rbn.IsChecked.Value)
                                        {
                                            if (rbn == panel.Children.Last())
                                            {
                                                // An empty string records the no-subtitle choice.
                                                source.Sub = "";
                                            }
                                            else
                                            {
                                                source.Sub = rbn.Content as string;
                                            }
                                            break;
                                        }
                                    }
                                    SetSubTitleCompleted(source);
                                }
                                else
                                {
                                    SetSubTitleCompleted(source);
                                }
                            };
                            m.Show();
                            finish = false;
                        }
                    }
                    if (finish)
                    {
                        SetSubTitleCompleted(source);
                    }
                }
                else
                {
                    SetSubTitleCompleted(source);
                }
            }
        }

        private void SetSubTitleCompleted(IMediaSource source)
        {
            // Counts one play for each item that reaches an engine.
            StatisticsHelper.onEvent("Play", "播放次数");
            // Marks the item as started with the current tick count, which makes
            // SetMediaSourceReady skip the subtitle dialog for it next time.
            source.PlayTime = DateTime.Now.Ticks;

            if (!(Current is BGAudioEngine))
            {
                // The background audio player is closed unless the background engine itself is
                // current.
                BackgroundAudioPlayer.Instance.Close();
            }
            if (source.AudioTrackInfo != null)
            {
                this.TrackInfo = AudioTrackInfo.Parse(source.AudioTrackInfo);
            }
            else
            {
                // A missing track description clears TrackInfo, so the previous item's info is not
                // kept.
                this.TrackInfo = null;
            }
            Current.setSource(source);
            // Cleared only here, so it stays true if SetSource returned early or the URL parse
            // never succeeded.
            IsPlayingNextOrPre = false;
        }

        // 播放下一个，询问播放引擎当前播放状态，如果处于 播放、暂停或停止  则播放下一个资源
        /// <summary>
        /// 播放下一个
        /// </summary>
        public void PlayNext()
        {
            // Only Playing, Paused or Stopped qualify; while Buffering or Opening, for example,
            // the request is ignored.
            if (Current == null || (Current.CurrentState != PlayerState.Playing &&
                Current.CurrentState != PlayerState.Paused &&
                Current.CurrentState != PlayerState.Stopped))
                return;

            Singleton<Log>.Instance.WriteLog("-- play next state is {0}", Current.CurrentState);
            IMediaSource item = CurrentPlayList.GetNext();
            if (null != item && null != Current)
            {
                // Set before the switch; SetSubTitleCompleted clears it once the item reaches an
                // engine.
                IsPlayingNextOrPre = true;
                // The old engine is paused and then stopped before it may be replaced.
                Current.pause();
                Current.stop();
                // The engine is switched before SetSource so that the item goes to an engine
                // suited to it.
                this.ChangeEngineBySource(item);
                SetSource(item);
            }
        }

        /// <summary>
        /// 播放上一个
        /// </summary>
        public void PlayPreview()
        {
            if (Current == null || (Current.CurrentState != PlayerState.Playing &&
                Current.CurrentState != PlayerState.Paused &&
                Current.CurrentState != PlayerState.Stopped))
                return;

            Singleton<Log>.Instance.WriteLog("-- play preview state is {0}", Current.CurrentState);
            // Same sequence as PlayNext, using the playlist's previous item.
            IMediaSource item = CurrentPlayList.GetPreview();
            if (null != item && null != Current)
            {
                IsPlayingNextOrPre = true;
                Current.pause();
                Current.stop();
                this.ChangeEngineBySource(item);
                SetSource(item);
            }
        }

        /// <summary>
        /// 播放下一首列表内容
        /// </summary>
        public void PlayListNext()
        {
            if (Current == null || (Current.CurrentState != PlayerState.Playing &&
                Current.CurrentState != PlayerState.Paused &&
                Current.CurrentState != PlayerState.Stopped))
                return;

            Singleton<Log>.Instance.WriteLog("-- play list next state is {0}", Current.CurrentState);
            // Same sequence, using the next item at list level.
            IMediaSource item = CurrentPlayList.GetListNext();
            if (null != item && null != Current)
            {
                IsPlayingNextOrPre = true;
                Current.pause();
                Current.stop();
                this.ChangeEngineBySource(item);
                SetSource(item);
            }
        }

        /// <summary>
        /// 播放上一首列表内容
        /// </summary>
        public void PlayListPreview()
        {
            if (Current == null || (Current.CurrentState != PlayerState.Playing &&
                Current.CurrentState != PlayerState.Paused &&
                Current.CurrentState != PlayerState.Stopped))
                return;

            Singleton<Log>.Instance.WriteLog("-- play list privous state is {0}", Current.CurrentState);
            // Same sequence, using the previous item at list level.
            IMediaSource item = CurrentPlayList.GetListPrevious();
            if (null != item && null != Current)
            {
                IsPlayingNextOrPre = true;
                Current.pause();
                Current.stop();
                this.ChangeEngineBySource(item);
                SetSource(item);
            }
        }

        /// <summary>
        /// 播放当前列表内容
        /// </summary>
        public void PlayCurrent()
        {
            if (Current == null || (Current.CurrentState != PlayerState.Playing && 
                Current.CurrentState != PlayerState.Paused && 
                Current.CurrentState != PlayerState.Stopped) || CurrentPlayList == null)
                return;
            // Replays the playlist's current item through the same switch-and-set path.
            IMediaSource item = CurrentPlayList.CurrentItem;
            if (null != item)
            {
                IsPlayingNextOrPre = true;
                Current.pause();
                Current.stop();
                this.ChangeEngineBySource(item);
                SetSource(item);
            }

        }

        /// <summary>
        /// 解析成功回调
        /// </summary>
        /// <param name="sourceUrl"></param>
        /// <param name="title"></param>
        /// <param name="videoUrl"></param>
        /// <param name="pageUrl"></param>
        /// <param name="context"></param>
        public void ParsedSuccess(string sourceUrl, string title, string videoUrl, string pageUrl, object context)
        {
            // Applies the result only while the recorded source still lacks a URI and its referrer
            // equals the context. For example, if playback moved from item A to item B before A's
            // parse returned, A's referrer does not match B's and the result is dropped.
            if (CurrentMediaSource != null && CurrentMediaSource.Source == null && !string.IsNullOrEmpty(CurrentMediaSource.ReferrerUrl) &&
                CurrentMediaSource.ReferrerUrl.Equals(context))
            {
                CurrentMediaSource.Caption = title;
                CurrentMediaSource.Source = new Uri(videoUrl);
                // 解析成功
                this.SetMediaSourceReady(CurrentMediaSource);
            }
        }

        /// <summary>
        /// 根据媒体源类型切换播放引擎
        /// </summary>
        /// <param name="source"></param>
        public void ChangeEngineBySource(IMediaSource source)
        {
            // As in CreateEngineBySource, net radio always gets AVPlayerEngine, and background
            // music keeps the single shared background engine. Other items reuse the current
            // engine when its type already fits, so a new engine is only created on a type
            // change; any decoder other than MediaElement gets AVPlayerEngine.
            if (source.SourceType == MediaSourceType.NetRadio)
            {
                if (!(Current is AVPlayerEngine))
                {
                    Current = new AVPlayerEngine();
                }
            }
            else if (source.IsMusic && AppSetting.Instance.PlayBGEnable)
            {
                if (!(Current is BGAudioEngine))
                {
                    Current = BGAudioEngine.Current;
                }
            }
            else
            {
                switch (source.Decoder)
                {
                    case DecoderType.MediaElement:
                        if (!(Current is MediaElementPlayerEngine))
                        {
                            Current = new MediaElementPlayerEngine();
                        }
                        break;
                    default:
                        if (!(Current is AVPlayerEngine))
                        {
                            Current = new AVPlayerEngine();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 解析失败回调
        /// </summary>
        /// <param name="sourceUrl"></param>
        /// <param name="context"></param>
        public void ParsedFailed(string sourceUrl, object context)
        {
            // The failure message is shown for every failure, without checking the context against
            // the current source.
            var reasonText = new CustomMessageBox()
            {
                Message = Utility.GetResourcesString("WeiboVideoStatusFailed")
            };
            reasonText.Show();
        }

        #endregion method
    }


}
