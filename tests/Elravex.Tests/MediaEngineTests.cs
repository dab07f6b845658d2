/*
 * Drives the media engine through generated media files in a fresh folder for each test, and
 * checks what a user would see: which engine plays, its state and position, the play list's
 * stepping and the parsed media info. Every call into the engine or the manager goes through
 * TestEnvironment.OnUi, and each asynchronous result is polled with WaitUntil rather than awaited.
 * Open and WaitForPlaying are shared by most tests: Open builds a manager from a play list's
 * current item, and WaitForPlaying polls until that exact item is the one playing. Some tests
 * change static or singleton state, such as MediaPlayerLoader, AppSetting and the dialog hook, and
 * the play history test sets its setting back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Elravex.BGAudioPlaybackAgent;
using Elravex.Common;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Common;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Xunit;

namespace Elravex.Tests
{
    /// <summary>
    /// Each test builds its own files and lists; the statics it touches stay set for later tests
    /// unless the test restores them.
    /// </summary>
    public class MediaEngineTests
    {
        /// <summary>
        /// Each path becomes a Uri source captioned with its file name, so "/m/a.mp3" is captioned
        /// "a.mp3"; the list keeps the input order, which the play list tests index into.
        /// </summary>
        static List<MediaSource> Items(IEnumerable<string> files)
        {
            return files.Select(f => new MediaSource { Source = new Uri(f), Caption = Path.GetFileName(f) }).ToList();
        }

        /// <summary>
        /// Opens the play list's current item as the player page does.
        /// </summary>
        static MediaEngineManager Open(IPlayListProvider list)
        {
            // The manager gets the play list before its engine, and CreateEngineBySource picks the
            // engine class from the item itself, so the engine type follows the item's decoder and
            // source type; SetSource then starts the same item.
            return TestEnvironment.OnUi(() =>
            {
                var manager = new MediaEngineManager { CurrentPlayList = list };
                manager.Current = MediaEngineManager.CreateEngineBySource(list.CurrentItem);
                manager.SetSource(list.CurrentItem);
                return manager;
            });
        }

        static void WaitForPlaying(IMediaPlayerEngine engine, IMediaSource item)
        {
            // The source is compared by reference, so the item must be the very object in the play
            // list, not an equal copy.
            TestEnvironment.WaitUntil(() => engine.CurrentMediaSource == item && engine.CurrentState == PlayerState.Playing, "playing " + item.Caption);
        }

        [Fact]
        public void MediaHubImageBuildsItsNamedElementsAndSetSourceFillsThem()
        {
            // The control builds its named children in code, so they can be checked without a page
            // around them.
            var hubImage = new MediaHubImage();
            var sample = new BitmapImage(new Uri("/sample.jpg", UriKind.Relative));
            var icon = new BitmapImage(new Uri("/icon.png", UriKind.Relative));

            hubImage.SetSource(sample, icon, "Holiday.mp4");

            Assert.Same(hubImage.LayoutRoot, hubImage.Content);
            // The expected order is sample image, then title, then icon; a change in the order
            // children are added fails this.
            Assert.Equal(new object[] { hubImage.SampleImage, hubImage.TitleText, hubImage.IcomImage }, hubImage.LayoutRoot.Children);
            Assert.Same(sample, hubImage.SampleImage.Source);
            Assert.Same(icon, hubImage.IcomImage.Source);
            Assert.Equal("Holiday.mp4", hubImage.TitleText.Text);
        }

        [Fact]
        public void APlayListOfThreeVideosPlaysPausesSeeksChangesRateAndSteps()
        {
            string folder = TestEnvironment.NewFolder();
            var items = Items(new[] { "one", "two", "three" }.Select(n => MediaFiles.Mp4(folder, n + ".mp4", 60)));
            // The second item has no decoder of its own; the later assertion that the engine
            // object is unchanged shows stepping onto it keeps the AV engine.
            items[1].Decoder = DecoderType.DECODE_UNKNOWN;
            var list = new PlayList(items.Cast<IMediaSource>(), items[0]) { CurrentStyle = PlayListStyle.Sequence };
            // loadPlayer reads this state manager, so it must be set before the call.
            MediaPlayerLoader.StateManager = new MediaPlayerLoader.AppStateManager();
            var frame = new Frame();
            // The frame is given a page first, and the test waits for it, so that loadPlayer has a
            // navigation service with a current page to move away from.
            frame.Navigate(new Uri("/MediaHubImage.xaml", UriKind.Relative));
            TestEnvironment.WaitUntil(() => frame.CurrentSource != null, "a page in the frame");

            TestEnvironment.OnUi(() => MediaPlayerLoader.loadPlayer(frame.NavigationService, list));
            var manager = Open(MediaPlayerLoader.PlayObject);
            var engine = manager.Current;

            Assert.Same(list, MediaPlayerLoader.PlayObject);
            // loadPlayer both stores the list as PlayObject and navigates the frame to the
            // engine's player page.
            Assert.Equal("/Elravex.MediaEngine;component/SimpleMediaPlayerPage.xaml", frame.Source.OriginalString);
            Assert.IsType<AVPlayerEngine>(engine);
            WaitForPlaying(engine, items[0]);
            // The file is made 60 seconds long, so the reported duration is 60000 ms.
            Assert.Equal(60000, engine.CurrentDuration.TotalMilliseconds);

            TestEnvironment.OnUi(engine.pause);
            TestEnvironment.WaitUntil(() => engine.CurrentState == PlayerState.Paused, "paused");
            // The seek and the rate change happen while paused; play then resumes from 30 s at
            // twice the speed.
            TestEnvironment.OnUi(() => engine.seek(TimeSpan.FromSeconds(30)));
            TestEnvironment.OnUi(() => engine.SetPlaybackRate(2f));
            TestEnvironment.OnUi(engine.play);
            TestEnvironment.WaitUntil(() => engine.CurrentState == PlayerState.Playing && engine.Position >= TimeSpan.FromSeconds(30), "playing from 30 s");
            Assert.Equal(2f, TestEnvironment.OnUi(engine.GetPlaybackRate));

            TestEnvironment.OnUi(manager.PlayNext);
            WaitForPlaying(manager.Current, items[1]);
            // Stepping reuses the engine object when the next item can play in the same engine.
            Assert.Same(engine, manager.Current);
            TestEnvironment.OnUi(manager.PlayPreview);
            WaitForPlaying(manager.Current, items[0]);
            // In Sequence style the first item has no previous one, so this step leaves items[0]
            // playing.
            TestEnvironment.OnUi(manager.PlayPreview);
            Assert.Same(items[0], manager.Current.CurrentMediaSource);

            // Net radio is stepped onto in the AV engine, whatever its decoder says.
            items[1].SourceType = MediaSourceType.NetRadio;
            items[1].Decoder = DecoderType.MediaElement;
            TestEnvironment.OnUi(manager.PlayNext);
            WaitForPlaying(manager.Current, items[1]);
            Assert.Same(engine, manager.Current);
        }

        [Fact]
        public void ThePositionSavedOnStopIsResumedAsThePlayHistorySettingSays()
        {
            string folder = TestEnvironment.NewFolder();
            var webItem = new MediaSource("A page's video", null, "http://video.example/page");
            // The list is saved with no current item; LoadFromDB reads both items back, the local
            // film and the web page's video, and plays the first.
            new PlayList(Items(new[] { MediaFiles.Mp4(folder, "film.mp4", 60) }).Concat(new[] { webItem }).Cast<IMediaSource>(), null).SaveList();
            var saved = PlayList.DBAction.LoadFromDB();
            Assert.Equal(2, saved.GetPlayCount());
            var engine = Open(saved).Current;
            WaitForPlaying(engine, saved.CurrentItem);
            TestEnvironment.OnUi(() => engine.seek(TimeSpan.FromSeconds(20)));
            TestEnvironment.WaitUntil(() => engine.Position >= TimeSpan.FromSeconds(20), "the position after the seek");
            // Stopping is what stores the 20 s position in the play history.
            TestEnvironment.OnUi(engine.stop);

            var positions = new List<double>();
            foreach (var mode in new[] { PlayingHistoryMode.Both, PlayingHistoryMode.NonContinue })
            {
                // Each mode is applied before the list is reloaded, so each reload reads the
                // stored position under that setting.
                AppSetting.Instance.PlayHistoryMode = mode;
                var reloaded = PlayList.DBAction.LoadFromDB();
                var resumed = Open(reloaded).Current;
                WaitForPlaying(resumed, reloaded.CurrentItem);
                TestEnvironment.WaitUntil(() => resumed.Position > TimeSpan.Zero, "a position");
                positions.Add(resumed.Position.TotalSeconds);
                TestEnvironment.OnUi(resumed.close);
            }
            // The setting is global and persists, so the default is put back for later tests.
            AppSetting.Instance.PlayHistoryMode = PlayingHistoryMode.Both;

            // Both resumes at the stored 20 s, and the 5 s upper bound leaves time for play before
            // the position is read; NonContinue starts again from zero.
            Assert.InRange(positions[0], 20, 25);
            Assert.InRange(positions[1], 0, 5);
        }

        [Fact]
        public void ASubtitleChosenBesideTheVideoShowsItsLinesAtTheirTimes()
        {
            string folder = TestEnvironment.NewFolder();
            var item = Items(new[] { MediaFiles.Mp4(folder, "movie.mp4", 10) })[0];
            // The file has the video's base name with .srt, and its two cues start at 0.5 s and
            // 2.0 s: their shown times should be 1.5 s apart, which the last assertion checks
            // within 1.0 to 2.0 s.
            File.WriteAllText(Path.Combine(folder, "movie.srt"), "1\n00:00:00,500 --> 00:00:01,500\nHello\n\n2\n00:00:02,000 --> 00:00:03,000\nWorld\n");
            var offered = new List<string>();
            var shown = Platform.DialogHost.CustomMessageBoxShown;
            // The hook replaces the real dialog: it records each offered choice, picks the first
            // one and closes the box with the right button, as the user would confirm.
            Platform.DialogHost.CustomMessageBoxShown = box =>
            {
                var choices = ((StackPanel)((ScrollViewer)box.Content).Content).Children.Cast<RadioButton>().ToList();
                offered.AddRange(choices.Select(c => (string)c.Content));
                choices[0].IsChecked = true;
                box.Dismiss(CustomMessageBoxResult.RightButton);
            };
            var lines = new List<Tuple<string, double>>();
            try
            {
                var manager = Open(new PlayList(item));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                manager.Current.SubTitleChanged += (s, e) => lines.Add(Tuple.Create(e.Sub.Text, clock.Elapsed.TotalSeconds));
                TestEnvironment.WaitUntil(() => lines.Count >= 2, "two subtitle lines");
            }
            finally
            {
                // Restored in finally so that a timeout here leaves no later test answering
                // dialogs with this hook.
                Platform.DialogHost.CustomMessageBoxShown = shown;
            }

            // One subtitle file was found, so the choices are that file's kind and the "without
            // subtitle" entry.
            Assert.Equal(new[] { "srt", Utility.GetResourcesString("WithoutSubtitle") }, offered);
            Assert.Equal("srt", item.Sub);
            Assert.Equal(new[] { "Hello", "World" }, lines.Select(l => l.Item1));
            // The times are wall clock from just after opening, so only their difference is
            // checked.
            Assert.InRange(lines[1].Item2 - lines[0].Item2, 1.0, 2.0);
        }

        [Fact]
        public void TheBackgroundAgentPlaysNextAndPreviousFromTheSavedListUntilTheSleepTimer()
        {
            string folder = TestEnvironment.NewFolder();
            var items = Items(new[] { "a", "b", "c" }.Select(n => MediaFiles.Wav(folder, n + ".wav", 30)));
            var list = new PlayList(items.Cast<IMediaSource>(), items[0]) { CurrentStyle = PlayListStyle.Sequence };
            // The list is saved so that the background agent, which reads the saved list, steps
            // through the same three songs.
            list.SaveList();
            var player = BackgroundAudioPlayer.Instance;

            var engine = Open(list).Current;
            // WAV items are given to the background audio engine, and playback is then watched on
            // BackgroundAudioPlayer, where a track's Tag holds the file's local path.
            Assert.IsType<BGAudioEngine>(engine);
            TestEnvironment.WaitUntil(() => player.PlayerState == PlayState.Playing && player.Track.Tag == items[0].Source.LocalPath, "the first song");
            TestEnvironment.OnUi(() => engine.seek(TimeSpan.FromSeconds(15)));
            // Waiting past 15.5 s, not 15 s, shows the song plays on from the seek point rather
            // than only reporting it.
            TestEnvironment.WaitUntil(() => player.Track.Tag == items[0].Source.LocalPath && player.Position > TimeSpan.FromSeconds(15.5), "the song playing on from the middle");
            TestEnvironment.WaitUntil(() => PlayListManager.PlayList != null && PlayListManager.PlayList.GetPlayCount() == 3, "the agent's list");
            player.SkipNext();
            TestEnvironment.WaitUntil(() => player.PlayerState == PlayState.Playing && player.Track.Tag == items[1].Source.LocalPath, "the next song");
            // Clearing the agent's list and waiting for it to come back shows it is read again
            // from storage before the next skip.
            PlayListManager.PlayList = null;
            TestEnvironment.WaitUntil(() => PlayListManager.PlayList != null, "the list read again by a new agent");
            player.SkipPrevious();
            TestEnvironment.WaitUntil(() => player.PlayerState == PlayState.Playing && player.Track.Tag == items[0].Source.LocalPath, "the previous song");

            engine.Volume = 0.4;
            // The assertion pins the mapping from engine volume to player volume: setting 0.4
            // reads back as 0.7, to three decimals.
            Assert.Equal(0.7, player.Volume, 3);

            // The sleep timer is due one second from now and is handed to the background, which
            // must shut the player down and clear its track within 15 s.
            CountDown.Instance.Start(DateTime.Now.AddSeconds(1));
            CountDown.Instance.IntoBackground();
            TestEnvironment.WaitUntil(() => player.PlayerState == PlayState.Shutdown && player.Track == null, "the sleep timer", 15);
        }

        [Fact]
        public void MediaInfoParserFillsDurationThumbnailAndInfoOfANewFile()
        {
            var item = Items(new[] { MediaFiles.Mp4(TestEnvironment.NewFolder(), "new.mp4", 42) })[0];
            bool done = false;
            // The job's completion event sets the flag the test waits on; the parser is only
            // started after the job is queued.
            var job = new ParserJob(item);
            job.ParserComplete += (s, e) => done = true;

            Singleton<MediaInfoParser>.Instance.AddJob(job);
            Singleton<MediaInfoParser>.Instance.Start();
            TestEnvironment.WaitUntil(() => done, "the parser");

            // A 42-second file gives a duration of 42000 ms, and the thumbnail is written as a
            // file whose first two bytes are checked.
            Assert.Equal(42000, item.Duration);
            Assert.True(File.Exists(item.Thumbnail));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(item.Thumbnail).Take(2));
            Assert.Contains("<root", item.MediaInfo);
        }

        [Fact]
        public void PlayStylesStepAsTheUserChoseAtBothEndsAndSkipToTheWantedKind()
        {
            var items = Items(new[] { "/m/a.mp3", "/m/b.mp4", "/m/c.mp3" });
            // The current item starts as items[2]; each step sets the style and position
            // explicitly, so the calls do not depend on one another.
            var list = new PlayList(items.Cast<IMediaSource>(), items[2]);
            // step sets the style and the current position, then returns the item that the given
            // move picks.
            Func<PlayListStyle, int, Func<PlayList, IMediaSource>, IMediaSource> step = (style, from, move) =>
            {
                list.CurrentStyle = style;
                list.CurrentPos = from;
                return move(list);
            };

            // Sequence has nothing after the last item or before the first.
            Assert.Null(step(PlayListStyle.Sequence, 2, l => l.GetNext()));
            Assert.Null(step(PlayListStyle.Sequence, 0, l => l.GetPreview()));
            Assert.Same(items[1], step(PlayListStyle.Sequence, 0, l => l.GetNext()));
            // Circle wraps around: from index 2 the next is index 0, and from 0 the previous is 2.
            Assert.Same(items[0], step(PlayListStyle.Circle, 2, l => l.GetNext()));
            Assert.Same(items[2], step(PlayListStyle.Circle, 0, l => l.GetPreview()));
            // Repeat gives back the current item, and Single gives nothing next.
            Assert.Same(items[1], step(PlayListStyle.Repeat, 1, l => l.GetNext()));
            Assert.Null(step(PlayListStyle.Single, 1, l => l.GetNext()));
            Assert.Contains(step(PlayListStyle.Random, 1, l => l.GetNext()), items);
            // The music steps skip b.mp4: from index 0 in Sequence the next music item is c.mp3 at
            // index 2, and Circle wraps from c.mp3 to a.mp3.
            Assert.Same(items[2], step(PlayListStyle.Sequence, 0, l => l.GetNextMusic()));
            Assert.Same(items[0], step(PlayListStyle.Circle, 2, l => l.GetNextMusic()));
            // Under Repeat the current item is a video, so there is no music to repeat.
            Assert.Null(step(PlayListStyle.Repeat, 1, l => l.GetNextMusic()));

            // An item removed before the current one leaves the current item current.
            list.CurrentPos = 2;
            list.Remove(items[0]);
            Assert.Same(items[2], list.CurrentItem);

            var videos = new PlayList(Items(new[] { "/m/x.mp4", "/m/y.mp4" }).Cast<IMediaSource>(), null) { CurrentStyle = PlayListStyle.Circle };
            // A list holding only videos has no music in either direction, even in Circle style.
            Assert.Null(videos.GetNextMusic());
            Assert.Null(videos.GetPreviewMusic());
        }
    }
}
