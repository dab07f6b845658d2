/*
 * Holds the bookmark, search-engine and recommendation lists for the browser settings pages, and
 * runs their load, insert and delete operations through DataManager. Each operation raises
 * DataBaseOperationCount and queues its work on Deployment.Current.Dispatcher. Inside that queued
 * delegate it calls DataManager, raises change notifications, lowers the counter and invokes the
 * caller's callback. Because the work is queued on the dispatcher, it runs later on the UI thread
 * and not on a background thread. NotifyPropertyChanged queues each notification again, so
 * listeners receive it after the current queued delegate finishes.
 */
using Elravex.Model;
using Elravex.Model.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// 浏览器配置视图模型
    /// </summary>
    public class BrowserConfigViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 在浏览器配置视图模型初始化时构造。
        /// </summary>
        public BrowserConfigViewModel()
        {
            // The empty collections give bindings and the Count properties a non-null list to read
            // before LoadDataAsync replaces them.
            IsDataLoaded = false;
            _allBookmarks = new ObservableCollection<Bookmark>();
            _allSearchEngines = new ObservableCollection<Bookmark>();
            _allRecommendations = new ObservableCollection<Bookmark>();
        }

        /// <summary>
        /// 数据持久化操作量，当他大于0时表示正在进行数据持久化操作。
        /// </summary>
        private int _dataBaseOperationCount;

        /// <summary>
        /// 数据持久化操作量
        /// </summary>
        public int DataBaseOperationCount
        {
            get
            {
                return _dataBaseOperationCount;
            }
            set
            {
                _dataBaseOperationCount = value;
                // Raised on every set, including each ++ and -- in the async methods. For example,
                // one load moves the value 0 → 1 → 0 and queues two notifications.
                NotifyPropertyChanged("DataBaseOperationCount");
            }
        }

        /// <summary>
        /// 全部书签数量
        /// </summary>
        public int AllBookmarkCount
        {
            get
            {
                // Reads the live collection count. Nothing here notices collection changes, so the
                // async methods raise AllBookmarkCount themselves after changing data.
                return AllBookmarks.Count;
            }
        }

        /// <summary>
        /// 所有搜索引擎数量
        /// </summary>
        public int AllSearchEngineCount
        {
            get
            {
                return AllSearchEngines.Count;
            }
        }

        /// <summary>
        /// 所有推荐数量
        /// </summary>
        public int AllRecommendationCount
        {
            get
            {
                return AllRecommendations.Count;
            }
        }

        private ObservableCollection<Bookmark> _allBookmarks;

        /// <summary>
        /// 全部书签列表
        /// </summary>
        public ObservableCollection<Bookmark> AllBookmarks
        {
            get
            {
                return _allBookmarks;
            }
            private set
            {
                _allBookmarks = value;
            }
        }

        private ObservableCollection<Bookmark> _allSearchEngines;

        /// <summary>
        /// 全部搜索引擎列表
        /// </summary>
        public ObservableCollection<Bookmark> AllSearchEngines
        {
            get
            {
                return _allSearchEngines;
            }
            private set
            {
                _allSearchEngines = value;
            }
        }

        private ObservableCollection<Bookmark> _allRecommendations;

        /// <summary>
        /// 全部推荐列表
        /// </summary>
        public ObservableCollection<Bookmark> AllRecommendations
        {
            get
            {
                return _allRecommendations;
            }
            private set
            {
                _allRecommendations = value;
            }
        }

        /// <summary>
        /// 指示此数据是否已加载的属性
        /// </summary>
        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// 异步加载数据
        /// </summary>
        public void LoadDataAsync(Action action)
        {
            // IsDataLoaded is set only inside the queued delegate, so a second call made before
            // that delegate runs also passes this check and queues another load.
            if (!IsDataLoaded)
            {
                DataBaseOperationCount++;
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    // Each list is replaced with a new reference from DataManager instead of being
                    // filled in place, so the property notification is what makes bindings pick up
                    // the new list.
                    _allBookmarks = DataManager.GetAllBookmarkList();
                    NotifyPropertyChanged("AllBookmarks");
                    NotifyPropertyChanged("AllBookmarkCount");
                    _allSearchEngines = DataManager.GetSearchEngineList();
                    NotifyPropertyChanged("AllSearchEngines");
                    NotifyPropertyChanged("AllSearchEngineCount");
                    _allRecommendations = DataManager.GetRecommendationList();
                    NotifyPropertyChanged("AllRecommendations");
                    NotifyPropertyChanged("AllRecommendationCount");
                    // The counter is lowered and the flag set only after all three lists are
                    // assigned. The action is then invoked with no null check, so callers must
                    // pass a delegate.
                    DataBaseOperationCount--;
                    IsDataLoaded = true;
                    action();
                });
            }
        }

        /// <summary>
        /// 异步插入书签列表
        /// </summary>
        /// <param name="action"></param>
        public void InsertBookmarksAsync(ICollection<Bookmark> marks, Action action)
        {
            DataBaseOperationCount++;
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // The local collection is not reassigned here; the notifications below ask
                // listeners to re-read AllBookmarks and its count. If this DataManager call
                // throws, the decrement and callback are skipped and the counter stays above zero.
                DataManager.InserBookMarks(marks);
                NotifyPropertyChanged("AllBookmarks");
                NotifyPropertyChanged("AllBookmarkCount");
                DataBaseOperationCount--;
                action();
            });
        }

        /// <summary>
        /// 异步删除书签列表
        /// </summary>
        /// <param name="action"></param>
        public void DeleteBookmarksAsync(ICollection<Bookmark> marks, Action action)
        {
            DataBaseOperationCount++;
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // Follows the same sequence as the insert, with DataManager.DeleteBookMarks in
                // place of the insert call.
                DataManager.DeleteBookMarks(marks);
                NotifyPropertyChanged("AllBookmarks");
                NotifyPropertyChanged("AllBookmarkCount");
                DataBaseOperationCount--;
                action();
            });
        }

        /// <summary>
        /// 数据属性已修改时发生
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 获取数据属性更改时引发的通知。
        /// </summary>
        /// <param name="propertyName">更改的数据属性。</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            // The subscriber check happens now, but the event is raised in a later dispatcher work
            // item. The handler is read again there because subscribers may change in between, and
            // if none remain, nothing is raised.
            if (null != PropertyChanged)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (null != handler)
                        handler(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }
    }
}
