/*
 * Keeps one kind of media file, either videos or music depending on the constructor flag, in two
 * shapes: a flat collection filled in the background from DataManager, and a GroupList that
 * mirrors it. Files reach _allVideos through LoadData or the global change handler, and reach the
 * group only through _allVideos_CollectionChanged. RegisterChanged must therefore be called before
 * items arrive, or the group stays empty. _isLoading and _isDataLoaded together decide whether a
 * new load may start. Sort reorders the cached lists in place from the stored sort settings.
 */
using Elravex.MediaEngine.Interface;
using Elravex.Model;
using Elravex.Model.Data;
using Elravex.LanreLin.Resources;
using Elravex.Utils;
using Elravex.Utils.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Elravex.LanreLin.ViewModels
{
    public class VideoInFolderViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Passed as the task count to ToListWithMulitTask in LoadData.
        /// </summary>
        public const int KTaskNum = 1;

        private ObservableCollectionThreadSafe<VideoFile> _allVideos;

        /// <summary>
        /// True shows non-music files and false shows music; it selects the Title, the filter in
        /// LoadData and GetFileCount, and the match in the global change handler.
        /// </summary>
        private bool _isAllVideos;

        /// <summary>
        /// Filled only by _allVideos_CollectionChanged, so it follows the flat list instead of
        /// being loaded directly.
        /// </summary>
        private GroupList<VideoFile> _allVideoGroup;

        public string Title
        {
            get
            {
                return this._isAllVideos ? AppResources.MenuAllVideos : AppResources.MenuAllMusic;
            }
        }

        public GroupList<VideoFile> AllVideoGroup
        {
            get
            {
                return this._allVideoGroup;
            }
        }

        public ObservableCollectionThreadSafe<VideoFile> AllVideos
        {
            get
            {
                return this._allVideos;
            }
        }

        /// <summary>
        /// _isLoading turns away a new load or reload while one runs; _isDataLoaded turns away a
        /// repeat load once one has started and is cleared only by ReloadData.
        /// </summary>
        private bool _isLoading;
        private bool _isDataLoaded;
        public VideoInFolderViewModel(bool isAllVideos)
        {
            _allVideos = new ObservableCollectionThreadSafe<VideoFile>();
            var mIsAsc = AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
            // The group starts empty, uses the current UI culture and takes its initial direction
            // from the same SortOrderDirection setting that LoadData and Sort read.
            _allVideoGroup = new GroupList<VideoFile>(Thread.CurrentThread.CurrentUICulture, new List<VideoFile>(), mIsAsc);
            this._isAllVideos = isAllVideos;
        }

        /// <summary>
        /// Copies each added or removed VideoFile into the group one at a time and skips other
        /// entries; Reset and Replace are not diffed but rebuild the group from a snapshot of the
        /// whole flat list.
        /// </summary>
        void _allVideos_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        var item = e.OldItems[i] as VideoFile;
                        if (item != null)
                        {
                            AllVideoGroup.Remove(item);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var item = e.NewItems[i] as VideoFile;
                        if (item != null)
                        {
                            AllVideoGroup.Add(item);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Replace)
            {
                AllVideoGroup.Reset(AllVideos.ToList());
            }
        }

        /// <summary>
        /// _isLoading is set before the await, so a second call on the same thread is refused
        /// before LoadData starts on the thread pool.
        /// </summary>
        public async void LoadDataAsync()
        {
            if (_isLoading || _isDataLoaded)
                return;

            _isLoading = true;
            await Task.Run(new Action(LoadData));
        }

        /// <summary>
        /// Filters the global list to this model's kind and orders it with VideoFile.SortBy, using
        /// the stored type (default el) and direction (default ascending). It then passes the
        /// result, the UI dispatcher and _allVideos to ToListWithMulitTask.
        /// </summary>
        private void LoadData()
        {
            IEnumerable<VideoFile> videoFilesTemp;
            if (this._isAllVideos)
            {
                videoFilesTemp = from a in DataManager.GetAllVideoFileListForReadOnly()
                                 where !a.IsMusic
                                 select a;
            }
            else
            {
                videoFilesTemp = from a in DataManager.GetAllVideoFileListForReadOnly()
                                 where a.IsMusic
                                 select a;
            }
            var sortType = AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.el);
            var sortOrder = AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
            videoFilesTemp = VideoFile.SortBy(videoFilesTemp, sortType, sortOrder);

            // The first callback does nothing; only the second ends the loading state.
            videoFilesTemp.ToListWithMulitTask(Deployment.Current.Dispatcher, this._allVideos, KTaskNum, () =>
            {
            }, () =>
            {
                _isLoading = false;//加载成功之后，才算加载完成，可以再次加载
            });
            // Set right after the hand-off, while _isLoading may still be true, so LoadDataAsync
            // refuses both a parallel load and a repeat load until ReloadData clears it.
            _isDataLoaded = true;//至少开始加载一次
        }

        /// <summary>
        /// Does nothing during a load; otherwise it empties the flat list and clears _isDataLoaded
        /// so the guard in LoadDataAsync lets a fresh load through.
        /// </summary>
        public void ReloadData()
        {
            if (_isLoading)
                return;

            this._allVideos.Clear();
            _isDataLoaded = false;
            LoadDataAsync();
        }

        /// <summary>
        /// Counts straight from DataManager rather than from AllVideos, so it can exceed
        /// AllVideos.Count while a load is still filling the list.
        /// </summary>
        public int GetFileCount
        {
            get
            {
                if (this._isAllVideos)
                {
                    return DataManager.GetAllVideoFileListForReadOnly().Count(a => !a.IsMusic);
                }
                else
                {
                    return DataManager.GetAllVideoFileListForReadOnly().Count(a => a.IsMusic);
                }
            }
        }

        /// <summary>
        /// With isGrouped, returns a new list holding every group's items concatenated in group
        /// order, or null without a group. Otherwise it returns a deferred projection over
        /// AllVideos that sees the list as it is when enumerated.
        /// </summary>
        public IEnumerable<IMediaSource> GetMediaSourceList(bool isGrouped = false)
        {
            if (isGrouped)
            {
                if (this._allVideoGroup != null)
                {
                    List<IMediaSource> list = new List<IMediaSource>();
                    foreach (Group<VideoFile> current in this._allVideoGroup)
                    {
                        list.AddRange(current.Select((VideoFile v) => (IMediaSource)v));
                    }
                    return list;
                }
                return null;
            }
            else
            {
                return this._allVideos.Select((VideoFile v) => (IMediaSource)v);
            }
        }

        /// <summary>
        /// Each call adds both handlers again, so it should be balanced by one UnRegisterChanged
        /// call.
        /// </summary>
        public void RegisterChanged()
        {
            DataManager.GetAllVideoFileList().CollectionChanged += VideoInFolderViewModel_CollectionChanged;
            this._allVideos.CollectionChanged += new NotifyCollectionChangedEventHandler(_allVideos_CollectionChanged);
        }

        /// <summary>
        /// Keeps only items of this model's kind: with _isAllVideos true an item passes when
        /// IsMusic is false, and with it false an item passes when IsMusic is true.
        /// </summary>
        private void VideoInFolderViewModel_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (e.OldItems != null)
                {
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        var item = e.OldItems[i] as VideoFile;
                        if (item != null && item.IsMusic == !_isAllVideos)
                        {
                            this._allVideos.Remove(item);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (e.NewItems != null)
                {
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        var item = e.NewItems[i] as VideoFile;
                        // Contains skips a file already present in the flat list, so it is not
                        // added twice.
                        if (item != null && item.IsMusic == !_isAllVideos
                            && !_allVideos.Contains(item))
                        {
                            this._allVideos.Add(item);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Replace)
            {
                // Both item lists must be present, as in a Replace; a Reset raised without item
                // lists leaves the flat list unchanged.
                if (e.NewItems != null && e.OldItems != null)//如果不为空，则重新刷新
                {
                    ReloadData();
                }
            }


        }

        public void UnRegisterChanged()
        {
            DataManager.GetAllVideoFileList().CollectionChanged -= VideoInFolderViewModel_CollectionChanged;
            this._allVideos.CollectionChanged -= _allVideos_CollectionChanged;
        }

        /// <summary>
        /// Only the el case also re-sorts the group; the other cases reorder the flat list alone,
        /// and an unknown type changes nothing.
        /// </summary>
        public void Sort()
        {
            var sortType = AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.el);
            var mIsAsc = AppSetting.Instance.getConfig<bool>("SortOrderDirection", true);
            switch (sortType)
            {
                case SortOrderType.el:
                    _allVideoGroup.Sort(mIsAsc);
                    if (mIsAsc)
                    {
                        this._allVideos.Sort(a => a.FileName, ListSortDirection.Ascending);
                    }
                    else
                    {
                        this._allVideos.Sort(a => a.FileName, ListSortDirection.Descending);
                    }
                    break;
                case SortOrderType.date:
                    if (mIsAsc)
                    {
                        this._allVideos.Sort(a => a.CreationTime, ListSortDirection.Ascending);
                    }
                    else
                    {
                        this._allVideos.Sort(a => a.CreationTime, ListSortDirection.Descending);
                    }
                    break;
                case SortOrderType.play:
                    if (mIsAsc)
                    {
                        // PlayTime is the first key and FileName the second key passed to this
                        // overload.
                        this._allVideos.Sort(a => a.PlayTime, a => a.FileName, ListSortDirection.Ascending);
                    }
                    else
                    {
                        this._allVideos.Sort(a => a.PlayTime, a => a.FileName, ListSortDirection.Descending);
                    }
                    break;
                case SortOrderType.size:
                    if (mIsAsc)
                    {
                        this._allVideos.Sort(a => a.FileSize, ListSortDirection.Ascending);
                    }
                    else
                    {
                        this._allVideos.Sort(a => a.FileSize, ListSortDirection.Descending);
                    }
                    break;
                case SortOrderType.duration:
                    if (mIsAsc)
                    {
                        this._allVideos.Sort(a => a.Duration, ListSortDirection.Ascending);
                    }
                    else
                    {
                        this._allVideos.Sort(a => a.Duration, ListSortDirection.Descending);
                    }
                    break;
                default:
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
