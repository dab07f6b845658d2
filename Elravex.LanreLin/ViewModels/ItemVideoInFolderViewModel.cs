/*
 * Exposes the videos of one folder to a bound view, with a count that updates as the list changes.
 * The list is fetched from DataManager.GetVideoInFolderList for the stored path. Each fetch hooks
 * the list's CollectionChanged, so any change raises PropertyChanged for VideoCount. Constructing
 * with a path only stores it: the list stays null, and VideoCount reads 0, until LoadData,
 * ReLoadData or the Path setter loads it.
 */
using Elravex.Model;
using Elravex.Model.Data;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Elravex.LanreLin.ViewModels
{
    public class ItemVideoInFolderViewModel : INotifyPropertyChanged
    {

        private string _path;
        private VideoFileList _videoList;
        /// <summary>
        /// 文件列表
        /// </summary>
        public VideoFileList VideoFileList
        {
            get { return _videoList; }
        }



        public ItemVideoInFolderViewModel()
        {

        }

        public ItemVideoInFolderViewModel(string path)
        {
            this._path = path;
        }

        public string Path
        {
            get { return _path; }
            set
            {
                // A new non-null path is stored, its videos are loaded, and VideoCount is reported
                // as changed.
                if (value != null && value != this._path)
                {
                    _path = value;
                    LoadData(_path);
                    NotifyPropertyChanged("VideoCount");
                }
                else
                {
                    throw new System.Exception("path is null");
                }
            }
        }

        /// <summary>
        /// 获取文件数量
        /// </summary>
        public int VideoCount
        {
            get
            {
                // Before any load the list is null, so the count reads as 0 instead of throwing.
                if (_videoList == null)
                    return 0;

                return _videoList.Count;
            }
        }

        public bool LoadData(string path)
        {
            // A null path returns false and keeps the current path and list; otherwise the path is
            // replaced and a fresh list is fetched.
            if (path != null)
            {
                _path = path;
                _videoList = DataManager.GetVideoInFolderList(_path);
                // Each fetched list gets its own subscription, which keeps VideoCount in step with
                // adds and removes.
                _videoList.CollectionChanged += new NotifyCollectionChangedEventHandler(VideoList_CollectionChanged);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        /// <returns></returns>
        public bool LoadData()
        {
            return ReLoadData();
        }

        /// <summary>
        /// 重新加载数据
        /// </summary>
        /// <returns></returns>
        public bool ReLoadData()
        {
            // Uses the path already stored, and returns false if none has been set, as after the
            // parameterless constructor.
            if (_path != null)
            {
                _videoList = DataManager.GetVideoInFolderList(_path);
                _videoList.CollectionChanged += new NotifyCollectionChangedEventHandler(VideoList_CollectionChanged);
                return true;
            }
            else
            {
                return false;
            }
        }

        void VideoList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            NotifyPropertyChanged("VideoCount");
        }

        #region INotifyPropertyChanged
        private void NotifyPropertyChanged(string propertyName)
        {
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
