/*
 * Backs the settings page by binding its controls to the shared AppSetting.Instance store. Most
 * properties read the live stored value; when set, they write it back and raise PropertyChanged
 * under their own name. List pickers are served as pairs of a string collection and an int index,
 * and the index is turned into an enum value, a stored number or a path before it is saved. The
 * option collections stay null until LoadData builds them, so index setters that read them need
 * LoadData to have run first. LoadData adds subtitle languages in two stages: the system language
 * at once, and the decoder's languages later on the UI thread. The _isLanLoaded flag keeps
 * CurrentSubLan from being written in between.
 */
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Elravex.AVEngine;
using Elravex.Common;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.LanreLin.Resources;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// 设置页面ViewModel
    /// </summary>
    public class SettingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 最小字号
        /// </summary>
        private const double MinSize = 20;
        /// <summary>
        /// 字号步长
        /// </summary>
        private const int StepSize = 4;
        /// <summary>
        /// 字号种类数量
        /// </summary>
        private const int StepNumber = 6;
        /// <summary>
        /// 自动选择字幕项
        /// </summary>
        public static SubLanguage _auto;
        /// <summary>
        /// Created once on first read and then shared by every instance, since the backing field is
        /// static; its name comes from the resources and its key is set to string.Empty.
        /// </summary>
        public static SubLanguage AutoDetect
        {
            get
            {
                if (_auto == null)
                {
                    _auto = new SubLanguage();
                    _auto.Name = AppResources.SubAutoDetectName;
                    _auto.Key = string.Empty;
                }
                return _auto;
            }
        }

        #region 杂项

        /// <summary>
        /// 是否自动播放下一段视频
        /// </summary>
        public bool AutoPlayNext
        {
            // Reads through to the setting each time, so a change made elsewhere in AppSetting
            // shows here on the next read; the other pass-through properties below work the same
            // way, and each raises PropertyChanged on every set, even with an unchanged value.
            get { return AppSetting.Instance.AutoPlayNext; }
            set
            {
                AppSetting.Instance.AutoPlayNext = value;
                NotifyPropertyChanged("AutoPlayNext");
            }
        }
        /// <summary>
        /// 是否在评分完成之后自动接力评分
        /// </summary>
        public bool AutoGradeTip
        {
            get { return AppSetting.Instance.AutoGradeTip; }
            set
            {
                AppSetting.Instance.AutoGradeTip = value;
                NotifyPropertyChanged("AutoGradeTip");
            }
        }
        /// <summary>
        /// 是否开启媒体中心
        /// </summary>
        public bool MediaHubEnable
        {
            get { return AppSetting.Instance.MediaHubEnable; }
            set
            {
                AppSetting.Instance.MediaHubEnable = value;
                NotifyPropertyChanged("MediaHubEnable");
            }
        }

        #endregion

        #region 触屏手势设置

        /// <summary>
        /// 是否启用焦点手势
        /// </summary>
        public bool EnablePinchGesture
        {
            get { return AppSetting.Instance.IsPinchGestureEnable; }
            set
            {
                AppSetting.Instance.IsPinchGestureEnable = value;
                NotifyPropertyChanged("EnablePinchGesture");
            }
        }
        /// <summary>
        /// 是否启用音量手势
        /// </summary>
        public bool EnableVolumeGesture
        {
            get { return AppSetting.Instance.IsVolumeGestureEnable; }
            set
            {
                AppSetting.Instance.IsVolumeGestureEnable = value;
                NotifyPropertyChanged("EnableVolumeGesture");
            }
        }
        /// <summary>
        /// 是否启用自动字幕匹配
        /// </summary>
        public bool EnableSubTitle
        {
            get { return AppSetting.Instance.IsEnableSubTitle; }
            set
            {
                AppSetting.Instance.IsEnableSubTitle = value;
                NotifyPropertyChanged("EnableSubTitle");
            }
        }
        /// <summary>
        /// 是否启用亮度手势
        /// </summary>
        public bool EnableBrightnessGesture
        {
            get { return AppSetting.Instance.IsBrightGestureEnable; }
            set
            {
                AppSetting.Instance.IsBrightGestureEnable = value;
                NotifyPropertyChanged("EnableBrightnessGesture");
            }
        }
        /// <summary>
        /// 是否启用进度条手势
        /// </summary>
        public bool EnableSeekGesture
        {
            get { return AppSetting.Instance.IsSeekGestureEnable; }
            set
            {
                AppSetting.Instance.IsSeekGestureEnable = value;
                NotifyPropertyChanged("EnableSeekGesture");
            }
        }
        /// <summary>
        /// 是否启用显示所有视频文件夹
        /// </summary>
        public bool EnableShowAllVideos
        {
            get { return AppSetting.Instance.IsShowAllVideos; }
            set
            {
                AppSetting.Instance.IsShowAllVideos = value;
                NotifyPropertyChanged("EnableShowAllVideos");
            }
        }
        /// <summary>
        /// 是否启用显示所有音乐文件夹
        /// </summary>
        public bool EnableShowAllMusic
        {
            get { return AppSetting.Instance.IsShowAllMusic; }
            set
            {
                AppSetting.Instance.IsShowAllMusic = value;
                NotifyPropertyChanged("EnableShowAllMusic");
            }
        }

        #endregion

        #region 选项设置

        /// <summary>
        /// 是否进入音乐界面时使用密码
        /// </summary>
        private bool _enablePassword=AppSetting.Instance.PasswordEnable;
        /// <summary>
        /// Starts from the stored PasswordEnable value, read when the view model is created.
        /// Setting it changes only this field, then raises PropertyChanged and
        /// PasswordEnableChanged, even when the value is the same.
        /// </summary>
        public bool EnablePassword
        {
            get { return _enablePassword; }
            set
            {
                _enablePassword = value;
                NotifyPropertyChanged("EnablePassword");
                OnPasswordEnableChanged();
            }
        }
        /// <summary>
        /// 是否在BackgroundAudio中播放音乐
        /// </summary>
        public bool EnablePlayBg
        {
            get { return AppSetting.Instance.PlayBGEnable; }
            set
            {
                // Any background audio is closed on every set, even when the value doesn't change,
                // before the new choice is stored.
                BackgroundAudioPlayer.Instance.Close();
                AppSetting.Instance.PlayBGEnable = value;
                NotifyPropertyChanged("EnablePlayBg");
            }
        }
        /// <summary>
        /// 是否启用Upnp
        /// </summary>
        public bool EnableUpnp
        {
            get { return AppSetting.Instance.IsUpnpEnable; }
            set
            {
                AppSetting.Instance.IsUpnpEnable = value;
                NotifyPropertyChanged("EnableUpnp");
            }
        }
        /// <summary>
        /// 缓存空间尺寸数组
        /// </summary>
        private string[] _cacheSizeNameList;
        /// <summary>
        /// Each read returns a new List copied from the cached array, so callers can't change the
        /// array itself; an entry's position is the index used by CurrentMinCacheStoreSizeIndex.
        /// </summary>
        public List<string> CacheSizeList
        {
            get
            {
                if (_cacheSizeNameList == null)
                {
                    _cacheSizeNameList = new string[] 
                    { 
                        "200M",
                        "500M",
                        "1024M",
                        "2048M",
                    };
                }
                return _cacheSizeNameList.ToList();
            }
        }
        /// <summary>
        /// 当前缓存最小空间索引
        /// </summary>
        public int CurrentMinCacheStoreSizeIndex
        {
            get
            {
                // The stored enum is cast straight to an int, so a picker position is taken as the
                // numeric value of AvailableMinSpaceType, and the order of CacheSizeList has to
                // match it.
                return (int)AppSetting.Instance.MinCacheStoreSize;
            }
            set
            {
                // Stored as a raw cast with no range check, so an index outside the enum's defined
                // values is saved as it is.
                AppSetting.Instance.MinCacheStoreSize = (AvailableMinSpaceType)value;
                NotifyPropertyChanged("CurrentMinCacheStoreSizeIndex");
            }
        }

        /// <summary>
        /// 是否限制WAN网络访问
        /// </summary>
        public bool IsRestrictWebWhenNoWifi
        {
            get
            {
                return AppSetting.Instance.IsRestrictWebWhenNoWifi;
            }
            set
            {
                // Turning the restriction off needs the user's confirmation, so nothing is stored
                // here and the answer is applied later in Dismissed; turning it on is stored at
                // once.
                if (value == false)
                {
                    CustomMessageBox messageBox = new CustomMessageBox()
                    {
                        Caption = AppResources.AppToast,
                        Message = AppResources.SettingNetworkWWANOnAlert,
                        LeftButtonContent = AppResources.CancelName,
                        RightButtonContent = AppResources.YesName,
                        IsFullScreen = false,
                    };

                    messageBox.Dismissed += (s1, e1) =>
                    {
                        // Only the right-hand Yes button stores the new false value; Cancel, or a
                        // dismissal with no button, leaves the stored value as it was.
                        switch (e1.Result)
                        {
                            case CustomMessageBoxResult.RightButton:
                                AppSetting.Instance.IsRestrictWebWhenNoWifi = value;
                                break;
                            case CustomMessageBoxResult.LeftButton:
                            case CustomMessageBoxResult.None:
                                break;
                            default:
                                break;
                        }
                        // Raised on every outcome so a bound toggle reads the setting again; after
                        // a cancel it reads the old true value and flips back.
                        NotifyPropertyChanged("IsRestrictWebWhenNoWifi");
                    };
                    // Show doesn't wait for an answer, so the setter returns right after it with
                    // the stored value unchanged.
                    messageBox.Show();
                }
                else
                {
                    AppSetting.Instance.IsRestrictWebWhenNoWifi = value;
                    NotifyPropertyChanged("IsRestrictWebWhenNoWifi");
                }
            }
        }

        /// <summary>
        /// 可用的缓存文件路径
        /// </summary>
        private string[] _availableCacheDirectoryLocation;
        /// <summary>
        /// 获取可用的缓存文件路径
        /// </summary>
        public List<string> AvailableCacheDirectoryLocationList
        {
            get
            {
                if (_availableCacheDirectoryLocation == null)
                {
                    // Both names come from AppResources, and their order gives the index used by
                    // CurrentCacheDirectoryLocationIndex.
                    _availableCacheDirectoryLocation = new string[]
                    {
                        AppResources.CacheLocationSDCard,
                        AppResources.CachLocationInternal,
                    };
                }
                return _availableCacheDirectoryLocation.ToList();
            }
        }
        /// <summary>
        /// 当前缓存文件路径索引
        /// </summary>
        public int CurrentCacheDirectoryLocationIndex
        {
            get
            {
                return (int)AppSetting.Instance.CacheDirectoryLocation;
            }
            set
            {
                // Like the cache size index, this is a plain cast to and from DownloadStoreType
                // with no range check, so the order of AvailableCacheDirectoryLocationList has to
                // match the enum's numeric values.
                AppSetting.Instance.CacheDirectoryLocation = (DownloadStoreType)value;
                NotifyPropertyChanged("CurrentCacheDirectoryLocationIndex");
            }
        }

        #endregion

        #region 磁贴设置

        /// <summary>
        /// 启用磁贴背景色改变
        /// </summary>
        public bool EnableTileColor
        {
            get { return AppSetting.Instance.IsEnableTileColor; }
            set
            {
                AppSetting.Instance.IsEnableTileColor = value; 
                NotifyPropertyChanged("EnableTileColor");
            }
        }
        #endregion

        #region 密码相关
        /// <summary>
        /// Unlike the EnablePassword setter, this raises no PasswordEnableChanged event, and
        /// nothing at all when the value is unchanged, so a caller can change the toggle without
        /// that event firing.
        /// </summary>
        public void SetPasswordEnable(bool enable)
        {
            if (_enablePassword != enable)
            {
                _enablePassword = enable;
                NotifyPropertyChanged("EnablePassword");
            }
        }
        /// <summary>
        /// 设置密码输入是否可用状态发生改变
        /// 用于外部监听改变
        /// </summary>
        public event RoutedEventHandler PasswordEnableChanged;
        /// <summary>
        /// 通知是否需要显示密码输入框
        /// </summary>
        private void OnPasswordEnableChanged()
        {
            // Raised only from the EnablePassword setter, with empty RoutedEventArgs and this view
            // model as sender.
            if (PasswordEnableChanged != null)
            {
                PasswordEnableChanged(this, new RoutedEventArgs());
            }
        }
        #endregion

        #region 扫描进度选项

        /// <summary>
        /// 扫描进度建议集
        /// </summary>
        public ObservableCollection<string> SeekTypeCollection { get; private set; }
        /// <summary>
        /// 播放进度挪动方式
        /// </summary>
        public string CurrentPolicy
        {
            get
            {
                // Only the two SeekPolicy values have display strings; any other stored value
                // makes reading this property throw.
                switch (AppSetting.Instance.SeekType)
                {
                    case SeekPolicy.Precent:
                        return AppResources.SettingPlayTypePercent;
                    case SeekPolicy.Second:
                        return AppResources.SettingPlayTypeSecond;
                    default:
                        throw new ArgumentException("SeekPolicy to string");
                }
            }
            set
            {
                // A null or empty pick throws. A non-empty string that matches neither resource
                // leaves SeekType unchanged but still raises the change, so the view reads back
                // the stored policy.
                string item = value;
                if (string.IsNullOrEmpty(item))
                {
                    throw new ArgumentNullException("value");
                }
                //Same as enum name
                if (item.Equals(AppResources.SettingPlayTypePercent))
                {
                    AppSetting.Instance.SeekType = SeekPolicy.Precent;
                }
                else if (item.Equals(AppResources.SettingPlayTypeSecond))
                {
                    AppSetting.Instance.SeekType = SeekPolicy.Second;
                }
                NotifyPropertyChanged("CurrentPolicy");
            }
        }

        /// <summary>
        /// 信任属性设置为百分比集
        /// </summary>
        public ObservableCollection<string> SeekRateSets { get; private set; }
        /// <summary>
        /// 获取设置为百分比的索引
        /// </summary>
        public int CurrentSeekRate
        {
            // The returned positions follow the order LoadData gives SeekRateSets: 1%, 2%, 5%,
            // 10%, then 20%.
            get
            {
                float rate = AppSetting.Instance.SeekRate;

                // Exact float equality works only because the setter stores exactly these
                // values. Any other stored rate makes the getter throw. Example: 0.05f gives
                // index 2.
                if (rate == SeekRateCollection.OnePercent)
                {
                    return 0;
                }
                else if (rate == SeekRateCollection.TwoPercent)
                {
                    return 1;
                }
                else if (rate == SeekRateCollection.FivePercent)
                {
                    return 2;
                }
                else if (rate == SeekRateCollection.TenPercent)
                {
                    return 3;
                }
                else if (rate == SeekRateCollection.TwentyPercent)
                {
                    return 4;
                }
                else
                {
                    throw new ArgumentException("CurrentSeekRate");
                }
            }
            set
            {
                int index = value;
                // The index is resolved through SeekRateSets, so this throws before LoadData has
                // run, when the collection is null, or for an index outside 0 to 4. Example: index
                // 3 gives "10%" and stores TenPercent.
                string item = SeekRateSets[index];


                // Matched against the same literals LoadData adds, so changing one of those
                // strings means changing it here too; an unmatched item stores nothing but still
                // notifies.
                if (item.Equals("1%"))
                {
                    AppSetting.Instance.SeekRate = SeekRateCollection.OnePercent;
                }
                else if (item.Equals("2%"))
                {
                    AppSetting.Instance.SeekRate = SeekRateCollection.TwoPercent;
                }
                else if (item.Equals("5%"))
                {
                    AppSetting.Instance.SeekRate = SeekRateCollection.FivePercent;
                }
                else if (item.Equals("10%"))
                {
                    AppSetting.Instance.SeekRate = SeekRateCollection.TenPercent;
                }
                else if (item.Equals("20%"))
                {
                    AppSetting.Instance.SeekRate = SeekRateCollection.TwentyPercent;
                }

                NotifyPropertyChanged("CurrentSeekRate");
            }
        }

        /// <summary>
        /// 信任属性设置为时间集
        /// </summary>
        public ObservableCollection<string> SeekStepSets { get; private set; }
        /// <summary>
        /// 获取设置为按时间的步进值
        /// </summary>
        public int CurrentSeekStep
        {
            get
            {
                int step = AppSetting.Instance.SeekStep;

                // The case labels require SeekStepCollection's members to be constants. The
                // returned positions follow SeekStepSets in LoadData: five, ten, thirty, then
                // sixty seconds. Any other stored step throws.
                switch (step)
                {
                    case SeekStepCollection.FiveSecond:
                        return 0;
                    case SeekStepCollection.TenSecond:
                        return 1;
                    case SeekStepCollection.ThirtySecond:
                        return 2;
                    case SeekStepCollection.SixtySecond:
                        return 3;
                    default:
                        throw new ArgumentException("SeekPolicy to string");
                }
            }
            set
            {
                int index = value;
                // As with CurrentSeekRate, the index goes through SeekStepSets, so it needs
                // LoadData first and a position from 0 to 3. Example: index 2 gives the
                // ThirtySecond resource string and stores SeekStepCollection.ThirtySecond.
                string item = SeekStepSets[index];

                // The value checked is the collection entry at the index, not the caller's int, so
                // this fires only for a null or empty resource string.
                if (string.IsNullOrEmpty(item))
                {
                    throw new ArgumentNullException("value");
                }
                //Same as enum name
                if (item.Equals(AppResources.FiveSecond))
                {
                    AppSetting.Instance.SeekStep = SeekStepCollection.FiveSecond;
                }
                else if (item.Equals(AppResources.TenSecond))
                {
                    AppSetting.Instance.SeekStep = SeekStepCollection.TenSecond;
                }
                else if (item.Equals(AppResources.ThirtySecond))
                {
                    AppSetting.Instance.SeekStep = SeekStepCollection.ThirtySecond;

                }
                else if (item.Equals(AppResources.SixtySecond))
                {
                    AppSetting.Instance.SeekStep = SeekStepCollection.SixtySecond;
                }
                // Raised even when the entry matched no resource string and nothing was stored.
                NotifyPropertyChanged("CurrentSeekStep");
            }
        }

        #endregion

        #region Elravex web server related

        /// <summary>
        /// Assigned only in the AllVideoFolder getter on first read and then kept for the life of
        /// this view model, so folders added later don't appear.
        /// </summary>
        private List<VideoFolder> _allVideoFolder;
        /// <summary>
        /// Get all video folder list
        /// 
        /// Includes: SdCard, CameraRoll, ALL OtherFolders
        /// </summary>
        public List<VideoFolder> AllVideoFolder
        {
            get
            {
                if (_allVideoFolder == null)
                {
                    _allVideoFolder = new List<VideoFolder>();

                    var list = Elravex.Model.Data.DataManager.GetVideoFolderListForReadOnly();
                    foreach (VideoFolder f in list)
                    {
                        // Entries from the data layer are rewritten: the camera folder becomes two
                        // fixed entries, the phone's Camera Roll and the SD card's; the SD card
                        // folder becomes the drive root "D:"; any other folder is kept as it is.
                        // Example: a list of camera, SD card and one other folder gives four
                        // entries.
                        if (f.IsCameraFolder())
                        {
                            //Camera, ie: WindowsPhone Pictures\Camera Roll
                            _allVideoFolder.Add(new VideoFolder(){
                                Path = "C:\\Data\\Users\\Public\\Pictures\\Camera Roll",
                                Name = AppResources.CameraFolderName,
                            });

                            //Sdcard Camera, ie: D:\Pictures\Camera Roll
                            _allVideoFolder.Add(new VideoFolder(){
                                Path = "D:\\Pictures\\Camera Roll",
                                Name = AppResources.CameraSDFolderName
                            });
                        }
                        else if (f.IsSDCardFolder())
                        {
                            //Sdcard
                            _allVideoFolder.Add(new VideoFolder(){
                                Path = "D:",
                                Name = AppResources.SDCardFolderName,
                            });
                        }
                        else
                        {
                            //Other Folders
                            _allVideoFolder.Add(f);
                        }
                    }
                }
                return _allVideoFolder;
            }
        }
        /// <summary>
        /// 当前设置的局域网媒体中心根目录
        /// </summary>
        public int CurrentWebMediaRootFolderIndex
        {
            get
            {
                // Gives the position of the first case-insensitive path match. With no match it
                // returns -1, no folder selected, so the stored root is kept. Example: with 3
                // folders and no match the result is -1.
                string path = AppSetting.Instance.WebMediaRoot;
                int index = 0;
                foreach (VideoFolder f in AllVideoFolder)
                {
                    if (f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase))
                    {
                        break;
                    }
                    index++;
                }
                // When the loop ends without a break, index equals Count, which is how no match is
                // told apart from a match at the last entry.
                return index < AllVideoFolder.Count ? index : -1;
            }
            set
            {
                // value indexes AllVideoFolder directly, so -1 or any number past the end throws
                // ArgumentOutOfRangeException before anything is stored.
                VideoFolder folder = AllVideoFolder[value];
                AppSetting.Instance.WebMediaRoot = folder.Path;
                // TransferViewModel.ClearElravexWebServer is called on every set, after the new
                // root path is stored.
                TransferViewModel.ClearElravexWebServer();
            }
        }
        #endregion

        #region SUB RELATED

        /// <summary>
        /// 字幕语言支持
        /// </summary>
        public ObservableCollection<string> SubTilteLanSets { get; private set; }
        /// <summary>
        /// Runs parallel to SubTilteLanSets: entry i here is the language whose display text is
        /// entry i there, which lets one picker index serve both lists.
        /// </summary>
        private IList<SubLanguage> lanList = new List<SubLanguage>();

        /// <summary>
        /// 当前字幕语言在字幕语言集中的索引
        /// </summary>
        public int CurrentSubLan
        {
            get
            {
                string key = AppSetting.Instance.SubSupportLan;
                // Keys are compared in order, so the first language with the stored key wins. With
                // no match, or before LoadData has filled the list, the result is 0, which is the
                // system language entry once loaded.
                for (int i = 0; i < lanList.Count; i++)
                {
                    if (lanList[i].Key.Equals(key))
                    {
                        return i;
                    }
                }
                return 0;
            }
            set
            {
                // Writes are ignored until LoadData has added the decoder's languages and set
                // _isLanLoaded. Out-of-range indexes are ignored too, with no exception and no
                // change notification.
                if (_isLanLoaded)
                {
                    int index = value;
                    if (index >= 0 && index < lanList.Count)
                    {
                        var data = lanList[index];
                        AppSetting.Instance.SubSupportLan = data.Key;
                        NotifyPropertyChanged("CurrentSubLan");
                    }
                }
            }
        }

        /// <summary>
        /// 字幕大小
        /// </summary>
        public ObservableCollection<string> SubTitleSizeSets { get; private set; }
        /// <summary>
        /// 当前字幕大小的索引
        /// 如果小于最小字号，则为28(也就是两步之后)
        /// </summary>
        public int CurrentSubSize
        {
            get
            {
                // Sizes map to picker positions in steps of 4 from 20: 20 to 23 give 0, 24 gives
                // 1, 40 gives 5. The cast truncates toward zero, so 18 gives (18-20)/4 = -0.5 and
                // then 0. By contrast, 16 gives -1 and falls back to 2, which means 28.
                double size = AppSetting.Instance.SubSize;
                //步长是4
                int index = (int)((size - MinSize) / StepSize);

                if (index < 0)
                {
                    index = 2;
                }
                return index;
            }
            set
            {
                int index = value;
                // Inverse of the getter for whole steps: index 3 stores 20 + 4*3 = 32. The index
                // isn't range-checked, so any int is turned into a size.
                AppSetting.Instance.SubSize = MinSize + StepSize * index;
                NotifyPropertyChanged("CurrentSubSize");
            }
        }


        #endregion

        #region 播放历史设置

        /// <summary>
        /// 播放历史模式 集合
        /// </summary>
        public ObservableCollection<string> PlayingHistoryModeSets
        {
            get;
            private set;
        }
        /// <summary>
        /// 当前获取的播放历史模式
        /// </summary>
        public int CurrentPlayingHistoryMode
        {
            get
            {
                // The enum is returned as its int, and the setter compares with the same casts, so
                // a picker position equals the PlayingHistoryMode value.
                PlayingHistoryMode mode = AppSetting.Instance.PlayHistoryMode;
                return (int)mode;
            }
            set
            {
                int opt = value;
                // An int matching none of the three cases stores nothing, but the change is still
                // raised.
                switch (opt)
                {
                    case (int)PlayingHistoryMode.None:
                        AppSetting.Instance.PlayHistoryMode = PlayingHistoryMode.None;
                        break;
                    case (int)PlayingHistoryMode.VideoAndMusic:
                        AppSetting.Instance.PlayHistoryMode = PlayingHistoryMode.VideoAndMusic;
                        break;
                    case (int)PlayingHistoryMode.OnlyVideo:
                        AppSetting.Instance.PlayHistoryMode = PlayingHistoryMode.OnlyVideo;
                        break;
                }
                NotifyPropertyChanged("CurrentPlayingHistoryMode");
            }
        }
        #endregion

        /// <summary>
        /// 数据是否加载完毕
        /// </summary>
        public bool IsDataLoaded
        {
            get;
            private set;
        }

        public SettingViewModel()
        {
            // Only the flag is set here; every option collection stays null until LoadData runs.
            IsDataLoaded = false;
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        public async Task LoadData()
        {
            // Set at the start, before the decoder's languages arrive, so the flag marks that
            // LoadData has begun rather than finished.
            if (!this.IsDataLoaded)
            {
                this.IsDataLoaded = true;
            }
            // Cleared before the language lists are rebuilt, so CurrentSubLan ignores writes until
            // the dispatched step below sets it again.
            _isLanLoaded = false;
            //播放历史
            PlayingHistoryModeSets = new ObservableCollection<string>();
            // The three entries follow PlayingHistoryMode's numeric order, since
            // CurrentPlayingHistoryMode casts positions straight to that enum.
            PlayingHistoryModeSets.Add(AppResources.HistoryModeNone);
            PlayingHistoryModeSets.Add(AppResources.HistoryModeBoth);
            PlayingHistoryModeSets.Add(AppResources.HistoryModeOnlyVideo);

            //扫描进度
            SeekTypeCollection = new ObservableCollection<string>();
            // These texts must be the same resource strings CurrentPolicy compares against when a
            // pick is written back.
            SeekTypeCollection.Add(AppResources.SettingPlayTypePercent);
            SeekTypeCollection.Add(AppResources.SettingPlayTypeSecond);

            SeekRateSets = new ObservableCollection<string>();
            SeekRateSets.Add("1%");
            SeekRateSets.Add("2%");
            SeekRateSets.Add("5%");
            SeekRateSets.Add("10%");
            SeekRateSets.Add("20%");

            SeekStepSets = new ObservableCollection<string>();
            SeekStepSets.Add(AppResources.FiveSecond);
            SeekStepSets.Add(AppResources.TenSecond);
            SeekStepSets.Add(AppResources.ThirtySecond);
            SeekStepSets.Add(AppResources.SixtySecond);
            

            //Sub
            SubTitleSizeSets = new ObservableCollection<string>();
            // Builds StepNumber sizes from MinSize in StepSize steps: 20, 24, 28, 32, 36 and 40,
            // each shown as a whole number, so list positions match CurrentSubSize's index.
            for (int i = 0; i < StepNumber; i++)
            {
                double size = MinSize + StepSize * i;
                SubTitleSizeSets.Add(((int)size).ToString());
            }
            SubTilteLanSets = new ObservableCollection<string>();
            //加入系统语言
            lanList.Add(SubLanguage.CurrentSubLan);
            // The system language goes first in both lists, making it index 0, the fallback
            // CurrentSubLan returns when no key matches.
            SubTilteLanSets.Add(SubLanguage.CurrentSubLan.Name);
            // The lists are new: the view reads them, and its picks in them, again.
            NotifyPropertyChanged(string.Empty);
            //加入解码插件支持语言
            IList<SubLanguage> nativeSupportList = null;
            // The decoder's language string is fetched and parsed on a worker thread. The await
            // ends when this lambda returns, which is after the UI work below has been queued, not
            // after it has run.
            await Task.Run(() =>
            {
                string supportLan = AVPlayer.GetSupportLanguage();
                nativeSupportList = SubLanguage.ParseArray(supportLan);
                // The lists are bound to the view, so they are changed on the UI thread through
                // the dispatcher, not on the worker thread.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // A null parse result adds nothing, but the step still marks the languages as
                    // loaded.
                    if (nativeSupportList != null)
                    {
                        for (int i = 0; i < nativeSupportList.Count; i++)
                        {
                            var sl = nativeSupportList[i];
                            // A decoder language is added only when its key isn't in lanList yet,
                            // which keeps keys unique within this pass and both lists the same
                            // length.
                            var existItem = lanList.SingleOrDefault(s => s.Key == sl.Key);
                            if (existItem == null)
                            {
                                lanList.Add(sl);
                                // The shown text prefers the culture's display name, and falls
                                // back to the language's own Name when it has no culture.
                                if (sl.Culture != null)
                                {
                                    SubTilteLanSets.Add(sl.Culture.DisplayName);
                                }
                                else
                                {
                                    SubTilteLanSets.Add(sl.Name);
                                }
                            }
                        }
                    }
                    _isLanLoaded = true;
                    // Raised once the full list is in place, so the picker looks up the saved
                    // language again, whose index may now lie past the system entry.
                    NotifyPropertyChanged("CurrentSubLan");
                });
            });
        }
        /// <summary>
        /// Read by CurrentSubLan's setter; it is false from construction until the dispatched step
        /// in LoadData has run.
        /// </summary>
        private bool _isLanLoaded = false;

        #region INotifyPropertyChange
        private void NotifyPropertyChanged(string propertyName)
        {

            // The handler is copied to a local first, so a subscriber leaving between the null
            // check and the call can't make the call fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

    }
}
