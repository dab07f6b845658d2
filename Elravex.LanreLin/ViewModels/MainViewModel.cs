/*
 * Supplies a main page with media lists and counts taken from DataManager and the UPnP control
 * point, and raises PropertyChanged so bound views refresh. Loading runs once, either through
 * LoadData on the calling thread or through LoadDataAsync, which moves to a background task and
 * then posts the same setup onto the UI dispatcher. Both paths set IsDataLoaded, cache the file,
 * history and folder lists, and subscribe to their CollectionChanged events. Those handlers turn
 * each change into notifications for just the properties it touches, and NotifyPropertyChanged
 * posts every notification through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Elravex.MediaEngine.Interface;
using Elravex.Model;
using Elravex.Model.Base;
using Elravex.Model.Data;
using Elravex.LanreLin.Resources;
using Elravex.Share;
using Elravex.Share.Upnp;
using Elravex.Utils;
using System.Linq;
using System.Collections.Specialized;
using System.Collections;

namespace Elravex.LanreLin.ViewModels {
    public class MainViewModel : INotifyPropertyChanged {
        /// <summary>
        /// Taken only by LoadDataInternel, around its IsDataLoaded check and dispatcher post;
        /// LoadData does not take it.
        /// </summary>
        private readonly object _lockObj = new object();
        public MainViewModel() {
            IsDataLoaded = false;
        }
        /// <summary>
        /// Caps AllVideos and AllMusic at four items each.
        /// </summary>
        private const int MAXCount = 4;

        public const int KItemLoadPerTask = 4;

        /// <summary>
        /// Rebuilt from the full file list on every read, never cached; with six non-music files
        /// only the four with the highest PlayTime come back.
        /// </summary>
        public List<VideoFile> AllVideos {
            get {
                // Sorts by most recent PlayTime first, and CreationTime, newest first, breaks ties
                // between equal PlayTime values before the first MAXCount are taken.
                var result =
                    DataManager.GetAllVideoFileList()
                        .Where(a => !a.IsMusic)
                        .OrderByDescending(a => a.PlayTime)
                        .ThenByDescending(a => a.CreationTime)
                        .Take(MAXCount).ToList();
                return result;
            }
        }
        /// <summary>
        /// Mirrors AllVideos but keeps only items flagged IsMusic.
        /// </summary>
        public List<VideoFile> AllMusic {
            get {
                var result =
                    DataManager.GetAllVideoFileList()
                        .Where(a => a.IsMusic)
                        .OrderByDescending(a => a.PlayTime)
                        .ThenByDescending(a => a.CreationTime)
                        .Take(MAXCount).ToList();
                return result;
            }
        }
        /// <summary>
        /// Returns the control point's own server list, so bindings see its changes directly
        /// without this class raising anything.
        /// </summary>
        public ObservableCollectionThreadSafe<UpnpDevice> AllUpnpDevices {
            get {
                return Singleton<UpnpManager>.Instance.ControlPoint.ServerList;
            }
        }
        /// <summary>
        /// Has no backing field; it is re-raised by ServerList_CollectionChanged once LoadData or
        /// LoadDataInternel has subscribed.
        /// </summary>
        public int AllNearbyDeviceCount{
            get {
                return Singleton<UpnpManager>.Instance.ControlPoint.ServerList.Count;
            }
        }
        /// <summary>
        /// These stay null until a load runs, which is why the count properties below fall back to
        /// 0.
        /// </summary>
        private VideoFileList _allFile;
        private HistoryList _allHistory;
        private VideoFolderList _allFolders;
        public HistoryList AllHistory {
            get {
                return _allHistory;
            }
        }

        public VideoFolderList AllFolders {
            get {
                return _allFolders;
            }
        }

        /// <summary>
        /// Scans the whole file list on each read; VideoCollectionChanged raises this when
        /// non-music items change.
        /// </summary>
        public int AllVideoCount {
            get {
                return
                    DataManager.GetAllVideoFileList()
                               .Count(a =>
                                      !a.IsMusic);
            }
        }

        public int AllMusicCount {
            get {
                return
                    DataManager.GetAllVideoFileList()
                               .Count(a =>
                                      a.IsMusic);
            }
        }

        /// <summary>
        /// Returns 0 before a load has assigned _allHistory.
        /// </summary>
        public int AllHistoryCount {
            get {
                return _allHistory == null ? 0 : _allHistory.Count;
            }

        }

        public int AllFoldersCount {
            get {
                return _allFolders == null ? 0 : _allFolders.Count;
            }

        }

        /// <summary>
        /// Six localized menu captions, rebuilt on each read in this fixed order.
        /// </summary>
        public List<string> IndexMenuList {
            get {
                return new List<string> {
                                           AppResources.MenuAllVideos,
                                           AppResources.MenuAllMusic,
                                           AppResources.MenuFolders,
                                           AppResources.MenuNetShareDevice,
                                           AppResources.MenuWebVideo, 
                                           AppResources.MenuMore
                };
            }
        }

        /// <summary>
        /// The Video and Music branches return lazy queries, evaluated against the file list when
        /// enumerated; any other MediaType value returns null, so callers must check for it.
        /// </summary>
        public IEnumerable<IMediaSource> GetMediaSourceListByType(MediaType types) {
            if (types == MediaType.Video) {
                return
                    DataManager.GetAllVideoFileList()
                               .Where(a => !a.IsMusic)
                               .Select(v => v as IMediaSource);
            }
            if (types == MediaType.Music) {
                return
                    DataManager.GetAllVideoFileList()
                               .Where(a => a.IsMusic)
                               .Where(v => v.IsMusic)
                               .Select(v => v as IMediaSource);
            }
            return null;
        }

        /// <summary>
        /// 示范视图模型属性；这是本地化字符串。
        /// </summary>
        /// <returns>本地化的字符串。</returns>
        public string LocalizedSampleProperty {
            get {
                return AppResources.SampleProperty;
            }
        }

        /// <summary>
        /// 视图模型是否已加载数据的指示。
        /// </summary>
        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// 创建和添加一些要显示项。
        /// </summary>
        public void LoadData() {
            // The flag is set before any work, so a repeat call, or one from LoadDataInternel's
            // callback, stops here.
            if (IsDataLoaded) {
                return;
            }
            IsDataLoaded = true;
            // Start time for the logged duration: elapsed ticks divided by TicksPerMillisecond
            // (10,000) give milliseconds, so 25,000,000 ticks log as 2500.
            var tick = DateTime.Now.Ticks;
            _allFile = DataManager.GetAllVideoFileList();
            LoadCollection();
            // Subscribing after the list is cached keeps later add and remove events flowing into
            // VideoCollectionChanged.
            _allFile.CollectionChanged += (_allFile_CollectionChanged);
            _allHistory = DataManager.GetHistoryList();
            _allHistory.CollectionChanged += _allHistory_CollectionChanged;
            _allFolders = DataManager.GetVideoFolderList();
            _allFolders.CollectionChanged += _allFolders_CollectionChanged;
            Singleton<UpnpManager>.Instance.ControlPoint.ServerList.CollectionChanged += ServerList_CollectionChanged;
            // Raised because these fields just went from null to loaded; AllVideos and AllMusic
            // are computed on read and need no signal here.
            NotifyPropertyChanged("AllHistory");
            NotifyPropertyChanged("AllFolders");
            NotifyPropertyChanged("AllFoldersCount");
            NotifyPropertyChanged("AllHistoryCount");
            Log.LogValue = "loadData duration: " + ((DateTime.Now.Ticks - tick) / TimeSpan.TicksPerMillisecond);
        }

        private void ServerList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            NotifyPropertyChanged("AllNearbyDeviceCount");
        }
        /// <summary>
        /// Runs the device refresh on the thread pool so the caller's thread is not blocked; any
        /// resulting server list change reaches AllNearbyDeviceCount through
        /// ServerList_CollectionChanged.
        /// </summary>
        public async void RefreshNearbyDevice() {
            await Task.Run(() => {
                    Singleton<UpnpManager>.Instance.ControlPoint.RefreshDeviceList(DeviceType.MediaServer);
                });
        }
        private void LoadCollection() {
        }
        /// <summary>
        /// The returned task finishes once LoadDataInternel has queued its setup with BeginInvoke,
        /// not once that setup has run on the UI thread.
        /// </summary>
        public async Task LoadDataAsync() {
            await Task.Run(LoadDataInternel);
        }
        void _allFolders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            NotifyPropertyChanged("AllFoldersCount");
        }

        /// <summary>
        /// History changes also go through VideoCollectionChanged, so history entries that are
        /// VideoFile instances refresh the video or music properties.
        /// </summary>
        void _allHistory_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            NotifyPropertyChanged("AllHistoryCount");
            VideoCollectionChanged(e);
        }

        void _allFile_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            Singleton<Log>.Instance.WriteLog(String.Format("-- main view model update collection {0}", e.Action));
            VideoCollectionChanged(e);
        }

        /// <summary>
        /// Picks which video and music properties to raise. Adding one music file and one video in
        /// a single event raises all four, while removing only a music file raises just AllMusic
        /// and AllMusicCount; a Move action sets neither flag and raises nothing.
        /// </summary>
        private void VideoCollectionChanged(NotifyCollectionChangedEventArgs e) {
            bool visable = false, music = false;
            if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null) {
                for (int i = 0; i < e.OldItems.Count; i++) {
                    var d = e.OldItems[i] as VideoFile;
                    // Items that are not VideoFile are skipped and raise nothing.
                    if(d== null) continue;
                    if (d.IsMusic) {
                        music = true;
                    }
                    else {
                        visable = true;
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems !=null) {
                for (var i = 0; i < e.NewItems.Count; i++) {
                    var d = e.NewItems[i] as VideoFile;
                    if(d== null) continue;
                    if (d.IsMusic) {
                        music = true;
                    }
                    else {
                        visable = true;
                    }
                }
            }

            // Replace items are not inspected and Reset carries no items, so both groups are
            // refreshed.
            if (e.Action == NotifyCollectionChangedAction.Replace || e.Action == NotifyCollectionChangedAction.Reset) {
                music = visable = true;
            }

            if (music) {
                NotifyPropertyChanged("AllMusic");
                NotifyPropertyChanged("AllMusicCount");
            }
            if (visable) {
                NotifyPropertyChanged("AllVideos");
                NotifyPropertyChanged("AllVideoCount");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        // Used to notify the app that a property has changed.
        private void NotifyPropertyChanged(string propertyName) {
            // Copying the delegate to a local keeps the null check and the call on the same
            // instance even if a handler unsubscribes in between.
            var handler = PropertyChanged;
            if (handler != null) {
                // BeginInvoke queues the event on the UI thread and returns at once, so changes
                // raised on background threads still reach bindings on the dispatcher.
                Deployment.Current.Dispatcher.BeginInvoke(() => handler(this, new PropertyChangedEventArgs(propertyName)));
            }
        }


        /// <summary>
        /// Checks the flag under the lock on the background thread, then checks it again inside the
        /// dispatcher callback, where the flag is actually set. Two calls can both pass the outer
        /// check before either callback runs, and the inner check stops the second callback from
        /// subscribing the handlers twice.
        /// </summary>
        private void LoadDataInternel() {
            lock (_lockObj) {
                if (IsDataLoaded) {
                    return;
                }
                Deployment.Current.Dispatcher.BeginInvoke(() => {
                    if (IsDataLoaded) {
                        return;
                    }
                    // Set on the UI thread, the same thread LoadData normally runs on, so the two
                    // load paths see one flag.
                    IsDataLoaded = true;
                    var tick = DateTime.Now.Ticks;
                    _allFile = DataManager.GetAllVideoFileList();
                    LoadCollection();
                    _allFile.CollectionChanged += (_allFile_CollectionChanged);
                    _allHistory = DataManager.GetHistoryList();
                    _allHistory.CollectionChanged += _allHistory_CollectionChanged;
                    _allFolders = DataManager.GetVideoFolderList();
                    _allFolders.CollectionChanged += _allFolders_CollectionChanged;
                    Singleton<UpnpManager>.Instance.ControlPoint.ServerList.CollectionChanged += ServerList_CollectionChanged;
                    NotifyPropertyChanged("AllHistory");
                    NotifyPropertyChanged("AllFolders");
                    NotifyPropertyChanged("AllFoldersCount");
                    NotifyPropertyChanged("AllHistoryCount");
                    Log.LogValue = "loadData duration: " + ((DateTime.Now.Ticks - tick) / TimeSpan.TicksPerMillisecond);
                });
            }
        }
    }
}
