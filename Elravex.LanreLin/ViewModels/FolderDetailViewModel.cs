/*
 * Drives a folder detail view: it loads the media files of one folder from DataManager, splits
 * them into videos and music, and keeps both a flat list and a grouped list of each in step.
 * LoadDataAsync resolves the folder, builds and sorts the file query on a background task, and
 * fills _allVideos and _allMusic through the UI dispatcher. RegisterChanged wires two stages of
 * sync: changes to DataManager's global list go to the flat lists, and changes to the flat lists
 * go to the group lists. UnRegisterChanged detaches the same handlers. SortBy reorders a flat list
 * in place from the saved sort settings, and MovedAway drops files that left the folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Elravex.Model;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using Elravex.MediaEngine.Interface;
using Elravex.Model.Data;
using System.Threading.Tasks;

namespace Elravex.LanreLin.ViewModels
{
    public class FolderDetailViewModel : INotifyPropertyChanged
    {
        private readonly object _lockObj = new object();

        /// <summary>
        /// 并发任务数。
        /// </summary>
        public const int KTaskNum = 1;
        
        /// <summary>
        /// The folder's files as built and sorted by LoadDataAsync. It stays null until a load
        /// runs, so counts read zero before then. Rebuilds and GetMediaSourceListByType read from
        /// it, and MovedAway does not change it.
        /// </summary>
        private IEnumerable<VideoFile> _allVideosInFoder;

        private VideoFolder _videoFolder;
        /// <summary>
        /// Flat video list. After RegisterChanged, each change to it is copied into _allVideoGroup
        /// by _allVideos_CollectionChanged.
        /// </summary>
        private ObservableCollectionThreadSafe<VideoFile> _allVideos;
        private ObservableCollectionThreadSafe<VideoFile> _allMusic;
        private GroupList<VideoFile> _allVideoGroup;
        private GroupList<VideoFile> _allMusicGroup;
        /// <summary>
        /// Blocks a second LoadDataAsync. It turns true inside the background task and turns false
        /// only in the completion callback of the music fill.
        /// </summary>
        private bool _isLoading;

        public FolderDetailViewModel()
        {
            IsDataLoaded = false;
            _allVideos = new ObservableCollectionThreadSafe<VideoFile>();

            _allMusic = new ObservableCollectionThreadSafe<VideoFile>();

            // The same direction setting is read again by LoadDataAsync and SortBy. Both groups
            // start empty and use the current UI culture.
            var order = AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
            _allVideoGroup = new GroupList<VideoFile>(Thread.CurrentThread.CurrentUICulture,
                new List<VideoFile>(), order);
            _allMusicGroup = new GroupList<VideoFile>(Thread.CurrentThread.CurrentUICulture,
                new List<VideoFile>(), order);
        }

     
        #region Property

        /// <summary>
        /// Set true at the end of the background work in LoadDataAsync, just before completedAction
        /// runs. Only the constructor sets it false.
        /// </summary>
        public bool IsDataLoaded{ get; private set; }

        public string FolderName
        {
            get
            {
                // No folder has been resolved until LoadDataAsync runs, so the name is empty.
                if (_videoFolder == null)
                {
                    return string.Empty;
                }
                return _videoFolder.NickName;
            }
        }

        public VideoFolder CurrentFolder
        {
            get { return _videoFolder; }
        }

        public GroupList<VideoFile> AllVideoGroup
        {
            get { return _allVideoGroup; }
        }

        public GroupList<VideoFile> AllMusicGroup
        {
            get { return _allMusicGroup; }
        }

        public ObservableCollection<VideoFile> AllVideos
        {
            get
            {
                return _allVideos;
            }
        }

        public ObservableCollection<VideoFile> AllMusic
        {
            get
            {
                return _allMusic;
            }
        }

        #endregion Property
        
        #region Function

        /// <summary>
        /// Does nothing while _isLoading is true. It resolves the folder and raises the name
        /// notifications on the calling thread. The query, the sort and both list fills then run
        /// inside Task.Run, so completedAction runs on a background thread, not on the UI thread.
        /// </summary>
        public async Task LoadDataAsync(String folderPath, Action completedAction)
        {
            if (_isLoading == false)
            {
                _videoFolder = DataManager.GetFolderByPath(folderPath);
                NotifyPropertyChanged("FolderName");
                NotifyPropertyChanged("CurrentFolder");

                await Task.Run(async () =>{
                    _isLoading = true;

                    // "Camera" and "SDCard" select by storage location. Any other path matches
                    // files by folder name.
                    _allVideosInFoder = getVideosInFolder(folderPath);

                    var order = AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.Name);
                    bool orderDirection = AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
                    // The query is sorted here, with the same two settings SortBy reads, so items
                    // reach the flat lists already in that order.
                    _allVideosInFoder = VideoFileBase.SortBy(_allVideosInFoder, order, orderDirection);

                    _allVideosInFoder.Where(v => !v.IsMusic)
                        .ToListWithMulitTask(Deployment.Current.Dispatcher, _allVideos, KTaskNum,
                        () => { }, () => { });

                     // The music fill's completion callback clears _isLoading, so a new load is
                     // accepted only after that callback has run.
                     _allVideosInFoder.Where(v => v.IsMusic)
                        .ToListWithMulitTask(Deployment.Current.Dispatcher, _allMusic, KTaskNum, 
                        () => { }, () => _isLoading = false);
                 
                     IsDataLoaded = true;
                     if (completedAction != null)
                     {
                         completedAction();
                     }
                });
            }
        }

        /// <summary>
        /// Counts come from the loaded query, not from the observable lists. Any type other than
        /// Video or Music, such as All, gives 0.
        /// </summary>
        public int GetFileCountByMediaType(MediaType types)
        {
            if (_allVideosInFoder == null)
            {
                return 0;
            }
            if (types == MediaType.Video)
            {
                return _allVideosInFoder.Count(v => v.IsMusic == false);
            }

            if (types == MediaType.Music)
            {
                return _allVideosInFoder.Count(v => v.IsMusic == true);
            }
            return 0;
        }
        #endregion Function

        #region Private Function

        /// <summary>
        /// The filter is a deferred LINQ Where, so it is checked each time the result is
        /// enumerated. For example, "SDCard" keeps the files for which IsSDCardVideo is true, and
        /// "Music" keeps files whose FolderName equals "Music" exactly.
        /// </summary>
        private IEnumerable<VideoFile> getVideosInFolder(String folderPath)
        {
            if (folderPath == "Camera") 
            {
                return DataManager.GetAllVideoFileListForReadOnly().Where(a => a.IsCameraVideo());
            }

            if (folderPath == "SDCard")
            {
                return DataManager.GetAllVideoFileListForReadOnly().Where(a => a.IsSDCardVideo());
            }

            //正常文件夹
            return DataManager.GetAllVideoFileListForReadOnly().Where(a => a.FolderName == folderPath);
        }

        /// <summary>
        /// Handles the global file list. The video update runs before the music update, and each
        /// one checks IsMusic on its own.
        /// </summary>
        private void _allFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateAllVideosCollection(e);
            UpdateAllMusicCollection(e);
        }

        /// <summary>
        /// On Remove, only music files already in the list are taken out. On Add, a music file is
        /// added only if it belongs to CurrentFolder and is not yet present. A Move action changes
        /// nothing, but both property notifications are still raised for every event.
        /// </summary>
        private void UpdateAllMusicCollection(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        var file = e.OldItems[i] as VideoFile;
                        if (file != null)
                        {
                            if (file.IsMusic &&
                                _allMusic.Contains(file))
                            {
                                _allMusic.Remove(file);
                            }
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var file = e.NewItems[i] as VideoFile;
                        if (file != null)
                        {
                            if (file.IsMusic &&
                                file.IsBelongToFolder(CurrentFolder) &&
                                _allMusic.Contains(file) == false)
                            {
                                _allMusic.Add(file);
                            }
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Replace || e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A rebuild runs for a Reset, or for a Replace that carries both old and new items. It refills
                // from the loaded folder query, not from the event's items.
                if (_allVideosInFoder != null &&
                    (e.Action == NotifyCollectionChangedAction.Reset || ((e.NewItems != null) && (e.OldItems != null))))
                {
                    // On ObservableCollection, Clear raises Reset. _allMusic_CollectionChanged
                    // then rebuilds the group from the empty list, and the refill's adds fill it
                    // again one file at a time.
                    _allMusic.Clear();
                    _allVideosInFoder.Where(v => v.IsMusic).ToListWithMulitTask(Deployment.Current.Dispatcher, _allMusic, KTaskNum,
                        () => { }, ()=>{});
                }
            }

            NotifyPropertyChanged("AllMusic");
            NotifyPropertyChanged("AllMusicGroup");
        }

        /// <summary>
        /// On Remove, any non-music file is removed with no membership check. On Add, a file must
        /// belong to CurrentFolder and must not be present yet. Unlike the music update, this
        /// raises no property notifications.
        /// </summary>
        private void UpdateAllVideosCollection(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        var file = e.OldItems[i] as VideoFile;
                        if (file != null)
                        {
                            if (file.IsMusic == false)
                            {
                                _allVideos.Remove(file);
                            }
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var file = e.NewItems[i] as VideoFile;
                        if (file != null)
                        {
                            if (file.IsBelongToFolder(CurrentFolder) &&
                                file.IsMusic == false &&
                                _allVideos.Contains(file) == false)
                            {
                                _allVideos.Add(file);
                            }
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Replace || e.Action == NotifyCollectionChangedAction.Reset)
            {
                // This uses the same rule as the music rebuild: always on Reset, and on Replace
                // only when both OldItems and NewItems are set.
                if (_allVideosInFoder != null &&
                    (e.Action == NotifyCollectionChangedAction.Reset || ((e.NewItems != null) && (e.OldItems != null))))
                {
                    _allVideos.Clear();
                    _allVideosInFoder.Where(v => !v.IsMusic).ToListWithMulitTask(Deployment.Current.Dispatcher, _allVideos, KTaskNum,
                        () => { }, () => { });
                }
            }
        }



        #endregion Private Function

        /// <summary>
        /// Pair each call with UnRegisterChanged. Calling += twice attaches each handler twice, and
        /// the subscription on the global list keeps this view model reachable until it is removed.
        /// </summary>
        public void RegisterChanged()
        {
            _allVideos.CollectionChanged += _allVideos_CollectionChanged;
            _allMusic.CollectionChanged += _allMusic_CollectionChanged;
            DataManager.GetAllVideoFileList().CollectionChanged += _allFiles_CollectionChanged;
        }

        public void UnRegisterChanged()
        {
            _allVideos.CollectionChanged -= _allVideos_CollectionChanged;
            _allMusic.CollectionChanged -= _allMusic_CollectionChanged;
            DataManager.GetAllVideoFileList().CollectionChanged -= _allFiles_CollectionChanged;
        }

        /// <summary>
        /// Copies flat-list changes into AllMusicGroup. A Reset or Replace rebuilds the whole group
        /// from a snapshot of _allMusic rather than patching it.
        /// </summary>
        void _allMusic_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        var file = e.OldItems[i] as VideoFile;
                        if (file != null)
                        {
                            AllMusicGroup.Remove(file);
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var file = e.NewItems[i] as VideoFile;
                        if (file != null)
                        {
                            AllMusicGroup.Add(file);
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Replace)
            {
                AllMusicGroup.Reset(_allMusic.ToList());
            }
        }

        /// <summary>
        /// This is the video side of the group sync. It follows the same rules against
        /// AllVideoGroup and _allVideos.
        /// </summary>
        void _allVideos_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        var file = e.OldItems[i] as VideoFile;
                        if (file != null)
                        {
                            AllVideoGroup.Remove(file);
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var file = e.NewItems[i] as VideoFile;
                        if (file != null)
                        {
                            AllVideoGroup.Add(file);
                        }
                    }
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Replace)
            {
                AllVideoGroup.Reset(_allVideos.ToList());
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying to a local keeps the null check and the call on the same delegate, even if a
            // handler is removed in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged

        #region For SortVideo

        /// <summary>
        /// Sorts the Video or Music flat list in place. A direction of true means ascending. Only
        /// the Name key also sorts the two group lists, and it sorts both of them whatever types
        /// asks for.
        /// </summary>
        public void SortBy(MediaType types)
        {
            var order = AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.Name);
            var orderDirection = AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);

            ObservableCollectionThreadSafe<VideoFile> targetList = null;
            if (types == MediaType.Video)
            {
                targetList = _allVideos;
            }
            else if (types == MediaType.Music)
            {
                targetList = _allMusic;
            }

            // Example: with order Size and direction false, the chosen list is sorted by FileSize
            // in descending order.
            switch (order)
            {
                case SortOrderType.Date:
                    if (orderDirection)
                    {
                        targetList.Sort(a => a.CreationTime, ListSortDirection.Ascending);
                    }
                    else
                    {
                        targetList.Sort(a => a.CreationTime, ListSortDirection.Descending);
                    }
                    break;

                case SortOrderType.Name:
                    // Both groups are re-sorted here, even when only one flat list is the target.
                    AllVideoGroup.Sort(orderDirection);
                    AllMusicGroup.Sort(orderDirection);
                    if (orderDirection)
                    {
                        targetList.Sort(a => a.FileName, ListSortDirection.Ascending);
                    }
                    else
                    {
                        targetList.Sort(a => a.FileName, ListSortDirection.Descending);
                    }
                    break;

                case SortOrderType.Size:
                    if (orderDirection)
                    {
                        targetList.Sort(a => a.FileSize, ListSortDirection.Ascending);
                    }
                    else
                    {
                        targetList.Sort(a => a.FileSize, ListSortDirection.Descending);
                    }
                    break;

                case SortOrderType.Length:
                    if (orderDirection)
                    {
                        targetList.Sort(a => a.Duration, ListSortDirection.Ascending);
                    }
                    else
                    {
                        targetList.Sort(a => a.Duration, ListSortDirection.Descending);
                    }
                    break;

                case SortOrderType.PlayTime:
                    if (orderDirection)
                    {
                        // PlayTime is the first key and FileName the second, so files with equal
                        // PlayTime are ordered by name in the same direction.
                        targetList.Sort(a => a.PlayTime, a => a.FileName, ListSortDirection.Ascending);
                    }
                    else
                    {
                        targetList.Sort(a => a.PlayTime, a => a.FileName, ListSortDirection.Descending);
                    }
                    break;
            }
        }

        #endregion For SortVideo

        #region IMediaSourceProvider

        /// <summary>
        /// Reads from the loaded query, so the result follows the sorted order from LoadDataAsync,
        /// not any later SortBy. All returns every file, and any type without a branch returns
        /// null.
        /// </summary>
        public IEnumerable<IMediaSource> GetMediaSourceListByType(MediaType types)
        {
            if(types == MediaType.All)
            {
                return _allVideosInFoder.Select(v => v as IMediaSource);
            }

            if (types == MediaType.Video)
            {
                return _allVideosInFoder.Where(v => v.IsMusic == false).Select(v => v as IMediaSource);
            }

            if (types == MediaType.Music)
            {
                return _allVideosInFoder.Where(v => v.IsMusic == true).Select(v => v as IMediaSource);
            }
            return null;
        }

        #endregion IMediaSourceProvider

        #region IFolderDetail

        /// <summary>
        /// The folder object is not reloaded. These notifications make bindings read NickName again
        /// from the same _videoFolder.
        /// </summary>
        public void RenameCompleted()
        {
            NotifyPropertyChanged("FolderName");
            NotifyPropertyChanged("CurrentFolder");
        }

        /// <summary>
        /// Each file is removed from its flat list and its group list by IsMusic, with
        /// notifications raised for every file. _allVideosInFoder keeps the moved files, so counts
        /// and media sources still include them.
        /// </summary>
        public void MovedAway(IList<VideoFile> files)
        {
            foreach (var item in files)
            {
                if (item.IsMusic)
                {
                    _allMusic.Remove(item);
                    _allMusicGroup.Remove(item);
                    NotifyPropertyChanged("AllMusic");
                    NotifyPropertyChanged("AllMusicGroup");
                }
                else
                {
                    _allVideos.Remove(item);
                    _allVideoGroup.Remove(item);
                    NotifyPropertyChanged("AllVideos");
                    NotifyPropertyChanged("AllVideoGroup");
                }
            }
        }
        #endregion IFolderDetail
    }
}
