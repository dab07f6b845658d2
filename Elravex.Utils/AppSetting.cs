/*
 * Reads and writes the app's settings in the isolated-storage settings dictionary. getConfig
 * returns the stored value or the given default, and setConfig writes and saves at once, so every
 * setter is persisted on its own. The typed properties each wrap one key and default around these
 * two calls, grouped as folders, service addresses, versions, trial and rating, PIN, library,
 * player, subtitles and network. Online values share the same store under a key prefix. Folder
 * paths are derived from the local folder on each read and are not stored, except WebMediaRoot
 * once it has been set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using Elravex.Common;

namespace Elravex.Utils
{
    /// <summary>
    /// The app's settings, stored in IsolatedStorageSettings under the Const.CONFIG_* names. A
    /// setting never stored reads as its default.
    /// </summary>
    public class AppSetting : Singleton<AppSetting>
    {
        /// <summary>
        /// Keeps online values apart from local keys of the same name; for example, key "x" is
        /// stored as "OnlineConfig_x".
        /// </summary>
        const string ONLINE_CONFIG_PREFIX = "OnlineConfig_";

        public T getConfig<T>(string key, T defaultValue)
        {
            T value;
            // The default is returned, not stored, so an unset key keeps reading as the default
            // until its setter runs.
            return IsolatedStorageSettings.ApplicationSettings.TryGetValue<T>(key, out value) ? value : defaultValue;
        }

        public void setConfig(string key, object value)
        {
            // The indexer adds or replaces the entry, and Save writes the whole dictionary on each
            // set.
            IsolatedStorageSettings.ApplicationSettings[key] = value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        public void removeConfig(string key)
        {
            // Saves only when something was removed; a missing key changes nothing.
            if (IsolatedStorageSettings.ApplicationSettings.Remove(key))
                IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Parameters pulled from the statistics service, kept apart from the user's settings.
        /// </summary>
        public void setOnlineConfig(string key, string value)
        {
            setConfig(ONLINE_CONFIG_PREFIX + key, value);
        }

        public T getOnlineConfig<T>(string key, T defaultValue)
        {
            return getConfig(ONLINE_CONFIG_PREFIX + key, defaultValue);
        }

        /// <summary>
        /// The store's id of an edition, for the marketplace pages.
        /// </summary>
        public string GetAppID(AppType type)
        {
            // The edition's name, in upper case, is appended, so each AppType value yields its own
            // id.
            return "YOUR_STORE_APPID_" + type.ToString().ToUpperInvariant();
        }

        #region Folders
        /// <summary>
        /// Returns a path under the local folder only; the folder itself is not created here.
        /// </summary>
        string LocalPath(string name)
        {
            return Path.Combine(Singleton<FileManager>.Instance.LocalFolder.Path, name);
        }

        public string MediaRoot { get { return LocalPath("Media"); } }
        public string DBRoot { get { return LocalPath("DB"); } }
        public string CacheRoot { get { return LocalPath("Cache"); } }
        public string TempRoot { get { return LocalPath("Temp"); } }
        public string ThumbnailRoot { get { return LocalPath("Thumbnail"); } }
        public string DownloadRoot { get { return LocalPath("Download"); } }
        public string WebRoot { get { return LocalPath("Web"); } }

        public string WebMediaRoot
        {
            // Reads as MediaRoot until a value is stored.
            get { return getConfig(Const.CONFIG_WEBMEDIAROOT, MediaRoot); }
            set { setConfig(Const.CONFIG_WEBMEDIAROOT, value); }
        }
        #endregion

        /// <summary>
        /// A fixed address that is not stored, unlike the service addresses below.
        /// </summary>
        public string UpgradeUrl { get { return "http://upgrade.example/version"; } }

        /// <summary>
        /// The helper script that the video parser injects into each page; stored, so the
        /// servers' start (stubs/Servers) or a test points it at its own host.
        /// </summary>
        public string VideoParserScriptUrl
        {
            // Stored under its plain name rather than a Const key, and persisted on set.
            get { return getConfig("VideoParserScriptUrl", "https://api.videoparser.example/js/wp_video.js"); }
            set { setConfig("VideoParserScriptUrl", value); }
        }

        /// <summary>
        /// The web video sites' list that the site picker downloads; stored, so the servers'
        /// start (stubs/Servers) or a test points it at its own host.
        /// </summary>
        public string SiteListUrl
        {
            get { return getConfig("SiteListUrl", "http://api.resportal.example/json/resource_sites.json"); }
            set { setConfig("SiteListUrl", value); }
        }

        #region Weibo Open API addresses (a run that serves the API itself points these at its server)
        public string WeiboApiUrl
        {
            // Ends with a slash because SinaWeibo appends paths such as "users/show.json"
            // directly; a replacement must keep the trailing slash.
            get { return getConfig("WeiboApiUrl", "https://api.weibo.com/2/"); }
            set { setConfig("WeiboApiUrl", value); }
        }

        public string WeiboUploadApiUrl
        {
            // Only picture posts are sent here.
            get { return getConfig("WeiboUploadApiUrl", "https://upload.api.weibo.com/2/"); }
            set { setConfig("WeiboUploadApiUrl", value); }
        }

        /// <summary>
        /// The sign-in control (WeiboSdk) reads it too, under the same key.
        /// </summary>
        public string WeiboOAuthUrl
        {
            // RefreshToken appends "access_token" directly to this value, so a replacement must
            // end with a slash.
            get { return getConfig("WeiboOAuthUrl", "https://api.weibo.com/oauth2/"); }
            set { setConfig("WeiboOAuthUrl", value); }
        }

        /// <summary>
        /// The recommended accounts offered after binding (the player's own host).
        /// </summary>
        public string WeiboRecommendUrl
        {
            get { return getConfig("WeiboRecommendUrl", "http://api.player.example/json/recommend_videoweibo.json"); }
            set { setConfig("WeiboRecommendUrl", value); }
        }
        #endregion

        #region Versions
        public int CurrentDBVersion
        {
            // Each version reads 0 until first stored, which is lower than any positive version.
            get { return getConfig(Const.CONFIG_DBVERSION, 0); }
            set { setConfig(Const.CONFIG_DBVERSION, value); }
        }

        public int CurrentBookmarkDBVerion
        {
            get { return getConfig(Const.CONFIG_BOOKMARK_DBVERSION, 0); }
            set { setConfig(Const.CONFIG_BOOKMARK_DBVERSION, value); }
        }

        public int CurrentAPPVersion
        {
            get { return getConfig(Const.CONFIG_APPVERSION, 0); }
            set { setConfig(Const.CONFIG_APPVERSION, value); }
        }
        #endregion

        #region Launch, trial and rating
        public DateTime FirstUseTime
        {
            // DateTime.Now is only the read default and is not stored. Until the setter runs,
            // every read returns the current time, so elapsed time since first use reads as zero.
            get { return getConfig(Const.CONFIG_FIRST_USE_TIME, DateTime.Now); }
            set { setConfig(Const.CONFIG_FIRST_USE_TIME, value); }
        }

        public DateTime LastLaunchDateTime
        {
            // DateTime.MinValue until first stored, which is earlier than any real launch time.
            get { return getConfig(Const.CONFIG_LAST_LAUNCH_TIME, DateTime.MinValue); }
            set { setConfig(Const.CONFIG_LAST_LAUNCH_TIME, value); }
        }

        public int TrialDayLong
        {
            // 7 until set.
            get { return getConfig(Const.CONFIG_TRIALDAYLONG, 7); }
            set { setConfig(Const.CONFIG_TRIALDAYLONG, value); }
        }

        public bool AutoGradeTip
        {
            get { return getConfig(Const.CONFIG_AUTO_GRADETIP, false); }
            set { setConfig(Const.CONFIG_AUTO_GRADETIP, value); }
        }

        public string MarkDate
        {
            get { return getConfig(Const.CONFIG_MARKDATE, String.Empty); }
            set { setConfig(Const.CONFIG_MARKDATE, value); }
        }

        public int MarkTimes
        {
            get { return getConfig(Const.CONFIG_MARKTIMES, 0); }
            set { setConfig(Const.CONFIG_MARKTIMES, value); }
        }

        public int MarkMaxTimes
        {
            get { return getConfig(Const.CONFIG_MARKMAXTIMES, 3); }
            set { setConfig(Const.CONFIG_MARKMAXTIMES, value); }
        }

        public bool AlreadyMark
        {
            get { return getConfig(Const.CONFIG_ALREADY_MARK, false); }
            set { setConfig(Const.CONFIG_ALREADY_MARK, value); }
        }
        #endregion

        #region PIN
        public string Password
        {
            // Kept in the settings as given; empty when none is set.
            get { return getConfig(Const.CONFIG_PWD, String.Empty); }
            set { setConfig(Const.CONFIG_PWD, value); }
        }

        public bool PasswordEnable
        {
            get { return getConfig(Const.CONFIG_PWD_ON, false); }
            set { setConfig(Const.CONFIG_PWD_ON, value); }
        }
        #endregion

        #region Library
        public bool IsShowAllVideos
        {
            get { return getConfig(Const.CONFIG_SHOWALLVIDEOS, true); }
            set { setConfig(Const.CONFIG_SHOWALLVIDEOS, value); }
        }

        public bool IsShowAllMusic
        {
            get { return getConfig(Const.CONFIG_SHOWALLMUSIC, true); }
            set { setConfig(Const.CONFIG_SHOWALLMUSIC, value); }
        }

        public Size MaxThumbnailSize
        {
            // 320 wide by 240 high until set.
            get { return getConfig(Const.CONFIG_THUMBNAILSIZE, new Size(320, 240)); }
            set { setConfig(Const.CONFIG_THUMBNAILSIZE, value); }
        }

        public bool MediaHubEnable
        {
            get { return getConfig(Const.CONFIG_MEDIAHUB_ENABLE, true); }
            set { setConfig(Const.CONFIG_MEDIAHUB_ENABLE, value); }
        }

        public bool IsEnableTileColor
        {
            get { return getConfig(Const.CONFIG_ENABLE_TILECOLOR_ON, false); }
            set { setConfig(Const.CONFIG_ENABLE_TILECOLOR_ON, value); }
        }

        /// <summary>
        /// The pivot index last shown on each folder's detail page, by folder path.
        /// </summary>
        public int FolderDetailIndexsGet(string folderPath)
        {
            int index;
            // The dictionary is read fresh on each call; a folder with no entry gives index 0.
            var indexes = getConfig(Const.CONFIG_FOLDERDETAILINDEX, new Dictionary<string, int>());
            return indexes.TryGetValue(folderPath, out index) ? index : 0;
        }

        public void FolderDetailIndexsSet(string folderPath, int index)
        {
            // The default is a new dictionary that is not in the store, so writing the dictionary
            // back is what adds the key and persists the change.
            var indexes = getConfig(Const.CONFIG_FOLDERDETAILINDEX, new Dictionary<string, int>());
            indexes[folderPath] = index;
            setConfig(Const.CONFIG_FOLDERDETAILINDEX, indexes);
        }

        public void FolderDetailIndexsRemove(string folderPath)
        {
            var indexes = getConfig(Const.CONFIG_FOLDERDETAILINDEX, new Dictionary<string, int>());
            // Written back only when the path had an entry.
            if (indexes.Remove(folderPath))
                setConfig(Const.CONFIG_FOLDERDETAILINDEX, indexes);
        }
        #endregion

        #region Player
        public bool AutoPlayNext
        {
            get { return getConfig(Const.CONFIG_AUTOPLAYNEXT, true); }
            set { setConfig(Const.CONFIG_AUTOPLAYNEXT, value); }
        }

        public bool PlayBGEnable
        {
            get { return getConfig(Const.CONFIG_PLAYBG_ON, true); }
            set { setConfig(Const.CONFIG_PLAYBG_ON, value); }
        }

        public PlayingHistoryMode PlayHistoryMode
        {
            // Both until set.
            get { return getConfig(Const.CONFIG_PLAY_HISTORY_MODE, PlayingHistoryMode.Both); }
            set { setConfig(Const.CONFIG_PLAY_HISTORY_MODE, value); }
        }

        public SeekPolicy SeekType
        {
            get { return getConfig(Const.CONFIG_SEEKTYPE, SeekPolicy.SeekBySeconds); }
            set { setConfig(Const.CONFIG_SEEKTYPE, value); }
        }

        /// <summary>
        /// Seconds; see SeekStepCollection.
        /// </summary>
        public int SeekStep
        {
            get { return getConfig(Const.CONFIG_SEEKSTEP, SeekStepCollection.TenSecond); }
            set { setConfig(Const.CONFIG_SEEKSTEP, value); }
        }

        /// <summary>
        /// A fraction of the duration; see SeekRateCollection.
        /// </summary>
        public float SeekRate
        {
            get { return getConfig(Const.CONFIG_SEEKRATE, SeekRateCollection.FivePercent); }
            set { setConfig(Const.CONFIG_SEEKRATE, value); }
        }

        public string CustomButtonOrder
        {
            get { return getConfig(Const.CONFIG_CUSTOM_BTN_ORDER, String.Empty); }
            set { setConfig(Const.CONFIG_CUSTOM_BTN_ORDER, value); }
        }

        public bool IsVolumeGestureEnable
        {
            get { return getConfig(Const.CONFIG_VOL_GES_ON, true); }
            set { setConfig(Const.CONFIG_VOL_GES_ON, value); }
        }

        public bool IsBrightGestureEnable
        {
            get { return getConfig(Const.CONFIG_BRI_GES_ON, true); }
            set { setConfig(Const.CONFIG_BRI_GES_ON, value); }
        }

        public bool IsSeekGestureEnable
        {
            get { return getConfig(Const.CONFIG_SEEK_GES_ON, true); }
            set { setConfig(Const.CONFIG_SEEK_GES_ON, value); }
        }

        public bool IsPinchGestureEnable
        {
            get { return getConfig(Const.CONFIG_PINCH_GES_ON, true); }
            set { setConfig(Const.CONFIG_PINCH_GES_ON, value); }
        }
        #endregion

        #region Subtitles
        public bool IsEnableSubTitle
        {
            get { return getConfig(Const.CONFIG_SUB_ENABLE, true); }
            set { setConfig(Const.CONFIG_SUB_ENABLE, value); }
        }

        public string SubCharset
        {
            get { return getConfig(Const.CONFIG_SUB_CHARSET, String.Empty); }
            set { setConfig(Const.CONFIG_SUB_CHARSET, value); }
        }

        public string SubSupportLan
        {
            get { return getConfig(Const.CONFIG_SUB_LAN, String.Empty); }
            set { setConfig(Const.CONFIG_SUB_LAN, value); }
        }

        public double SubSize
        {
            get { return getConfig(Const.CONFIG_SUB_TITLESIZE, 28.0); }
            set { setConfig(Const.CONFIG_SUB_TITLESIZE, value); }
        }
        #endregion

        #region Network, downloads and sharing
        public bool IsRestrictWebWhenNoWifi
        {
            get { return getConfig(Const.CONFIG_RESTRICTWEBWHENNOWIFI, true); }
            set { setConfig(Const.CONFIG_RESTRICTWEBWHENNOWIFI, value); }
        }

        public int MaxDownloadCount
        {
            // 2 until set.
            get { return getConfig(Const.CONFIG_MAXDOWNLOAD, 2); }
            set { setConfig(Const.CONFIG_MAXDOWNLOAD, value); }
        }

        public AvailableMinSpaceType MinCacheStoreSize
        {
            get { return getConfig(Const.CONFIG_MINCACHESTORESIZE, AvailableMinSpaceType.SpaceType200M); }
            set { setConfig(Const.CONFIG_MINCACHESTORESIZE, value); }
        }

        public DownloadStoreType CacheDirectoryLocation
        {
            get { return getConfig(Const.CONFIG_CACHEDIRECTORYLOCATION, DownloadStoreType.IsolatedStorage); }
            set { setConfig(Const.CONFIG_CACHEDIRECTORYLOCATION, value); }
        }

        public int HttpServerPort
        {
            // 8080 until set; the value is stored without a range check here.
            get { return getConfig(Const.CONFIG_HTTPSERVERPORT, 8080); }
            set { setConfig(Const.CONFIG_HTTPSERVERPORT, value); }
        }

        public bool IsUpnpEnable
        {
            get { return getConfig(Const.CONFIG_UPNP_ON, true); }
            set { setConfig(Const.CONFIG_UPNP_ON, value); }
        }

        /// <summary>
        /// Empty until stored; this class never creates a value for it.
        /// </summary>
        public string DeviceUDN
        {
            get { return getConfig(Const.CONFIG_DEVICE_UDN, String.Empty); }
            set { setConfig(Const.CONFIG_DEVICE_UDN, value); }
        }
        #endregion
    }
}
