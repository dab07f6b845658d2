using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Elravex.Common;
using Elravex.MediaEngine;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.LanreLin.Resources;
using Elravex.LanreLin.ViewModels;
using Elravex.Net.Utils;
using Elravex.Share.Upnp;
using Elravex.Social.Weibo;
using Elravex.Utils;
using Elravex.Utils.Statistic;
using Windows.Storage;
using Elravex.Download;
namespace Elravex.LanreLin
{
    public partial class App : Application, IPasswordChecker, IAppStateManager
    {
        #region IPasswordChecker
        public static bool PasswordNeedCheck { get; set; }
        public static bool PassowrdIsChecking { get; set; }
        /// <summary>
        /// This reports whether a check is under way, not whether one is required.
        /// </summary>
        public bool NeedCheck { get { return PassowrdIsChecking; } }

        /// <summary>
        /// The success and failure callbacks are not used here. The method navigates to StartPage
        /// with the original target escaped in navto. For example, source "/MainPage.xaml" yields
        /// "/Elravex.LanreLin;component/StartPage.xaml?navto=/MainPage.xaml".
        /// </summary>
        public void CheckPassword(Uri source, NavigationService navService, Action successAction, Action failedAction)
        {
            // BeginInvoke defers the navigation until the current navigation event has finished.
            App.RootFrame.Dispatcher.BeginInvoke(() =>
            {
                // Nothing happens when no navigation service is passed.
                if (navService != null)
                {
                    var uri = new Uri("/Elravex.LanreLin;component/StartPage.xaml?navto=" + Uri.EscapeUriString(source.ToString()), UriKind.Relative);
                    navService.Navigate(uri);
                }
            });
        }
        #endregion

        #region IAppStateManager
        private Dictionary<string, object> _appState = new Dictionary<string, object>();
        /// <summary>
        /// The first default stored for a name wins: later calls return that value, whatever
        /// default they pass. Values live only in memory.
        /// </summary>
        public object GetValue(string propertyName, object defaultValue)
        {
            if (!_appState.ContainsKey(propertyName))
            {
                _appState[propertyName] = defaultValue;
            }
            return _appState[propertyName];
        }

        public void SetValue(string propertyName, object value)
        {
            _appState[propertyName] = value;
        }
        #endregion

        /// <summary>
        /// Gets the current <see cref="PhoneApplicationFrame"/> instance.
        /// </summary>
        /// <returns>The current <see cref="PhoneApplicationFrame"/> instance.</returns>
        public static PhoneApplicationFrame RootFrame { get; private set; }

        private static MainViewModel _viewModel = null;

        /// <summary>
        /// A static ViewModel used by the views to bind against.
        /// </summary>
        /// <returns>The MainViewModel object.</returns>
        public static MainViewModel ViewModel
        {
            get
            {
                // Delay creation of the view model until necessary
                if (_viewModel == null)
                    _viewModel = new MainViewModel();

                return _viewModel;
            }
        }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            Utility.CurrentAppType = AppType.Application;

            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            //初始化数据库
            DataBaseHelper.checkDB();
            // Standard XAML initialization
            MediaPlayerLoader.StateManager = this;
            MediaPlayerLoader.PasswordChecker = this;
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Language display initialization
            InitializeLanguage();

            // RootFrame exists only after InitializePhoneApplication, so this line and
            // InitializeLanguage must follow it.
            RootFrame.Navigating += RootFrame_Navigating;

            // A password check is due on the next navigation, and none is running yet.
            PasswordNeedCheck = true;
            PassowrdIsChecking = false;

            StatisticsHelper.Init();

            if (Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        #region About sessions and relaunch handling
        /// <summary>
        /// None until the first New navigation sets it. DeepLink when the URI carries
        /// DeepLink=true. Home for the main page or a file association.
        /// </summary>
        private enum SessionType
        {
            None,
            Home,
            DeepLink
        };

        /// <summary>
        /// Saving in the State dictionary the state of the current session.
        /// </summary>
        /// <remarks>This method is mostly necessary when the phone runs low on memory and
        /// dormant apps are dumped. (Terminate the app or in this case store its current settings
        /// in the State dictionary.)</remarks>
        public void SaveCurrentDeactivationSettings()
        {
            // These values are kept in AppSetting rather than memory so they outlast the process
            // being ended while dormant. Application_Activated reads them back.
            AppSetting.Instance.setConfig("DeactivateTime", DateTimeOffset.Now);
            AppSetting.Instance.setConfig("SessionType", sessionType);
        }

        /// <summary>
        /// Removes the current session settings from the State dictionary.
        /// </summary>
        public void RemoveCurrentDeactivationSettings()
        {
            AppSetting.Instance.removeConfig("DeactivateTime");
            AppSetting.Instance.removeConfig("SessionType");
        }

        /// <summary>
        /// Check if the app was deactivated too long (> 30 seconds) ago.
        /// </summary>
        /// <returns>True if deactivated too long, otherwise false.</returns>
        /// <remarks>When this method returns true, the backstack should be cleared.</remarks>
        private bool CheckDeactivationTimeStamp()
        {
            // With no stored time the default is now, so the gap is about zero and the back stack
            // is kept.
            DateTimeOffset timeStamp = AppSetting.Instance.getConfig("DeactivateTime", DateTimeOffset.Now); ;
            var TimeSinceDeactivation = DateTimeOffset.Now.Subtract(timeStamp);

            // True only for more than 30 seconds, for example 31 seconds after deactivation.
            // TimeSpan.FromSeconds rounds to the millisecond.
            return (TimeSpan.FromSeconds(TimeSinceDeactivation.TotalSeconds) > TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Restores the session type when the app is activated.
        /// </summary>
        /// <remarks>This method is useful, when an used is relaunching the app that
        /// was dumped but stays in the Backstack of the PhoneApplicationFrame.</remarks>
        private void RestoreSessionType()
        {
            // Called only when the instance was not preserved, since the field then starts over at
            // None.
            sessionType =AppSetting.Instance.getConfig<SessionType>("SessionType", SessionType.None);
        }
        /// <summary>
        /// For example, "/MainPage.xaml" gives true, but "/StartPage.xaml?navto=/MainPage.xaml"
        /// gives false, because StartPage carries the target in its query.
        /// </summary>
        private bool UrlIsMainPage(string url)
        {
            return (url.Contains("MainPage.xaml") ||
                    url.Contains("/FileTypeAssociation")) && (!url.Contains("StartPage.xaml"));
        }

        /// <summary>
        /// This handles a relaunch while the app's pages are still in the back stack. The frame
        /// fires these events in order: Navigating for the Reset, which sets wasRelaunched;
        /// Navigated for the Reset, where CheckForResetNavigation hooks ClearBackStackAfterReset;
        /// Navigating for the New target, which is decided below; then Navigated for that target,
        /// which clears the back stack if the hook is still attached.
        /// </summary>
        private void OnHandleFARNavigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // if current session type is none, determine it now
            if (sessionType == SessionType.None)
            {
                // only for navigations, let other types trigger
                if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
                {
                    // The session type is fixed by the first New navigation only. A URI carrying
                    // DeepLink=true wins over one that also names the main page.
                    if (e.Uri.ToString().Contains("DeepLink=true"))
                        sessionType = SessionType.DeepLink;
                    else if (UrlIsMainPage(e.Uri.ToString()))
                        sessionType = SessionType.Home;
                }
            }
            switch (e.NavigationMode)
            {
                // The Reset navigation itself needs no decision; it only marks the next New
                // navigation as a relaunch.
                case System.Windows.Navigation.NavigationMode.Reset:
                    wasRelaunched = true;
                    return;
            }

            // Only the first New navigation after a Reset is treated as the relaunch target.
            // wasRelaunched is cleared at once, so later navigations pass untouched.
            if ((e.NavigationMode == System.Windows.Navigation.NavigationMode.New) && wasRelaunched)
            {
                wasRelaunched = false;


                // here we need to handle the various types of session start
                if (e.Uri.ToString().Contains("DeepLink=true"))
                {
                    sessionType = SessionType.DeepLink;
                }
                else if (UrlIsMainPage(e.Uri.ToString()))
                {
                    // A deep-link session followed by a main-page relaunch is let through and
                    // becomes a Home session. The main page opens, and the still-attached
                    // ClearBackStackAfterReset empties the deep-link back stack.
                    if (sessionType == SessionType.DeepLink)
                    {
                        sessionType = SessionType.Home;
                    }
                    else
                    {
                        // normal app start

                        // cancel navigation to MainPage to keep backstack clean;

                        // TIP! If you want to remove an item from a pages BackStack,
                        //      you should only cancel the first navigation event, directing
                        //      to the page you want to remove from the stack. If you cancel
                        //      all events, the Back key won't behave as expected!
                        if (!mustClearPagestack)
                        {
                            // Cancelling this New navigation keeps the page that was open before
                            // the relaunch. Unhooking ClearBackStackAfterReset keeps that page's
                            // back stack as well. Only this first navigation after the Reset is
                            // cancelled.
                            e.Cancel = true;
                            RootFrame.Navigated -= new NavigatedEventHandler(ClearBackStackAfterReset);
                        }
                    }
                }

                // The flag is used up by the first New navigation after a relaunch, whichever
                // branch ran.
                mustClearPagestack = false;
            }
        }
        #endregion

        private SessionType sessionType = SessionType.None;
        private bool wasRelaunched = false;
        private bool mustClearPagestack = false;

        /// <summary>
        /// Any exception while starting the request, such as one from an invalid URL, is swallowed.
        /// </summary>
        public void CheckVersion()
        {
            try
            {
                var url = AppSetting.Instance.UpgradeUrl;
                Log.LogValue = "Upgrade Url: " + url;
                var client = new WebClient();
                client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(upgradeRequestCompleted);
                client.DownloadStringAsync(new Uri(url));
            }
            catch
            {
            }
        }

        void upgradeRequestCompleted(object sender, DownloadStringCompletedEventArgs e)
        {

        }


        /// <summary>
        /// This is async void, so the caller carries on at the first await.
        /// </summary>
        public async void HandleAppUpgrade()
        {
            var lastVersion = AppSetting.Instance.CurrentAPPVersion;
            var currentVersion = AppManifest.VersionCode;


            if (lastVersion != currentVersion)
            {

                // A stored version of 0 means none was ever written, so this is a first install:
                // defaults are applied instead of migrations.
                if (lastVersion == 0)
                {
                    InitialDefaultSetting();
                    CopyInitResource();
                }
                else
                {
                    // Every step from lastVersion+1 up to currentVersion runs in order, so skipped
                    // releases still migrate. For example, 5 to 9 runs the steps for 6, 7 and 9 (8
                    // has none). A lower current version runs no step.
                    for (var i = lastVersion + 1; i <= currentVersion; i++)
                    {

                        switch (i)
                        {
                            case 2:
                            case 3:
                                break;
                            case 4:
                                AppSetting.Instance.IsSeekGestureEnable = true;

                                try
                                {
                                    var dbhelper = DataBaseHelper.InstanceMainDb;
                                    if (dbhelper != null)
                                    {
                                        // Rows for the settings file WPSettings.dat are removed
                                        // from the video list.
                                        dbhelper.ExecuteNonQuery("delete from VideoFile where FileName='WPSettings.dat'");
                                    }

                                    var allFiles = DataManager.GetAllVideoFileList().ToList();
                                    foreach (var videofile in allFiles)
                                    {
                                        var isChanged = false;
                                        // @"\\" is two backslashes, so only names ending in two
                                        // are touched, and TrimEnd then strips every trailing
                                        // backslash. For example, Movies\\ becomes Movies.
                                        if (videofile.FolderName.EndsWith(@"\\"))
                                        {
                                            videofile.FolderName = videofile.FolderName.TrimEnd(@"\".ToCharArray());
                                            isChanged = true;
                                        }

                                        if (Utility.IsMusic(videofile.FileName))
                                        {
                                            videofile.IsMusic = true;
                                            isChanged = true;
                                        }

                                        if (isChanged)
                                        {
                                            dbhelper.ExecuteNonQuery("update VideoFile set FolderName=?, IsMusic=? where Id=?", videofile.FolderName, videofile.IsMusic, videofile.Id.Value);
                                        }
                                    }

                                    // Runs only when the steps above did not throw.
                                    CopyInitResource();
                                }
                                catch
                                {
                                }

                                break;
                            case 5:
                                break;
                            case 6:
                                AppSetting.Instance.AutoPlayNext = true;
                                break;
                            case 7:

                                // Downloads go to the SD card when one is present.
                                var isSDExists = await Utility.ExternalStorageExistsAsync();
                                AppSetting.Instance.CacheDirectoryLocation = isSDExists ? DownloadStoreType.External : DownloadStoreType.Local;
                                AppSetting.Instance.IsRestrictWebWhenNoWifi = true;
                                AppSetting.Instance.IsPinchGestureEnable = true;
                                break;
                            case 9:
                                try
                                {
                                    // Start.wav is replaced only when an older copy exists. A
                                    // missing copy is made later by StopBackgroundAudio.
                                    var path = Path.Combine(Singleton<FileManager>.Instance.LocalFolder.Path, "Shared\\Media\\Start.wav");
                                    if (File.Exists(path))
                                    {
                                        File.Delete(path);
                                        await CopyStartAudio();
                                    }
                                }
                                catch (Exception)
                                { }
                                break;


                        }
                    }
                }

                // Written only after the loop finishes. An uncaught exception in a step leaves the
                // old version stored.
                AppSetting.Instance.CurrentAPPVersion = currentVersion;
            }
            // Any version change, first install included, forces a fresh copy of the web assets.
            // Otherwise they are copied only when Web\index.htm is missing.
            WebResourceCopy(lastVersion != currentVersion);
        }

        /// <summary>
        /// Runs after a 500 ms pause. The file scan starts before StartGetMediaInfo, which skips
        /// starting the parser while a scan runs. DownloadNext comes last, after orphaned download
        /// folders are removed.
        /// </summary>
        private async Task DelayCheck()
        {
            await Task.Delay(500);
            CheckVersion();

            DataManager.StartFileScanning(null, null);

            Clean();

            CleanUnkownDownloading();

            CleanCookieStore();

            StartGetMediaInfo();


            Singleton<DownloadHelper>.Instance.DownloadNext();
        }

        private async void StartGetMediaInfo()
        {
            await Task.Run(new Action(() =>
                {
                    var list = (from a in DataManager.GetAllVideoFileListForReadOnly()
                                where !a.HasMediaInfo()
                                select a).ToList();
                    var parser = Singleton<MediaInfoParser>.Instance;

                    if (list != null)
                    {
                        foreach (var vf in list)
                        {
                            Singleton<MediaInfoParser>.Instance.AddJob(new ParserJob(vf));
                        }
                    }

                    var dlList =(from d in Downloading.DatabaseOperation.GetDownloading(DownloadStatus.Completed)
                    where !d.HasMediaInfo()
                    select d).ToList();

                    if (dlList != null && dlList.Count > 0)
                    {
                        foreach (var dl in dlList)
                        {
                            Singleton<MediaInfoParser>.Instance.AddJob(new ParserJob(dl));
                        }
                    }

                    // Jobs are queued either way; only Start is skipped while a file scan is
                    // running.
                    if (!DataManager.IsFileScanning)
                    {
                        Singleton<MediaInfoParser>.Instance.Start();
                    }
                }));
        }
        public async void RunTasksOnLaunching()
        {
            // Task.Run with a Func<Task> waits for the whole of DelayCheck, so AppConfigCheck and
            // StopBackgroundAudio run after the cleanup steps. StartGetMediaInfo is async void and
            // is not awaited.
            await Task.Run(new Func<Task>(DelayCheck));
            AppConfigCheck();
            StopBackgroundAudio();
        }

        public void CleanCookieStore() {
            try
            {
                // Cookies are kept under the host of each video's address, as the browser stores
                // them for its download; those of completed downloads are removed.
                var downloadings = Downloading.DatabaseOperation.GetDownloading().Where(d=>d.Status == DownloadStatus.Completed).ToList();
                var isClean = false;
                foreach (var item in downloadings) {
                    Uri videoUri;
                    if (Uri.TryCreate(item.VideoUrl, UriKind.Absolute, out videoUri) && CookieStore.Remove(videoUri.Host)) {
                        isClean = true;
                    }
                }
                // Save runs only when at least one entry was removed.
                if (isClean)
                {
                    CookieStore.Save();
                }
            }
            catch { }
        }

        public void Clean()
        {
            //清除临时目录
            try
            {
                if (Directory.Exists(AppSetting.Instance.TempRoot))
                {
                    // Temporary files are dropped recursively on every launch; failures are
                    // ignored.
                    Directory.Delete(AppSetting.Instance.TempRoot,true);
                }
            }
            catch { }

            //清理无效的封面


            var cleanLastTime = AppSetting.Instance.getConfig<int>("cleanlasttime",0);

            var now = DateTime.Now;
            // Seconds since 2000-01-01 in local time: Ticks are 100 ns, 10,000,000 per second. An
            // int holds this for about 68 years from 2000.
            var nowSeconds = (int)((now.Ticks / 10000000) - (new DateTime(2000, 1, 1).Ticks / 10000000));


            // The first call only records the time, so the first thumbnail sweep comes a week
            // later.
            if (cleanLastTime == 0)
            {
                AppSetting.Instance.setConfig("cleanlasttime", nowSeconds);
                return;
            }
            else if (nowSeconds - cleanLastTime > 7 * 24 * 60 * 60)
            {//7天清理一次
                // 7 * 24 * 60 * 60 = 604,800 seconds, one week.
                var root = AppSetting.Instance.ThumbnailRoot;
                var sampleDirectory = new DirectoryInfo(root);

                if (sampleDirectory.Exists)
                {
                    var sampleImageList = new List<string>();
                    var sampleImagePathList = new List<string>();

                    // Only .jpg files one level down, in ThumbnailRoot's subfolders, are
                    // considered. Files directly in the root are left alone.
                    var subs = sampleDirectory.GetDirectories();
                    if (subs != null && subs.Length > 0)
                    {
                        foreach (var subDirectory in subs)
                        {
                            var files = subDirectory.GetFiles("*.jpg");

                            if (files != null && files.Length > 0)
                            {
                                foreach (var file in files)
                                {
                                    sampleImagePathList.Add(file.FullName);
                                    sampleImageList.Add(Path.GetFileNameWithoutExtension(file.FullName));
                                }
                            }
                        }
                    }

                    if (sampleImageList.Count > 0)
                    {
                        var deleteImages = new List<string>();
                        // Thumbnails are matched on file name without extension. A .jpg whose name
                        // is the Sample name of no library item is deleted, whichever subfolder
                        // holds it.
                        var diskFiles = (from a in DataManager.GetAllVideoFileListForReadOnly()
                                         where a.HasSample()
                                         select Path.GetFileNameWithoutExtension(a.Sample));

                        for (var i = 0; i < sampleImageList.Count; i++)
                        {
                            var item = sampleImageList[i];
                            if (!diskFiles.Contains(item))
                            {
                                deleteImages.Add(sampleImagePathList[i]);
                            }
                        }

                        if (deleteImages.Count > 0)
                        {
                            foreach (var image in deleteImages)
                            {
                                try
                                {
                                    File.Delete(image);
                                }
                                catch { }
                            }

                            Log.LogValue = "delete unused images: " + deleteImages.Count;
                        }


                        // Tile images with the same file names are removed from the "Titls" folder
                        // in the background.
                        CleanTileFileAsync(deleteImages);
                    }


                }

                // The stamp moves on after any sweep, even when the folder is missing or nothing
                // was deleted.
                AppSetting.Instance.setConfig("cleanlasttime", nowSeconds);
            }
        }

        public void CleanUnkownDownloading() {
            try {
                // A download folder is kept only when it is the parent directory of some download
                // record's FullName. The comparison is an exact, case-sensitive string match.
                var downloadingList = Downloading.DatabaseOperation.GetDownloading().Where(d => !string.IsNullOrEmpty(d.FullName)).Select(d => Path.GetDirectoryName(d.FullName)).ToList();
                var directory = new System.IO.DirectoryInfo(Singleton<FileManager>.Instance.DownloadFolder);

                System.IO.DirectoryInfo[] dirs = directory.GetDirectories();

                IList<string> deleteImages = new List<string>();
                foreach (var dir in dirs)
                {
                    // Two records in one folder make SingleOrDefault throw, and the catch below
                    // then ends the sweep.
                    var resultDir = downloadingList.SingleOrDefault(d=>d.Equals(dir.FullName));
                    if(resultDir == null){
                        deleteImages.Add(dir.FullName);
                        dir.Delete(true);
                    }
                }

                // Folder names are passed on, and any tile whose file name equals a removed
                // folder's name is deleted.
                CleanUnkownDownloadingTileFileAsync(deleteImages);
               
            }
            catch { }
        }

        /// <summary>
        /// Runs on the thread pool without blocking the caller. Errors are logged, not thrown.
        /// </summary>
        private void CleanUnkownDownloadingTileFileAsync(IEnumerable<string> deleteImages)
        {
            Task.Run(() =>
            {
                try
                {
                    var titleFolder = Path.Combine(Singleton<FileManager>.Instance.ShellContentFolder, "Titls");
                    if (!FileManager.isFolderExists(titleFolder))
                    {
                        FileManager.createFolder(titleFolder);
                    }

                    foreach (var image in deleteImages)
                    {
                        var fileInfo = new FileInfo(image);
                        var titlePath = Path.Combine(titleFolder, fileInfo.Name);
                        if (File.Exists(titlePath))
                        {
                            File.Delete(titlePath);
                        }


                    }
                }
                catch (Exception e)
                {
                    Log.LogValue = "删除磁贴出现错误，" + e;
                }
            });
        }

        /// <summary>
        /// Runs on the thread pool without blocking the caller. Errors are logged, not thrown.
        /// </summary>
        private void CleanTileFileAsync(IEnumerable<string> deleteImages)
        {
            Task.Run(() =>
            {
                try
                {
                    var titleFolder = Path.Combine(Singleton<FileManager>.Instance.ShellContentFolder, "Titls");
                    if (!FileManager.isFolderExists(titleFolder))
                    {
                        FileManager.createFolder(titleFolder);
                    }

                    foreach (var image in deleteImages)
                    {
                        var fileInfo = new FileInfo(image);
                        var titlePath = Path.Combine(titleFolder, fileInfo.Name);
                        if (File.Exists(titlePath))
                        {
                            File.Delete(titlePath);
                        }


                    }
                }
                catch (Exception e)
                {
                    Log.LogValue = "删除磁贴出现错误，" + e;
                }
            });
        }

        private async void WebResourceCopy(bool forceCopy = false)
        {
            //复制web资源
            try
            {
                if (!File.Exists(Path.Combine(Singleton<FileManager>.Instance.LocalFolder.Path, "Web\\index.htm")) || forceCopy)
                {
                    var folder = await Singleton<FileManager>.Instance.InstallFolder.GetFolderAsync("Assets\\web");
                    Singleton<Log>.Instance.WriteLog("get source dir {0}", folder.Path);
                    // ReplaceExisting replaces the old Web folder, so files dropped from the
                    // assets do not linger.
                    var dest = await Singleton<FileManager>.Instance.LocalFolder.CreateFolderAsync("Web", CreationCollisionOption.ReplaceExisting);
                    await Singleton<FileManager>.Instance.copyDir(folder, dest);
                }
            }
            catch (FileNotFoundException fe)
            {
                Singleton<Log>.Instance.WriteLog("asset folder {0} not found.{1}", "Assets\\web",fe);
            }
        }

        private async void CopyInitResource()
        {
            await CopyFAQ();


        }

        /// <summary>
        /// The destination is the isolated storage path that the relative AudioTrack URI in
        /// StopBackgroundAudio points to.
        /// </summary>
        private async Task<bool> CopyStartAudio()
        {


            var source = Path.Combine(Singleton<FileManager>.Instance.InstallFolder.Path, "Assets\\Raw\\Start.wav");

            var dest = Path.Combine(Singleton<FileManager>.Instance.LocalFolder.Path, "Shared\\Media\\Start.wav");

            return await FileManager.copyFileAsync(source, dest); 
        }
        /// <summary>
        /// CopyAsync without a collision option fails when the file already exists in MediaRoot.
        /// Later calls then log the exception and return false, as they do on any error.
        /// </summary>
        private async Task<bool> CopyFAQ()
        {
            try
            {
                var storageFile = await Singleton<FileManager>.Instance.InstallFolder.GetFileAsync("Assets\\Raw\\LanreLin FAQ.mp4");

                var mediaFolder = await StorageFolder.GetFolderFromPathAsync(Singleton<FileManager>.Instance.MediaRoot);

                if (storageFile != null && mediaFolder != null)
                {
                    await storageFile.CopyAsync(mediaFolder);
                }
            }
            catch (Exception e)
            {
                Singleton<Log>.Instance.WriteLog(e.ToString());
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// First-install defaults. This is async void, so settings after the await are written
        /// after the caller has moved on.
        /// </summary>
        private async void InitialDefaultSetting()
        {
            AppSetting.Instance.AutoPlayNext = true;
            AppSetting.Instance.IsRestrictWebWhenNoWifi = true;
            AppSetting.Instance.IsEnableSubTitle = true;

            var sdDevice = (from a in await Microsoft.Phone.Storage.ExternalStorage.GetExternalStorageDevicesAsync()
                            select a).FirstOrDefault();

            // Downloads go to the SD card when one is present.
            AppSetting.Instance.CacheDirectoryLocation = sdDevice == null ? DownloadStoreType.Local : DownloadStoreType.External;
            AppSetting.Instance.IsVolumeGestureEnable = true;
            AppSetting.Instance.IsSeekGestureEnable = true;
            AppSetting.Instance.IsBrightGestureEnable = true;
            AppSetting.Instance.IsPinchGestureEnable = true;
            AppSetting.Instance.IsEnableSubTitle = true;
            AppSetting.Instance.PasswordEnable = false;
            AppSetting.Instance.MediaHubEnable = true;
            AppSetting.Instance.IsUpnpEnable = true;
            AppSetting.Instance.PlayBGEnable = true;
        }

        /// <summary>
        /// Falls back to local storage when the SD card chosen earlier is no longer present.
        /// </summary>
        public async void AppConfigCheck()
        {
            var isSDExists = await Utility.ExternalStorageExistsAsync();
            if (!isSDExists && AppSetting.Instance.CacheDirectoryLocation != DownloadStoreType.Local)
            {
                AppSetting.Instance.CacheDirectoryLocation = DownloadStoreType.Local;
            }
        }

        /// <summary>
        /// No track, or a track from any album other than "internal", is replaced with the app's
        /// own Start.wav. This takes the background audio player away from other apps.
        /// </summary>
        internal async void StopBackgroundAudio()
        {
            Singleton<Log>.Instance.WriteLog("-- try to stop background audio");
            // stop the backgroundaudioplayer if it's from other Album
            var track = BackgroundAudioPlayer.Instance.Track;
            if ((track == null) || (track.Album == null) || (track.Album.CompareTo("internal") != 0))
            {
                var Name = "Start.wav";
                var Source = @"Shared\Media\";

                // check if it exists in local storage
                var localStorage = IsolatedStorageFile.GetUserStoreForApplication();
                try
                {
                    // The file is copied first when missing, since the relative track URI refers
                    // to isolated storage.
                    if (!localStorage.FileExists(Source + Name))
                        await CopyStartAudio();
                }
                finally
                {
                    if (localStorage != null)
                        localStorage.Dispose();
                }

                // Set track to our track
                BackgroundAudioPlayer.Instance.Track = new AudioTrack(new Uri(Source + Name, UriKind.Relative), null, null, null, null);
                Singleton<Log>.Instance.WriteLog("------ stop other bg audio.");
            }
        }
        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("-- app launching.");
            Singleton<Log>.Instance.WriteLog("-- app current theme is {0}", ThemeDetector.CurrentTheme);
            Singleton<Log>.Instance.WriteLog("-- app current resolution is {0}", ResolutionHelper.CurrentResolution);

            // Deactivation data from an earlier run is removed so it cannot clear the back stack
            // on this launch.
            RemoveCurrentDeactivationSettings();
            PasswordNeedCheck = true;
            Elravex.Utils.Utility.ResourceManager = AppResources.ResourceManager;
            Elravex.Utils.Utility.ResourceCulture = AppResources.Culture;
            Elravex.Utils.Utility.ResourceLanguage = AppResources.ResourceLanguage;

            StatisticsHelper.onLaunching();


            Utility.IsTrial = Guide.IsTrialMode;

            if (Utility.IsTrial)
            {
                StatisticsHelper.onEvent("Launch_TrialMode");
            }
            else
            {
                StatisticsHelper.onEvent("Launch_FullMode");
            }
            MediaPlayerLoader.CheckBGAudio(true);

            var subScreenLan = AppSetting.Instance.SubSupportLan;



            // The subtitle language defaults to the current one when none was chosen.
            if (string.IsNullOrEmpty(subScreenLan))
            {
                AppSetting.Instance.SubSupportLan = SubLanguage.CurrentSubLan.Key;
            }
            // HandleAppUpgrade and RunTasksOnLaunching are both async void and run side by side;
            // neither waits for the other.
            HandleAppUpgrade();

            if (!ViewModel.IsDataLoaded)
            {
                ViewModel.LoadDataAsync();
            }
            RunTasksOnLaunching();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            Elravex.Utils.Utility.CurrentAppType = AppType.Application;

            // Being away for more than 30 seconds makes the next relaunch clear the back stack
            // instead of resuming.
            mustClearPagestack = CheckDeactivationTimeStamp();

            // A preserved instance still holds sessionType in memory.
            if (!e.IsApplicationInstancePreserved)
            {
                RestoreSessionType();
            }


            if (!ViewModel.IsDataLoaded)
            {
                ViewModel.LoadData();
            }


            // Every activation asks for the password again and resets any check left running.
            PasswordNeedCheck = true;
            PassowrdIsChecking = false;


            // Resumes queued downloads off the UI thread.
            Task.Run(new Action(() =>
            {
                Singleton<DownloadHelper>.Instance.DownloadNext();
            }));
            Utility.IsTrial = Guide.IsTrialMode;

            StatisticsHelper.onActivated();
            MediaPlayerLoader.CheckBGAudio(true);
            Singleton<Log>.Instance.WriteLog("-- app activated.");



        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            Singleton<Log>.Instance.WriteLog("-- app deactivated.");
            // Records when the app left and in which session type, for Application_Activated.
            SaveCurrentDeactivationSettings();
            Singleton<UpnpManager>.Instance.Stop();
            Singleton<DownloadHelper>.Instance.PauseCurrent();

            if (SinaWeibo.Instance != null)
            {
                SinaWeibo.Instance.Close();
            }


        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            AppSetting.Instance.LastLaunchDateTime = DateTime.Now;
            // A normal close leaves no deactivation data, so the next launch starts fresh.
            RemoveCurrentDeactivationSettings();

            Task.Run(new Func<Task>(() =>
            {
                return Singleton<UpnpManager>.Instance.Stop();
            }));
            Singleton<Log>.Instance.WriteLog("-- app closing.");

        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.UriMapper = new AssociationUriMapper();
            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            // Handle reset requests for clearing the backstack
            RootFrame.Navigated += CheckForResetNavigation;
            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        private void RootFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            OnHandleFARNavigating(sender, e);
        }

        private void CheckForResetNavigation(object sender, NavigationEventArgs e)
        {
            var source = e.Uri.ToString();
            if (!App.PassowrdIsChecking && AppSetting.Instance.PasswordEnable && App.PasswordNeedCheck && !source.Equals("app://external/"))
            {
                App.PassowrdIsChecking = true;
                Singleton<Log>.Instance.WriteLog("-- app need cancel navigating to check pwd");
                CheckPassword(e.Uri, sender as NavigationService, null, null);

            }

            // Hooked here and run on the next Navigated. OnHandleFARNavigating may unhook it first
            // to keep the back stack.
            if (e.NavigationMode == NavigationMode.Reset)
                RootFrame.Navigated += ClearBackStackAfterReset;
        }

        private void ClearBackStackAfterReset(object sender, NavigationEventArgs e)
        {
            // Unregister the event so it doesn't get called again
            RootFrame.Navigated -= ClearBackStackAfterReset;

            // Only clear the stack for 'new' (forward) and 'refresh' navigations
            if (e.NavigationMode != NavigationMode.New && e.NavigationMode != NavigationMode.Refresh)
                return;

            // For UI consistency, clear the entire page stack
            while (RootFrame.RemoveBackEntry() != null)
            {
                ; // do nothing
            }
        }
        #endregion

        // Initialize the app's font and flow direction as defined in its localized resource strings.
        //
        // To ensure that the font of your application is aligned with its supported languages and that the
        // FlowDirection for each of those languages follows its traditional direction, ResourceLanguage
        // and ResourceFlowDirection should be initialized in each resx file to match these values with that
        // file's culture. For example:
        //
        // AppResources.es-ES.resx
        //    ResourceLanguage's value should be "es-ES"
        //    ResourceFlowDirection's value should be "LeftToRight"
        //
        // AppResources.ar-SA.resx
        //     ResourceLanguage's value should be "ar-SA"
        //     ResourceFlowDirection's value should be "RightToLeft"
        //
        // For more info on localizing Windows Phone apps see http://go.microsoft.com/fwlink/?LinkId=262072.
        //
        private void InitializeLanguage()
        {
            try
            {
                // Set the font to match the display language defined by the
                // ResourceLanguage resource string for each supported language.
                //
                // Fall back to the font of the neutral language if the Display
                // language of the phone is not supported.
                //
                // If a compiler error is hit then ResourceLanguage is missing from
                // the resource file.
                RootFrame.Language = XmlLanguage.GetLanguage(AppResources.ResourceLanguage);

                // Set the FlowDirection of all elements under the root frame based
                // on the ResourceFlowDirection resource string for each
                // supported language.
                //
                // If a compiler error is hit then ResourceFlowDirection is missing from
                // the resource file.
                FlowDirection flow = (FlowDirection)Enum.Parse(typeof(FlowDirection), AppResources.ResourceFlowDirection);
                RootFrame.FlowDirection = flow;
            }
            catch
            {
                // If an exception is caught here it is most likely due to either
                // ResourceLangauge not being correctly set to a supported language
                // code or ResourceFlowDirection is set to a value other than LeftToRight
                // or RightToLeft.

                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // Rethrown so that a bad language resource stops startup.
                throw;
            }
        }
    }
}
