/*
 * Lets the user grab a frame from the AVPlayerEngine held in DataContext, annotate it with bubbles
 * and save the composed result as a JPEG. BeginCapture subscribes to the engine's position,
 * duration and state events, hooks taps on the application root, and puts the engine into stepping
 * mode or pause. EndCapture removes those subscriptions and leaves stepping mode, so the two calls
 * are meant to be paired. The timeline slider works in milliseconds: it issues preview seeks while
 * dragged and a final seek on release. Capturing grabs the frame off the UI thread, then renders
 * CapturedRoot to a file and raises CaptureComplete with CaptureResult set.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Elravex.AVEngine;
using Elravex.Common;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace Elravex.MediaEngine.Controls
{
    public partial class CapturePanel : UserControl
    {
        /// <summary>
        /// Backs IsEdit and defaults to true. The callback runs only when the value actually
        /// changes, so it switches between the Edit and UnEdit visual states on toggles, not for
        /// the initial default.
        /// </summary>
        public static readonly DependencyProperty EditProperty = DependencyProperty.Register("EditProperty", typeof(bool), typeof(CapturePanel),
            new PropertyMetadata(true, (d, e) =>
            {
                var instance = d as CapturePanel;
                if (instance != null)
                {
                    var start = (bool)e.OldValue;
                    var end = (bool)e.NewValue;
                    instance.OnEditChanged(start, end);
                }
            }));

        private VisualStateGroup _visualStateGroup;

        /// <summary>
        /// Root-level tap subscription created by BeginCapture, kept so it can be detached before a
        /// new one is made and again in EndCapture.
        /// </summary>
        private WeakEventListener<CapturePanel, object, GestureEventArgs> _weakTapEvent;

        /// <summary>
        /// True between slider ManipulationStarted and ManipulationCompleted. While it is set,
        /// engine position updates leave the slider alone and value changes become preview seeks.
        /// </summary>
        private bool m_timeLineIsDraged;

        /// <summary>
        /// Slider value in milliseconds at the previous preview seek, used only to decide the seek
        /// direction.
        /// </summary>
        private double m_lastSeekValue;

        /// <summary>
        ///     退出捕捉事件
        /// </summary>
        public event RoutedEventHandler CancelCapture;

        /// <summary>
        ///     捕捉完成事件
        /// </summary>
        public event RoutedEventHandler CaptureComplete;

        /// <summary>
        /// Maps the new edit flag onto the Edit or UnEdit visual state.
        /// </summary>
        private void OnEditChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                this.GoToVisualState("Edit");
            }
            else
            {
                this.GoToVisualState("UnEdit");
            }
        }

        /// <summary>
        ///     是否处于编辑状态
        /// </summary>
        public bool IsEdit
        {
            get { return (bool)GetValue(EditProperty); }
            set { SetValue(EditProperty, value); }
        }

        /// <summary>
        ///     捕捉结果
        /// </summary>
        public string CaptureResult { get; private set; }

        public CapturePanel()
        {
            InitializeComponent();

            _visualStateGroup = this.TryGetVisualStateGroup("EidtGroup");

            // Keeps the bubble panel's edit flag in step with this control's IsEdit, so toggling
            // edit mode here also changes it on BubbleContainer.
            var binding = new Binding
            {
                Source = this,
                Path = new PropertyPath("IsEdit")
            };
            BubbleContainer.SetBinding(BubblePanel.EditProperty, binding);
        }

        /// <summary>
        /// Asks for confirmation before cancelling only when the bubbles hold text; without text it
        /// cancels straight away.
        /// </summary>
        public void OnQuitCapture()
        {
            if (BubbleContainer.HasText())
            {
                var box = new CustomMessageBox
                {
                    Caption = Utility.GetResourcesString("AppToast"),
                    Message = Utility.GetResourcesString("GiveUpShare"),
                    LeftButtonContent = Utility.GetResourcesString("CancelName"),
                    RightButtonContent = Utility.GetResourcesString("YesName"),
                    IsFullScreen = false
                };
                // Only the right (Yes) button cancels; the left button or any other dismissal
                // keeps the capture open.
                box.Dismissed += (s1, e1) =>
                {
                    switch (e1.Result)
                    {
                        case CustomMessageBoxResult.RightButton:
                            // The bubble text is cleared after the cancel handlers run, and only
                            // when some handler is attached.
                            if (CancelCapture != null)
                            {
                                CancelCapture(this, new RoutedEventArgs());
                                BubbleContainer.SetTextNull();
                            }
                            break;
                        default:
                            break;
                    }
                };
                box.Show();
            }
            else
            {
                if (CancelCapture != null)
                {
                    CancelCapture(this,new RoutedEventArgs());
                    BubbleContainer.SetTextNull();
                }
            }
        }

        private void OnCaputreComplete()
        {
            if (CaptureComplete != null)
            {
                CaptureComplete(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Does nothing when DataContext is not an AVPlayerEngine. Each call adds the engine
        /// handlers again with +=, so EndCapture should come before another BeginCapture to keep
        /// one subscription per handler.
        /// </summary>
        public void BeginCapture()
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }
            // Drops any earlier root tap subscription so repeated calls leave only one listener on
            // root.Tap.
            if (_weakTapEvent != null)
            {
                _weakTapEvent.Detach();
                _weakTapEvent = null;
            }
            var root = Application.Current.RootVisual;
            // Taps anywhere on the application root reach OnTap of the panel passed in, and the
            // detach action removes the handler from the same root captured here.
            _weakTapEvent = new WeakEventListener<CapturePanel, object, GestureEventArgs>(this)
            {
                OnEventAction = (instance, source, eventArgs) => instance.OnTap(source, eventArgs),
                OnDetachAction = (_weakListener) => root.Tap -= _weakListener.OnEvent
            };
            root.Tap += _weakTapEvent.OnEvent;
            // Clears the previous result and image so a new session starts empty.
            CaptureResult = string.Empty;
            CapturedImage.Source = null;
            engine.MediaPositionChanged += engine_MediaPositionChanged;
            engine.DurationChanged += engine_DurationChanged;
            engine.PlayerStateChanged += engine_PlayerStateChanged;

            // The slider range is in milliseconds: for a 90 second clip the maximum is 90000. The
            // hh\:mm\:ss format shows 1 h 2 min 3 s as 01:02:03.
            timelineSlider.Maximum = engine.CurrentDuration.TotalMilliseconds;
            timelineSlider.Value = engine.Position.TotalMilliseconds;
            RightText.Text = engine.CurrentDuration.ToString(@"hh\:mm\:ss");
            LeftText.Text = engine.Position.ToString(@"hh\:mm\:ss");
            BubbleContainer.ClearAllBubbles();
            // Non-offline sources are put into stepping mode, resuming first if paused; offline
            // sources are simply paused. The step button is refreshed in either case.
            if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType != MediaSourceType.Offline)
            {
                if (engine.CurrentState == PlayerState.Paused)
                {
                    engine.play();
                }

                engine.SetSteppingMode(true);
            }
            else
            {
                engine.pause();
            }

            UpdateStepButtonState();
        }

        /// <summary>
        /// Reverses BeginCapture: removes the engine handlers and the root tap listener, and leaves
        /// stepping mode for non-offline sources. If DataContext is not an AVPlayerEngine it
        /// returns early and the engine handlers stay attached.
        /// </summary>
        public void EndCapture()
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }

            engine.MediaPositionChanged -= engine_MediaPositionChanged;
            engine.DurationChanged -= engine_DurationChanged;
            engine.PlayerStateChanged -= engine_PlayerStateChanged;

            if (_weakTapEvent != null)
            {
                _weakTapEvent.Detach();
                _weakTapEvent = null;
            }

            if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType != MediaSourceType.Offline)
            {
                engine.SetSteppingMode(false);
            }
        }

        /// <summary>
        /// Hit-tests the tap against TouchArea in edit mode and PanelRoot otherwise, each in its
        /// own coordinates. A tap inside toggles edit mode and takes the bubbles out of editing.
        /// For example, with TouchArea 480 by 300, a tap at (500, 40) falls outside and is ignored.
        /// </summary>
        private void OnTap(Object sender, GestureEventArgs e)
        {
            Point tapPoint;
            Rect area;
            if (IsEdit)
            {
                tapPoint = e.GetPosition(TouchArea);
                area = new Rect(0, 0, TouchArea.ActualWidth, TouchArea.ActualHeight);
            }
            else
            {
                tapPoint = e.GetPosition(PanelRoot);
                area = new Rect(0, 0, PanelRoot.ActualWidth, PanelRoot.ActualHeight);
            }
            if (area.Contains(tapPoint))
            {
                IsEdit = !IsEdit;
                BubbleContainer.SetUnEdit();
            }
        }

        /// <summary>
        /// Returns the element's layout slot mapped into relativeTo's coordinate space through the
        /// element's visual transform.
        /// </summary>
        public static Rect BoundsRelativeTo(FrameworkElement element, UIElement relativeTo)
        {
            var transform = element.TransformToVisual(relativeTo);
            var rect = LayoutInformation.GetLayoutSlot(element);
            return transform.TransformBounds(rect);
        }

        /// <summary>
        /// Refreshes the slider range, thumb position and total time text when the engine reports a
        /// new duration; the elapsed text waits for the next position change.
        /// </summary>
        private void engine_DurationChanged(object sender, RoutedEventArgs e)
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }

            timelineSlider.Maximum = engine.CurrentDuration.TotalMilliseconds;
            timelineSlider.Value = engine.Position.TotalMilliseconds;
            RightText.Text = engine.CurrentDuration.ToString(@"hh\:mm\:ss");
        }

        #region  UI Event

        private void QuitBtn_Click(object sender, RoutedEventArgs e)
        {
            OnQuitCapture();
        }

        private void AddBubbleBtn_Click(object sender, RoutedEventArgs e)
        {
            BubbleContainer.CreateBubble();
        }

        /// <summary>
        /// Grabs a frame inside a thread-pool task, and returns early when there is no engine or no
        /// media source.
        /// </summary>
        private async void CaptureBtn_Click(object sender, RoutedEventArgs e)
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null || engine.CurrentMediaSource == null)
            {
                return;
            }

            BubbleContainer.IsEdit = false;
            await Task.Run(() => engine.Capture(info =>
                {
                    // The capture callback is invoked from the background task, so image and state
                    // updates are marshalled through the dispatcher.
                    Dispatcher.BeginInvoke(() =>
                        {
                            // Builds the bitmap from the raw frame bits and size, then leaves edit
                            // mode so the panel shows the UnEdit state.
                            CapturedImage.Source = MediaInfoParser.GetSource(info.GetBits(), info.GetWidth(), info.GetHeight());
                            CapturedImage.UpdateLayout();
                            IsEdit = false;
                            // Saving is queued as a separate dispatcher item, so it runs after
                            // this one, once the new image source and visual state are set,
                            // instead of rendering CapturedRoot in the middle of the update.
                            Dispatcher.BeginInvoke(() =>
                            {
                                // CaptureResult is the saved file path, or null when saving
                                // failed; CaptureComplete is raised either way.
                                CaptureResult = SaveCapture(CapturedRoot);
                                Singleton<Log>.Instance.WriteLog("-- save capture to {0}", CaptureResult);
                                OnCaputreComplete();
                            });
                        });

                }));
        }

        /// <summary>
        /// Reacts only during a user drag, not to programmatic updates from engine position
        /// changes. Preview seeks are issued for UriSource media only, and the direction compares
        /// with the previous value: moving from 5000 to 4200 ms seeks backward.
        /// </summary>
        private void timelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_timeLineIsDraged)
            {
                var engine = this.DataContext as AVPlayerEngine;
                if (engine == null)
                {
                    return;
                }

                var value = TimeSpan.FromMilliseconds(timelineSlider.Value);
                if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType == MediaSourceType.UriSource)
                {
                    bool seekBackward = (m_lastSeekValue > timelineSlider.Value);
                    engine.SeekPreview(value, seekBackward);
                    m_lastSeekValue = timelineSlider.Value;
                    LeftText.Text = value.ToString(@"hh\:mm\:ss");
                }
            }
        }

        /// <summary>
        /// Marks the drag and records the starting value before the engine check, so the flag is
        /// set even without an engine.
        /// </summary>
        private void timelineSlider_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            m_timeLineIsDraged = true;
            m_lastSeekValue = timelineSlider.Value;
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }

            if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType == MediaSourceType.UriSource)
            {
                engine.SetSeekingMode(true);
            }
        }

        /// <summary>
        /// Clears the drag flag first, so position updates resume even if no engine is bound.
        /// </summary>
        private void timelineSlider_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            m_timeLineIsDraged = false;
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }
            // Only Playing and Paused commit the final seek; in any other state the released
            // slider position is not applied. Seeking mode is turned off for UriSource before the
            // seek.
            switch (engine.CurrentState)
            {
                case PlayerState.Playing:
                case PlayerState.Paused:
                    {
                        if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType == MediaSourceType.UriSource)
                        {
                            engine.SetSeekingMode(false);
                        }
                        var value = TimeSpan.FromMilliseconds(timelineSlider.Value);
                        engine.seek(value);
                    }
                    break;
            }

        }

        /// <summary>
        /// Skipped while dragging, so engine updates do not pull the thumb away from the user's
        /// finger.
        /// </summary>
        private void engine_MediaPositionChanged(object sender, RoutedEventArgs e)
        {
            if (m_timeLineIsDraged)
            {
                return;
            }
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }

            LeftText.Text = engine.Position.ToString(@"hh\:mm\:ss");
            // The slider follows the position only when the source can seek and no seek is in
            // progress; the elapsed text updates regardless.
            if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.CanSeek && !engine.IsSeeking)
            {
                timelineSlider.Value = engine.Position.TotalMilliseconds;
            }
        }

        private void engine_PlayerStateChanged(object sender, RoutedPropertyChangedEventArgs<PlayerState> e)
        {
            UpdateStepButtonState();
        }

        /// <summary>
        /// For non-offline sources, pausing means entering stepping mode instead of calling pause.
        /// </summary>
        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }
            if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType != MediaSourceType.Offline)
            {
                engine.SetSteppingMode(true);
            }
            else
            {
                engine.pause();
            }
        }

        /// <summary>
        /// Counterpart of Pause_Click: non-offline sources leave stepping mode, and offline ones
        /// resume with play.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }
            if (engine.CurrentMediaSource != null && engine.CurrentMediaSource.SourceType != MediaSourceType.Offline)
            {
                engine.SetSteppingMode(false);
            }
            else
            {
                engine.play();
            }
        }

        /// <summary>
        /// Requests a frame step from the engine; the button is shown only under the conditions in
        /// UpdateStepButtonState.
        /// </summary>
        private void StepForward_OnClick(object sender, RoutedEventArgs e)
        {
            var engine = this.DataContext as AVPlayerEngine;
            if (engine == null)
            {
                return;
            }
            engine.FrameStep(false);
        }
        #endregion

        #region private func

        /// <summary>
        /// Renders ui at its current actual size into a bitmap and writes it as a JPEG at quality
        /// 100. Files go into a subfolder of the thumbnail folder named after the last digit of the
        /// current tick count: ticks 5234567 give folder "7" and file "5234567.jpg". Errors while
        /// writing are logged and yield null, and a null ui throws.
        /// </summary>
        public static string SaveCapture(FrameworkElement ui)
        {
            if (ui == null)
            {
                throw new ArgumentNullException("ui");
            }
            var map = new System.Windows.Media.Imaging.WriteableBitmap((int)ui.ActualWidth, (int)ui.ActualHeight);
            map.Render(ui, new TranslateTransform());
            map.Invalidate();
            try
            {
                var temp = DateTime.Now.Ticks.ToString();
                string storePath = System.IO.Path.Combine(Singleton<FileManager>.Instance.ThumbnailFolder,
                                        temp.Substring(temp.Length - 1, 1));
                if (!System.IO.Directory.Exists(storePath))
                {
                    FileManager.createFolder(storePath);
                }
                string filePath = System.IO.Path.Combine(storePath, temp + ".jpg");
                var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create);
                map.SaveJpeg(fs, (int)ui.ActualWidth, (int)ui.ActualHeight, 0, 100);
                fs.Flush(true);
                fs.Close();

                return filePath;
            }
            catch (Exception e)
            {
                Singleton<Log>.Instance.WriteLog("GetImage error {0}", e);
            }
            return null;
        }

        /// <summary>
        /// The step button is visible only when there is a media source that is not offline and the
        /// engine is not Playing. Any exception leaves the current visibility unchanged.
        /// </summary>
        private void UpdateStepButtonState()
        {
            try
            {
                Visibility buttonVisibility = Visibility.Collapsed;
                var engine = this.DataContext as AVPlayerEngine;
                if (engine == null || engine.CurrentMediaSource == null)
                {
                    buttonVisibility = Visibility.Collapsed;
                }
                else
                {
                    switch (engine.CurrentState)
                    {
                        case PlayerState.Playing:
                            buttonVisibility = Visibility.Collapsed;
                            break;
                        default:
                            if (engine.CurrentMediaSource.SourceType != MediaSourceType.Offline)
                            {
                                buttonVisibility = Visibility.Visible;
                            }
                            else
                            {
                                buttonVisibility = Visibility.Collapsed;
                            }
                            break;
                    }
                }
                StepForward.Visibility = buttonVisibility;
            }
            catch
            {
                return;
            }
        }

        #endregion
    }
}
