/*
 * Opens the player page the way the app does and drives it with touches, dialogs and back presses.
 * Open installs a fresh state manager, sets up a frame on the UI thread showing the hub page, then
 * calls loadPlayer and waits until the player page carries an engine as its DataContext. UI
 * objects are read and touched only inside TestEnvironment.OnUi, and asynchronous outcomes are
 * polled with WaitUntil. WithDialogs swaps the dialog hooks only for one action. Tests cover
 * playback controls, returning after the list is lost, menus and settings that outlive the page,
 * locking, gestures and decoders, capture and sharing, and files that fail to play.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Elravex.Common;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Common;
using Elravex.MediaEngine.Controls;
using Elravex.MediaEngine.Gesture;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Menu;
using Elravex.MediaEngine.Primitives;
using Elravex.Model;
using Elravex.Utils;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Platform;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The player page as the app opens it: MediaPlayerLoader.loadPlayer navigates the frame to
    /// it, and the user touches it.
    /// </summary>
    public class PlayerPageTests
    {
        static List<MediaSource> Videos(string folder, params string[] names)
        {
            // Each item is a 60-second MP4 captioned with its file name.
            return names.Select(n => new MediaSource { Source = new Uri(MediaFiles.Mp4(folder, n, 60)), Caption = n }).ToList();
        }

        static SimpleMediaPlayerPage Open(IPlayListProvider list, out PhoneApplicationFrame frame)
        {
            // A new state manager is set before every open.
            MediaPlayerLoader.StateManager = new MediaPlayerLoader.AppStateManager();
            var root = TestEnvironment.OnUi(() =>
            {
                var f = new PhoneApplicationFrame();
                Application.Current.RootVisual = f;
                // The hub page comes first, so the player has a page to go back to.
                f.Navigate(new Uri("/MediaHubImage.xaml", UriKind.Relative));
                return f;
            });
            TestEnvironment.WaitUntil(() => root.Content != null, "the first page");
            TestEnvironment.OnUi(() => MediaPlayerLoader.loadPlayer(root.NavigationService, list));
            // The page alone is not enough: its DataContext must already hold an engine.
            TestEnvironment.WaitUntil(() => root.Content is SimpleMediaPlayerPage && Engine((SimpleMediaPlayerPage)root.Content) != null, "the player page");
            frame = root;
            return TestEnvironment.OnUi(() => (SimpleMediaPlayerPage)root.Content);
        }

        /// <summary>
        /// The page's engine (read on the UI thread).
        /// </summary>
        static IMediaPlayerEngine Engine(SimpleMediaPlayerPage page)
        {
            // The as-cast gives null until the DataContext is an engine, which Open's wait relies
            // on.
            return page.DataContext as IMediaPlayerEngine;
        }

        static void WaitForPlaying(SimpleMediaPlayerPage page, IMediaSource item)
        {
            // The item is matched by its Source address, not by object identity.
            TestEnvironment.WaitUntil(() => Engine(page) != null && Engine(page).CurrentMediaSource != null && Engine(page).CurrentMediaSource.Source == item.Source && Engine(page).CurrentState == PlayerState.Playing, "playing " + item.Caption);
        }

        static void Tap(UIElement element)
        {
            TestEnvironment.OnUi(() => Touch.Tap(element));
        }

        /// <summary>
        /// The menu the service shows for the id, once it is on the screen.
        /// </summary>
        static T Menu<T>(MenuIdentify id) where T : PlayerMenu
        {
            // The factory keeps one menu per id, so this is the instance the service shows.
            var menu = (T)Singleton<MenuFactory>.Instance.GetMenuByType(id);
            bool loaded = false;
            TestEnvironment.OnUi(() => menu.Loaded += (s, e) => loaded = true);
            // Loaded may already have fired before the handler was added, so a parent also counts
            // as shown.
            TestEnvironment.WaitUntil(() => loaded || menu.Parent != null, "the menu " + id);
            // An empty UI call lets work already queued on the dispatcher finish before the menu
            // is used.
            TestEnvironment.OnUi(() => { });
            return menu;
        }

        static T Named<T>(FrameworkElement root, string name) where T : class
        {
            // FindName gives null when no element has the name or it is not a T.
            return TestEnvironment.OnUi(() => root.FindName(name) as T);
        }

        /// <summary>
        /// Answers the dialogs shown while the action runs, then puts the usual answers back.
        /// </summary>
        static void WithDialogs(Action<CustomMessageBox> dialog, Func<string, MessageBoxResult> message, Action action)
        {
            var shownBox = DialogHost.CustomMessageBoxShown;
            var shownMessage = DialogHost.MessageBox;
            // The answer is posted through the dispatcher, so it runs after the box-shown hook has
            // returned.
            DialogHost.CustomMessageBoxShown = box => Deployment.Current.Dispatcher.BeginInvoke(() => dialog(box));
            DialogHost.MessageBox = (text, caption, button) => message(text);
            try
            {
                action();
            }
            finally
            {
                // The hooks are restored even when the action throws.
                DialogHost.CustomMessageBoxShown = shownBox;
                DialogHost.MessageBox = shownMessage;
            }
        }

        [Fact]
        public void TheLoadedPlayerPlaysPausesSeeksOnTheTimelineGoesToTheNextAndSavesThePositionOnBack()
        {
            var items = Videos(TestEnvironment.NewFolder(), "one.mp4", "two.mp4", "three.mp4");
            PhoneApplicationFrame frame;
            // Sequence style makes the next button move from one.mp4 to two.mp4.
            var page = Open(new PlayList(items.Cast<IMediaSource>(), items[0]) { CurrentStyle = PlayListStyle.Sequence }, out frame);
            WaitForPlaying(page, items[0]);
            // The right text shows the 60 seconds from the file's header.
            Assert.Equal("00:01:00", TestEnvironment.OnUi(() => page.RightText.Text));

            Tap(page.PlayButton);
            TestEnvironment.WaitUntil(() => Engine(page).CurrentState == PlayerState.Paused, "paused");
            Tap(page.PlayButton);
            WaitForPlaying(page, items[0]);

            // The bottom bar's third custom button is expected to go to the next item.
            Tap(page.Bottombar.CustomButtons[2]);
            WaitForPlaying(page, items[1]);
            // Half the slider's width on a 60-second item lands at 30 seconds.
            TestEnvironment.OnUi(() => Touch.Drag(page.timelineSlider, 0, 0, page.timelineSlider.ActualWidth / 2, 0));
            TestEnvironment.WaitUntil(() => Engine(page).Position >= TimeSpan.FromSeconds(30), "the position the timeline was dragged to");
            Assert.Equal("00:00:30", TestEnvironment.OnUi(() => page.AutoHideTips.Text));

            // The engine is kept so its state can be checked after the page is gone.
            var engine = TestEnvironment.OnUi(() => Engine(page));
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            TestEnvironment.WaitUntil(() => !(frame.Content is SimpleMediaPlayerPage), "the page before the player");
            TestEnvironment.WaitUntil(() => engine.CurrentState == PlayerState.Closed, "the engine closed");
            // The saved position is in milliseconds: 30 seconds plus a little playing time.
            Assert.InRange(items[1].PlayPosition, 30000, 35000);
        }

        [Fact]
        public void ComingBackToThePlayerWhoseListTheAppLostWhileAwayGoesBackToThePageBefore()
        {
            var items = Videos(TestEnvironment.NewFolder(), "clip.mp4");
            PhoneApplicationFrame frame;
            var page = Open(new PlayList(items.Cast<IMediaSource>(), items[0]), out frame);
            WaitForPlaying(page, items[0]);
            // The path below needs background play enabled.
            Assert.True(AppSetting.Instance.PlayBGEnable);

            // The user leaves the app from the player and comes back (a Back navigation to it);
            // meanwhile the app's memory, which held the list, was let go.
            TestEnvironment.OnUi(() => frame.Deactivate());
            MediaPlayerLoader.PlayObject = null;
            TestEnvironment.OnUi(() => frame.Activate());
            // The frame shows the hub page with nothing to go back to, so the player was left.
            TestEnvironment.WaitUntil(() => frame.Content is MediaHubImage && !frame.CanGoBack, "the page before the player");
        }

        [Fact]
        public void TheMainMenuPausesWhileOpenAndItsMenusPickTheItemThePlayStyleAndTheSubtitle()
        {
            string folder = TestEnvironment.NewFolder();
            var items = Videos(folder, "one.mp4", "two.mp4", "three.mp4");
            // The subtitle shares three.mp4's base name and shows "Hello" from 0.2 to 30 seconds.
            File.WriteAllText(Path.Combine(folder, "three.srt"), "1\n00:00:00,200 --> 00:00:30,000\nHello\n");
            var list = new PlayList(items.Cast<IMediaSource>(), items[0]) { CurrentStyle = PlayListStyle.Sequence };
            PhoneApplicationFrame frame;
            var page = Open(list, out frame);
            WaitForPlaying(page, items[0]);

            Tap(page.MenuButton);
            var main = Menu<MainMenu>(MenuIdentify.Menu_Id_Main);
            // Opening the main menu pauses playback.
            TestEnvironment.WaitUntil(() => Engine(page).CurrentState == PlayerState.Paused, "paused under the menu");
            // Back closes the menu and playback resumes on the same page.
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            WaitForPlaying(page, items[0]);
            Assert.Same(page, TestEnvironment.OnUi(() => frame.Content));

            WithDialogs(box => box.Dismiss(CustomMessageBoxResult.LeftButton), text => MessageBoxResult.OK, () =>
            {
                Tap(page.MenuButton);
                Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "PlayListButton"));
                var playList = Menu<PlaylistMenu>(MenuIdentify.Menu_Id_PlayList);
                // Selecting the third entry plays three.mp4 and closes the menus.
                TestEnvironment.OnUi(() => playList.PlayListSelector.SelectedIndex = 2);
                WaitForPlaying(page, items[2]);
            });
            Assert.False(TestEnvironment.OnUi(() => page.MenuService.IsMenuOpened));

            foreach (var style in new[] { "RepeatButton", "RandomButton" })
            {
                Tap(page.MenuButton);
                Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "PlayListStyleButton"));
                var styleMenu = Menu<PlayListStyleMenu>(MenuIdentify.Menu_Id_PlayListStyle);
                TestEnvironment.OnUi(() => { });
                Tap(Named<RadioButton>(styleMenu, style));
                TestEnvironment.WaitUntil(() => !page.MenuService.IsMenuOpened, "the menus closed");
                // The Repeat button gives Repeat, and the Random button gives Shuffle.
                Assert.Equal(style == "RepeatButton" ? PlayListStyle.Repeat : PlayListStyle.Shuffle, list.CurrentStyle);
            }

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "SubtitleButton"));
            var subtitles = Menu<SubTitleSelectMenu>(MenuIdentify.Menu_Id_Subtitle);
            var choices = TestEnvironment.OnUi(() => subtitles.ContentPanel.Children.Cast<RadioButton>().ToList());
            // The found file is listed by its extension, followed by the no-subtitle choice.
            Assert.Equal(new object[] { "srt", Utility.GetResourcesString("WithoutSubtitle") }, TestEnvironment.OnUi(() => choices.Select(c => c.Content).ToArray()));
            Tap(choices[0]);
            TestEnvironment.WaitUntil(() => ((TextBlock)page.SubContainer.Content).Text == "Hello", "the subtitle line");
            // The item records the chosen subtitle as "srt".
            Assert.Equal("srt", items[2].Sub);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "SubtitleButton"));
            subtitles = Menu<SubTitleSelectMenu>(MenuIdentify.Menu_Id_Subtitle);
            Tap(TestEnvironment.OnUi(() => subtitles.ContentPanel.Children.Last()));
            // The last choice sets the item's subtitle to an empty string and clears the shown
            // line.
            TestEnvironment.WaitUntil(() => items[2].Sub == "" && ((TextBlock)page.SubContainer.Content).Text == "", "no subtitle");
            WaitForPlaying(page, items[2]);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "PreviewButton"));
            // The preview button goes back from three.mp4 to two.mp4.
            WaitForPlaying(page, items[1]);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "SubtitleButton"));
            Menu<SubTitleSelectMenu>(MenuIdentify.Menu_Id_Subtitle);
            // Two back presses close the subtitle menu and then the main menu, and the page stays.
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey() && frame.PressBackKey()));
            Assert.False(TestEnvironment.OnUi(() => page.MenuService.IsMenuOpened));
            Assert.Same(page, TestEnvironment.OnUi(() => frame.Content));
        }
        [Fact]
        public void TheMenusSetRateAndAudioTrackTheButtonOrderOutlivesThePageAndTheSleepTimerClosesThePlayer()
        {
            string folder = TestEnvironment.NewFolder();
            // Two sound tracks make the page offer an audio track choice when it opens.
            var movie = new MediaSource { Source = new Uri(MediaFiles.Mp4(folder, "movie.mp4", 60, "mp4a", "mp4a")), Caption = "movie.mp4" };
            var items = new List<MediaSource> { movie }.Concat(Videos(folder, "two.mp4")).ToList();
            PhoneApplicationFrame frame = null;
            SimpleMediaPlayerPage page = null;
            var offered = new List<string>();
            WithDialogs(box =>
            {
                offered.Add(box.Caption);
                box.Dismiss(CustomMessageBoxResult.LeftButton);
            }, text => MessageBoxResult.OK, () =>
            {
                page = Open(new PlayList(items.Cast<IMediaSource>(), movie), out frame);
                // Exactly one dialog is expected before playback starts.
                TestEnvironment.WaitUntil(() => offered.Count == 1, "the audio track dialog");
                WaitForPlaying(page, movie);
            });
            Assert.Equal(Utility.GetResourcesString("AudioTrackSelectTitle"), offered[0]);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "PlaybackRateButton"));
            // The 1.5x choice shows "x 1.5" and sets the engine's rate.
            Tap(Named<RadioButton>(Menu<PlaybackRateSelectMenu>(MenuIdentify.Menu_Id_PlayBackRate), "Rate15Button"));
            TestEnvironment.WaitUntil(() => page.AutoHideRateTips.Text == "x 1.5" && !page.MenuService.IsMenuOpened, "the rate shown");
            Assert.Equal(1.5f, TestEnvironment.OnUi(() => Engine(page).GetPlaybackRate()));

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "AudioTrackButton"));
            var tracks = Menu<AudioTrackSelectMenu>(MenuIdentify.Menu_Id_AudioTrack);
            // One entry for each of the file's two sound tracks.
            Assert.Equal(2, TestEnvironment.OnUi(() => tracks.ContentPanel.Children.Count));
            Tap(TestEnvironment.OnUi(() => tracks.ContentPanel.Children[1]));
            TestEnvironment.WaitUntil(() => !page.MenuService.IsMenuOpened, "the menus closed");
            // Picking the second entry stores track index 2 in the source's track info.
            Assert.Equal(2, AudioTrackInfo.Parse(movie.AudioTrackInfo).CurrentTrackIndex);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "CustomButtonButton"));
            var order = Menu<CustomButtonMenu>(MenuIdentify.Menu_Id_CustomButton);
            TestEnvironment.WaitUntil(() => order.reorderListBox.Items.Count == 8, "the buttons to order");
            // Each row is an eighth of the list's height, so moving up seven rows puts the last
            // button first.
            TestEnvironment.OnUi(() => Touch.Drag((UIElement)order.reorderListBox.Containers[7], 0, 0, 0, -7 * order.reorderListBox.ActualHeight / 8));
            // Two back presses close the order menu and the main menu, and the bar is rebuilt.
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey() && frame.PressBackKey()));
            TestEnvironment.WaitUntil(() => page.Bottombar.CustomButtons[0].ButtonInfo.ButtonType == PlayerButtonType.Button_Capture, "the bar rebuilt");
            // The saved order holds the four bar buttons, with Capture first.
            Assert.Equal("Button_Capture,Button_FastBackward,Button_FastForward,Button_Next", AppSetting.Instance.CustomButtonOrder);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "AutoCloseButton"));
            Tap(Named<RadioButton>(Menu<AutoCloseMenu>(MenuIdentify.Menu_Id_AutoClose), "Minutes15Button"));
            TestEnvironment.WaitUntil(() => CountDown.Instance.IsRunning && !page.MenuService.IsMenuOpened, "the sleep timer set");
            // The 15-minute timer's hit time lies 14.9 to 15 minutes ahead.
            Assert.InRange((CountDown.Instance.HitTime - DateTime.Now).TotalMinutes, 14.9, 15);
            var engine = TestEnvironment.OnUi(() => Engine(page));
            // The hit time is moved to one second ahead so the closing is seen without waiting 15
            // minutes.
            CountDown.Instance.Start(DateTime.Now.AddSeconds(1));
            TestEnvironment.WaitUntil(() => !(frame.Content is SimpleMediaPlayerPage) && engine.CurrentState == PlayerState.Closed, "the player closed by the timer");

            try
            {
                // A new player page reads the saved order, so Capture is still first.
                var again = Open(new PlayList(items.Cast<IMediaSource>(), items[1]), out frame);
                TestEnvironment.WaitUntil(() => again.Bottombar.CustomButtons.Count == 4 && again.Bottombar.CustomButtons[0].ButtonInfo != null, "the bar");
                Assert.Equal(PlayerButtonType.Button_Capture, TestEnvironment.OnUi(() => again.Bottombar.CustomButtons[0].ButtonInfo.ButtonType));
            }
            finally
            {
                // The order is reset so later tests see the default bar.
                AppSetting.Instance.CustomButtonOrder = string.Empty;
            }
        }

        [Fact]
        public void TheScreenLocksAndUnlocksTheDecoderSwitchesAndDragsSeekSetVolumeAndBrightness()
        {
            var items = new[] { new VideoFile(MediaFiles.Mp4(TestEnvironment.NewFolder(), "one.mp4", 60)) };
            PhoneApplicationFrame frame;
            var page = Open(new PlayList(items.Cast<IMediaSource>(), items[0]), out frame);
            WaitForPlaying(page, items[0]);

            // The fourth custom button locks the screen: the locked panel and locked timeline show
            // and the controls hide.
            Tap(page.Bottombar.CustomButtons[3]);
            Assert.Equal(new[] { Visibility.Visible, Visibility.Collapsed, Visibility.Visible },
                TestEnvironment.OnUi(() => new[] { page.lockedPanel.Visibility, page.unlockedPanel.Visibility, page.lockedTimeline.Visibility }));
            // Back is used up while locked, so the page stays.
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            Assert.Same(page, TestEnvironment.OnUi(() => frame.Content));
            Tap(page.UnlockButton);
            Assert.Equal(ScreenState.Unlocked, TestEnvironment.OnUi(() => page.ControlPanel.ScreenState));
            // A tap on the touch area hides the controls.
            Tap(page.TouchDetector);
            Assert.Equal(Visibility.Collapsed, TestEnvironment.OnUi(() => page.unlockedPanel.Visibility));

            // The start is taken only once playback has begun.
            TestEnvironment.WaitUntil(() => Engine(page).Position > TimeSpan.Zero, "the clock moving");
            var start = TestEnvironment.OnUi(() => Engine(page).Position);
            // A horizontal drag of half the width seeks half the 60-second duration, 30 seconds.
            TestEnvironment.OnUi(() => Touch.Drag(page.TouchDetector, 100, 200, page.TouchDetector.ActualWidth / 2, 0));
            TestEnvironment.WaitUntil(() => Engine(page).Position >= start + TimeSpan.FromSeconds(30), "the position 30 s on");
            // Volume starts at 0.5 so the quarter-height drag's change is known.
            TestEnvironment.OnUi(() => Engine(page).Volume = 0.5);
            TestEnvironment.OnUi(() => Touch.Drag(page.TouchDetector, page.TouchDetector.ActualWidth - 10, 400, 0, -page.TouchDetector.ActualHeight / 4));
            TestEnvironment.OnUi(() => Touch.Drag(page.TouchDetector, 10, 400, 0, page.TouchDetector.ActualHeight / 4));
            // After the drags, volume and brightness read 0.75 on the engine and in the loader's
            // copies.
            Assert.Equal(new[] { 0.75, 0.75, 0.75, 0.75 }, TestEnvironment.OnUi(() => new[] { Engine(page).Volume, MediaPlayerLoader.CurrentVolume, Engine(page).Brightness, MediaPlayerLoader.CurrentBrightness }));
            Assert.Equal(Utility.GetResourcesString("BrightnessName") + "75%", TestEnvironment.OnUi(() => page.AutoHideBrightnessTips.Text));
            // The loader's levels go back to 1 for later tests.
            MediaPlayerLoader.CurrentVolume = MediaPlayerLoader.CurrentBrightness = 1;

            Tap(page.DecodeSwitch);
            // The switch moves to the hardware engine and records Hardware on the item.
            TestEnvironment.WaitUntil(() => Engine(page) is MediaElementPlayerEngine && Engine(page).CurrentState == PlayerState.Playing, "the hardware decoder playing");
            Assert.Equal(DecoderType.Hardware, items[0].Decoder);
            Tap(page.DecodeSwitch);
            TestEnvironment.WaitUntil(() => Engine(page) is AVPlayerEngine && Engine(page).CurrentState == PlayerState.Playing, "the software decoder playing");
        }

        [Fact]
        public void ACapturedFrameWithTwoTextBubblesIsSharedToWeChatAndOfferedToWeibo()
        {
            var items = Videos(TestEnvironment.NewFolder(), "clip.mp4");
            PhoneApplicationFrame frame;
            var page = Open(new PlayList(items.Cast<IMediaSource>(), items[0]), out frame);
            WaitForPlaying(page, items[0]);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "CaptureButton"));
            // The capture screen shows once the menus have closed.
            TestEnvironment.WaitUntil(() => page.capturePanel.Visibility == Visibility.Visible && !page.MenuService.IsMenuOpened, "the capture screen");

            foreach (var text in new[] { "first", "second" })
            {
                WithDialogs(box =>
                {
                    ((BubbleTextInput)box.Content).InputBox.Text = text;
                    ((ApplicationBarIconButton)page.ApplicationBar.Buttons[1]).PerformClick();
                }, message => MessageBoxResult.OK, () =>
                {
                    int count = TestEnvironment.OnUi(() => page.capturePanel.BubbleContainer.Children.Count);
                    Tap(page.capturePanel.AddBubbleBtn);
                    // Waits for the new bubble and for the dialog to close.
                    TestEnvironment.WaitUntil(() => page.capturePanel.BubbleContainer.Children.Count == count + 1 && !CustomMessageBox.IsShown, "a bubble");
                });
            }
            Assert.Equal(new[] { "first", "second" }, TestEnvironment.OnUi(() => page.capturePanel.BubbleContainer.Children.Cast<Bubble>().Select(b => b.Text).ToArray()));

            Tap(page.capturePanel.CaptureBtn);
            // Capturing writes the picture and opens the share choices.
            TestEnvironment.WaitUntil(() => page.PickShareContextMenu.IsOpen, "the share choices");
            string picture = TestEnvironment.OnUi(() => page.capturePanel.CaptureResult);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(picture).Take(2));

            // The count before sharing lets only the new message be checked.
            int received = MicroMsg.sdk.WeChatApp.Received.Count;
            Tap(page.ShareToWeChatFriend);
            TestEnvironment.WaitUntil(() => MicroMsg.sdk.WeChatApp.Received.Count > received, "the message in WeChat");
            var request = MicroMsg.sdk.WeChatApp.Received.Last();
            Assert.Equal(1, request.Scene);
            // Scene 1 is checked, and the image data is the whole picture file.
            Assert.Equal(File.ReadAllBytes(picture).Length, ((MicroMsg.sdk.WXImageMessage)request.Message).ImageData.Length);

            Uri asked = null;
            TestEnvironment.OnUi(() =>
            {
                frame.Navigating += (s, e) =>
                {
                    asked = e.Uri;
                    // The navigation is cancelled, so the page stays while its address is
                    // recorded.
                    e.Cancel = true;
                };
                page.PickShareContextMenu.Open();
                Touch.Tap(page.ShareToSinaWeiboName);
            });
            TestEnvironment.WaitUntil(() => asked != null, "the Weibo share page asked for");
            Assert.StartsWith("/Elravex.LanreLin;component/WeiboSharePage.xaml?text=", asked.OriginalString);
            // The escaped picture path is the last parameter.
            Assert.EndsWith("&image=" + Uri.EscapeDataString(picture), asked.OriginalString);

            // Leaving the capture screen with back raises a dialog, answered with the right
            // button.
            WithDialogs(box => box.Dismiss(CustomMessageBoxResult.RightButton), message => MessageBoxResult.OK, () =>
            {
                Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
                TestEnvironment.WaitUntil(() => page.ControlPanel.ScreenState == ScreenState.Unlocked && page.capturePanel.Visibility == Visibility.Collapsed, "the capture screen left");
            });
        }

        [Fact]
        public void AFileNeitherDecoderOpensShowsTheErrorOnceAndAnAc3TrackOffersTheStoreWhileTheLicenceStays()
        {
            string folder = TestEnvironment.NewFolder();
            string text = Path.Combine(folder, "broken.mp4");
            File.WriteAllText(text, "Only text, with no video header.");
            // A text file named .mp4, tried first with the hardware decoder.
            var broken = new MediaSource { Source = new Uri(text), Caption = "broken.mp4", Decoder = DecoderType.Hardware };
            var messages = new List<string>();
            var engines = new List<IMediaPlayerEngine>();
            PhoneApplicationFrame frame = null;
            WithDialogs(box => { }, text =>
            {
                messages.Add(text);
                if (messages.Count == 1)
                    engines[0].CurrentState = PlayerState.Failed;
                return MessageBoxResult.OK;
            }, () =>
            {
                MediaPlayerLoader.StateManager = new MediaPlayerLoader.AppStateManager();
                frame = TestEnvironment.OnUi(() =>
                {
                    var f = new PhoneApplicationFrame();
                    Application.Current.RootVisual = f;
                    f.Navigate(new Uri("/MediaHubImage.xaml", UriKind.Relative));
                    f.Navigated += (s, e) =>
                    {
                        var player = e.Content as SimpleMediaPlayerPage;
                        if (player != null)
                            player.ValueChanged += (o, change) => { if (change.NewValue is IMediaPlayerEngine) engines.Add((IMediaPlayerEngine)change.NewValue); };
                    };
                    return f;
                });
                TestEnvironment.WaitUntil(() => frame.Content != null, "the first page");
                TestEnvironment.OnUi(() => MediaPlayerLoader.loadPlayer(frame.NavigationService, new PlayList(broken)));
                TestEnvironment.WaitUntil(() => messages.Count == 1 && !(frame.Content is SimpleMediaPlayerPage), "the error and the page before");
                // The pause gives a second message time to appear before they are counted.
                System.Threading.Thread.Sleep(300);
            });
            Assert.Equal(new[] { Utility.GetResourcesString("PlayErrorMsg") }, messages);
            // The hardware engine is tried first, then the software one.
            Assert.Equal(new[] { typeof(MediaElementPlayerEngine), typeof(AVPlayerEngine) }, engines.Select(e => e.GetType()));
            Assert.Equal(DecoderType.Software, broken.Decoder);
            // The item is left on software decoding and marked as unable to decode in hardware.
            Assert.False(broken.SupportHardDecode);

            // An AC-3 sound track triggers the upgrade offer.
            var ac3 = new MediaSource { Source = new Uri(MediaFiles.Mp4(folder, "ac3.mp4", 60, "ac-3")), Caption = "ac3.mp4" };
            // Clearing the list lets the check below count only this store page.
            TaskHost.Shown.Clear();
            WithDialogs(box => { }, text =>
            {
                messages.Add(text);
                return MessageBoxResult.OK;
            }, () =>
            {
                Open(new PlayList(ac3), out frame);
                TestEnvironment.WaitUntil(() => TaskHost.Shown.Count == 1, "the store page");
            });
            Assert.Equal(Utility.GetResourcesString("UpgradeToProMsgAC3OrDTS"), messages.Last());
            // The store page opens the Pro app's detail.
            Assert.Equal("MarketplaceDetailTask Applications " + AppSetting.Instance.GetAppID(AppType.Pro), TaskHost.Shown[0]);
            // Trial mode is unchanged after the offer.
            Assert.True(Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);
        }

        /// <summary>
        /// The host the menus ask for their data, and tell their actions to.
        /// </summary>
        sealed class Host : IMenuHost
        {
            /// <summary>
            /// Each action a menu reports, in order.
            /// </summary>
            internal readonly List<PlayerButtonType> Actions = new List<PlayerButtonType>();

            public void onMenuAction(object sender, PlayerMenuActionEventArgs args)
            {
                Actions.Add(args.ButtonType);
            }

            public object GetMenuDataContextById(MenuIdentify id)
            {
                // Every menu gets a null data context.
                return null;
            }
        }

        [Fact]
        public void TheMenuServiceTellsTheFirstOpenedTheTopClosedAndAllClosedAndTheBackKeyClosesTheInnermostFirst()
        {
            var host = new Host();
            var events = new List<string>();
            var service = new PlayerMenuService(host);
            service.FirstMenuOpened += (s, e) => events.Add("first " + e.Menu.MenuId);
            service.MenuOpened += (s, e) => events.Add("opened " + e.Menu.MenuId);
            service.TopMenuClosed += (s, e) => events.Add("top closed " + e.Menu.MenuId);
            service.MenuClosed += (s, e) => events.Add("all closed");
            // Cancel is true when the service handled the back press.
            Func<bool> back = () =>
            {
                var args = new CancelEventArgs();
                service.OnBackKeyPress(args);
                return args.Cancel;
            };
            // The menu cache is cleared so this service shows new menus, and cleared again at the
            // end.
            Singleton<MenuFactory>.Instance.ClearCache();

            TestEnvironment.OnUi(() => service.OpenMenuByIdentify(MenuIdentify.Menu_Id_Main));
            var main = Menu<MainMenu>(MenuIdentify.Menu_Id_Main);
            Tap(Named<Button>(main, "NextButton"));
            Tap(Named<Button>(main, "AutoCloseButton"));
            var sleep = Menu<AutoCloseMenu>(MenuIdentify.Menu_Id_AutoClose);
            TestEnvironment.OnUi(() => service.OpenMenuByIdentify(MenuIdentify.Menu_Id_CustomButton));
            // Three presses close the custom button, sleep timer and main menus in turn; the
            // fourth finds nothing open.
            Assert.Equal(new[] { true, true, true, false }, TestEnvironment.OnUi(() => new[] { back(), back(), back(), back() }));

            // The next button reports Button_Next to the host.
            Assert.Equal(new[] { PlayerButtonType.Button_Next }, host.Actions);
            // The sleep timer menu's owner is the main menu, held weakly.
            Assert.Same(main, TestEnvironment.OnUi(() => sleep.Owner.TryGetTarget(out PlayerMenu owner) ? owner : null));
            // The sleep timer menu reports its id as Menu_Id_Unknown.
            Assert.Equal(new[]
            {
                "first Menu_Id_Main", "opened Menu_Id_Main", "opened Menu_Id_Unknown", "opened Menu_Id_CustomButton",
                "top closed Menu_Id_CustomButton", "top closed Menu_Id_Unknown", "top closed Menu_Id_Main", "all closed"
            }, events);
            Singleton<MenuFactory>.Instance.ClearCache();
        }

        [Fact]
        public void DragsSeekBySharesOfTheDurationSetLevelsBySharesOfTheHeightAndPinchesAndHandledDragsReachNoHandler()
        {
            var surface = new Grid { Width = 800, Height = 400 };
            var gesture = new PlayerGesture(surface);
            // Seeks are shares of a 10-minute duration across the 800-pixel width.
            var seek = new SeekGestureHandler { Duration = TimeSpan.FromMinutes(10) };
            var volume = new VolumeGesturehandler();
            var brightness = new BrightnessGestureHandler();
            foreach (var handler in new IGestureHandler[] { seek, volume, brightness })
                gesture.Addhandler(handler);
            var heard = new List<string>();
            seek.Seeking += (s, e) => heard.Add("seek " + e.Action + " " + e.SeekPos.TotalSeconds + " " + e.Direction);
            volume.VolumeChanged += (s, e) => heard.Add("volume " + e.Action + " " + e.Level);
            brightness.BrightnessChanged += (s, e) => heard.Add("brightness " + e.Action + " " + e.Level);
            gesture.Pinched += (s, e) => heard.Add("pinch " + e.Action + " " + (e.Manipulation == null ? "" : e.Manipulation.PinchManipulation.CumulativeScale.ToString()));
            bool pan = false;
            // When a drag is marked handled here, no gesture handler hears it.
            gesture.Draged += (s, e) => e.IsHandled = pan;

            // -200 of 800 pixels is a quarter, 150 seconds back, in two steps of 75; Complete
            // reports UnChanged.
            Touch.Drag(surface, 100, 100, -200, 10, 2);
            // Starting at x=600, 100 pixels up of 400 gives volume -25 in one step.
            Touch.Drag(surface, 600, 300, 5, -100, 1);
            // Starting at x=100, 40 pixels down of 400 gives brightness 10.
            Touch.Drag(surface, 100, 300, 0, 40, 1);
            // Pinch Complete has no manipulation, so it prints no scale.
            Touch.Pinch(surface, 400, 200, 2, 1);
            pan = true;
            // This drag is handled by the Draged subscriber, so nothing is heard.
            Touch.Drag(surface, 100, 100, 200, 0, 1);

            Assert.Equal(new[]
            {
                "seek Start -75 Backward", "seek Delta -75 Backward", "seek Delta -150 Backward", "seek Complete -150 UnChanged",
                "volume Start -25", "volume Delta -25", "volume Complete -25",
                "brightness Start 10", "brightness Delta 10", "brightness Complete 10",
                "pinch Start 2", "pinch Delta 2", "pinch Complete "
            }, heard);
        }
    }
}
