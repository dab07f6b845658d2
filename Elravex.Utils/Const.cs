/*
 * Collects fixed values shared across the app: page addresses for navigation, key strings for
 * stored settings, query-string keys, analytics event names, message-box tags, notification names,
 * storage paths, and the file extensions treated as subtitles or music. Two small classes beside
 * it list seek steps in seconds and seek rates as fractions. All members except the two extension
 * arrays are const, so C# copies their values into each compiled caller, and a changed value
 * reaches another assembly only after that assembly is rebuilt.
 */
namespace Elravex.Utils
{
    public class Const
    {

        #region Page Address
        /// <summary>
        /// Page addresses are bare XAML file names with no leading slash or query string, so any
        /// path prefix or parameters are added where they are used.
        /// </summary>
        public const string MainPageAddress = "MainPage.xaml";
        public const string WeiboBindingPageAddress = "WeiboBindingPage.xaml";

        public const string ExternalPageAddress = "app://external/";
        public const string PlayerPageAddress = "SimpleMediaPlayerPage.xaml";
        public const string PasswordPageAddress = "StartPage.xaml";
        /// <summary>
        /// This is a complete key=value pair rather than a key alone, so it can be appended to a
        /// query string as it is.
        /// </summary>
        public const string DeepLinkParams = "DeepLink=true";
        public const string AssociationUrl = "/FileTypeAssociation";
        #endregion

        #region 引用配置
        /// <summary>
        /// The string values, not the constant names, are the keys. For example, CONFIG_PLAYBG_ON
        /// is "PlayGBOn" and CONFIG_CLEAN_LASTTIME is the all-lowercase "cleanlasttime", so code
        /// must use these constants instead of retyping a name from the identifier.
        /// </summary>
        public const string CONFIG_CURRENTTHEME = "CurrentTheme";
        public const string CONFIG_AUTOPLAYNEXT = "AutoPlayNext";
        public const string CONFIG_AUTO_GRADETIP = "AutoGradeTip";
        public const string CONFIG_SEEKRATE = "SeekRate";//步进倍数
        public const string CONFIG_HTTPSERVERPORT = "HttpServerPort";

        /// <summary>
        /// These are two separate version keys, one per database file; DatabaseBase holds the
        /// latest version numbers for main.db and bookmark.db.
        /// </summary>
        public const string CONFIG_DBVERSION = "DBVersion";
        public const string CONFIG_BOOKMARK_DBVERSION = "BookMarkDBVersion";//bookmark db version
        public const string CONFIG_APPVERSION = "APPVersion";

        public const string CONFIG_TRIALDAYLONG = "TrialDayLong";
        public const string CONFIG_SHOWALLVIDEOS = "ShowAllVideos";
        public const string CONFIG_SHOWALLMUSIC = "ShowAllMusic";

        public const string CONFIG_SEEKTYPE = "SeekType";
        public const string CONFIG_SEEKSTEP = "SeekStep";

        public const string CONFIG_THUMBNAILSIZE = "ThumbnailSize";

        public const string CONFIG_CLEAN_LASTTIME = "cleanlasttime";

        public const string CONFIG_VOL_GES_ON = "VolumeGestureOn";
        public const string CONFIG_BRI_GES_ON = "BrightnessGestureOn";
        public const string CONFIG_SEEK_GES_ON = "SeekGestureOn";
        public const string CONFIG_PWD_ON = "PasswordOn";
        public const string CONFIG_PWD = "Password";

        public const string CONFIG_MEDIAHUB_ENABLE = "MediaHubEnable";
        public const string CONFIG_FIRST_USE_TIME = "FirstUseTime";
        public const string CONFIG_LAST_LAUNCH_TIME = "LastLaunchTime";
        public const string CONFIG_FILTER_CONDITION = "FilterCondition";

        public const string CONFIG_SUB_CHARSET = "SubCharset";
        public const string CONFIG_SUB_LAN = "SubLanguage";

        public const string CONFIG_WEBMEDIAROOT = "WebMediaRoot";
        public const string CONFIG_DEVICE_UDN = "DeviceUDN";

        public const string CONFIG_SUB_TITLESIZE = "SubTitleSize";
        public const string CONFIG_PLAYBG_ON = "PlayGBOn";//background playback setting
        public const string CONFIG_UPNP_ON = "UpnpOn";

        public const string CONFIG_FOLDERDETAILINDEX = "FolderDetailPageIndexMapping";//folder detail page index mapping
        public const string CONFIG_CUSTOM_BTN_ORDER="CustomButtonOrder";

        public const string CONFIG_MAXDOWNLOAD = "MaxDownload";
        public const string CONFIG_MINCACHESTORESIZE = "MinCacheStoreSize";

        //如果是非wifi环境，禁止webview载入
        public const string CONFIG_RESTRICTWEBWHENNOWIFI = "RestrictWebWhenNoWifi";

        public const string CONFIG_CACHEDIRECTORYLOCATION = "CacheDirectoryLocation";

        public const string CONFIG_PINCH_GES_ON = "PinchGestureEnable";

        public const string CONFIG_ENABLE_TILECOLOR_ON="IsEnableTileColor";

        public const string CONFIG_PLAY_HISTORY_MODE = "PlayHistoryMode";

        public const string CONFIG_DEACTIVATE_TIME = "DeactivateTime";

        public const string CONFIG_SESSION_TYPE = "SessionType";

        //测试用
        public const string CONFIG_TEST = "TestEnable";
        public const string CONFIG_TEST_SW_PLAY = "TestSoftDecoderPlay";
        public const string CONFIG_SUB_ENABLE = "SubTitleEnable";

        public const string CONFIG_CAMERA_ENABLE = "CameraEnable";

        public const string CONFIG_MARKDATE = "MarkDate";
        public const string CONFIG_MARKTIMES = "MarkTimes";
        public const string CONFIG_MARKMAXTIMES = "MarkMaxTimes";
        public const string CONFIG_ALREADY_MARK = "AlreadyMark";

        /// <summary>
        /// A single globe emoji; it lies outside the Basic Multilingual Plane, so its UTF-16 string
        /// Length is 2, not 1.
        /// </summary>
        public const string GlobeGroupKey = "🌐";
        #endregion

        #region 固定引用
        public const string WECHAT_APPID = "YOUR_WECHAT_APPID";

        public const string DOWNLOAD_KEY = "dl";
        public const string HUB_KEY = "path";
        public const string ASSOC_KEY = "assoc";
        public const string INDEX_KEY = "index";
        public const string NAME_KEY = "name";

        //磁盘清理间隔
        public const int INTERVAL_CLEAN = 7 * 24 * 60 * 60;

        //路径常量
        public const string SDCARD_ROOTPATH = "D:";
        /// <summary>
        /// In a regular C# literal each doubled backslash is one character, so this is D:\Videos.
        /// The root path one line up has no trailing separator.
        /// </summary>
        public const string SDCARD_VIDEOPATH = "D:\\Videos";

        /// <summary>
        /// Two locations for a camera roll, one under C: and one under D:, each given as a full
        /// absolute path.
        /// </summary>
        public const string CAMERA_PHONEPATH = "C:\\Data\\Users\\Public\\Pictures\\Camera Roll";
        public const string CAMERA_SDPATH = "D:\\Pictures\\Camera Roll";

        public const string SKIPFOLDER_NAME = ".ElravexData";

        //统计用常量
        public const string TITLS = "Titls";

        /// <summary>
        /// Event names are mixed-case text, some with an underscore such as Launch_TrialMode; their
        /// exact spelling, not the constant name, is the value passed on.
        /// </summary>
        public const string EVENT_PLAY = "Play";

        public const string EVENT_LAUNCHTRIALMODE = "Launch_TrialMode";
        public const string EVENT_LAUNCHFULLMODE = "Launch_FullMode";
        public const string EVENT_PURCHASE = "Purchase";
        public const string EVENT_PURCHASEDIALOG = "PurchaseDialog";

        public const string EVENT_CLICKWEBVIDEO = "ClickWebVideo";
        public const string EVENT_CLICKWEIBOVIDEO = "ClickWeiboVideo";

        public const string EVENT_NETDISKCLICK = "NetDiskClick";
        public const string EVENT_NETDISKPLAY = "NetDiskPlay";
        public const string EVENT_NETDISKDOWNLOAD = "NetDiskDownload";

        public const string EVENT_WEIBOLOGIN = "WeiboLogin";
        public const string EVENT_WEIBOSHARE = "WeiboShare";
        public const string EVENT_WEIBOSHARECLICKED = "WeiboShareClicked";
        public const string EVENT_WEIBOSHARESUCCESS = "WeiboShareSuccess";

        //系统msgbox tag
        public const int TAG_CONTEXTMENU_PLAY = 100001;
        /// <summary>
        /// Tags count up by one, from 100001 on the play tag to 100006, giving each context-menu
        /// action its own number; a new tag needs an unused value to stay distinguishable.
        /// </summary>
        public const int TAG_CONTEXTMENU_STARTDOWNLOAD = 100002;
        public const int TAG_CONTEXTMENU_REDOWNLOAD = 100003;
        public const int TAG_CONTEXTMENU_PAUSEDOWNLOAD = 100004;
        public const int TAG_CONTEXTMENU_CANCELDOWNLOAD = 100005;
        public const int TAG_CONTEXTMENU_OPENURL = 100006;

        /// <summary>
        /// Each notification name is identical to its constant name, in lowercase with underscores.
        /// </summary>
        public const string notify_downloading_changed = "notify_downloading_changed";
        public const string notify_downloadingstatus_changed = "notify_downloadingstatus_changed";

        public const string notify_weibo_expandshorturl = "notify_weibo_expandshorturl";

        public const string notify_weiboaccount_changed = "notify_weiboaccount_changed";

        public const string notify_player_ismusic = "notify_player_ismusic";
        #endregion

        #region 支持格式
        /// <summary>
        /// Extensions are stored in lowercase without a leading dot, so a file name must be reduced
        /// the same way before lookup, e.g. Movie.SRT becomes srt. Static readonly fixes only the
        /// array reference; the elements can still be reassigned, and every user shares this one
        /// array.
        /// </summary>
        public static readonly string[] SUBTITLE_EXTS = new string[]{"idx","sub","srt","ssa","ass","smi","utf","utf8","utf-8","rt",
            "aqt","txt","usf","jss","cdg","psb","mpsub","mpl2","pjs","dks","lrc",""};

        /// <summary>
        /// Same format as the subtitle list: lowercase with no dot, so Song.FLAC is matched as
        /// flac.
        /// </summary>
        public static readonly string[] MUSIC_EXTS = new string[] { 
            "mp3",    "wav",    "wma",    "flac",    "ape",    "mp1",    "mp2",   "midi", "mid", 
	        "ra",    "ram",    "au",    "aac",    "m4a",    "alac",   "aiff",    "cda",    "vqf",
	        "aif",    "aiff",   "adts",  "latm",   "amr",    "pcm",    "tak" };
        #endregion
    }

    /// <summary>
    /// Seek steps in whole seconds: 5, 10, 30 or 60.
    /// </summary>
    public class SeekStepCollection
    {
        public const int FiveSecond = 5;
        public const int TenSecond = 10;
        public const int ThirtySecond = 30;
        public const int SixtySecond = 60;

    }

    /// <summary>
    /// Seek rates are fractions of 1 rather than percent numbers: FivePercent is 0.05f, so 0.05 of
    /// a 600-second length is 30 seconds. As floats, values such as 0.1f are close to, but not
    /// exactly, the decimal shown.
    /// </summary>
    public class SeekRateCollection
    {
        public const float OnePercent = 0.01f;
        public const float TwoPercent = 0.02f;
        public const float FivePercent = 0.05f;
        public const float TenPercent = 0.1f;
        public const float TwentyPercent = 0.2f;
    }
}
