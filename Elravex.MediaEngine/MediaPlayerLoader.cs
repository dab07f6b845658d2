/*
 * Prepares and launches the media player page, and keeps player settings in a pluggable state
 * store. loadPlayer wraps the source it is given into an IPlayListProvider, refuses network
 * sources when offline, stores the list through PlayObject, silences background audio and the FM
 * radio, then navigates to the player page. PlayObject and the volume, playback rate and
 * brightness properties read and write StateManager under the keys declared below, so StateManager
 * must be assigned before loadPlayer is called. StopBgAudio and CopyStartAudio take over the
 * background audio player with a bundled Start.wav, gated by a flag that CheckBGAudio can re-arm.
 */
namespace Elravex.MediaEngine
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Navigation;
    using Microsoft.Devices.Radio;
    using Microsoft.Phone.BackgroundAudio;
    using Microsoft.Phone.Shell;
    using Elravex.MediaEngine.Interface;
    using Elravex.MediaEngine.Primitives;
    using Elravex.Net.Utils;
    using Elravex.Utils;
    using Windows.Storage;

    public class MediaPlayerLoader
    {
        /// <summary>
        /// Keys under which the properties below keep their values in StateManager.
        /// </summary>
        public const string kPlayItemStoreKey = "PlayItemStoreKey";

        public const string kPlayerVolume = "PlayerVolumeKey";

        public const string kPlayerBrightness = "PlayerBrightnessKey";

        public const string kPlaybackRate = "PlaybackRateKey";

        /// <summary>
        /// Implements the store on top of the PhoneApplicationService.Current.State dictionary.
        /// </summary>
        internal class AppStateManager : IAppStateManager
        {
            public object GetValue(string PropertyName, object defaultValue)
            {
                // A missing key is filled with defaultValue first, so later reads return that
                // stored object even if a different default is passed.
                if (!PhoneApplicationService.Current.State.ContainsKey(PropertyName))
                {
                    PhoneApplicationService.Current.State[PropertyName] = defaultValue;
                }

                return PhoneApplicationService.Current.State[PropertyName];
            }

            public void SetValue(string PropertyName, object value)
            {
                PhoneApplicationService.Current.State[PropertyName] = value;
            }
        }

        public static void loadPlayer(NavigationService navService, object source)
        {
            // The same summary of current page, target and source feeds both the log line and the
            // exception message.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("current url is {0}, \r\n", navService.CurrentSource.ToString());
            sb.AppendFormat(" url is {0}, \r\n", navService.Source);
            sb.AppendFormat(@"source is {0}", source);

            Singleton<Log>.Instance.WriteLog("-- load player {0}", sb.ToString());

            // Fails fast because without a store the PlayObject setter would silently drop the
            // list.
            if (StateManager == null)
            {
                throw new Exception("must set StateManager before load player " + sb.ToString());
            }
            IPlayListProvider currentItem = null;
            // Normalises the three accepted source kinds into one IPlayListProvider; a bare Uri or
            // IMediaSource becomes a one-item PlayList.
            if (source is Uri)
            {
                var uri = source as Uri;
                var item = new PlayItem();
                item.Source = uri;
                item.Decoder = DecoderType.VLCDecoder;
                // Caption is the unescaped path with slashes turned into backslashes, e.g.
                // /movies/a%20b.mp4 becomes \movies\a b.mp4.
                item.Caption = Uri.UnescapeDataString(uri.AbsolutePath).Replace('/', '\\');
                currentItem = new PlayList();
                currentItem.Add(item);
            }
            else if (source is IMediaSource)
            {
                var mediaSource = source as IMediaSource;
                currentItem = new PlayList();
                currentItem.Add(mediaSource);
            }
            else if (source is IPlayListProvider)
            {
                currentItem = source as IPlayListProvider;
            }

            var current = currentItem.CurrentItem;
            if (current != null)
            {
                // When the item has no Source its ReferrerUrl is tested instead; only URL items
                // require a connection.
                if (Utility.IsURL(current.Source == null ? current.ReferrerUrl : current.Source.OriginalString))
                {
                    if (!Reachability.IsNetworkConnect())
                    {
                        // The alert text depends on whether a cellular connection is reported, and
                        // the method returns without storing the list or navigating.
                        MessageBox.Show(Utility.GetResourcesString(Reachability.IsCellularConnect() ? "NetworkAlertWWANOff" : "NetworkAlertNotConnectedPlaying"));
                        return;
                    }
                }
            }

            // The list is stored before navigation so that PlayObject already returns it when the
            // player page loads.
            PlayObject = currentItem;
            BackgroundAudioPlayer.Instance.Close();
            try
            {
                // Turning the radio off can throw RadioDisabledException when the radio is
                // unusable; that is only logged and loading continues.
                if (FMRadio.Instance.PowerMode == RadioPowerMode.On)
                {
                    FMRadio.Instance.PowerMode = RadioPowerMode.Off;
                }
            }
            catch (RadioDisabledException)
            {
                Singleton<Log>.Instance.WriteLog("-- player loader disable radio fail for radio not usable.");
            }
             
            navService.Navigate(new Uri("/Elravex.MediaEngine;component/SimpleMediaPlayerPage.xaml", UriKind.Relative));
        }

        public static IAppStateManager StateManager { get; set; }

        public static IPasswordChecker PasswordChecker { get; set; }

        public static IPlayListProvider PlayObject
        {
            get
            {
                // Returns null when no store is set or the stored value is not an
                // IPlayListProvider; the setter does nothing without a store.
                return (StateManager != null ? StateManager.GetValue(kPlayItemStoreKey, null) : null) as IPlayListProvider;
            }

            set
            {
                if (StateManager != null)
                {
                    StateManager.SetValue(kPlayItemStoreKey, value);
                }
            }
        }

        public static double CurrentVolume
        {
            get
            {
                // Defaults to 1 when nothing is stored or no store is set. The stored object is
                // unboxed, so it must be a boxed double; the playback rate below needs a boxed
                // float in the same way.
                return StateManager != null ? (double)StateManager.GetValue(kPlayerVolume, 1d) : 1d;
            }

            set
            {
                if (StateManager != null)
                {
                    StateManager.SetValue(kPlayerVolume, value);
                }
            }
        }

        public static float CurrentPlaybackRate
        {
            get
            {
                return StateManager != null ? (float)StateManager.GetValue(kPlaybackRate, 1f) : 1f;
            }

            set
            {
                if (StateManager != null)
                {
                    StateManager.SetValue(kPlaybackRate, value);
                }
            }
        }

        public static double CurrentBrightness
        {
            get
            {
                return StateManager != null ? (double)StateManager.GetValue(kPlayerBrightness, 1d) : 1d;
            }

            set
            {
                if (StateManager != null)
                {
                    StateManager.SetValue(kPlayerBrightness, value);
                }
            }
        }

        /// <summary>
        /// True until StopBgAudio has started Start.wav once; CheckBGAudio(true) makes the next
        /// StopBgAudio call check again.
        /// </summary>
        private static bool _isBgAudioNeedCheck = true;

        public static void CheckBGAudio(bool check)
        {
            _isBgAudioNeedCheck = check;
        }

        /// <summary>
        /// Being async void, this cannot be awaited, so callers pass the follow-up work as action
        /// instead.
        /// </summary>
        public static async void StopBgAudio(Action action)
        {
            if (_isBgAudioNeedCheck)
            {
                var current = BackgroundAudioPlayer.Instance.Track;
                // Any track whose album is not "internal", including no track at all, is treated
                // as other audio to be replaced.
                if (current == null || current.Album == null || current.Album.CompareTo ("internal") != 0 )
                {
                    string fileName = "Start.wav";
                    const string path = @"Shared\Media\";
                    using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Start.wav is copied from the install folder on first use.
                        if (!iso.FileExists(path + fileName))
                        {
                            await CopyStartAudio();
                        }
                    }

                    // Playing Start.wav takes the background audio player over; action is handed
                    // to WaitStartWavComplete rather than run here, and the flag is cleared so
                    // later calls skip this step.
                    BackgroundAudioPlayer.Instance.Track = new AudioTrack(new Uri(path + fileName, UriKind.Relative), null, null, null, null);
                    BGAudioEngine.Current.WaitStartWavComplete(action);
                    _isBgAudioNeedCheck = false;

                    Singleton<Log>.Instance.WriteLog("------ stop other bg audio.");
                }
                else
                {
                    // The current track belongs to this app, so the player is just closed and
                    // action runs at once.
                    BackgroundAudioPlayer.Instance.Close();
                    action();
                }
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Ensures LocalFolder\Shared\Media\Start.wav exists by copying the bundled
        /// Assets\Raw\Start.wav; returns true when the file is already there or after the copy,
        /// false when any step throws.
        /// </summary>
        public static async Task<bool> CopyStartAudio()
        {
            try 
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Singleton<FileManager>.Instance.LocalFolder.Path, @"Shared\Media\Start.wav")))
                {
                    return true;
                }

                var srcFile = await Singleton<FileManager>.Instance.InstallFolder.GetFileAsync(@"Assets\Raw\Start.wav");
                if (srcFile != null)
                {
                    StorageFolder destFolder = await StorageFolder.GetFolderFromPathAsync(Singleton<FileManager>.Instance.LocalFolder.Path + @"\Shared\Media");
                    if (destFolder != null)
                    {
                        await srcFile.CopyAsync(destFolder);
                    }
                }
            }
            catch (Exception)
            {
                // Failures break into an attached debugger and otherwise show up only as the false
                // result.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return false;
            }

            return true;
        }
    }
}
