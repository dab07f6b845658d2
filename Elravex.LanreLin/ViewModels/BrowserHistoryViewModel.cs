/*
 * Keeps the browsing-history list and runs its load, insert and delete operations through
 * DataManager, following the same pattern as the bookmark view model. Each operation raises
 * DataBaseOperationCount, queues the work on Deployment.Current.Dispatcher, then lowers the
 * counter and calls back. Change notifications are also queued on the dispatcher, so listeners
 * receive them after the current queued work finishes.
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
    /// 浏览器历史记录视图模型
    /// </summary>
    public class BrowserHistoryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 在浏览器历史记录视图模型初始化时构造。
        /// </summary>
        public BrowserHistoryViewModel()
        {
            // Starts with an empty list, so AllHistorys and AllHistorysCount can be read before
            // loading.
            IsDataLoaded = false;
            _allHistorys = new ObservableCollection<History>();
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
                NotifyPropertyChanged("DataBaseOperationCount");
            }
        }

        /// <summary>
        /// 全部历史记录数量
        /// </summary>
        public int AllHistorysCount
        {
            get
            {
                return AllHistorys.Count;
            }
        }

        private ObservableCollection<History> _allHistorys;

        /// <summary>
        /// 全部历史记录列表
        /// </summary>
        public ObservableCollection<History> AllHistorys
        {
            get
            {
                return _allHistorys;
            }
            private set
            {
                _allHistorys = value;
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
            // The flag is set only in the queued delegate, so two calls made before it runs both
            // queue a load.
            if (!IsDataLoaded)
            {
                DataBaseOperationCount++;
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    // Replaces the list reference; the notifications that follow let bindings see
                    // the new list.
                    _allHistorys = DataManager.GetAllHistoryList();
                    NotifyPropertyChanged("AllHistorys");
                    NotifyPropertyChanged("AllHistorysCount");
                    DataBaseOperationCount--;
                    IsDataLoaded = true;
                    action();
                });
            }
        }

        /// <summary>
        /// 异步插入历史记录列表
        /// </summary>
        /// <param name="action"></param>
        public void InsertHistorysAsync(ICollection<History> historys, Action action)
        {
            DataBaseOperationCount++;
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // Unlike the delete path, no AllHistorys or AllHistorysCount notification is
                // raised after inserting.
                DataManager.InsertWebHistorys(historys);
                DataBaseOperationCount--;
                action();
            });
        }

        /// <summary>
        /// 异步删除历史记录列表
        /// </summary>
        /// <param name="action"></param>
        public void DeleteHistorysAsync(ICollection<History> historys, Action action)
        {
            DataBaseOperationCount++;
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // Notifications and the callback run only when DataManager reports more than zero
                // rows removed. With a result of 0, the caller's action is never invoked, though
                // the counter is still lowered.
                if (DataManager.DeleteHistorys(historys) > 0)
                {
                    NotifyPropertyChanged("AllHistorys");
                    NotifyPropertyChanged("AllHistorysCount");
                    action();
                }
                DataBaseOperationCount--;
            });
        }

        public void DeleteAllHistorysAsync(Action action)
        {
            // Passes the current list reference, which is the empty list from the constructor
            // until LoadDataAsync has run.
            DeleteHistorysAsync(_allHistorys, action);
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
            if (null != PropertyChanged)
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (null != handler)
                    {
                        handler(this, new PropertyChangedEventArgs(propertyName));
                    }
                });
            }
        }
    }
}
