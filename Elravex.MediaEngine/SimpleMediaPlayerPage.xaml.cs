/*
 * Runs a full-screen media player page on top of a MediaEngineManager. OnNavigatedTo takes the
 * playlist from MediaPlayerLoader.PlayObject, builds an engine for its current item and assigns it
 * to the manager's Current, which raises Engine_Changed so the page hooks the engine's events,
 * becomes bound to it and shows its render surface. Bottom-bar buttons, menus, sliders and touch
 * gestures turn into calls on that engine or the manager, and engine events flow back into the
 * time texts, sliders, subtitle area and tips. A reorderable button bar keeps its order in
 * AppSetting, a menu service pauses and resumes around menus, a sleep timer and a network watcher
 * can stop or pause playback, and a share flow sends captions or screenshots. OnNavigatedFrom
 * saves playlist state and calls TryCloseEngine, whose IsPlayingNextOrPre flag keeps the stop
 * handler from moving on or navigating a second time.
 */
namespace Elravex.MediaEngine
{
    using Common;
    using Elravex.Common;
    using Microsoft.Phone.BackgroundAudio;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Net.NetworkInformation;
    using Microsoft.Phone.Shell;
    using Microsoft.Phone.Tasks;
    using Elravex.Net.Utils;
    using Elravex.Utils;
    using Elravex.Utils.Extensions;
    using Elravex.Utils.Statistic;
    using Elravex.Social.Weibo;
    using System;
    using System.ComponentModel;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Navigation;
    using Coding4Fun.Toolkit.Controls;
    using System.Threading.Tasks;
    using Microsoft.Devices;
    using Utils;
    using Primitives;
    using Media = System.Windows.Media;
    using MediaEngine.Menu;
    using Gesture;
    using Interface;
    using MediaEngine.Controls;
    using Controls = MediaEngine.Controls;
    using System.IO;
    using System.Windows.Media.Animation;
    using System.Windows.Media;

    public partial class SimpleMediaPlayerPage : PhoneApplicationPage, IMenuHost
    {
        /// <summary>
        /// Listeners for the sleep timer's CountingDown, Cancel and Hit events. InitCountDown
        /// detaches and replaces all three each time the page is navigated to, so at most one of
        /// each is attached to the CountDown singleton at a time.
        /// </summary>
        private WeakEventListener<SimpleMediaPlayerPage, object, RoutedEventArgs> _weakCountingEvent;
        private WeakEventListener<SimpleMediaPlayerPage, object, RoutedEventArgs> _weakCountCancelEvent;
        private WeakEventListener<SimpleMediaPlayerPage, object, RoutedEventArgs> _weakCountHitEvent;
        /// <summary>
        /// Player state recorded when the first top-level menu opens, and also when the capture
        /// dialog in OnUserShareCapture opens. MenuService_MenuClosed and that dialog's Dismissing
        /// handler resume playback only when this holds Playing. Because both paths write it, the
        /// value left behind is from whichever opened last.
        /// </summary>
        private PlayerState _lastStateBeforOpenMenu = PlayerState.Default;
        /// <summary>
        /// The only engine manager for the page. Its Current engine and CurrentPlayList are the
        /// shared state that almost every handler below reads, and its Engine_Changed event drives
        /// the hook, unhook and render swap in engineMgr_Engine_Changed.
        /// </summary>
        private MediaEngineManager engineMgr = new MediaEngineManager();
        /// <summary>
        /// The seek, volume and brightness handlers are created with the page but take part in
        /// gestures only if initGesture adds them. The seek handler's Duration is set from
        /// playerEngine_DurationChanged.
        /// </summary>
        private readonly SeekGestureHandler seekHandler = new SeekGestureHandler();
        private readonly VolumeGesturehandler volumeHandler = new VolumeGesturehandler();
        private readonly BrightnessGestureHandler brightnessHandler = new BrightnessGestureHandler();

        /// <summary>
        ///  for gesture control
        /// </summary>
        private TimeSpan m_SeekPos = TimeSpan.Zero;

        /// <summary>
        /// Set to Playing only by rootFrame_Obscured, when it pauses a playing engine.
        /// rootFrame_Unobscured puts it back to Default before resuming, so a second Unobscured
        /// without a new Obscured does not call play again.
        /// </summary>
        private PlayerState _beforeObscuredPlayerState = PlayerState.Default;

        /// <summary>
        /// Weak listener for the platform network availability event. StartNetworkMonitor replaces
        /// it, and StopNetworkMonitor, called from OnNavigatedFrom, detaches it.
        /// </summary>
        private WeakEventListener<SimpleMediaPlayerPage, object, NetworkNotificationEventArgs> _weakNetworkListener;
        /// <summary>
        /// Sampled from Reachability when the monitor starts. Afterwards only a Wi-Fi disconnect
        /// notification changes it, setting it to false.
        /// </summary>
        private bool _isWifiConnected;
        /// <summary>
        /// Sampled when the monitor starts, then set to true by a cellular characteristic update.
        /// Nothing on this page sets it back to false.
        /// </summary>
        private bool _isCellularConnected;
        /// <summary>
        /// True while a network alert is on screen. It is not reset when the monitor restarts, only
        /// when that alert is dismissed.
        /// </summary>
        private bool _isChecking;

        /// <summary>
        /// Gesture recognizer built over TouchDetector in initGesture. TouchDetector_Click toggles
        /// the control panel only when this is null, so with a recognizer present the tap goes
        /// through gesture_Tap instead.
        /// </summary>
        private PlayerGesture gesture;
        /// <summary>
        /// Brightness and volume read at the Start of a level gesture. Delta and Complete compute
        /// their level from these start values, so the level follows the whole gesture rather than
        /// summing per-step changes.
        /// </summary>
        private double m_GestureBrightness;
        private double m_GestureVolume;
        /// <summary>
        /// True between the slider's ManipulationStarted and ManipulationCompleted. It blocks
        /// engine position updates from moving the slider and lets timelineSlider_ValueChanged show
        /// previews only while the user drags.
        /// </summary>
        private bool m_timeLineIsDraged = false;
        /// <summary>
        /// Slider value seen at the previous preview, or at drag start. timelineSlider_ValueChanged
        /// compares with it to tell whether the drag moves backward.
        /// </summary>
        private double m_lastSeekValue;

        /// <summary>
        /// The named elements exist only after InitializeComponent, so every later step depends on
        /// it running first. Engine_Changed is hooked here, before OnNavigatedTo assigns the first
        /// engine; without that the first engine would be neither hooked nor rendered.
        /// </summary>
        public SimpleMediaPlayerPage()
        {
            InitializeComponent();
            // The time texts stay empty until the first DurationChanged and MediaPositionChanged
            // events fill them in.
            RightText.Text = "";
            LeftText.Text = "";
            engineMgr.Engine_Changed += engineMgr_Engine_Changed;
            // The slider's manipulation events mark the drag and run the final seek. ValueChanged
            // is wired elsewhere and checks the drag flag that these set.
            timelineSlider.ManipulationStarted += timelineSlider_ManipulationStarted;
            timelineSlider.ManipulationCompleted += timelineSlider_ManipulationCompleted;
            // Gesture settings are read only once here, so a change to them reaches only a newly
            // built page.
            initGesture();
            InitCustomButtonService();
            InitMenuService();
        }

        #region bottom fullscreen bar
        /// <summary>
        /// The same collection is handed to the custom-button menu by GetMenuDataContextById, so
        /// the menu and the bar work on one list. Its first CustomButtonCount entries are the ones
        /// shown and saved.
        /// </summary>
        public CustomButtonInfoCollection ButtonInfoList { get; private set; }

        /// <summary>
        /// Number of entries, counted from the front of ButtonInfoList, that the bar shows and that
        /// SaveButtonOrder writes to settings.
        /// </summary>
        public int CustomButtonCount { get; set; }

        /// <summary>
        /// Builds eight button descriptions. Each pairs a PlayerButtonType with a localized label,
        /// an action, bitmap images and path-data strings taken from application resources. The
        /// list is created only if it is missing, is sorted from the saved order, and reaches the
        /// bar once the bar has loaded.
        /// </summary>
        private void InitCustomButtonService()
        {
            if (ButtonInfoList == null)
            {
                ButtonInfoList = new CustomButtonInfoCollection();
            }

            // The bottom bar shows the first four entries. The order of the `Add` calls below sets
            // the default when no order has been saved.
            CustomButtonCount = 4;

            // The action ignores the tapped button and calls OnUserBackward with the page as
            // sender. That method does nothing for online sources or when no engine or source is
            // set.
            CustomButtonInfo info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_FastBackward,
                ButtonText = Utility.GetResourcesString("PlayerFastback"),
                UserAction = (btn) => { OnUserBackward(this, new RoutedEventArgs()); },
                ImageData =
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_rewind_default.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("Asserts/btn_rewind_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexFastbackDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexFastbackDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexFastbackDataIcon"] as string
                }
            };
            // The position of each Add below is the button's default slot. The first four added
            // are fast backward, fast forward, next and lock, and those are shown until a saved
            // order says otherwise.
            ButtonInfoList.Add(info);

            // Calls OnUserForward, which has the same checks as the backward button: no engine, no
            // source or an online source makes the tap do nothing.
            info = new CustomButtonInfo
            {
                ButtonText = Utility.GetResourcesString("PlayerFastforward"),
                ButtonType = PlayerButtonType.Button_FastForward,
                UserAction = (btn) => { OnUserForward(this, new RoutedEventArgs()); },
                ImageData =
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fastforward_default.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fastforward_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexFastforwardDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexFastforwardDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexFastforwardDataIcon"] as string
                }
            };
            ButtonInfoList.Add(info);

            // Goes through OnUserPlayNext. That method does nothing while any CustomMessageBox is
            // shown, and otherwise clears the subtitle and asks the manager for the next playlist
            // item.
            info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_Next,
                ButtonText = Utility.GetResourcesString("PlayerNext"),
                UserAction = (btn) => { OnUserPlayNext(this, new RoutedEventArgs()); },
                ImageData =
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_next_default.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_next_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexNextDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexNextDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexNextDataIcon"] as string
                }
            };
            ButtonInfoList.Add(info);

            // Locking only changes the control panel's screen state. While Locked, gestures,
            // double taps and the back key are ignored further below.
            info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_Lock,
                ButtonText = Utility.GetResourcesString("PlayerLock"),
                UserAction = (btn) => { OnUserLock(this, new RoutedEventArgs()); },
                ImageData = 
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_lock_default.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_lock_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexLockDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexLockDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexLockDataIcon"] as string
                }
            };
            ButtonInfoList.Add(info);

            // Goes through OnUserPlayPreview, which has the same message-box check as the next
            // button and moves to the previous playlist item.
            info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_Preview,
                ButtonText = Utility.GetResourcesString("PlayerPrev"),
                UserAction = (btn) => { OnUserPlayPreview(this, new RoutedEventArgs()); },
                ImageData =
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_on_default.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_on_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexPreviousDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexPreviousDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexPreviousDataIcon"] as string
                }
            };
            ButtonInfoList.Add(info);

            // The starting images are the Uniform ones. After each tap, OnUserStrech changes the
            // mode and UpdateStretchButton redraws the button from the engine's actual Stretch.
            info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_Strech,
                ButtonText = Utility.GetResourcesString("PlayerFrame"),
                UserAction = (btn) => { OnUserStrech(btn, new RoutedEventArgs()); },
                ImageData =
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fullscale.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fullscale_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexFullscaleDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexFullscaleDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexFullscaleDataIcon"] as string
                }
            };
            // `BindingAction` lets the bar refresh this button's icon from the engine's current
            // stretch mode once the button has been created.
            info.BindingAction = UpdateStretchButton;
            ButtonInfoList.Add(info);

            // Unlike the stretch entry, this BindingAction wraps the call in a lambda that passes
            // the button along. UpdatePlayListStyleButton therefore redraws that exact button
            // instead of looking it up on the bar.
            info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_PlayListStyle,
                ButtonText = Utility.GetResourcesString("PlayListStyleName"),
                UserAction = (btn) => { OnUserChangePlayListStyle(btn, new RoutedEventArgs()); },
                BindingAction = (btn) => { UpdatePlayListStyleButton(btn); },
                ImageData =
                {
                    NormalImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_sequence_default.png", UriKind.Relative)),
                    PressedImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_sequence_hl.png", UriKind.Relative))
                },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexPlaySequenceDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexPlaySequenceDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexPlaySequenceDataIcon"] as string
                }
            };
            ButtonInfoList.Add(info);

            // This entry sets only path data and no bitmap images, and it routes to
            // OnUserShareCapture with the tapped button as sender.
            info = new CustomButtonInfo
            {
                ButtonType = PlayerButtonType.Button_Capture,
                ButtonText = Utility.GetResourcesString("ShareScreen"),
                UserAction = (btn) => { OnUserShareCapture(btn, new RoutedEventArgs()); },
                PathData = 
                {
                    Normal = Application.Current.Resources["ElravexPlayCaptureDataNormal"] as string,
                    Pressed = Application.Current.Resources["ElravexPlayCaptureDataPressed"] as string,
                    Icon = Application.Current.Resources["ElravexPlayCaptureDataIcon"] as string
                }
            };
            ButtonInfoList.Add(info);
           
            // sort buttons by order
            SortButtonOrder();

            // delay for update bottom bar after loaded
            Bottombar.Loaded += (s, e) => { UpdateBottomBar(); };
        }

        /// <summary>
        /// The saved order is a comma list of `PlayerButtonType` names, for example
        /// "Button_Next,Button_Lock". Each name is moved to its list index in turn. Empty names,
        /// unknown names and names of buttons not in the list leave that slot as it is. At most
        /// `ButtonInfoList.Count` entries are applied.
        /// </summary>
        private void SortButtonOrder()
        {
            // A null list can only occur if this runs before InitCustomButtonService has created
            // it. In that case there is nothing to reorder.
            if (ButtonInfoList == null)
            {
                return;
            }

            string setting = AppSetting.Instance.CustomButtonOrder;
            // With no saved order, the Add order from InitCustomButtonService stays as the
            // default.
            if (string.IsNullOrEmpty(setting))
            {
                return;
            }

            // sort button name list
            string[] buttonSequence = setting.Split(new char[] { ',' });
            // A saved list longer than the button list is cut to the list's length, so extra names
            // are ignored. For example, ten names against eight buttons apply only the first
            // eight.
            int count = Math.Min(buttonSequence.Length, ButtonInfoList.Count);
            for (int iIndex = 0; iIndex < count; ++iIndex)
            {
                try
                {
                    string sequence = buttonSequence[iIndex];
                    // An empty name comes from adjacent commas such as "Button_Next,,Button_Lock".
                    // That slot keeps whatever button currently sits there.
                    if (string.IsNullOrEmpty(sequence))
                    {
                        continue;
                    }

                    PlayerButtonType type;
                    // Enum.TryParse matches names case-sensitively here, and it also accepts a
                    // numeric string, which then matches a button whose type has that value.
                    if (Enum.TryParse<PlayerButtonType>(sequence, out type))
                    {

                        // `SingleOrDefault` throws if two entries share a type. The catch below
                        // skips such an entry instead of stopping the whole sort.
                        var buttonInfo = ButtonInfoList.SingleOrDefault(s => s.ButtonType == type);
                        if (buttonInfo != null)
                        {
                            var oldIndex = ButtonInfoList.IndexOf(buttonInfo);
                            // Example with the default list fast backward, fast forward, next,
                            // lock and the setting "Button_Next,Button_Lock". At index 0, next
                            // moves from 2 to 0, giving next, fast backward, fast forward, lock.
                            // At index 1, lock moves from 3 to 1, giving next, lock, fast
                            // backward, fast forward.
                            ButtonInfoList.Move(oldIndex, iIndex);
                        }
                    }
                }
                catch (Exception)
                {
                    // skip
                }
            }
        }

        /// <summary>
        /// Only the first `CustomButtonCount` buttons are saved, because those are the ones the bar
        /// shows. The rest keep their default order on the next load. If the count is larger than
        /// the list, nothing is saved.
        /// </summary>
        private void SaveButtonOrder()
        {
            if (ButtonInfoList == null)
            {
                return;
            }

            // A count larger than the list would index past its end in the loop below, so the
            // method returns before building anything.
            if (CustomButtonCount > ButtonInfoList.Count)
            {
                return;
            }

            StringBuilder orderBuilder = new StringBuilder();
            try
            {
                for (int iIndex = 0; iIndex < CustomButtonCount; ++iIndex)
                {
                    // Names are written with the enum's ToString, the same form that Enum.TryParse
                    // reads back in SortButtonOrder.
                    orderBuilder.Append(ButtonInfoList[iIndex].ButtonType.ToString());
                    // The comma goes between names only. Four buttons give
                    // "Button_Next,Button_Lock,Button_FastBackward,Button_FastForward" with no
                    // trailing comma.
                    if (iIndex != CustomButtonCount - 1)
                    {
                        orderBuilder.Append(",");
                    }
                }

                // The string is stored in AppSetting and read back by SortButtonOrder when a new
                // page builds its buttons.
                AppSetting.Instance.CustomButtonOrder = orderBuilder.ToString();
            }
            finally
            {
                orderBuilder.Clear();
            }
        }

        /// <summary>
        /// Called when the bar loads and again after the custom-button menu closes, so that the bar
        /// rebuilds from the current order of ButtonInfoList.
        /// </summary>
        private void UpdateBottomBar()
        {
            Bottombar.UpdateCustomButton(ButtonInfoList);
        }

        /// <summary>
        /// With no button given, the play-style button is looked up on the bar. Both image and path
        /// buttons are handled, because the bar may build either kind from the same info.
        /// </summary>
        private void UpdatePlayListStyleButton(CustomButton button = null)
        {
            // SingleOrDefault gives null if the bar has no such button, and then neither cast
            // below matches and nothing changes. Two play-style buttons on the bar would make it
            // throw.
            CustomButton updateBtn = button ?? Bottombar.CustomButtons.SingleOrDefault(t => t.ButtonInfo.ButtonType == PlayerButtonType.Button_PlayListStyle);
            CustomButton foundButton = updateBtn;
            ImageButton imgButton = foundButton as ImageButton;
            if (imgButton != null)
            {
                ImageSource imgNormal = null;
                ImageSource imgPressed = null;
                // Each of the five playlist styles maps to its own pair of normal and pressed
                // bitmaps. A style not listed leaves both sources null, which clears the button's
                // images.
                if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Sequence)
                {
                    imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_sequence_default.png", UriKind.Relative));
                    imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_sequence_hl.png", UriKind.Relative));
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Circle)
                {
                    imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_cycle_default.png", UriKind.Relative));
                    imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_cycle_hl.png", UriKind.Relative));
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Repeat)
                {
                    imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_repeat_default.png", UriKind.Relative));
                    imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_repeat_hl.png", UriKind.Relative));
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Random)
                {
                    imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_random_default.png", UriKind.Relative));
                    imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_random_hl.png", UriKind.Relative));
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Single)
                {
                    engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Single;
                    imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_single_default.png", UriKind.Relative));
                    imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_style_single_hl.png", UriKind.Relative));
                }
                
                // New sources are assigned even when they equal the old ones. UpdateLayout makes
                // the button draw them right away.
                imgButton.NormalImageSource = imgNormal;
                imgButton.PressedImageSource = imgPressed;
                imgButton.UpdateLayout();
            }

            // This is a separate check rather than an else, so the same lookup also serves bars
            // that build path buttons.
            var pathButton = foundButton as PathButton;
            if (pathButton != null)
            {
                var newNormal = (string)null;
                var newPre = (string)null;
                if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Sequence)
                {
                    // The resource keys do not all follow the style names: Circle uses the "Cycle"
                    // keys and Random uses the "Shuffle" keys.
                    newNormal = Application.Current.Resources["ElravexPlaySequenceDataNormal"] as string;
                    newPre = Application.Current.Resources["ElravexPlaySequenceDataPressed"] as string;
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Circle)
                {
                    newNormal = Application.Current.Resources["ElravexPlayCycleDataNormal"] as string;
                    newPre = Application.Current.Resources["ElravexPlayCycleDataPressed"] as string;
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Repeat)
                {
                    newNormal = Application.Current.Resources["ElravexPlayRepeatDataNormal"] as string;
                    newPre = Application.Current.Resources["ElravexPlayRepeatDataPressed"] as string;
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Random)
                {
                    newNormal = Application.Current.Resources["ElravexShuffleDataNormal"] as string;
                    newPre = Application.Current.Resources["ElravexShuffleDataPressed"] as string;
                }
                else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Single)
                {
                    engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Single;
                    newNormal = Application.Current.Resources["ElravexPlaySingleDataNormal"] as string;
                    newPre = Application.Current.Resources["ElravexPlaySingleDataPressed"] as string;
                }
                
                pathButton.NormalData = newNormal;
                pathButton.PressedData = newPre;
                // UpdateBinding makes the path button pick up the new NormalData and PressedData
                // strings.
                pathButton.UpdateBinding();
            }
        }

        /// <summary>
        /// The icon shows the current stretch mode. With no engine, the button is left unchanged.
        /// </summary>
        private void UpdateStretchButton(CustomButton button = null)
        {
            // Found the same way as the play-style button. When called from OnUserStrech, no
            // button is given, so the bar is searched.
            CustomButton destButton = button ?? Bottombar.CustomButtons.SingleOrDefault(t => t.ButtonInfo.ButtonType == PlayerButtonType.Button_Strech);
            if (engineMgr != null && engineMgr.Current != null)
            {
                var stretch = engineMgr.Current.Stretch;
                CustomButton foundButton = destButton;
                var imgButton = foundButton as ImageButton;
                if (imgButton != null)
                {
                    ImageSource imgNormal = null;
                    ImageSource imgPressed = null;
                    // Only the three modes that OnUserStrech cycles through have icons. Any other
                    // Stretch value falls through and clears both images.
                    switch (stretch)
                    {
                        case Media.Stretch.None:
                            imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_extrude.png", UriKind.Relative));
                            imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_extrude_hl.png", UriKind.Relative));
                            break;
                        case Media.Stretch.Uniform:
                            imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fullscale.png", UriKind.Relative));
                            imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fullscale_hl.png", UriKind.Relative));
                            break;
                        case Media.Stretch.UniformToFill:
                            imgNormal = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/btn_fullscreen.png", UriKind.Relative));
                            imgPressed = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Asserts/bbtn_fullscreen_hl.png", UriKind.Relative));
                            break;
                    }
                    imgButton.NormalImageSource = imgNormal;
                    imgButton.PressedImageSource = imgPressed;
                    imgButton.UpdateLayout();
                    // An image button has been handled, so the path-button branch is skipped.
                    return;
                }

                var pathButton = foundButton as PathButton;
                if (pathButton != null)
                {
                    var newNormal = (string)null;
                    var newPre = (string)null;
                    switch (stretch)
                    {
                        case Media.Stretch.None:
                            // The path resource keys match the bitmap choices above: None uses the
                            // extrude pair, Uniform the fullscale pair and UniformToFill the
                            // fullscreen pair.
                            newNormal = Application.Current.Resources["ElravexExtrudeDataNormal"] as string;
                            newPre = Application.Current.Resources["ElravexExtrudeDataPressed"] as string;
                            break;
                        case Media.Stretch.Uniform:
                            newNormal = Application.Current.Resources["ElravexFullscaleDataNormal"] as string;
                            newPre = Application.Current.Resources["ElravexFullscaleDataPressed"] as string;
                            break;
                        case Media.Stretch.UniformToFill:
                            newNormal = Application.Current.Resources["ElravexFullscreenDataNormal"] as string;
                            newPre = Application.Current.Resources["ElravexFullscreenDataPressed"] as string;
                            break;
                    }
                    pathButton.NormalData = newNormal;
                    pathButton.PressedData = newPre;
                    pathButton.UpdateBinding();
                }
            }
        }

        #endregion

        #region menu services

        /// <summary>
        /// Created once in the constructor, with the page passed in as its host. Its identifiers
        /// reach the page through onMenuAction and GetMenuDataContextById.
        /// </summary>
        public PlayerMenuService MenuService { get; private set; }

        private void InitMenuService()
        {
            MenuService = new PlayerMenuService(this);
            // FirstMenuOpened pauses and records the state, MenuClosed resumes from that state,
            // and TopMenuClosed saves and reapplies the button order after the custom-button menu.
            MenuService.MenuOpened += MenuService_MenuOpened;
            MenuService.TopMenuClosed += MenuService_TopMenuClosed;
            MenuService.FirstMenuOpened += MenuService_FirstMenuOpened;
            MenuService.MenuClosed += MenuService_MenuClosed;
        }

        #endregion

        #region count down for turn off player automaticlly

        /// <summary>
        /// Each of the three timer events is rewired through a weak listener. Any older listener is
        /// detached first, so repeated navigation does not call back into the page more than once.
        /// The timer start itself runs off the UI thread.
        /// </summary>
        private async void InitCountDown()
        {
            // count down feature
            if (_weakCountingEvent != null)
            {
                // Detach runs the OnDetachAction set when the listener was built, which removes
                // the handler from the CountDown event.
                _weakCountingEvent.Detach();
                _weakCountingEvent = null;
            }
            _weakCountingEvent = new WeakEventListener<SimpleMediaPlayerPage, object, RoutedEventArgs>(this);
            // The callback receives the page as its instance argument rather than capturing it, so
            // the lambda itself holds no reference to the page.
            _weakCountingEvent.OnEventAction = (instance, source, eventArgs) => instance.OnCountingDown(source, eventArgs);
            _weakCountingEvent.OnDetachAction = (_weakListener) => CountDown.Instance.CountingDown -= _weakListener.OnEvent;
            // Handlers are attached before the timer is started below, so the first events the
            // timer raises find them in place.
            CountDown.Instance.CountingDown += _weakCountingEvent.OnEvent;

            if (_weakCountCancelEvent != null)
            {
                _weakCountCancelEvent.Detach();
                _weakCountCancelEvent = null;
            }
            _weakCountCancelEvent = new WeakEventListener<SimpleMediaPlayerPage, object, RoutedEventArgs>(this);
            _weakCountCancelEvent.OnEventAction = (instance, source, eventArgs) => instance.OnCountingCancel(source, eventArgs);
            _weakCountCancelEvent.OnDetachAction = (_weakListener) => CountDown.Instance.Cancel -= _weakListener.OnEvent;
            CountDown.Instance.Cancel += _weakCountCancelEvent.OnEvent;

            if (_weakCountHitEvent != null)
            {
                _weakCountHitEvent.Detach();
                _weakCountHitEvent = null;
            }
            _weakCountHitEvent = new WeakEventListener<SimpleMediaPlayerPage, object, RoutedEventArgs>(this);
            _weakCountHitEvent.OnEventAction = (instance, source, eventArgs) => { instance.OnCountingHit(source, eventArgs); };
            _weakCountHitEvent.OnDetachAction = (_weakListener) => CountDown.Instance.Hit -= _weakListener.OnEvent;
            CountDown.Instance.Hit += _weakCountHitEvent.OnEvent;
            // The method is async void, so OnNavigatedTo goes on without waiting for the timer to
            // start. Start itself runs on a pool thread.
            await Task.Run(() =>
                             {
                                 CountDown.Instance.Start();
                             });
        }

        /// <summary>
        /// A fired timer closes the player by going back. When there is no page to go back to, it
        /// just stops the engine. All timer callbacks are posted to the dispatcher because the
        /// timer may raise them on another thread.
        /// </summary>
        private void OnCountingHit(object source, RoutedEventArgs eventArgs)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The tip is cleared before leaving, so the remaining time does not stay on screen
                // if the page is kept.
                AutoCloseTimerTips.Text = string.Empty;
                
                if (NavigationService.CanGoBack)
                {
                    // Going back raises OnNavigatedFrom, which closes the engine through
                    // TryCloseEngine.
                    NavigationService.GoBack();
                }
                else
                {
                    if (engineMgr != null && engineMgr.Current != null)
                    {
                        engineMgr.Current.stop();
                    }
                }
            });
        }

        private void OnCountingCancel(object source, RoutedEventArgs eventArgs)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Cancelling only clears the remaining-time tip. Playback is not touched.
                AutoCloseTimerTips.Text = string.Empty;
            });
        }

        private void OnCountingDown(object source, RoutedEventArgs eventArgs)
        {
            Dispatcher.BeginInvoke(() =>
                                       {
                                           // The remaining time is the hit time minus now, for
                                           // example 1:30:00 minus 1:05:20 gives 00:24:40. The
                                           // `\:` escapes are needed because TimeSpan custom
                                           // formats treat a bare colon as invalid.
                                           var time = CountDown.Instance.HitTime.Subtract(DateTime.Now);
                                           // The custom "hh" format shows the hours part without
                                           // days and without a sign. A remainder of 25 hours
                                           // reads 01:00:00, and a time already past the hit time
                                           // shows its size without a minus.
                                           string str = string.Format("{0}",
                                                                           time.ToString("hh\\:mm\\:ss"));

                                           AutoCloseTimerTips.Text = str;
                                       });
        }


        #endregion

        private void MenuService_MenuClosed(object sender, PlayerMenuActionEventArgs e)
        {
            Log.Instance.WriteLog("--- all menu closed.");
            // Resuming is tied to the state recorded at first open. A player that was paused
            // before the menu stays paused after all menus close.
            if (_lastStateBeforOpenMenu == PlayerState.Playing
                && engineMgr != null && engineMgr.Current != null)
            {
                engineMgr.Current.play();
            }
        }

        private void MenuService_TopMenuClosed(object sender, PlayerMenuActionEventArgs e)
        {
            Log.Instance.WriteLog("--- onTopMenuClosed.");
            // Only the custom-button menu does work here. The main menu and other menus close with
            // no page-side action.
            var menuId = e.Menu.MenuId;
            switch (menuId)
            {
                case MenuIdentify.Menu_Id_Main:
                    break;
                case MenuIdentify.Menu_Id_CustomButton:
                    // The order is saved and the bar rebuilt after the custom-button menu closes.
                    // This is posted so that any reordering the menu made to `ButtonInfoList` has
                    // finished first.
                    Dispatcher.BeginInvoke(() =>
                       {
                           SaveButtonOrder();
                           UpdateBottomBar();
                       });
                    break;
                default:
                    break;
            }
        }

        private void MenuService_MenuOpened(object sender, PlayerMenuActionEventArgs e)
        {
            Log.Instance.WriteLog("--- onMenuOpned. {0}", e.Menu.MenuId);            
        }

        /// <summary>
        /// Only the first top-level menu (no Owner) records the player state and pauses.
        /// `MenuService_MenuClosed` resumes playback only if the state recorded here was Playing.
        /// </summary>
        private void MenuService_FirstMenuOpened(object sender, PlayerMenuActionEventArgs e)
        {
            Log.Instance.WriteLog("--- onFirstMenuOpned. {0}", e.Menu.MenuId);

            // A menu that has an Owner was opened from another menu. Skipping it keeps a submenu
            // from overwriting the state recorded when the top menu opened.
            if (engineMgr != null && engineMgr.Current != null &&
                e.Menu.Owner == null)
            {
                // The state is recorded even when it is not Playing, so that
                // MenuService_MenuClosed knows not to start playback afterward.
                _lastStateBeforOpenMenu = engineMgr.Current.CurrentState;
                if (_lastStateBeforOpenMenu == PlayerState.Playing)
                {
                    engineMgr.Current.pause();
                }
            }
        }

        /// <summary>
        /// Sends a menu button's type to the matching page handler. Types not listed are ignored.
        /// </summary>
        public void onMenuAction(object sender, PlayerMenuActionEventArgs args)
        {
            Log.Instance.WriteLog("--- onMenuAction.");
            var type = args.ButtonType;
            switch (type)
            {
                case PlayerButtonType.Menu_ChangeAudioTrack:
                    OnUserChangedAudiotrack(sender, args);
                    break;
                // The style is not changed here. Only the button is redrawn from the playlist's
                // current style.
                case PlayerButtonType.Menu_ChangePlaySytle:
                    UpdatePlayListStyleButton();
                    break;
                case PlayerButtonType.Menu_ChangeSubTitle:
                    OnUserChangedSubTitle(sender, args);
                    break;
                case PlayerButtonType.Menu_ChangeInnerSubTitle:
                    OnUserChangedInnerSubTitle(sender, args);
                    break;
                case PlayerButtonType.Menu_PlayCurrent:
                    OnUserPlayCurrent(sender, args);
                    break;
                case PlayerButtonType.Button_ShowMainMenu:
                    OnUserShowMainMenu(sender, args);
                    break;
                case PlayerButtonType.Menu_Show_CustomButton:
                    OnUserShowCustomButton(sender, args);
                    break;
                case PlayerButtonType.Menu_Show_PlayList:
                    OnUserShowPlayList(sender, args);
                    break;
                case PlayerButtonType.Menu_show_Audiotrack:
                    OnUserShowAudiotrack(sender, args);
                    break;
                case PlayerButtonType.Menu_Show_PlayListStyle:
                    OnUserShowPlayListStyle(sender, args);
                    break;
                case PlayerButtonType.Menu_show_Subtitle:
                    OnUserShowSubTitle(sender, args);
                    break;
                case PlayerButtonType.Menu_Show_PlaybackRate:
                    OnUserShowPlaybackRate(sender, args);
                    break;
                case PlayerButtonType.Menu_Share_Capture:
                    OnUserShareCapture(sender, args);
                    break;
                // All menus are closed before the item switch, for next and previous alike.
                case PlayerButtonType.Button_Next:
                    this.MenuService.CloseAllMenu();
                    OnUserPlayNext(sender, args);
                    break;
                case PlayerButtonType.Button_Preview:
                    this.MenuService.CloseAllMenu();
                    OnUserPlayPreview(sender, args);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Gives each menu its data. The custom-button menu edits ButtonInfoList directly, the
        /// playlist, style and subtitle menus share the current playlist, the audio track menu gets
        /// the manager's TrackInfo, and the main and rate menus get the engine.
        /// </summary>
        public object GetMenuDataContextById(MenuIdentify id)
        {
            Log.Instance.WriteLog("--- GetMenuDataContextById.");
            object dataContext = null;
            switch (id)
            {
                case MenuIdentify.Menu_Id_CustomButton:
                    dataContext = ButtonInfoList;
                    break;
                case MenuIdentify.Menu_Id_PlayList:
                case MenuIdentify.Menu_Id_PlayListStyle:
                case MenuIdentify.Menu_Id_Subtitle:
                    dataContext = engineMgr.CurrentPlayList;
                    break;
                case MenuIdentify.Menu_Id_AudioTrack:
                    dataContext = engineMgr.TrackInfo;
                    break;
                case MenuIdentify.Menu_Id_Main:
                case MenuIdentify.Menu_Id_PlayBackRate:
                    dataContext = engineMgr.Current;
                    break;
                default:
                    // Unknown ids get the page's DataContext, which is the current engine after
                    // initializeEngine or null after TryCloseEngine.
                    dataContext = DataContext;
                    break;
            }
            return dataContext;
        }

        /// <summary>
        /// The listener is weak, so the static network event does not keep the page alive. The
        /// previous listener is detached first, so navigating to the page again does not subscribe
        /// twice.
        /// </summary>
        private void StartNetworkMonitor()
        {
            StopNetworkMonitor();
            // The flags start from the live connection state at the time the page is shown. Later
            // only the notification handler changes them.
            _isWifiConnected = Reachability.IsWifiConnect();
            _isCellularConnected = Reachability.IsCellularConnect();
            _weakNetworkListener = new WeakEventListener<SimpleMediaPlayerPage, object, NetworkNotificationEventArgs>(this);
            _weakNetworkListener.OnEventAction =
                (instance, source, eventArgs) => instance.NetworkAvailabilityChanged(source, eventArgs);
            _weakNetworkListener.OnDetachAction =
                (weakEventListener) =>
                DeviceNetworkInformation.NetworkAvailabilityChanged -= weakEventListener.OnEvent;
            DeviceNetworkInformation.NetworkAvailabilityChanged += _weakNetworkListener.OnEvent;
        }

        private void StopNetworkMonitor()
        {
            if (_weakNetworkListener != null)
            {
                _weakNetworkListener.Detach();
                _weakNetworkListener = null;
            }
        }

        /// <summary>
        /// Logs every notification and updates the connection flags. If the result is Wi-Fi down
        /// with cellular up, it posts a check to the UI thread that may pause a network stream and
        /// show a one-at-a-time alert.
        /// </summary>
        private void NetworkAvailabilityChanged(object source, NetworkNotificationEventArgs e)
        {
            string typeChanged;
            switch (e.NotificationType)
            {
                // A connection notification of any kind leaves both flags unchanged.
                case NetworkNotificationType.InterfaceConnected:
                    typeChanged = "Connected to ";
                    break;

                // Only Wi-Fi loss and cellular updates change these flags. A reconnect of Wi-Fi
                // never sets `_isWifiConnected` back to true within this listener's lifetime, only
                // `StartNetworkMonitor` reads it fresh.
                case NetworkNotificationType.InterfaceDisconnected:
                    typeChanged = "Disconnected from ";
                    if (e.NetworkInterface.InterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    {
                        _isWifiConnected = false;
                    }
                    break;

                case NetworkNotificationType.CharacteristicUpdate:
                    typeChanged = "Characteristics changed for ";
                    // Either cellular interface type, CDMA or GSM, counts as a cellular
                    // connection.
                    if (e.NetworkInterface.InterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.MobileBroadbandCdma || e.NetworkInterface.InterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.MobileBroadbandGsm)
                    {
                        _isCellularConnected = true;
                    }
                    break;

                default:
                    typeChanged = "Unknown change with ";
                    break;
            }

            var log = string.Format("---- SimpleMediaPlayerPage recive netowrk changed: {0} {1} ({2}) ",
                typeChanged, e.NetworkInterface.InterfaceName, e.NetworkInterface.InterfaceType);
            Log.Instance.WriteLog(log);
            // The checks run on the UI thread. The alert only applies when Wi-Fi is down, cellular
            // is up, the current source is a URL, and the player is Playing or Opened.
            this.Dispatcher.BeginInvoke(() =>
            {
                // The flags are read when the posted work runs, not when the notification arrived,
                // so a later notification can change them in between.
                if (!_isWifiConnected && _isCellularConnected)
                {
                    if (engineMgr == null
                        || engineMgr.Current == null
                        || engineMgr.Current.CurrentMediaSource == null
                        || engineMgr.Current.CurrentMediaSource.Source == null)
                    {
                        return;
                    }

                    var mediaUri = engineMgr.Current.CurrentMediaSource.Source;
                    // Sources whose string form Utility.IsURL rejects are not checked, so cellular
                    // alerts apply only to URL sources.
                    if (!Utility.IsURL(mediaUri.ToString()))
                    {
                        return;
                    }

                    var state = engineMgr.Current.CurrentState;
                    if (state != PlayerState.Playing && state != PlayerState.Opened)
                    {
                        return;
                    }
                    // `_isChecking` keeps repeated network notifications from stacking dialogs. It
                    // is cleared only when the dialog shown is dismissed.
                    if (_isChecking)
                    {
                        return;
                    }
                    _isChecking = true;

                    var restrict = AppSetting.Instance.IsRestrictWebWhenNoWifi;
                    // Only a playing engine is paused. An engine in the Opened state is left as it
                    // is while the alert is shown.
                    if (state == PlayerState.Playing)
                    {
                        engineMgr.Current.pause();
                    }
                    // When web use is restricted without Wi-Fi, dismissing the alert leaves the
                    // page, or stops the engine if there is no page to go back to. Otherwise the
                    // alert only warns, and playback stays paused.
                    if (restrict)
                    {
                        var msg = new CustomMessageBox
                                                     {
                                                         Title = Utility.GetResourcesString("AppToast"),
                                                         Message = Utility.GetResourcesString("NetworkAlertWWANOff"),
                                                         RightButtonContent = Utility.GetResourcesString("YesName"),
                                                         IsFullScreen = false
                                                     };
                        // Dismissed fires however the alert is closed, not only through its
                        // button, so either way the page is left or the engine stopped.
                        msg.Dismissed += (s, ev) =>
                        {
                           if (NavigationService.CanGoBack)
                           {
                               NavigationService.GoBack();
                           }
                           else
                           {
                               engineMgr.Current.stop();
                            }
                            _isChecking = false;
                        };
                        msg.Show();
                        Log.Instance.WriteLog("-- player CheckNetworkState restrict.");
                    }
                    else
                    {
                        var msg = new CustomMessageBox
                                                     {
                                                         Title = Utility.GetResourcesString("AppToast"),
                                                         Message = Utility.GetResourcesString("NetworkAlertWWANOn"),
                                                         RightButtonContent = Utility.GetResourcesString("YesName"),
                                                         IsFullScreen = false
                                                     };
                        msg.Dismissed += (s, ev) =>
                                             {
                                                 _isChecking = false;
                                             };
                        msg.Show();

                        Log.Instance.WriteLog("-- player CheckNetworkState no restrict.");
                    }
                }
            });
        }

        #region user interactive

        private void OnUserPlayNext(object sender, RoutedEventArgs args)
        {
            // if pop up url panel is open, Do not switch to next media
            if (CustomMessageBox.IsShown)
            {
                return;
            }

            try
            {
                // The subtitle shown for the old item is cleared before the switch.
                SubContainer.ClearSub();
                if (engineMgr != null)
                {
                    // The list-button paths use PlayListNext, while Next_Tap further below uses
                    // PlayNext.
                    engineMgr.PlayListNext();
                }
            }
            catch (Exception ex)
            {
                // An exception from the switch is only logged, so a failed switch does not reach
                // the caller.
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Plays the current playlist item again. OnUserChangedSubTitle uses this to apply a new
        /// subtitle, and the capture dialog uses it after switching to software decoding.
        /// </summary>
        private void OnUserPlayCurrent(object sender, RoutedEventArgs args)
        {
            try
            {
                SubContainer.ClearSub();
                if (engineMgr != null)
                {
                    engineMgr.PlayCurrent();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Same guard and flow as OnUserPlayNext, but moves to the previous item through
        /// PlayListPreview.
        /// </summary>
        private void OnUserPlayPreview(object sender, RoutedEventArgs args)
        {
            // if pop up url panel is open, Do not switch to next media
            if (CustomMessageBox.IsShown)
            {
                return;
            }

            try
            {
                SubContainer.ClearSub();
                if (engineMgr != null)
                {
                    engineMgr.PlayListPreview();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Online sources can only be started here, never paused.
        /// </summary>
        private void OnUserPlay(object sender, RoutedEventArgs args)
        {
            if (engineMgr.Current != null)
            {
                // Every state in this list starts playback. Paused is included here, so this path
                // also resumes a paused player.
                if (engineMgr.Current.CurrentState == PlayerState.Stopped
                    || engineMgr.Current.CurrentState == PlayerState.Paused
                    || engineMgr.Current.CurrentState == PlayerState.Opened
                    || engineMgr.Current.CurrentState == PlayerState.Init)
                {
                    engineMgr.Current.play();
                }
                else if (engineMgr.Current.CurrentState == PlayerState.Playing
                    && engineMgr.Current.CurrentMediaSource.SourceSubType != MediaSourceSubType.Online)
                {
                    engineMgr.Current.pause();
                }
            }
        }

        private void OnUserBackward(object sender, RoutedEventArgs e)
        {
            if (engineMgr == null
                || engineMgr.Current == null
                || engineMgr.Current.CurrentMediaSource == null)
            {
                return;
            }

            // Online sources do not support stepping backward or forward, so these taps do nothing
            // for them.
            if (engineMgr.Current.CurrentMediaSource.SourceSubType == MediaSourceSubType.Online)
            {
                return;
            }

            try
            {
                // Each step relies on the engine: backward moves by the engine's own step size.
                if (engineMgr.Current != null)
                {
                    engineMgr.Current.backward();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        private void OnUserForward(object sender, RoutedEventArgs e)
        {
            if (engineMgr == null
                || engineMgr.Current == null
                || engineMgr.Current.CurrentMediaSource == null)
            {
                return;
            }

            if (engineMgr.Current.CurrentMediaSource.SourceSubType == MediaSourceSubType.Online)
            {
                return;
            }

            try
            {
                if (engineMgr.Current != null)
                {
                    engineMgr.Current.forward();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Sets the same screen state as Lock_Tap. OnUserUnlock and Unlock_Tap set Unlocked again.
        /// </summary>
        private void OnUserLock(object sender, RoutedEventArgs e)
        {
            ControlPanel.ScreenState = ScreenState.Locked;
        }

        private void OnUserUnlock(object sender, RoutedEventArgs e)
        {
            ControlPanel.ScreenState = ScreenState.Unlocked;
        }

        /// <summary>
        /// Each tap moves through Uniform, then UniformToFill, then None, and back to Uniform. A
        /// stretch value outside these three is left unchanged.
        /// </summary>
        private void OnUserStrech(object sender, RoutedEventArgs e)
        {
            if (engineMgr == null || engineMgr.Current == null)
            {
                return;
            }

            // Example: a first tap from Uniform gives UniformToFill, a second gives None, a third
            // gives Uniform again.
            if (engineMgr.Current.Stretch == Media.Stretch.Uniform)
            {
                engineMgr.Current.Stretch = Media.Stretch.UniformToFill;
            }
            else if (engineMgr.Current.Stretch == Media.Stretch.UniformToFill)
            {
                engineMgr.Current.Stretch = Media.Stretch.None;
            }
            else if (engineMgr.Current.Stretch == Media.Stretch.None)
            {
                engineMgr.Current.Stretch = Media.Stretch.Uniform;
            }

            // Called without a button, so the bar is searched for the stretch button to redraw.
            UpdateStretchButton();
        }

        /// <summary>
        /// Each tap moves through Single, Sequence, Circle, Repeat, Random and back to Single, and
        /// shows the name of the new mode.
        /// </summary>
        private void OnUserChangePlayListStyle(object sender, RoutedEventArgs e)
        {
            if (engineMgr == null || engineMgr.CurrentPlayList == null)
            {
                return;
            }

            var tips = string.Empty;
            // Example: from Repeat, one tap sets Random and shows the tip text from
            // "PlayliststyleRandom".
            if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Single)
            {
                engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Sequence;
                tips = Utility.GetResourcesString("PlayliststyleSequence");
            }
            else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Sequence)
            {
                engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Circle;
                tips = Utility.GetResourcesString("PlayliststyleCircle");
            }
            else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Circle)
            {
                engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Repeat;
                tips = Utility.GetResourcesString("PlayliststyleRepeat");
            }
            else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Repeat)
            {
                engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Random;
                tips = Utility.GetResourcesString("PlayliststyleRandom");
            }
            else if (engineMgr.CurrentPlayList.CurrentStyle == PlayListStyle.Random)
            {
                engineMgr.CurrentPlayList.CurrentStyle = PlayListStyle.Single;
                tips = Utility.GetResourcesString("PlayliststyleSingle");
            }

            // The button is redrawn before the toast, so the icon already shows the new style when
            // the message appears.
            UpdatePlayListStyleButton();
            // The name of the new mode fills the {0} slot of the "PlayModeChangedMessage"
            // resource. A style outside the five leaves it empty.
            ShowToast(string.Format(Utility.GetResourcesString("PlayModeChangedMessage"), tips));
        }

        private void OnUserChangedSubTitle(object sender, RoutedEventArgs e)
        {
            if (engineMgr != null &&
                engineMgr.Current != null &&
                engineMgr.Current.CurrentMediaSource != null)
            {
                // A null or empty Sub means no external subtitle is chosen, and the toast says so.
                string subtitle = engineMgr.Current.CurrentMediaSource.Sub;
                if (string.IsNullOrEmpty(subtitle))
                {
                    ShowToast(Utility.GetResourcesString("SubtitleChangedToNo"));
                }
                else
                {
                    ShowToast(string.Format(Utility.GetResourcesString("SubtitleChangedMessage"), subtitle));
                }

                // The current item is played again so that the engine loads the chosen subtitle.
                // This happens in both the subtitle and no-subtitle cases.
                OnUserPlayCurrent(sender, e);
            }
        }

        private void OnUserChangedInnerSubTitle(object sender, RoutedEventArgs e)
        {
            if (engineMgr != null &&
                engineMgr.Current != null &&
                engineMgr.Current.CurrentMediaSource != null)
            {
                // Embedded subtitles are switched on the running engine with no reload. The toast
                // names the track's Title.
                engineMgr.Current.SetInerSub(engineMgr.Current.CurrentMediaSource.InnerSub);
                ShowToast(string.Format(Utility.GetResourcesString("SubtitleChangedMessage"), engineMgr.Current.CurrentMediaSource.InnerSub.CurrentTrack.Title));
            }
        }

        private void OnUserChangedAudiotrack(object sender, RoutedEventArgs e)
        {
            // Needs both a track list and an engine. CurrentMediaSource is used below without its
            // own null check.
            if (engineMgr.TrackInfo != null &&
                engineMgr.Current != null)
            {
                engineMgr.Current.setAudioTrack(engineMgr.TrackInfo);
                // The chosen track info is stored on the source as JSON in AudioTrackInfo,
                // alongside applying it to the engine.
                string strTrackInfo = JsonSerializerExtension.SerializeToJsonString(engineMgr.TrackInfo);
                engineMgr.Current.CurrentMediaSource.AudioTrackInfo = strTrackInfo;

                // The toast names the language of the track that TrackInfo now marks as current.
                ShowToast(string.Format(Utility.GetResourcesString("AudioTrackChangedMessage"), engineMgr.TrackInfo.Current.Language));
            }
        }

        /// <summary>
        /// Three paths. Hardware decoding of video offers a switch to software decoding. The
        /// software AV engine with video goes into capture mode. Music, or the background-audio
        /// engine, opens the share list without a screenshot.
        /// </summary>
        private void OnUserShareCapture(object sender, RoutedEventArgs e)
        {
            if (engineMgr == null
                || engineMgr.Current == null
                || engineMgr.Current.CurrentMediaSource == null)
            {
                return;
            }

            var engine = engineMgr.Current;

            // 硬件解码不支持截屏，可先切换至软件解码
            if (engine.CurrentMediaSource.Decoder == DecoderType.Hardware
                && engine.CurrentMediaSource.IsMusic == false)
            {
                CustomMessageBox messageBox = new CustomMessageBox
                {
                    Caption = Utility.GetResourcesString("SWDecoderNotSupportedName"),
                    Message = Utility.GetResourcesString("SWDecoderNotSupportedSwitchMsgName"),
                    RightButtonContent = Utility.GetResourcesString("SWDecoderNotSupportedSwitchYesName"),
                    LeftButtonContent = Utility.GetResourcesString("SWDecoderNotSupportedSwitchNoName"),
                    IsFullScreen = false
                };

                // With the right button, the source is switched to software decoding and the
                // current item reloaded. With either button, playback resumes if the engine was
                // playing when the dialog opened.
                messageBox.Dismissing +=
                    (s, eventArg) =>
                    {
                        if (eventArg.Result == CustomMessageBoxResult.RightButton)
                        {
                            engine.CurrentMediaSource.Decoder = DecoderType.Software;
                            OnUserPlayCurrent(sender, new RoutedEventArgs());
                        }
                        if (_lastStateBeforOpenMenu == PlayerState.Playing)
                        {
                            engineMgr.Current.play();
                        }
                    };
                // The state is recorded and the engine paused only after the handler is attached
                // and before the dialog shows. The handler reads this field when the dialog is
                // dismissed.
                _lastStateBeforOpenMenu = engineMgr.Current.CurrentState;
                if (_lastStateBeforOpenMenu == PlayerState.Playing)
                {
                    engineMgr.Current.pause();
                }
                messageBox.Show();
            }
            else if (engine is AVPlayerEngine
                    && engineMgr.Current.CurrentMediaSource.IsMusic == false)
            {
                // In the Captured state the capture panel takes over. OnBackKeyPress, the stop
                // handler and a return navigation each set the state back to Unlocked.
                ControlPanel.ScreenState = ScreenState.Captured;
            }
            else if (engine is BGAudioEngine || engine.CurrentMediaSource.IsMusic)
            {
                OpenShareList(false);
            }
        }

        private void OnUserCancelCapture(object sender, RoutedEventArgs e)
        {
            // Leaves capture mode without sharing by setting the screen back to Unlocked.
            ControlPanel.ScreenState = ScreenState.Unlocked;
        }

        private void OnUserCompleteCapture(object sender, RoutedEventArgs e)
        {
            if (engineMgr == null
                || engineMgr.Current == null
                || engineMgr.Current.CurrentMediaSource == null)
            {
                return;
            }

            // True marks that a screenshot was taken, so MenuItem_OnClick builds its share from
            // capturePanel.CaptureResult.
            OpenShareList(true);
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // Every share target needs a network, so the tap ends with a three-second toast when
            // there is none.
            if (!Reachability.IsRealNetworkConnect())
            {
                ShowToast(Utility.GetResourcesString("NetworkAlertNotConnected"), 3000);
                return;
            }

            MenuItem item = sender as MenuItem;
            if (item != null && PickShareContextMenu.Tag != null)
            {
                // The menu Tag holds whether a screenshot was taken. `OpenShareList` sets it just
                // before the menu opens.
                bool isScreenshotExists = (bool) PickShareContextMenu.Tag;
                // The item's Name chooses the share target below. The flag and name are read on
                // the UI thread before the background hop.
                string itemName = item.Name;
                // The work is queued on a pool thread and handed back to the UI dispatcher.
                // Navigation and capturePanel must be accessed on the UI thread.
                Task.Run(
                    () =>
                        {
                            // on main thread
                            IEnumerableExtension.Invoke(
                                Deployment.Current.Dispatcher, () =>
                                {
                                    switch (itemName)
                                    {
                                        // post to weibo
                                        case "ShareToSinaWeiboName":
                                            {
                                                Log.LogValue = "ShareToWeibo...";
                                                var engine = engineMgr.Current;
                                                if (!isScreenshotExists)
                                                {
                                                    // Without a screenshot the text is the prefix and
                                                    // caption, plus the referrer URL when the source is
                                                    // a MediaSource.
                                                    var shareMsg = Utility.GetResourcesString("WeiboShareMsgPrefix") +
                                                                   engine.CurrentMediaSource.Caption;
                                                    var mediaSource = engine.CurrentMediaSource as MediaSource;
                                                    if (mediaSource != null)
                                                    {
                                                        shareMsg = shareMsg + " " + mediaSource.ReferrerUrl;
                                                    }
                                                    ;
                                                    var thumbnail = engine.CurrentMediaSource.Thumbnail;
                                                    // The message is escaped so spaces, ampersands and
                                                    // other reserved characters in the caption or URL do
                                                    // not break the query string.
                                                    var queryString = string.Format("/Elravex.LanreLin;component/WeiboSharePage.xaml?text={0}",
                                                                                    System.Uri.EscapeDataString(shareMsg)
                                                        );
                                                    var uri = new Uri(queryString, UriKind.Relative);
                                                    NavigationService.Navigate(uri);
                                                }
                                                else
                                                {
                                                    var captureResult = capturePanel.CaptureResult;
                                                    var shareMsg = Utility.GetResourcesString("WeiboShareMsgPrefix") +
                                                                   engine.CurrentMediaSource.Caption;
                                                    var mediaSource = engine.CurrentMediaSource;
                                                    // An online source shares a link built from the
                                                    // online config string "SHARE_BROADCAST", with the
                                                    // URL-encoded caption filling its {0}. Other sources
                                                    // use their referrer URL.
                                                    if (mediaSource.SourceSubType == MediaSourceSubType.Online)
                                                    {
                                                        var descFmt = AppSetting.Instance.getOnlineConfig<string>("SHARE_BROADCAST", "http://share.example/j.html?p={0} http://link.example/s");
                                                        shareMsg = shareMsg + " " +
                                                                   string.Format(descFmt, System.Net.HttpUtility.UrlEncode(mediaSource.Caption));
                                                    }
                                                    else
                                                    {
                                                        shareMsg = shareMsg + " " + mediaSource.ReferrerUrl;
                                                    }
                                                    ;
                                                    // Both the text and the screenshot path are escaped,
                                                    // so the share page receives them as separate query
                                                    // values.
                                                    var queryString = string.Format("/Elravex.LanreLin;component/WeiboSharePage.xaml?text={0}&image={1}",
                                                                                    Uri.EscapeDataString(shareMsg),
                                                                                    Uri.EscapeDataString(captureResult)
                                                        );
                                                    var uri = new Uri(queryString, UriKind.Relative);
                                                    NavigationService.Navigate(uri);
                                                }
                                                break;
                                            }
                                        case "ShareToWeChatZone":
                                        case "ShareToWeChatFriend":
                                            {
                                                // Friend shares go to the session scene and zone
                                                // shares to the timeline scene. The default only
                                                // matters if neither name matches, which the case
                                                // labels above rule out.
                                                var type = ReqType.WXSceneSession;
                                                if (itemName == "ShareToWeChatZone")
                                                {
                                                    type = ReqType.WXSceneTimeline;
                                                }
                                                else if (itemName == "ShareToWeChatFriend")
                                                {
                                                    type = ReqType.WXSceneSession;
                                                }

                                                // The screenshot path is read even for a share
                                                // started without one. File.Exists then decides
                                                // which kind of message is sent.
                                                var mediaSource = engineMgr.Current.CurrentMediaSource;
                                                if (mediaSource != null)
                                                {
                                                    // pic for weichat
                                                    var pic = capturePanel.CaptureResult;
                                                    var caption = mediaSource.Caption;
                                                    // The text from the last dot onward is cut from the
                                                    // caption, so "clip.mp4" becomes "clip".
                                                    if (caption.Contains("."))
                                                    {
                                                        caption = caption.Substring(0,
                                                                                                 caption.LastIndexOf('.'));
                                                    }
                                                    // A thumbnail is made from the screenshot when one
                                                    // exists, scaled to 240 by 180. Otherwise a bundled
                                                    // app image is used.
                                                    var bytes = File.Exists(pic)
                                                                           ? Utility.GetZoomBytes(pic, 240, 180)
                                                                           : Utility.ReadRes(
                                                                               "/Elravex.LanreLin;component/Assets/extension-large-176x176.png");
                                                    // send message as webpage
                                                    if (mediaSource.ReferrerUrl != null &&
                                                        mediaSource.ReferrerUrl.StartsWith("http") &&
                                                        mediaSource.SourceSubType != MediaSourceSubType.Online &&
                                                        mediaSource.SourceSubType != MediaSourceSubType.UPNP &&
                                                        mediaSource.SourceSubType != MediaSourceSubType.OneDrive)
                                                    {
                                                        WeChatMessageSender.SendPageMessage(type,
                                                                                                      "",
                                                                                                      string.Format(Utility.GetResourcesString("WeChatShareMsgPrefix"), caption),
                                                                                                      bytes,
                                                                                                      mediaSource.
                                                                                                          ReferrerUrl);
                                                    }
                                                    else
                                                    {
                                                        if (File.Exists(pic))
                                                        {
                                                            // The screenshot is read a second time without a
                                                            // size limit for the main image. The 240 by 180
                                                            // bytes from above serve as its thumbnail.
                                                            var fullBytes = Utility.GetZoomBytes(pic, null, null);
                                                            if (fullBytes != null && bytes != null)
                                                            {
                                                                WeChatMessageSender.SendImageMessage(
                                                                    type,
                                                                    Utility.GetResourcesString("LanreLinScreenshotShare"),
                                                                    Utility.GetResourcesString("WeChatTipsName"),
                                                                    bytes, fullBytes);
                                                            }
                                                            else
                                                            {
                                                                // If either image could not be made, the share falls
                                                                // back to a text message with the thumbnail.
                                                                WeChatMessageSender.SendTextMessage(
                                                                    type,
                                                                    "",
                                                                    string.Format(
                                                                        Utility.GetResourcesString("WeChatShareMsgPrefix"),
                                                                        caption),
                                                                    bytes);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Without a screenshot, a friend share sends text
                                                            // and a timeline share sends the thumbnail as its
                                                            // image.
                                                            if (type == ReqType.WXSceneSession)
                                                            {
                                                                WeChatMessageSender.SendTextMessage(
                                                                    type,
                                                                    "",
                                                                    string.Format(
                                                                        Utility.GetResourcesString("WeChatShareMsgPrefix"),
                                                                        caption),
                                                                    bytes);
                                                            }
                                                            else if (type == ReqType.WXSceneTimeline)
                                                            {
                                                                WeChatMessageSender.SendImageMessage(
                                                                    type,
                                                                    Utility.GetResourcesString("LanreLinScreenshotShare"),
                                                                    Utility.GetResourcesString("WeChatTipsName"),
                                                                    bytes, bytes);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                });
                        });
            }
        }

        /// <summary>
        /// This returns without sending if scaling the screenshot throws. It sends only when both
        /// the thumbnail and the full-size image could be made.
        /// </summary>
        public static void ShareToWeiChat(string img, ReqType req)
        {
            // Unlike MenuItem_OnClick, this static helper uses no page state. It shares only an
            // existing image file, and shows a message box when the file is missing.
            if (File.Exists(img))
            {
                byte[] bytes = null;
                try
                {
					bytes = Utility.GetZoomBytes(img, 240, 180);
				}
                catch (Exception ex)
                {
                    Log.LogValue = ex;
					return;
				}

                // This second read is outside the try, so an exception from it reaches the caller.
                byte[] fullBytes = Utility.GetZoomBytes(img, null, null);
                if (fullBytes != null && bytes != null)
                {
                    WeChatMessageSender.SendImageMessage(req, Utility.GetResourcesString("LanreLinScreenshotShare"),
                        Utility.GetResourcesString("WeChatTipsName"),
                                                 bytes, fullBytes);
                }
            }
            else
            {
                MessageBox.Show(Utility.GetResourcesString("NoScreenshotsName"));
            }
        }

        private void OpenShareList(bool hasShotcut)
        {
            // The flag goes into the menu's Tag before Open, so MenuItem_OnClick can read it when
            // an item is clicked.
            PickShareContextMenu.Tag = hasShotcut;
            PickShareContextMenu.Open();
        }

        private void PickShareContextMenu_OnOpened(object sender, RoutedEventArgs e)
        {
        }

        private void PickShareContextMenu_OnClosed(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Each opener below only asks the menu service for a menu by its id. The data the menu
        /// shows comes from GetMenuDataContextById.
        /// </summary>
        private void OnUserShowCustomButton(object sender, RoutedEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_CustomButton);
        }

        private void OnUserShowMainMenu(object sender, RoutedEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_Main);
        }

        private void OnUserShowPlayList(object sender, RoutedEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_PlayList);
        }

        private void OnUserShowSubTitle(object sender, PlayerMenuActionEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_Subtitle);
        }

        private void OnUserShowPlayListStyle(object sender, PlayerMenuActionEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_PlayListStyle);
        }

        private void OnUserShowAudiotrack(object sender, PlayerMenuActionEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_AudioTrack);
        }

        private void OnUserShowPlaybackRate(object sender, PlayerMenuActionEventArgs args)
        {
            MenuService.OpenMenuByIdentify(MenuIdentify.Menu_Id_PlayBackRate);
        }

        #endregion

        /// <summary>
        /// The default shows a toast for two seconds. The no-network message in MenuItem_OnClick
        /// passes 3000 to show it longer.
        /// </summary>
        protected void ShowToast(string msg, int millisecond = 2000)
        {
            ToastPrompt promt = new ToastPrompt
            {
                Message = msg,
                MillisecondsUntilHidden = millisecond
            };
            promt.Show();
        }

        #region gesture

        /// <summary>
        /// Tap is always hooked. The seek, volume and brightness handlers are added only if their
        /// settings are on. The pinch setting turns on pinch zoom, drag panning and double-tap
        /// reset together.
        /// </summary>
        private void initGesture()
        {
            gesture = new PlayerGesture(TouchDetector);
            gesture.Tap += gesture_Tap;
            if (AppSetting.Instance.IsSeekGestureEnable)
            {
                gesture.Addhandler(seekHandler);
                seekHandler.Seeking += seekHandler_Seeking;
            }
            if (AppSetting.Instance.IsVolumeGestureEnable)
            {
                gesture.Addhandler(volumeHandler);
                volumeHandler.VolumeChanged += volumeHandler_OnVolumeChanged;
            }
            if (AppSetting.Instance.IsBrightGestureEnable)
            {
                gesture.Addhandler(brightnessHandler);
                brightnessHandler.BrightnessChanged += brightnessHandler_OnBrightnessChanged;
            }
            if (AppSetting.Instance.IsPinchGestureEnable)
            {
                gesture.Pinched += gesture_Pinched;
                gesture.Draged += gesture_Draged;
                TouchDetector.DoubleTap += TouchDetector_DoubleTap;
            }
        }

        private void TouchDetector_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The engine is read without a null check. Only a Playing or Opened player reacts to
            // the double tap.
            var state = engineMgr.Current.CurrentState;
            if (state != PlayerState.Playing && state != PlayerState.Opened)
            {
                return;
            }
            if (ControlPanel.ScreenState == ScreenState.Locked)
            {
                return;
            }

            // A double tap resets the zoom to 1 through `VideoZoomChange(0)`, and only when the
            // video is zoomed.
            var avEngine = engineMgr.Current as AVPlayerEngine;
            // The exact comparison with 1f relies on the zoom code returning exactly 1 for the
            // unzoomed state.
            if (avEngine != null && avEngine.VideoScale.CurrentScale != 1f)
            {
                avEngine.VideoScale.CurrentScale = avEngine.VideoZoomChange(0);
                UpdateScaleInfo(avEngine.VideoScale.CurrentScale, avEngine.VideoScale.MaxScale);
            }
        }

        private void gesture_Draged(object sender, PlayerGestureEventArgs e)
        {
            if (engineMgr == null)
            {
                return;
            }

            // engineMgr is checked, but Current is used directly. The pan acts only for a playing
            // or opened, unlocked player.
            var state = engineMgr.Current.CurrentState;
            if (state != PlayerState.Playing && state != PlayerState.Opened)
            {
                return;
            }
            if (ControlPanel.ScreenState == ScreenState.Locked)
            {
                return;
            }

            var avEngine = engineMgr.Current as AVPlayerEngine;
            // Panning is applied only while the video is zoomed. The drag is then marked handled
            // so the other gesture handlers do not also act on it.
            if (avEngine != null && e.Manipulation != null && avEngine.VideoScale.CurrentScale != 1f)
            {
                var translation = e.Manipulation.DeltaManipulation.Translation;
                // DeltaManipulation holds the movement since the previous event, so each call pans
                // by that step and not by the total drag.
                avEngine.VideoPan((float)translation.X, (float)translation.Y);
                e.IsHandled = true;
            }
        }

        private void gesture_Pinched(object sender, PlayerGestureEventArgs e)
        {
            Log.Instance.WriteLog("-- gesture_Pinched {0}", e.Action);
            if (engineMgr == null)
            {
                return;
            }

            // Same gating as panning: only Playing or Opened and not Locked.
            var state = engineMgr.Current.CurrentState;
            if (state != PlayerState.Playing && state != PlayerState.Opened)
            {
                return;
            }
            if (ControlPanel.ScreenState == ScreenState.Locked)
            {
                return;
            }

            var avEngine = engineMgr.Current as AVPlayerEngine;
            if (avEngine != null && e.Manipulation != null && e.Manipulation.PinchManipulation != null)
            {
                // `VideoZoomStart` records the starting scale. Each Delta then passes the
                // cumulative pinch scale since the start, not a step scale.
                if (e.Action == GestureAction.Start)
                {
                    avEngine.VideoZoomStart();
                }
                else if (e.Action == GestureAction.Delta)
                {
                    float scale = avEngine.VideoZoomChange((float)e.Manipulation.PinchManipulation.CumulativeScale);
                    avEngine.VideoScale.CurrentScale = scale;
                    UpdateScaleInfo(scale, avEngine.VideoScale.MaxScale);
                }
                // IsHandled is set for every pinch phase once the engine and pinch data are
                // present, Start included, so other handlers do not also act on the pinch.
                e.IsHandled = true;
            }
        }

        /// <summary>
        /// The tip is cleared at a scale of 1. At the maximum it gets "max" in front, and otherwise
        /// shows a whole percent, for example 1.5 gives "150%".
        /// </summary>
        private void UpdateScaleInfo(float scale, float max)
        {
            if (scale == 1f)
            {
                AutoHideScaleTips.Text = string.Empty;
                return;
            }

            // At the maximum, "max" is put in front. For example, with a maximum of 4 the tip
            // reads "max 400%".
            if (scale == max)
            {
                AutoHideScaleTips.Text = string.Format("{0} {1}%", "max", (int)(scale * 100f));
                return;
            }

            AutoHideScaleTips.Text = string.Format("{0}%", (int)(scale * 100f));
        }

        private void brightnessHandler_OnBrightnessChanged(object sender, LevelGestureRoutedEventArgs e)
        {
            // The background-audio engine is excluded from brightness gestures.
            if (engineMgr.Current is BGAudioEngine)
            {
                return;
            }

            var avEngine = engineMgr.Current as AVPlayerEngine;
            // Brightness and volume gestures are ignored while the video is zoomed. The same
            // swipes then pan the video.
            if (avEngine != null && avEngine.VideoScale.CurrentScale != 1f)
            {
                return;
            }

            // Locked and Captured both block the gesture, since only Unlocked passes.
            if (ControlPanel.ScreenState != ScreenState.Unlocked)
            {
                return;
            }

            if (e.Action == GestureAction.Start)
            {
                // Start only records the base value. Nothing changes on screen until the first
                // Delta.
                m_GestureBrightness = engineMgr.Current.Brightness;
                return;
            }

            if (e.Action == GestureAction.Delta)
            {
                // The level is the brightness at gesture start in percent minus the gesture level,
                // kept within 0 to 100. For example, a start of 0.6 and a level of -25 gives 85,
                // set as 0.85. Only Complete stores the value for later engines.
                int current = (int)(m_GestureBrightness * 100d);
                int level = current - e.Level;
                level = level > 100 ? 100 : level;
                level = level < 0 ? 0 : level;
                AutoHideBrightnessTips.Text = string.Format("{0}{1}%", Utility.GetResourcesString("BrightnessName"), level);
                engineMgr.Current.Brightness = level / 100d;
                return;
            }

            if (e.Action == GestureAction.Complete)
            {
                int current = (int)(m_GestureBrightness * 100d);
                int level = current - e.Level;
                level = level > 100 ? 100 : level;
                level = level < 0 ? 0 : level;
                AutoHideBrightnessTips.Text = string.Format("{0}{1}%", Utility.GetResourcesString("BrightnessName"), level);
                engineMgr.Current.Brightness = level / 100d;
                // The stored brightness is what playerEngine_DurationChanged applies again to each
                // newly opened item.
                MediaPlayerLoader.CurrentBrightness = engineMgr.Current.Brightness;
            }
        }

        private void volumeHandler_OnVolumeChanged(object sender, LevelGestureRoutedEventArgs e)
        {
            // Same gates as the brightness gesture: no background-audio engine, no zoomed video,
            // screen Unlocked.
            if (engineMgr.Current is BGAudioEngine)
            {
                return;
            }

            var avEngine = engineMgr.Current as AVPlayerEngine;
            if (avEngine != null && avEngine.VideoScale.CurrentScale != 1f)
            {
                return;
            }

            if (ControlPanel.ScreenState != ScreenState.Unlocked)
            {
                return;
            }

            if (e.Action == GestureAction.Start)
            {
                // The start volume is recorded in any player state. Delta and Complete then act
                // only while Playing or Opened.
                m_GestureVolume = engineMgr.Current.Volume;
                return;
            }

            if (e.Action == GestureAction.Delta)
            {
                if (engineMgr.Current.CurrentState == PlayerState.Playing || engineMgr.Current.CurrentState == PlayerState.Opened)
                {
                    // The same 0 to 100 clamping applies as for brightness. Volume changes only
                    // while Playing or Opened, and only the Complete step stores the value.
                    int current = (int)(m_GestureVolume * 100d);
                    int level = current - e.Level;
                    level = level > 100 ? 100 : level;
                    level = level < 0 ? 0 : level;
                    AutoHideTips.Text = string.Format("{0}{1}%", Utility.GetResourcesString("VolumeName"), level);
                    engineMgr.Current.Volume = level / 100d;
                }
            }
            else if (e.Action == GestureAction.Complete)
            {
                if (engineMgr.Current.CurrentState == PlayerState.Playing || engineMgr.Current.CurrentState == PlayerState.Opened)
                {
                    int current = (int)(m_GestureVolume * 100d);
                    int level = current - e.Level;
                    level = level > 100 ? 100 : level;
                    level = level < 0 ? 0 : level;
                    AutoHideTips.Text = string.Format("{0}{1}%", Utility.GetResourcesString("VolumeName"), level);
                    engineMgr.Current.Volume = level / 100d;
                    // The stored volume is what playerEngine_DurationChanged applies again to
                    // later items.
                    MediaPlayerLoader.CurrentVolume = engineMgr.Current.Volume;
                }
            }
        }

        private void gesture_Tap(object sender, RoutedEventArgs e)
        {
            // A single tap shows or hides the control panel.
            ControlPanel.ShowHide();
        }

        private void seekHandler_Seeking(object sender, SeekGestureEventArgs e)
        {
            if (ControlPanel.ScreenState != ScreenState.Unlocked)
            {
                return;
            }

            // Local files on the software engine enter seeking mode for the length of the gesture,
            // so that frame previews can be shown.
            if (e.Action == GestureAction.Start)
            {
                var avEngine = engineMgr.Current as AVPlayerEngine;
                if (avEngine != null && avEngine.CurrentMediaSource != null && avEngine.CurrentMediaSource.SourceType == MediaSourceType.Local)
                {
                    // Seeking mode is turned on only for local sources on the software AV engine.
                    // The Complete branch turns it off under the same test.
                    avEngine.SetSeekingMode(true);
                }
                // The start position is the base for every Delta preview in this gesture.
                m_SeekPos = engineMgr.Current.Position;
                return;
            }

            if (e.Action == GestureAction.Delta)
            {
                Log.Instance.WriteLog("Seek Delta {0}", e.SeekPos);
                // The preview target is the position at gesture start plus the offset, kept
                // between zero and the duration. For example, a start at 00:10:00 with -00:12:00
                // shows 00:00:00.
                TimeSpan target = m_SeekPos + e.SeekPos;
                target = target > TimeSpan.Zero ? target : TimeSpan.Zero;
                // The upper bound is the engine's current duration. For example, with a 01:30:00
                // duration, a start at 01:25:00 plus 00:10:00 shows 01:30:00.
                target = target > engineMgr.Current.CurrentDuration ? engineMgr.Current.CurrentDuration : target;
                AutoHideTips.Text = target.ToString("hh\\:mm\\:ss");
                var avEngine = engineMgr.Current as AVPlayerEngine;
                if (avEngine != null && avEngine.CurrentMediaSource != null && avEngine.CurrentMediaSource.SourceType == MediaSourceType.Local)
                {
                    bool isBackward = e.Direction == SeekDirection.Backward;
                    // The direction comes from the gesture handler, not from comparing positions
                    // as the slider preview does.
                    avEngine.SeekPreview(target, isBackward);
                }
            }
            else if (e.Action == GestureAction.Complete)
            {
                Log.Instance.WriteLog("-- begin seek to {0}", e.SeekPos);
                var avEngine = engineMgr.Current as AVPlayerEngine;
                if (avEngine != null && avEngine.CurrentMediaSource != null && avEngine.CurrentMediaSource.SourceType == MediaSourceType.Local)
                {
                    avEngine.SetSeekingMode(false);
                }

                // The final seek adds the offset to the live position, not to the start position.
                // A target outside the range 0 to duration is dropped rather than clamped, and a
                // position of zero seeks nothing.
                if (engineMgr.Current.Position > TimeSpan.Zero)
                {
                    TimeSpan target = engineMgr.Current.Position + e.SeekPos;
                    if (target > TimeSpan.Zero && target < engineMgr.Current.CurrentDuration)
                    {
                        engineMgr.Current.seek(target);
                    }
                }
                else if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }

        #endregion

        #region navigation

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            Log.Instance.WriteLog("-- player page navigatedTo {0}, {1}", e.NavigationMode, e.Uri);
            // The network monitor is started before the early return below, so it runs even when
            // engine setup is skipped.
            StartNetworkMonitor();
            // The observer is added on every arrival and removed in OnNavigatedFrom, which keeps
            // one observer per visit.
            NotificationCenter.Default.AddObserver(new NotificationDelegate(OnIsMusicChanged), "notify_player_ismusic", null);

            // On a return or a reset, a pending password check means another flow will handle the
            // page. For that reason no engine is built here, the network monitor and observer are
            // still started.
            if (e.NavigationMode == NavigationMode.Back || e.NavigationMode == NavigationMode.Reset)
            {
                // A page left while in capture mode comes back with the screen Unlocked.
                if (ControlPanel.ScreenState == ScreenState.Captured)
                {
                    ControlPanel.ScreenState = ScreenState.Unlocked;
                }
                if (MediaPlayerLoader.PasswordChecker != null && MediaPlayerLoader.PasswordChecker.NeedCheck)
                {
                    return;
                }
            }

            // The media info parser is stopped while the player is shown. `OnNavigatedFrom` always
            // starts it again.
            Singleton<MediaInfoParser>.Instance.Stop();
            try
            {
                IPlayListProvider playList = MediaPlayerLoader.PlayObject;
                if (AppSetting.Instance.PlayBGEnable)
                {
                    // When background play is enabled and the user comes back, the playlist
                    // position is taken from the stored play index. The background player may have
                    // moved on since the page left, and the stored list is cleared after it has
                    // been read.
                    if (e.NavigationMode == NavigationMode.Back)
                    {
                        // The index comes from the stored list data. It is read before ClearList
                        // below clears that data.
                        int playIndex = PlayList.PlayListInfo.DBAction.CurrentPlayIndex();
                        if (playList.CurrentPos != playIndex)
                        {
                            playList.CurrentPos = playIndex;
                        }
                    }
                    // The stored list is cleared for both new and back navigations while
                    // background play is enabled.
                    PlayList.DBAction.ClearList();
                }

                // A playlist without a current item leaves nothing to play, so the page goes
                // straight back.
                if (playList != null && playList.CurrentItem != null)
                {
                    engineMgr.CurrentPlayList = playList;
                    // Assigning Current raises Engine_Changed. That hooks the engine's events,
                    // binds the page to it and puts its render surface on screen before SetSource
                    // runs.
                    engineMgr.Current = MediaEngineManager.CreateEngineBySource(playList.CurrentItem);
                    // `SetSource` is skipped for the background-audio engine, because
                    // `initializeEngine` sets its source after it has checked the system player's
                    // track.
                    if (!(engineMgr.Current is BGAudioEngine))
                    {
                        engineMgr.SetSource(playList.CurrentItem);
                    }
                }
                else
                {
                    Log.Instance.WriteLog("-- player page will go back with current item or play list is null");
                    NavigationService.GoBack();
                }
            }
            catch (Exception ex)
            {
                // Any failure in setup is logged and the page goes back if it can. The steps after
                // the catch still run.
                Log.Instance.WriteLog("-- player page open error {0}", ex);
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }

            var rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (rootFrame != null)
            {
                // Handlers are added on each arrival and removed in OnNavigatedFrom. Removing a
                // handler that was not added, after the early return above, does nothing.
                rootFrame.Obscured += rootFrame_Obscured;
                rootFrame.Unobscured += rootFrame_Unobscured;
            }

            StatisticsHelper.onPageStart(GetType().Name);
            // Idle detection is turned off while this page is shown so the screen does not lock
            // during playback. `OnNavigatedFrom` turns it back on.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            // The sleep-timer listeners are rebuilt and the timer started on each arrival.
            InitCountDown();
            // The loading view stays visible until the engine starts or buffering reaches 1.
            LoaderViewContainer.Visibility = Visibility.Visible;
            AutoHideScaleTips.Text = string.Empty;
            Log.Instance.WriteLog("-- player page navigatedTo complete");
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Log.Instance.WriteLog("-- player page navigate from {0}, {1}", e.NavigationMode, e.Uri);
            base.OnNavigatedFrom(e);
            // The network monitor is detached first, so no network alert starts while the page is
            // leaving.
            StopNetworkMonitor();

            var rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
            if (rootFrame != null)
            {
                rootFrame.Obscured -= rootFrame_Obscured;
                rootFrame.Unobscured -= rootFrame_Unobscured;
            }

            StatisticsHelper.onPageEnd(GetType().Name);
            Singleton<MenuFactory>.Instance.ClearCache();
            // Removes the observer added in OnNavigatedTo.
            NotificationCenter.Default.RemoveObserver(this);

            if (engineMgr != null && engineMgr.Current != null)
            {
                // Only when leaving to another app is the engine's current rate kept. Moving
                // within the app resets the stored rate to 1.
                if (e.Uri.ToString().Equals("app://external/"))
                {
                    MediaPlayerLoader.CurrentPlaybackRate = engineMgr.Current.GetPlaybackRate();
                }
                else
                {
                    MediaPlayerLoader.CurrentPlaybackRate = 1f;
                }
            }

            // When going external, the engine is stopped only if it cannot play in the background.
            // A move within the app stops it in every active state, Paused included.
            TryCloseEngine(e.Uri.ToString().Equals("app://external/"));
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            // The parser stopped in OnNavigatedTo runs again while other pages are shown.
            Singleton<MediaInfoParser>.Instance.Start();

            // When leaving to an external app, the whole list is saved if background play is on so
            // the background player can go on with it. Otherwise only the style is saved, and a
            // running sleep timer moves to background mode instead of being stopped.
            if (e.Uri.ToString().Equals("app://external/"))
            {
                var playList = MediaPlayerLoader.PlayObject as PlayList;
                if (playList != null)
                {
                    if (AppSetting.Instance.PlayBGEnable)
                    {
                        playList.SaveList();
                    }
                    else
                    {
                        playList.SaveStyle();
                    }
                }
                if (CountDown.Instance.IsRunning)
                {
                    CountDown.Instance.IntoBackground();
                }
            }
            else
            {
                var playList = MediaPlayerLoader.PlayObject as PlayList;
                if (playList != null)
                {
                    // When leaving to another page of the app, the play index is written so that a
                    // later return on the background-play path can restore the position.
                    PlayList.PlayListInfo.DBAction.UpdatePlayIndex(playList.CurrentPos);
                    playList.SaveStyle();
                }
                if (CountDown.Instance.IsRunning)
                {
                    CountDown.Instance.Stop();
                }
            }
        }

        private void OnIsMusicChanged(Notification notify, object cookie)
        {
            if (notify != null && "notify_player_ismusic".Equals(notify.Name))
            {
                MusicBg.Visibility = Visibility.Visible;
                MediaContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void rootFrame_Unobscured(object sender, EventArgs e)
        {
            Log.LogValue = "rootFrame_Unobscured";
            // Resumes only a pause made by rootFrame_Obscured. A pause by the user or by a menu
            // stays paused.
            if (engineMgr.Current != null && _beforeObscuredPlayerState == PlayerState.Playing)
            {
                _beforeObscuredPlayerState = PlayerState.Default;
                engineMgr.Current.play();
            }
        }

        /// <summary>
        /// Playback pauses when the frame is obscured, and resumes only if it was playing at that
        /// time. Background audio is never paused here.
        /// </summary>
        private void rootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            Log.LogValue = "rootFrame_Obscured";
            // Only a playing engine is affected. A paused engine is left as it is, and the stored
            // state stays as it was.
            if (engineMgr.Current != null && engineMgr.Current.CurrentState == PlayerState.Playing)
            {
                if (engineMgr.Current is BGAudioEngine)
                {
                    return;
                }
                _beforeObscuredPlayerState = PlayerState.Playing;
                engineMgr.Current.pause();
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Back leaves the capture screen rather than the page, and does nothing while the
            // controls are locked.
            if (capturePanel.Visibility == Visibility.Visible)
            {
                e.Cancel = true;
                // The back press is cancelled right away, and OnQuitCapture runs after this
                // handler returns.
                Dispatcher.BeginInvoke(() =>
                {
                    capturePanel.OnQuitCapture();
                });
                return;
            }

            if (ControlPanel.ScreenState == ScreenState.Locked)
            {
                e.Cancel = true;
                return;
            }

            if (MenuService != null)
            {
                // The menu service is given the event before the base handler, so it can act on it
                // while menus are open.
                MenuService.OnBackKeyPress(e);
            }
            base.OnBackKeyPress(e);
        }

        #endregion

        #region engine events

        /// <summary>
        /// Moving from one engine to another always unhooks and closes the old engine before the
        /// new one is hooked and rendered. Because of this order, a late event from the old engine
        /// cannot update the UI that now belongs to the new engine.
        /// </summary>
        private void engineMgr_Engine_Changed(object sender, RoutedPropertyChangedEventArgs<IMediaPlayerEngine> e)
        {
            try
            {
                // Either value may be null: the old one on the first engine, the new one when
                // TryCloseEngine sets Current to null.
                if (e.OldValue != null)
                {
                    uninitializeEngine(e.OldValue);
                }
                if (e.NewValue != null)
                {
                    initializeEngine(e.NewValue);
                    // The render container shows the new engine's own render surface. For that
                    // reason it is replaced only after `initializeEngine` has set the DataContext
                    // and the handlers.
                    RenderContainer.Content = e.NewValue.InternalRenderUI;
                    Log.Instance.WriteLog("-- change render content UI");
                }
            }
            catch (Exception ex)
            {
                // A failure while swapping engines is only logged, and the page keeps whatever
                // render content it had.
                Log.Instance.WriteLog("-- change engine error {0}", ex);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }

        private void initializeEngine(IMediaPlayerEngine engine)
        {
            if (engine == null)
            {
                return;
            }

            // The page and its bindings now point at the engine.
            DataContext = engine;
            // Ten engine events are hooked here, and uninitializeEngine unhooks the same ten. A
            // new event must be added to both, or a replaced engine keeps calling into the page.
            engine.PlayerStateChanged += playerEngine_PlayerStateChanged;
            engine.DurationChanged += playerEngine_DurationChanged;
            engine.MediaPositionChanged += playerEngine_MediaPositionChanged;
            engine.Engine_Failed += playerEngine_Engine_Failed;
            engine.Engine_Started += playerEngine_Engine_Started;
            engine.Engine_Stoped += playerEngine_Engine_Stoped;
            engine.SubTitleChanged += playerEngine_Engine_SubTitleChanged;
            engine.BufferingProgressChanged += playerEngine_BufferingProgressChanged;
            engine.AudioTrackInfoChanged += playerEngine_AudioTrackInfoChanged;
            engine.PlaybackRateChanged += playerEngine_PlaybackRateChanged;

            // The background-audio engine does not get its source from `OnNavigatedTo`. Instead it
            // is matched with the track the system player already holds, and the work is posted to
            // the dispatcher so it runs once engine setup has returned.
            if (engine is BGAudioEngine)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (BackgroundAudioPlayer.Instance.Track != null)
                    {
                        // The track tags match, so the system player is still on this playlist
                        // item. Its duration is taken over and pushed through the same handler a
                        // real DurationChanged would call.
                        if (engineMgr.CurrentPlayList.CurrentItem.ToTrack().Tag == BackgroundAudioPlayer.Instance.Track.Tag)
                        {
                            // The track's duration is copied to the engine, and the duration
                            // handler updates the sliders, texts and seek range from it.
                            engineMgr.Current.CurrentDuration = BackgroundAudioPlayer.Instance.Track.Duration;
                            playerEngine_DurationChanged(this, new RoutedEventArgs());
                        }
                        else
                        {
                            // The system player holds a track from some other list, so it is
                            // closed before this playlist's item is set.
                            BackgroundAudioPlayer.Instance.Close();
                        }
                    }
                    else if (engineMgr.Current != null)
                    {
                        // With no system track there is no known duration yet, so it is reset to
                        // zero until the engine reports one.
                        engineMgr.Current.CurrentDuration = TimeSpan.Zero;
                    }

                    if (engineMgr.CurrentPlayList != null)
                    {
                        // The music rotation starts before the source is set for the
                        // background-audio engine.
                        MusicRotate.Begin();
                        engineMgr.SetSource(engineMgr.CurrentPlayList.CurrentItem);
                    }
                });
            }
        }

        private void uninitializeEngine(IMediaPlayerEngine engine)
        {
            if (engine == null)
            {
                return;
            }

            // The handlers are removed before the stop below, so that stop does not reach
            // playerEngine_Engine_Stoped and cannot move to the next item or navigate.
            engine.BufferingProgressChanged -= playerEngine_BufferingProgressChanged;
            engine.PlayerStateChanged -= playerEngine_PlayerStateChanged;
            engine.Engine_Failed -= playerEngine_Engine_Failed;
            engine.DurationChanged -= playerEngine_DurationChanged;
            engine.MediaPositionChanged -= playerEngine_MediaPositionChanged;
            engine.Engine_Started -= playerEngine_Engine_Started;
            engine.Engine_Stoped -= playerEngine_Engine_Stoped;
            engine.SubTitleChanged -= playerEngine_Engine_SubTitleChanged;
            engine.AudioTrackInfoChanged -= playerEngine_AudioTrackInfoChanged;
            engine.PlaybackRateChanged -= playerEngine_PlaybackRateChanged;

            // Only an engine that is Playing or Opened and not set to keep playing in the
            // background is stopped before closing. A background-audio engine goes on playing
            // after the page lets go of it.
            if (engine.CurrentState == PlayerState.Playing || engine.CurrentState == PlayerState.Opened)
            {
                if (!engine.PlayInBG)
                {
                    engine.stop();
                }
            }
            // `close` runs for every old engine, stopped or not, so the page never keeps an engine
            // it has replaced.
            engine.close();
        }

        private void playerEngine_BufferingProgressChanged(object sender, BufferProgressChangedEventArgs e)
        {
            // Example: a progress of 0.4 shows the loading view, and 1.0 hides it.
            if (e.Progress < 1d)
            {
                LoaderViewContainer.Visibility = Visibility.Visible;
                return;
            }
            LoaderViewContainer.Visibility = Visibility.Collapsed;
        }

        private void playerEngine_Engine_Started(object sender, RoutedEventArgs e)
        {
            // The engine receives the page's orientation at start. Later changes arrive through
            // OnOrientationChanged.
            engineMgr.Current.Orientation = Orientation;
            if (engineMgr.Current is BGAudioEngine)
            {
                // The decoder switch is hidden for background audio and shown for every other
                // engine.
                DecodeSwitch.Visibility = Visibility.Collapsed;
            }
            else
            {
                DecodeSwitch.Visibility = Visibility.Visible;
            }

            // The stop that `TryCloseEngine` raises sets `IsPlayingNextOrPre` first. Because of
            // that flag, an engine started during a page switch or a track change is paused here
            // rather than left to play.
            if (engineMgr.IsPlayingNextOrPre)
            {
                engineMgr.Current.pause();
            }
            // Starting hides the loading view even if buffering has not reached 1.
            LoaderViewContainer.Visibility = Visibility.Collapsed;
            AutoHideScaleTips.Text = string.Empty;
        }

        private void playerEngine_Engine_Stoped(object sender, RoutedEventArgs e)
        {
            // A stop clears the subtitle and leaves capture mode before any move to another item.
            SubContainer.ClearSub();
            if (ControlPanel.ScreenState == ScreenState.Captured)
            {
                ControlPanel.ScreenState = ScreenState.Unlocked;
            }

            // Only a stop the page itself did not trigger moves the list along. When
            // `IsPlayingNextOrPre` is set, the stop came from a track switch or from leaving the
            // page, so nothing is done here.
            if (engineMgr.Current.AutoPlayNext)
            {
                if (!engineMgr.IsPlayingNextOrPre)
                {
                    // At the end of the list there is no next item, so the engine is closed and
                    // the page goes back rather than sitting on a stopped screen.
                    if (engineMgr.CurrentPlayList.NextItem != null)
                    {
                        // PlayNext moves on and this handler returns without closing the engine or
                        // navigating.
                        engineMgr.PlayNext();
                        return;
                    }
                    engineMgr.Current.close();
                    NavigationService.GoBack();
                }
            }
            else if (!engineMgr.IsPlayingNextOrPre)
            {
                engineMgr.Current.close();
                NavigationService.GoBack();
            }
        }

        private void playerEngine_Engine_Failed(object sender, RoutedEventArgs e)
        {
            try
            {
                // This short sleep gives the engine a moment before `LastErrorCode` and `Current`
                // are read.
                System.Threading.Thread.Sleep(10);
                if (engineMgr.Current == null)
                {
                    return;
                }

                // Only open, decode and unsupported audio codec errors are handled. Other codes
                // cause no action.
                var errorCode = engineMgr.Current.LastErrorCode;
                // An open or decode failure while hardware decoding marks the item as not able to
                // decode in hardware. The item is then retried with software decoding, but only
                // when the format is one the software decoder lists as supported.
                if (errorCode == PlayerErrorCode.OpenFailed || errorCode == PlayerErrorCode.DecodeFailed)
                {
                    if (engineMgr.CurrentPlayList.CurrentItem.Decoder == DecoderType.Hardware)
                    {
                        // With this flag cleared, `DecodeSwitch_Click` refuses to go back to
                        // hardware decoding for this item.
                        engineMgr.CurrentPlayList.CurrentItem.SupportHardDecode = false;
                        // The source's format decides whether software decoding is tried or the
                        // page goes back.
                        if (Utility.IsSupportedFormat(engineMgr.CurrentPlayList.CurrentItem.Source))
                        {
                            engineMgr.CurrentPlayList.CurrentItem.Decoder = DecoderType.Software;
                            // The engine is rebuilt for the software decoder and given the same
                            // item again, as DecodeSwitch_Click does.
                            engineMgr.ChangeEngineBySource(engineMgr.CurrentPlayList.CurrentItem);
                            engineMgr.SetSource(engineMgr.CurrentPlayList.CurrentItem);
                        }
                        else
                        {
                            NavigationService.GoBack();
                        }
                    }
                    else
                    {
                        // The failure happened under software decoding, so there is nothing left
                        // to fall back to. The layout is hidden and the engine released, and the
                        // message plus the navigation back are posted so they run after this
                        // handler returns.
                        LayoutRoot.Visibility = Visibility.Collapsed;
                        if (engineMgr.Current != null)
                        {
                            engineMgr.Current.stop();
                            engineMgr.Current.close();
                        }
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(Utility.GetResourcesString("PlayErrorMsg"), Utility.GetResourcesString("AppToast"), MessageBoxButton.OK);
                            NavigationService.GoBack();
                        });
                    }
                }
                else if (errorCode == PlayerErrorCode.AudioCodecNotSupported)
                {
                    // An unsupported audio codec does not end playback. Playback is paused, and
                    // the user is offered the store page of the other edition of the app.
                    engineMgr.Current.pause();
                    StatisticsHelper.onEvent("PurchaseDialog", "AC3OrDTS解码");
                    // MessageBox.Show blocks until the user answers, and its result decides
                    // whether the store page opens.
                    var result = MessageBox.Show(Utility.GetResourcesString("UpgradeToProMsgAC3OrDTS"), Utility.GetResourcesString("AppToast"), MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        StatisticsHelper.onEvent("Purchase", "AC3OrDTS解码");
                        new MarketplaceDetailTask
                        {
                            // The store page opened is the one for the Pro edition's app ID.
                            ContentIdentifier = AppSetting.Instance.GetAppID(AppType.Pro),
                            ContentType = MarketplaceContentType.Applications
                        }.Show();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void playerEngine_MediaPositionChanged(object sender, RoutedEventArgs e)
        {
            // While the slider is being dragged, position updates are ignored so they do not pull
            // the thumb back under the finger.
            if (m_timeLineIsDraged)
            {
                return;
            }

            if (engineMgr == null || engineMgr.Current == null || engineMgr.Current.CurrentMediaSource == null)
            {
                return;
            }

            if (engineMgr.Current.CurrentMediaSource.SourceType == MediaSourceType.Network)
            {
                // Network sources report a zero position while still opening. That value is
                // skipped so the time text does not jump back to zero.
                if (engineMgr.Current.Position.TotalMilliseconds == 0d)
                {
                    return;
                }
            }

            // The elapsed text is updated for every source, seekable or not.
            LeftText.Text = engineMgr.Current.Position.ToString("hh\\:mm\\:ss");
            // The timelines move only for seekable sources, and the main slider stays put while
            // the engine is still seeking.
            if (engineMgr.Current.CurrentMediaSource.CanSeek)
            {
                if (!m_timeLineIsDraged && !engineMgr.Current.IsSeeking)
                {
                    // The slider works in milliseconds. For example, a position of 00:01:30 sets
                    // the value to 90000.
                    timelineSlider.Value = engineMgr.Current.Position.TotalMilliseconds;
                }
                // The locked-screen timeline follows the position even while the engine is
                // seeking.
                lockedTimeline.Value = engineMgr.Current.Position.TotalMilliseconds;
            }
        }

        private void playerEngine_DurationChanged(object sender, RoutedEventArgs e)
        {
            // The slider range is in milliseconds, the same unit the position handler and
            // `timelineSlider_ManipulationCompleted` use.
            timelineSlider.Maximum = engineMgr.Current.CurrentDuration.TotalMilliseconds;
            lockedTimeline.Maximum = engineMgr.Current.CurrentDuration.TotalMilliseconds;
            // The "hh" format shows only the hours part, so a 25-hour duration would read
            // 01:00:00.
            RightText.Text = engineMgr.Current.CurrentDuration.ToString("hh\\:mm\\:ss");
            // The seek gesture handler uses this duration for its range.
            seekHandler.Duration = engineMgr.Current.CurrentDuration;
            // The stored volume and brightness are applied again after duration is known. This is
            // posted so the engine has finished its own handling of the event first, and applied
            // only while an engine is still open: leaving the page first closes it.
            Dispatcher.BeginInvoke(() =>
            {
                if (engineMgr.Current != null)
                {
                    engineMgr.Current.Volume = MediaPlayerLoader.CurrentVolume;
                    engineMgr.Current.Brightness = MediaPlayerLoader.CurrentBrightness;
                }
            });
        }

        private void playerEngine_PlayerStateChanged(object sender, RoutedPropertyChangedEventArgs<PlayerState> e)
        {
            if (e.NewValue == PlayerState.Playing)
            {
                // The music rotation runs only while Playing, and every other state pauses it.
                MusicRotate.Begin();
                MusicRotate.Resume();
                return;
            }
            MusicRotate.Pause();
        }

        private void playerEngine_Engine_SubTitleChanged(object sender, SubTitleChangedEventArgs e)
        {
            // With subtitles turned off in settings, incoming subtitle events are dropped rather
            // than kept for later.
            if (AppSetting.Instance.IsEnableSubTitle)
            {
                Log.Instance.WriteLog("-- player on sub {0}, {1}", e.Sub.Duration, e.Sub.Text);
                SubContainer.ShowSubtitle(e.Sub);
            }
        }

        private void playerEngine_AudioTrackInfoChanged(object sender, AudioTrackInfoChangedEventArgs e)
        {
            if (engineMgr == null)
            {
                return;
            }

            // The manager's TrackInfo is replaced before the dialog, so the selection applies to
            // this new info.
            engineMgr.TrackInfo = e.TrackInfo;
            // The choice is offered only with more than one track. A single track is taken without
            // asking.
            if (engineMgr.TrackInfo.TrackList != null && engineMgr.TrackInfo.TrackList.Count > 1)
            {
                var scrollViewer = new ScrollViewer();
                var panel = new StackPanel();
                // A current index of 0 is treated as track 1 when preselecting. Playback pauses
                // while the choice is open and resumes on either button.
                int currentIndex = engineMgr.TrackInfo.CurrentTrackIndex == 0 ? 1 : engineMgr.TrackInfo.CurrentTrackIndex;
                foreach (SoundTrack track in engineMgr.TrackInfo.TrackList)
                {
                    var radio = new RadioButton
                    {
                        GroupName = "track",
                        Content = track.Language,
                        Tag = track
                    };
                    // Track Index is compared with the adjusted current index. With a current
                    // index of 0, the track whose Index is 1 is preselected.
                    if (track.Index == currentIndex)
                    {
                        radio.IsChecked = true;
                    }
                    panel.Children.Add(radio);
                }

                scrollViewer.Content = panel;
                scrollViewer.SetValue(Grid.RowProperty, 1);
                // The list's height is capped at half the host content's width. For example, a
                // width of 480 gives a cap of 240.
                scrollViewer.MaxHeight = Application.Current.Host.Content.ActualWidth / 2d;
                // The engine is paused before the dialog opens. The Dismissing handler calls play
                // with either button.
                engineMgr.Current.pause();

                var messageBox = new CustomMessageBox
                {
                    Title = "",
                    Caption = Utility.GetResourcesString("AudioTrackSelectTitle"),
                    Message = "",
                    Content = scrollViewer,
                    RightButtonContent = Utility.GetResourcesString("YesName"),
                    LeftButtonContent = Utility.GetResourcesString("CancelName"),
                    IsFullScreen = false
                };
                messageBox.Dismissing += (s, eventArg) =>
                {
                    if (eventArg.Result == CustomMessageBoxResult.RightButton)
                    {
                        foreach (UIElement child in panel.Children)
                        {
                            var radio = child as RadioButton;
                            if (radio.IsChecked.HasValue && radio.IsChecked.Value)
                            {
                                var track = radio.Tag as SoundTrack;
                                // Only the first checked radio button is used. The radios share
                                // one group, so at most one is checked.
                                engineMgr.TrackInfo.CurrentTrackIndex = track.Index;
                                OnUserChangedAudiotrack(this, new RoutedEventArgs());
                                break;
                            }
                        }
                    }
                    engineMgr.Current.play();
                };
                messageBox.Show();
            }
        }

        private void playerEngine_PlaybackRateChanged(object sender, RoutedEventArgs e)
        {
            if (engineMgr != null && engineMgr.Current != null)
            {
                float rate = engineMgr.Current.GetPlaybackRate();
                // At normal speed the tip is cleared. Otherwise it shows the rate, for example "x
                // 1.5".
                if (rate == 1f)
                {
                    AutoHideRateTips.Text = string.Empty;
                }
                else
                {
                    AutoHideRateTips.Text = string.Format("x {0}", rate);
                }
                // The rate is stored on each change. OnNavigatedFrom overwrites it again when the
                // page is left.
                MediaPlayerLoader.CurrentPlaybackRate = rate;
            }
        }

        #endregion

        #region controls

        private void Play_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (engineMgr.Current != null)
            {
                // Stopped, Opened and Init start playback, and Playing pauses. Other states,
                // Paused included, leave the player as it is.
                if (engineMgr.Current.CurrentState == PlayerState.Stopped
                    || engineMgr.Current.CurrentState == PlayerState.Opened
                    || engineMgr.Current.CurrentState == PlayerState.Init)
                {
                    engineMgr.Current.play();
                }
                else if (engineMgr.Current.CurrentState == PlayerState.Playing)
                {
                    engineMgr.Current.pause();
                }
            }
        }

        private void Backward_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                // Unlike OnUserBackward, this tap does not check the source type, so online
                // sources also get the call.
                if (engineMgr.Current != null)
                {
                    engineMgr.Current.backward();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        private void Forward_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                if (engineMgr.Current != null)
                {
                    engineMgr.Current.forward();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        private void Preview_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                SubContainer.ClearSub();
                if (engineMgr != null)
                {
                    // The control-panel taps use PlayPreview and PlayNext and do not check for a
                    // shown message box, unlike the bottom-bar handlers.
                    engineMgr.PlayPreview();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        private void Next_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                SubContainer.ClearSub();
                if (engineMgr != null)
                {
                    engineMgr.PlayNext();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(ex.ToString());
            }
        }

        private void Lock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Same effect as OnUserLock. The control panel's lock state change then sets up the
            // locked timeline.
            ControlPanel.ScreenState = ScreenState.Locked;
        }

        private void Unlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ControlPanel.ScreenState = ScreenState.Unlocked;
        }

        /// <summary>
        /// The drag flag is cleared first, even when no seek follows. Position updates resume in
        /// every case.
        /// </summary>
        private void timelineSlider_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            Log.Instance.WriteLog("timelineSlider_ManipulationCompleted");
            m_timeLineIsDraged = false;
            if (engineMgr == null || engineMgr.Current == null)
            {
                return;
            }

            var state = engineMgr.Current.CurrentState;
            // A release while not Playing or Opened only ends the drag and does not seek.
            if (state != PlayerState.Playing && state != PlayerState.Opened)
            {
                return;
            }

            var avEngine = engineMgr.Current as AVPlayerEngine;
            if (avEngine != null && avEngine.CurrentMediaSource != null && avEngine.CurrentMediaSource.SourceType == MediaSourceType.Local)
            {
                // Seeking mode is turned off before the seek, the reverse of the order in
                // ManipulationStarted.
                avEngine.SetSeekingMode(false);
            }
            // The slider value is milliseconds. The cast to int limits a seek to about 24.8 days,
            // well beyond any media length.
            int milliseconds = (int)timelineSlider.Value;
            var position = new TimeSpan(0, 0, 0, 0, milliseconds);
            engineMgr.Current.seek(position);
        }

        private void timelineSlider_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            Log.Instance.WriteLog("timelineSlider_ManipulationStarted");
            m_timeLineIsDraged = true;
            // The starting value is the base for the first direction check in
            // timelineSlider_ValueChanged.
            m_lastSeekValue = timelineSlider.Value;
            var avEngine = engineMgr.Current as AVPlayerEngine;
            if (avEngine != null && avEngine.CurrentMediaSource != null && avEngine.CurrentMediaSource.SourceType == MediaSourceType.Local)
            {
                // Only local sources on the software AV engine enter seeking mode for slider
                // previews.
                avEngine.SetSeekingMode(true);
            }
        }

        private void timelineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Values set by the position handler arrive while the drag flag is false, so they do
            // not start previews.
            if (m_timeLineIsDraged)
            {
                var position = TimeSpan.FromMilliseconds(timelineSlider.Value);
                AutoHideTips.Text = position.ToString("hh\\:mm\\:ss");
                var avEngine = engineMgr.Current as AVPlayerEngine;
                if (avEngine != null && avEngine.CurrentMediaSource != null && avEngine.CurrentMediaSource.SourceType == MediaSourceType.Local)
                {
                    // The preview direction comes from comparing with the last slider value, which
                    // is updated after each preview.
                    bool isBackward = m_lastSeekValue > timelineSlider.Value;
                    avEngine.SeekPreview(position, isBackward);
                    m_lastSeekValue = timelineSlider.Value;
                    // The elapsed text follows the drag only for local AV sources. For others it
                    // stays until the next position update.
                    LeftText.Text = position.ToString("hh\\:mm\\:ss");
                }
            }
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            // The orientation is forwarded through the manager's dispatcher. `Current` is checked
            // again inside, because the engine may change before the posted call runs.
            engineMgr.Dispatcher.BeginInvoke(() =>
            {
                if (engineMgr != null && engineMgr.Current != null)
                {
                    engineMgr.Current.Orientation = e.Orientation;
                }
            });
            base.OnOrientationChanged(e);
        }

        /// <summary>
        /// Taps normally toggle the panel through gesture_Tap. This handler toggles it only when no
        /// PlayerGesture exists.
        /// </summary>
        private void TouchDetector_Click(object sender, RoutedEventArgs e)
        {
            if (gesture == null)
            {
                ControlPanel.ShowHide();
            }
        }

        /// <summary>
        /// A switch to hardware decoding is refused for items that already failed hardware
        /// decoding. The engine is rebuilt for the new decoder and given the source again.
        /// </summary>
        private void DecodeSwitch_Click(object sender, RoutedEventArgs e)
        {
            // The engine is paused before the check, so a refused switch leaves playback paused.
            engineMgr.Current.pause();
            var oldDecoder = engineMgr.CurrentPlayList.CurrentItem.Decoder;
            if (oldDecoder == DecoderType.Software)
            {
                if (!engineMgr.CurrentPlayList.CurrentItem.SupportHardDecode)
                {
                    MessageBox.Show(Utility.GetResourcesString("NotSupportHD"), Utility.GetResourcesString("AppToast"), MessageBoxButton.OK);
                    return;
                }
                engineMgr.CurrentPlayList.CurrentItem.Decoder = DecoderType.Hardware;
            }
            else
            {
                engineMgr.CurrentPlayList.CurrentItem.Decoder = DecoderType.Software;
            }

            // The engine is rebuilt for the item's new decoder, and the item is then given to it
            // as its source.
            engineMgr.ChangeEngineBySource(engineMgr.CurrentPlayList.CurrentItem);
            engineMgr.SetSource(engineMgr.CurrentPlayList.CurrentItem);
            Log.Instance.WriteLog("-- change decoder from {0} to {1}", oldDecoder, engineMgr.CurrentPlayList.CurrentItem.Decoder);
        }

        /// <summary>
        /// This method sets `IsPlayingNextOrPre` before stopping. `playerEngine_Engine_Stoped` then
        /// treats the stop as deliberate, and it neither moves to the next item nor navigates back
        /// a second time.
        /// </summary>
        private void TryCloseEngine(bool goExternal)
        {
            if (engineMgr.Current == null)
            {
                return;
            }

            // When going to another app, an engine that plays in the background or is paused is
            // not stopped here.
            if (goExternal)
            {
                if ((engineMgr.Current.CurrentState == PlayerState.Playing || engineMgr.Current.CurrentState == PlayerState.Opened)
                    && !engineMgr.Current.PlayInBG)
                {
                    engineMgr.IsPlayingNextOrPre = true;
                    engineMgr.Current.stop();
                }
            }
            else if (engineMgr.Current.CurrentState == PlayerState.Playing
                || engineMgr.Current.CurrentState == PlayerState.Paused
                || engineMgr.Current.CurrentState == PlayerState.Opened)
            {
                engineMgr.IsPlayingNextOrPre = true;
                engineMgr.Current.stop();
            }

            // Clearing the DataContext first detaches the page's bindings from the engine that is
            // about to be closed.
            DataContext = null;
            // Setting `Current` to null raises `Engine_Changed`. That unhooks and closes the
            // engine through `uninitializeEngine`.
            engineMgr.Current = null;
        }

        private void ControlPanel_LockStateChanged(object sender, RoutedEventArgs e)
        {
            // Online sources cannot seek, so the locked-screen timeline is hidden for them.
            if (ControlPanel.ScreenState == ScreenState.Locked
                && engineMgr != null
                && engineMgr.Current != null
                && engineMgr.Current.CurrentMediaSource != null)
            {
                if (engineMgr.Current.CurrentMediaSource.SourceSubType == MediaSourceSubType.Online)
                {
                    lockedTimeline.Visibility = Visibility.Collapsed;
                    return;
                }
                // Other sources show the locked timeline whenever the screen locks. Unlocking
                // leaves its visibility unchanged.
                lockedTimeline.Visibility = Visibility.Visible;
            }
        }

        #endregion
	}
}
