/*
 * Drives the settings, wallpaper-chooser and about pages through a real PhoneApplicationFrame, and
 * checks what they store in AppSetting, the database and TaskHost. Each test opens a page with
 * Open, which navigates a new frame installed as the root visual and polls until the page, and
 * optionally its data, is there. Tap, Keys and Answering then act on the page as a user would,
 * always running on the UI thread through TestEnvironment.OnUi. Answering swaps DialogHost's
 * message-box hook for the length of one action. PopUp and Keys drive the PIN pop-ups, waiting for
 * each four-digit entry to settle before the test goes on.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Elravex.LanreLin;
using Elravex.LanreLin.Controls;
using Elravex.LanreLin.ViewModels;
using Elravex.MediaEngine;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.Utils;
using Microsoft.Phone.Controls;
using Platform;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// The settings, theme and about pages as the frame makes them, and the PIN lock set on the
    /// settings page.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the database check runs before every test
        /// in the class.
        /// </summary>
        public SettingsTests()
        {
            DataBaseHelper.checkDB();
        }

        /// <summary>
        /// A frame showing the page at the address, once its data is loaded.
        /// </summary>
        static T Open<T>(string address, Func<T, bool> ready = null) where T : PhoneApplicationPage
        {
            // The frame is built and navigated on the UI thread; making it the RootVisual replaces
            // any frame an earlier Open left, so later RootVisual casts (PressBackKey, the chooser
            // waits) find this one.
            var frame = TestEnvironment.OnUi(() =>
            {
                var f = new PhoneApplicationFrame();
                Application.Current.RootVisual = f;
                f.Navigate(new Uri(address, UriKind.Relative));
                return f;
            });
            // Polls until the frame's content is a T and, when given, ready accepts it; address
            // only names the wait.
            TestEnvironment.WaitUntil(() => frame.Content is T && (ready == null || ready((T)frame.Content)), address);
            return TestEnvironment.OnUi(() => (T)frame.Content);
        }

        static SettingPage2 OpenSettings()
        {
            // More than one subtitle-language entry is the sign that the page's pickers are
            // filled, so selections and reads on them are meaningful.
            return Open<SettingPage2>("/SettingPage2.xaml", page => page.ListPickerSubTileLanguage.Items.Count > 1);
        }

        static void Tap(UIElement element)
        {
            TestEnvironment.OnUi(() => Touch.Tap(element));
        }

        /// <summary>
        /// Answers each dialog the action shows with the button.
        /// </summary>
        static void Answering(CustomMessageBoxResult button, Action action)
        {
            // The previous hook is kept so the finally block restores it even if the action or the
            // wait throws; otherwise later tests would keep answering dialogs automatically.
            var shown = DialogHost.CustomMessageBoxShown;
            // Dismissal is queued on the dispatcher rather than run inside the hook, so it happens
            // after the hook returns.
            DialogHost.CustomMessageBoxShown = box => Deployment.Current.Dispatcher.BeginInvoke(() => box.Dismiss(button));
            try
            {
                action();
                // An empty UI-thread call waits out work already queued there, including a queued
                // dismissal, before the hook goes back.
                TestEnvironment.OnUi(() => { });
            }
            finally
            {
                DialogHost.CustomMessageBoxShown = shown;
            }
        }

        /// <summary>
        /// The PIN pop-up over the page, once it is open.
        /// </summary>
        static T PopUp<T>() where T : PinPicker
        {
            TestEnvironment.WaitUntil(() => VisualTreeHelper.GetOpenPopups().Any(p => p.Child is T), typeof(T).Name);
            // Takes the last open pop-up, so it relies on the T pop-up being the topmost one once
            // the wait ends.
            return TestEnvironment.OnUi(() => (T)VisualTreeHelper.GetOpenPopups().Last().Child);
        }

        /// <summary>
        /// Taps the keys in turn; four digits complete an entry, which is waited for.
        /// </summary>
        static void Keys(PinPicker picker, string keys)
        {
            foreach (char key in keys)
                Tap(TestEnvironment.OnUi(() => picker.Keyboards.First(b => (string)b.Content == (key == 'x' ? "cancel" : key.ToString()))));
            // Only a call of exactly four digits waits, until the picker collapses or all masks
            // are hidden again. Keys(setup, "123") then Keys(setup, "4") therefore returns right
            // after the fourth tap without waiting.
            if (keys.Length == 4 && keys.All(char.IsDigit))
                TestEnvironment.WaitUntil(() => picker.Visibility == Visibility.Collapsed || picker.PasswordMasks.All(m => m.Visibility == Visibility.Collapsed), "the entry to complete");
        }

        [Fact]
        public void EachSettingIsStoredReadBackByTheNextPageAndFollowedByThePlayerAndClearingEmptiesHistory()
        {
            // The three settings this test sets are saved here and put back in finally, because
            // AppSetting.Instance is shared with the other tests.
            var setting = AppSetting.Instance;
            bool autoPlayNext = setting.AutoPlayNext, restrict = setting.IsRestrictWebWhenNoWifi;
            int step = setting.SeekStep;
            try
            {
                string folder = Path.Combine(setting.MediaRoot, "Settings");
                Directory.CreateDirectory(folder);
                MediaFiles.Mp4(folder, "seen.mp4", 5);
                // Loading both lists and waiting out any scan already running means the scan
                // started next belongs to this test.
                DataManager.GetAllVideoFileList();
                DataManager.GetHistoryList();
                TestEnvironment.WaitUntil(() => !DataManager.IsFileScanning, "the previous scan");
                var scanned = new System.Threading.ManualResetEventSlim();
                // The second argument is the completion callback; the event lets the test wait up
                // to 20 seconds for it.
                DataManager.StartFileScanning(null, scanned.Set);
                Assert.True(scanned.Wait(20000), "the scan ends");
                // A play time is set on the scanned file so that the empty history checked at the
                // end comes from the clear, not from there being no played file.
                DataManager.GetAllVideoFileListForReadOnly().Single(v => v.FileName == "seen.mp4").PlayTime = DateTime.Now.Ticks;

                var page = OpenSettings();
                Tap(page.AutoPlayNextToogleSwitch);
                // The UPnP switch is asserted against the stored setting, not a fixed value, so it
                // checks the page reads back whichever way the tap flipped it.
                Tap(page.EnableUpnpSwitch);
                // Index 2 is checked below as "30 seconds" and as a 30-second SeekStep on a new
                // engine; index 4 of the size picker as "36".
                TestEnvironment.OnUi(() => page.ListPickerSpeedTypeSecond.SelectedIndex = 2);
                TestEnvironment.OnUi(() => page.ListPickerSubTileSize.SelectedIndex = 4);
                // This toggle shows a dialog answered with the right button; the reopened page
                // then shows the switch off.
                Answering(CustomMessageBoxResult.RightButton, () => Tap(page.RestrictWebWhenNoWifiToogleSwitch));
                // The clear-history button is found by walking the visual tree, which is done on
                // the UI thread; its dialog is answered with the left button.
                Answering(CustomMessageBoxResult.LeftButton, () => Tap(TestEnvironment.OnUi(() => Button(page, "clear play history"))));

                // A second page in a new frame reads the stored settings, not the first page's
                // controls.
                var again = OpenSettings();
                TestEnvironment.OnUi(() =>
                {
                    Assert.False(again.AutoPlayNextToogleSwitch.IsChecked);
                    Assert.Equal(setting.IsUpnpEnable, again.EnableUpnpSwitch.IsChecked);
                    Assert.Equal("30 seconds", again.ListPickerSpeedTypeSecond.SelectedItem);
                    Assert.Equal("36", again.ListPickerSubTileSize.SelectedItem);
                    Assert.False(again.RestrictWebWhenNoWifiToogleSwitch.IsChecked);
                    // A new engine takes its seek step and auto-play from the settings, which
                    // shows the player follows what the page stored.
                    var engine = new MediaElementPlayerEngine();
                    Assert.Equal(TimeSpan.FromSeconds(30), engine.SeekStep);
                    Assert.False(engine.AutoPlayNext);
                });
                Assert.Empty(DataManager.GetHistoryList());
            }
            finally
            {
                setting.AutoPlayNext = autoPlayNext;
                setting.IsRestrictWebWhenNoWifi = restrict;
                setting.SeekStep = step;
            }
        }

        static Button Button(FrameworkElement page, string text)
        {
            return Find<Button>(page, b => (string)b.Content == text);
        }

        /// <summary>
        /// Depth-first search of the visual tree that checks each node before its children and
        /// returns the first match, or null when none matches.
        /// </summary>
        static T Find<T>(DependencyObject root, Func<T, bool> match) where T : class
        {
            var found = root as T;
            if (found != null && match(found))
                return found;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                found = Find(VisualTreeHelper.GetChild(root, i), match);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void ThePinLockTurnsOnWithAPinEnteredTwiceAndOffOnlyWithThatPin()
        {
            var page = OpenSettings();
            Tap(page.PasswordSetup);
            var setup = PopUp<PinPickerSetup>();
            // The first entry is split so Keys does not wait after the fourth digit, and the del
            // tap lands while the entry is still completing.
            Keys(setup, "123");
            Keys(setup, "4");
            // A del tapped while the entry completes, half a second after its fourth digit, is ignored.
            Tap(TestEnvironment.OnUi(() => Button(setup, "del")));
            // Hidden masks mean the first entry was taken and the picker waits for the confirming
            // entry.
            TestEnvironment.WaitUntil(() => setup.PasswordMasks.All(m => m.Visibility == Visibility.Collapsed), "the first entry");
            // The matching second entry turns the lock on and closes the pop-up.
            Keys(setup, "1234");
            Assert.True(AppSetting.Instance.PasswordEnable);
            Assert.Empty(VisualTreeHelper.GetOpenPopups());

            Tap(page.PasswordSetup);
            // With the lock on, the same switch opens the input pop-up instead of setup.
            var input = PopUp<PinPickerInput>();
            // A wrong PIN leaves the pop-up open and the lock on.
            Keys(input, "9999");
            Assert.True(TestEnvironment.OnUi(() => input.IsOpen));
            Assert.True(AppSetting.Instance.PasswordEnable);
            Keys(input, "1234");
            Assert.False(AppSetting.Instance.PasswordEnable);
            Assert.False(TestEnvironment.OnUi(() => page.PasswordSetup.IsChecked.Value));
        }

        [Fact]
        public void APinSetUpKeepsOnlyTwoMatchingEntriesAndACancelOrTheBackKeyLeavesTheLockOff()
        {
            var page = OpenSettings();
            // The stored password is cleared so the checks for "" below hold whatever earlier
            // tests left.
            AppSetting.Instance.Password = "";
            Tap(page.PasswordSetup);
            var setup = PopUp<PinPickerSetup>();
            // Two entries that differ enable nothing and store no password.
            Keys(setup, "1111");
            Keys(setup, "2222");
            Assert.False(AppSetting.Instance.PasswordEnable);
            Assert.Equal("", AppSetting.Instance.Password);
            // 'x' taps cancel, which closes the pop-up and leaves the switch unchecked.
            Keys(setup, "x");
            Assert.False(TestEnvironment.OnUi(() => setup.IsOpen || page.PasswordSetup.IsChecked.Value));

            Tap(page.PasswordSetup);
            PopUp<PinPickerSetup>();
            // The back key is reported handled and closes the setup pop-up without turning
            // anything on.
            TestEnvironment.OnUi(() => Assert.True(((PhoneApplicationFrame)Application.Current.RootVisual).PressBackKey()));
            Assert.Empty(VisualTreeHelper.GetOpenPopups());
            Assert.False(TestEnvironment.OnUi(() => page.PasswordSetup.IsChecked.Value));
            Assert.False(AppSetting.Instance.PasswordEnable);
            Assert.Equal("", AppSetting.Instance.Password);
        }

        [Fact]
        public void AThemeFromTheListOrAPhotoFromTheChooserIsKeptAndACancelledChooserChangesNothing()
        {
            // A new view model in the resources keeps state from an earlier test off this page.
            Application.Current.Resources["WallPaperChooser"] = new WallPaperChooserViewModel();
            var chooser = Open<WallpaperChooser>("/WallpaperChooser.xaml");
            var frame = (PhoneApplicationFrame)Application.Current.RootVisual;
            TestEnvironment.OnUi(() => chooser.SystemThemeSelector.SelectedIndex = 1);
            // The choice is stored: a separately built view model reads bg1.jpg back.
            Assert.Equal("Assets/ThemeBg/bg1.jpg", new WallPaperChooserViewModel().CurrentWallPaper.PanoramaImage);

            Tap(chooser.ImageCustom);
            // The photo chooser page must be shown and its pending chooser set before it can be
            // answered.
            TestEnvironment.WaitUntil(() => frame.Content is PhotoChooserPage && TaskHost.Chooser != null, "the photo chooser");
            // Choosing null acts as a cancel; the stored theme stays bg1.jpg.
            TestEnvironment.OnUi(() => TaskHost.Choose(null));
            TestEnvironment.WaitUntil(() => frame.Content == chooser, "back from the cancelled chooser");
            Assert.Equal("Assets/ThemeBg/bg1.jpg", new WallPaperChooserViewModel().CurrentWallPaper.PanoramaImage);

            string photo = Path.Combine(TestEnvironment.NewFolder(), "photo.jpg");
            // The bytes are compared below with the file the theme points to.
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 1, 2, 3 });
            Tap(chooser.ImageCustom);
            TestEnvironment.WaitUntil(() => frame.Content is PhotoChooserPage && TaskHost.Chooser != null, "the photo chooser");
            TestEnvironment.OnUi(() => TaskHost.Choose(photo));
            TestEnvironment.WaitUntil(() => frame.Content == chooser, "back from the chooser");
            var theme = new WallPaperChooserViewModel().CurrentWallPaper;
            Assert.Equal("custom", theme.Name);
            // The theme's image is a file holding the photo's bytes, at the path the theme stores.
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(theme.PanoramaImage));
            // A custom photo leaves no system theme selected in the list.
            Assert.Null(TestEnvironment.OnUi(() => chooser.SystemThemeSelector.SelectedItem));
        }

        [Fact]
        public void AboutShowsTheManifestsVersionAndEachLinkStartsItsTask()
        {
            var about = Open<AboutPage>("/AboutPage.xaml");
            // The version shown is the manifest's, read on the UI thread.
            Assert.Equal("1.0.0.0", TestEnvironment.OnUi(() => about.TextVersionName.Text));
            // Only tasks started after this count are compared, since TaskHost.Shown holds every
            // earlier test's tasks too.
            int shown = TaskHost.Shown.Count;
            foreach (var link in new[] { "home page", "weibo", "feedback" })
                Tap(TestEnvironment.OnUi(() => Find<TextBlock>(about, t => t.Text == link)));
            Tap(TestEnvironment.OnUi(() => Button(about, "ffmpeg")));
            // The expected tasks come in tap order: the three text links, then the button.
            Assert.Equal(new[] { "WebBrowserTask http://www.player-home.example/", "WebBrowserTask http://weibo.cn/sampleplayer", "EmailComposeTask to=feedback@player.example subject=LanreLin feedback body=", "WebBrowserTask http://ffmpeg.org/" },
                TaskHost.Shown.Skip(shown));
        }
    }
}
