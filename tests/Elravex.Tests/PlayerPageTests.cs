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
using Elravex.MediaEngine.Controls;
using Elravex.MediaEngine.Gesture;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Menu;
using Elravex.MediaEngine.Primitives;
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
            return names.Select(n => new MediaSource { Source = new Uri(MediaFiles.Mp4(folder, n, 60)), Caption = n }).ToList();
        }

        static SimpleMediaPlayerPage Open(IPlayListProvider list, out PhoneApplicationFrame frame)
        {
            MediaPlayerLoader.StateManager = new MediaPlayerLoader.AppStateManager();
            var root = TestEnvironment.OnUi(() =>
            {
                var f = new PhoneApplicationFrame();
                Application.Current.RootVisual = f;
                f.Navigate(new Uri("/MediaHubImage.xaml", UriKind.Relative));
                return f;
            });
            TestEnvironment.WaitUntil(() => root.Content != null, "the first page");
            TestEnvironment.OnUi(() => MediaPlayerLoader.loadPlayer(root.NavigationService, list));
            TestEnvironment.WaitUntil(() => root.Content is SimpleMediaPlayerPage && Engine((SimpleMediaPlayerPage)root.Content) != null, "the player page");
            frame = root;
            return TestEnvironment.OnUi(() => (SimpleMediaPlayerPage)root.Content);
        }

        /// <summary>
        /// The page's engine (read on the UI thread).
        /// </summary>
        static IMediaPlayerEngine Engine(SimpleMediaPlayerPage page)
        {
            return page.DataContext as IMediaPlayerEngine;
        }

        static void WaitForPlaying(SimpleMediaPlayerPage page, IMediaSource item)
        {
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
            var menu = (T)Singleton<MenuFactory>.Instance.GetMenuByType(id);
            bool loaded = false;
            TestEnvironment.OnUi(() => menu.Loaded += (s, e) => loaded = true);
            TestEnvironment.WaitUntil(() => loaded || menu.Parent != null, "the menu " + id);
            TestEnvironment.OnUi(() => { });
            return menu;
        }

        static T Named<T>(FrameworkElement root, string name) where T : class
        {
            return TestEnvironment.OnUi(() => root.FindName(name) as T);
        }

        /// <summary>
        /// Answers the dialogs shown while the action runs, then puts the usual answers back.
        /// </summary>
        static void WithDialogs(Action<CustomMessageBox> dialog, Func<string, MessageBoxResult> message, Action action)
        {
            var shownBox = DialogHost.CustomMessageBoxShown;
            var shownMessage = DialogHost.MessageBox;
            DialogHost.CustomMessageBoxShown = box => Deployment.Current.Dispatcher.BeginInvoke(() => dialog(box));
            DialogHost.MessageBox = (text, caption, button) => message(text);
            try
            {
                action();
            }
            finally
            {
                DialogHost.CustomMessageBoxShown = shownBox;
                DialogHost.MessageBox = shownMessage;
            }
        }

        [Fact]
        public void TheLoadedPlayerPlaysPausesSeeksOnTheTimelineGoesToTheNextAndSavesThePositionOnBack()
        {
            var items = Videos(TestEnvironment.NewFolder(), "one.mp4", "two.mp4", "three.mp4");
            PhoneApplicationFrame frame;
            var page = Open(new PlayList(items.Cast<IMediaSource>(), items[0]) { CurrentStyle = PlayListStyle.Sequence }, out frame);
            WaitForPlaying(page, items[0]);
            Assert.Equal("00:01:00", TestEnvironment.OnUi(() => page.RightText.Text));

            Tap(page.PlayButton);
            TestEnvironment.WaitUntil(() => Engine(page).CurrentState == PlayerState.Paused, "paused");
            Tap(page.PlayButton);
            WaitForPlaying(page, items[0]);

            Tap(page.Bottombar.CustomButtons[2]);
            WaitForPlaying(page, items[1]);
            TestEnvironment.OnUi(() => Touch.Drag(page.timelineSlider, 0, 0, page.timelineSlider.ActualWidth / 2, 0));
            TestEnvironment.WaitUntil(() => Engine(page).Position >= TimeSpan.FromSeconds(30), "the position the timeline was dragged to");
            Assert.Equal("00:00:30", TestEnvironment.OnUi(() => page.AutoHideTips.Text));

            var engine = TestEnvironment.OnUi(() => Engine(page));
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            TestEnvironment.WaitUntil(() => !(frame.Content is SimpleMediaPlayerPage), "the page before the player");
            TestEnvironment.WaitUntil(() => engine.CurrentState == PlayerState.Closed, "the engine closed");
            Assert.InRange(items[1].PlayPosition, 30000, 35000);
        }

        [Fact]
        public void TheMainMenuPausesWhileOpenAndItsMenusPickTheItemThePlayStyleAndTheSubtitle()
        {
            string folder = TestEnvironment.NewFolder();
            var items = Videos(folder, "one.mp4", "two.mp4", "three.mp4");
            File.WriteAllText(Path.Combine(folder, "three.srt"), "1\n00:00:00,200 --> 00:00:30,000\nHello\n");
            var list = new PlayList(items.Cast<IMediaSource>(), items[0]) { CurrentStyle = PlayListStyle.Sequence };
            PhoneApplicationFrame frame;
            var page = Open(list, out frame);
            WaitForPlaying(page, items[0]);

            Tap(page.MenuButton);
            var main = Menu<MainMenu>(MenuIdentify.Menu_Id_Main);
            TestEnvironment.WaitUntil(() => Engine(page).CurrentState == PlayerState.Paused, "paused under the menu");
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey()));
            WaitForPlaying(page, items[0]);
            Assert.Same(page, TestEnvironment.OnUi(() => frame.Content));

            WithDialogs(box => box.Dismiss(CustomMessageBoxResult.LeftButton), text => MessageBoxResult.OK, () =>
            {
                Tap(page.MenuButton);
                Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "PlayListButton"));
                var playList = Menu<PlaylistMenu>(MenuIdentify.Menu_Id_PlayList);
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
                Assert.Equal(style == "RepeatButton" ? PlayListStyle.Repeat : PlayListStyle.Shuffle, list.CurrentStyle);
            }

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "SubtitleButton"));
            var subtitles = Menu<SubTitleSelectMenu>(MenuIdentify.Menu_Id_Subtitle);
            var choices = TestEnvironment.OnUi(() => subtitles.ContentPanel.Children.Cast<RadioButton>().ToList());
            Assert.Equal(new object[] { "srt", Utility.GetResourcesString("WithoutSubtitle") }, TestEnvironment.OnUi(() => choices.Select(c => c.Content).ToArray()));
            Tap(choices[0]);
            TestEnvironment.WaitUntil(() => ((TextBlock)page.SubContainer.Content).Text == "Hello", "the subtitle line");
            Assert.Equal("srt", items[2].Sub);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "SubtitleButton"));
            subtitles = Menu<SubTitleSelectMenu>(MenuIdentify.Menu_Id_Subtitle);
            Tap(TestEnvironment.OnUi(() => subtitles.ContentPanel.Children.Last()));
            TestEnvironment.WaitUntil(() => items[2].Sub == "" && ((TextBlock)page.SubContainer.Content).Text == "", "no subtitle");
            WaitForPlaying(page, items[2]);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "PreviewButton"));
            WaitForPlaying(page, items[1]);

            Tap(page.MenuButton);
            Tap(Named<Button>(Menu<MainMenu>(MenuIdentify.Menu_Id_Main), "SubtitleButton"));
            Menu<SubTitleSelectMenu>(MenuIdentify.Menu_Id_Subtitle);
            Assert.True(TestEnvironment.OnUi(() => frame.PressBackKey() && frame.PressBackKey()));
            Assert.False(TestEnvironment.OnUi(() => page.MenuService.IsMenuOpened));
            Assert.Same(page, TestEnvironment.OnUi(() => frame.Content));
        }
    }
}
