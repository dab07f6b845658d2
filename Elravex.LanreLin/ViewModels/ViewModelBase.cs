/*
 * Base view model that tracks whether data is loaded and lets derived classes supply the loading
 * and cleanup steps by overriding InternalLoadData and Cleanup. LoadData, ReLoadData and ClearData
 * wrap those hooks so the load runs once until the data is cleared. NotifyPropertyChanged here
 * raises the event directly on the calling thread, with no dispatcher hop.
 */
using System.ComponentModel;
using System.Threading.Tasks;
namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// ViewModel 类的所有类的基类。
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// 在 ViewModelBase 初始化时构造。
        /// </summary>
        public ViewModelBase()
        {
            IsDataLoaded = false;
        }

        /// <summary>
        /// 指示此数据是否已加载的属性
        /// </summary>
        public bool IsDataLoaded { get; protected set; }

        /// <summary>
        /// 在 ViewModelBase 数据属性已修改时发生
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 加载数据的方法
        /// </summary>
        public async Task LoadData(object parameter=null)
        {
            if (!IsDataLoaded)
            {
                // The flag is set only after the awaited load finishes. If the load throws, the
                // flag stays false and the next call retries. Calls made while a load is still
                // awaiting also see false and start another.
                await InternalLoadData(parameter);
                IsDataLoaded = true;
            }
        }

        /// <summary>
        /// 重载数据的方法
        /// </summary>
        public async Task ReLoadData(object parameter = null)
        {
            if (IsDataLoaded)
            {
                // Cleanup runs before the flag is reset. When nothing is loaded, a reload is
                // simply a first load.
                Cleanup();
                IsDataLoaded = false; 
            }
            await LoadData(parameter);
        }

        /// <summary>
        /// 重新清空数据的方法
        /// </summary>
        /// <param name="parameter"></param>
        public void ClearData(object parameter = null)
        {
            if (IsDataLoaded)
            {
                Cleanup(); 
                IsDataLoaded = false; 
            }
        }

        /// <summary>
        /// The default does nothing and completes at once, so LoadData on this base only marks the
        /// data as loaded.
        /// </summary>
        protected virtual async Task InternalLoadData(object parameter)
        {
        }

        protected virtual void Cleanup()
        { 
            
        }

        /// <summary>
        /// 获取数据属性更改时引发的通知。
        /// </summary>
        /// <param name="propertyName">更改的数据属性。</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
