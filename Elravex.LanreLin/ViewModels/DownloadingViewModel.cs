/*
 * Keeps an observable list of download records for the download pages and splits it into
 * in-progress and finished views. The list is filled from the download database on a background
 * task. The code then subscribes to two download notifications and applies each add, delete,
 * update, reload or progress notice to the list. After a notice that changes membership or status,
 * it raises change events for the filtered lists and the empty-panel flags. User actions queue,
 * cancel, restart or toggle downloads through DownloadHelper, and most of them first check network
 * and free space through ShowAlert.
 */
using Elravex.Common;
using Elravex.Download;
using Elravex.MediaEngine.Primitives;
using Elravex.Model;
using Elravex.LanreLin.Resources;
using Elravex.Net.Utils;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Phone.Net.NetworkInformation;
using LogInstance = Elravex.Utils.Singleton<Elravex.Utils.Log>;
using System.Diagnostics;
namespace Elravex.LanreLin.ViewModels
{
    public sealed class DownloadingViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for Current, created on first read; the constructor is public, so other
        /// instances can still be made directly.
        /// </summary>
        private static DownloadingViewModel _current;
        public static DownloadingViewModel Current
        {
            get
            {
                if (_current == null)
                    _current = new DownloadingViewModel();
                return _current;
            }
        }
        /// <summary>
        /// Visible when there are no unfinished items or the list is null, so the empty-state panel
        /// shows in both cases.
        /// </summary>
        public System.Windows.Visibility DownloadingEmptyPanelVisibility
        {
            get { return DownloadingList != null ? (DownloadingList.Count <=0 ?  Visibility.Visible : Visibility.Collapsed) : Visibility.Visible; }
        }

        public System.Windows.Visibility DownloadedEmptyPanelVisibility
        {
            get { return DownloadedList != null ? (DownloadedList.Count <= 0 ? Visibility.Visible : Visibility.Collapsed) : Visibility.Visible; }
        }

        public DownloadingViewModel()
        {
            this.AllDownloadList = new ObservableCollectionThreadSafe<Downloading>();
        }
        public ObservableCollectionThreadSafe<Downloading> AllDownloadList { get; private set; }
        /// <summary>
        /// Builds a new filtered copy on every read, so changes to AllDownloadList only reach
        /// bindings after a change event is raised for this name.
        /// </summary>
        public List<Downloading> DownloadingList 
        {
            get { return this.AllDownloadList == null ? null : this.AllDownloadList.Where(d => d.Status != DownloadStatus.Downloaded).ToList(); }
        }

        public List<Downloading> DownloadedList
        {
            get { return this.AllDownloadList == null ? null : this.AllDownloadList.Where(d => d.Status == DownloadStatus.Downloaded).ToList(); }
        }
        /// <summary>
        /// Fills the list off the calling thread first and only then subscribes, so notices cannot
        /// arrive before the initial records are in place.
        /// </summary>
        protected async override Task InternalLoadData(object parameter)
        {
            await Task.Factory.StartNew(LoadDataInternal);
            NotificationCenter.Default.AddObserver(OnDownloadChanged, "notify_downloading_changed", null);
            NotificationCenter.Default.AddObserver(OnDownloadStatusChanged, "notify_downloadingstatus_changed", null);
        }

        /// <summary>
        /// 清除数据使用方法
        /// </summary>
        protected override void Cleanup()
        {
            NotificationCenter.Default.RemoveObserver(this);
            NotificationCenter.Default.RemoveEventObserver(this, typeof(DeviceNetworkInformation), "NetworkAvailabilityChanged", null);
            this.AllDownloadList.Clear();
        }

        /// <summary>
        /// Applies one download notice to AllDownloadList, then raises change events for the
        /// derived properties unless the case cleared shouldUpdateViewModels.
        /// </summary>
        private async void OnDownloadChanged(Notification notify, object cookie)
        {
            // Notices that come in before loading finishes are dropped, because the later load
            // reads the current state from the database anyway.
            if (!this.IsDataLoaded) return;
            LogInstance.Instance.WriteLog("-- DownloadingViewModel OnDownloadlingChanged");
            if (this.AllDownloadList == null) return;
            DownloadNotification notificaiton = notify as DownloadNotification;
            if (notificaiton == null)
                return;
            bool shouldUpdateViewModels = true;
            switch (notificaiton.Operation)
            {
                // When the notice carries a Target, the refresh flag comes from UpdateDownloading,
                // which is true only if the stored status changed. For example, going from
                // downloading to downloaded moves the item between the two filtered lists.
                case DownloadOperation.Update://update the downloading item
                    Downloading updateItem = null;
                    if (notificaiton.Target != null && notificaiton.Target.Id != null)
                    {
                        updateItem = this.AllDownloadList.SingleOrDefault(d => d.Id.HasValue && d.Id == notificaiton.Target.Id);
                        
                        shouldUpdateViewModels = false;
                    }
                    else if (notificaiton.TargetId != DownloadNotification.kUnknownId)
                    {
                        // With no Target but a known id, the record is read from the database and
                        // appended, and the flag stays true so the views refresh.
                        updateItem = Downloading.DatabaseOperation.GetDownloading(notificaiton.TargetId);
                        if (updateItem != null)
                            this.AllDownloadList.Add(updateItem);
                    }
                    if (notificaiton.Target != null)
                        shouldUpdateViewModels = await UpdateDownloading(notificaiton.Target);
                    break;
                // Progress ticks change values inside one item, not list membership, so no
                // list-level change events are raised for them.
                case DownloadOperation.DownloadingStatusUpdate:
                    if (notificaiton.Progress == null)
                        break;
                    shouldUpdateViewModels = false;
                    await UpdateProgress(notificaiton.Progress);
                    break;
                case DownloadOperation.Add:
                    Downloading downloading = null;
                    // A TargetId of kUnknownId means no id was given, so the newest record is
                    // fetched instead.
                    if (notificaiton.TargetId != DownloadNotification.kUnknownId)
                        downloading = Downloading.DatabaseOperation.GetDownloading(notificaiton.TargetId);
                    else
                        downloading = Downloading.DatabaseOperation.GetNewDownloading();
                    bool exists = false;
                    // The existence check keeps a second copy of the same id out of the list; the
                    // SingleOrDefault lookups elsewhere throw if two items share an id.
                    if (downloading != null)
                        exists = this.AllDownloadList.SingleOrDefault(d => d.Id.HasValue && d.Id == downloading.Id) != null;
                    if (!exists && downloading != null)
                        this.AllDownloadList.Add(downloading);
                    break;
                case DownloadOperation.Delete:
                    // A Delete notice with TargetId kUnknownId names no single item, so the whole
                    // set is reloaded from the database.
                    if (notificaiton.TargetId == DownloadNotification.kUnknownId)
                    {
                        await ReLoadData(null);
                    }
                    else
                    {
                        // When no item matches the id, the loop breaks but the change events are
                        // still raised.
                        var itemToDel = this.AllDownloadList.SingleOrDefault(d => d.Id == notificaiton.TargetId);
                        if (itemToDel == null) break;
                        this.AllDownloadList.Remove(itemToDel);
                    }
                    break;
                case DownloadOperation.Reload:
                    await ReLoadData(null);
                    break;
                // Operations not handled here leave the list untouched, so nothing is refreshed.
                default:
                    shouldUpdateViewModels = false;
                    break;
            }
            if (shouldUpdateViewModels)
            {
                NotifyPropertyChanged("DownloadingList");
                NotifyPropertyChanged("DownloadedList");
                NotifyPropertyChanged("DownloadedEmptyPanelVisibility");
                NotifyPropertyChanged("DownloadingEmptyPanelVisibility");
            }
        }
        /// <summary>
        /// Handles only progress ticks from the separate status notice; any other operation on that
        /// notice is ignored.
        /// </summary>
        private async void OnDownloadStatusChanged(Notification notify, object cookie)
        {
            if (!this.IsDataLoaded || this.AllDownloadList == null) return;
            DownloadNotification notificaiton = notify as DownloadNotification;
            if (notificaiton == null)
                return;
            switch (notificaiton.Operation)
            {
                case DownloadOperation.DownloadingStatusUpdate: //status update
                    if (notificaiton.Progress != null)
                        await UpdateProgress(notificaiton.Progress);
                    break;
            }
        }
        private void OnNetworkChanged(Notification notify, object cookie)
        {
        }

        /// <summary>
        /// Returns true when a record with the same referrer URL already exists, and in that case
        /// nothing is queued. The database lookup and the queuing both run on a worker task.
        /// </summary>
        internal async Task<bool> AddDownload(String videoUrl, String title, String refUrl, MediaSourceSubType type = MediaSourceSubType.Autidetect)
        {
            bool exists = false;
            await Task.Run(() =>
            {
                var target = Downloading.DatabaseOperation.GetDownloadingByReferrer(refUrl);
                if (target != null)
                {
                    exists = true;
                    return;
                }
                DownloadHelper.Instance.Queue(videoUrl, title, refUrl, type);
            });
            // ShowAlert runs only when a new item was queued and its result is not used here, so
            // it only warns the user about network or storage.
            if (!exists)
                ShowAlert();
            return exists;
        }

        /// <summary>
        /// Cancels the download by id on a worker task; a null record or a record without an id
        /// does nothing.
        /// </summary>
        internal async Task DeleteDownload(Downloading dl)
        {
            await Task.Run(() =>
            {
                if (dl != null && dl.Id != null)
                {
                    DownloadHelper.Instance.Cancel(dl.Id.Value);
                }

            });
        }

        /// <summary>
        /// Stops before redownloading if ShowAlert reported no network or too little space.
        /// </summary>
        internal async Task ResetDownload(Downloading dl)
        {
            if (ShowAlert())
                return;
            await Task.Run(() =>
            {
                if (dl != null && dl.Id != null)
                {
                    DownloadHelper.Instance.Redownload(dl.Id.Value);
                }
            });
        }

        internal async Task ToggleStatus(Downloading dl)
        {
            if (dl == null)
                return;
            // Items in the Ready state skip the network and space check, so they can be toggled
            // while offline.
            if (dl.Status != DownloadStatus.Ready && ShowAlert())
                return;
            await Task.Run(() =>
            {
                if (dl != null && dl.Id != null)
                {
                    DownloadHelper.Instance.ToggleStatus(dl.Id.Value);
                }

            });
        }

        /// <summary>
        /// 网络提示
        /// </summary>
        private bool ShowAlert()
        {
            if (!Reachability.IsNetworkConnect())
            {
                // The message depends on whether a cellular connection is reported while general
                // connectivity is off.
                MessageBox.Show(Reachability.IsCellularConnect() ? AppResources.NetworkAlertWWANOff : AppResources.NetworkAlertNotConnected);
                return true;
            }
            if (!DownloadHelper.Instance.HaveFreeSpace())
            {
                // MinCacheStoreSize is cast to an index into these four labels, so it must lie
                // between 0 and 3.
                string[] sizeArr = new string[] { "200M", "500MB", "1024M", "2048M" };
                MessageBox.Show(String.Format(AppResources.CacheStoreNoSpace, sizeArr[(int)AppSetting.Instance.MinCacheStoreSize]));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads data first if needed, then copies the notice's fields onto the matching list item
        /// so bound item views update in place.
        /// </summary>
        private async Task<bool> UpdateDownloading(Elravex.Download.Downloading dl)
        {
            if (!this.IsDataLoaded)
                await this.LoadData(null);

            var updateItem = this.AllDownloadList.SingleOrDefault(d => d.Id.HasValue && d.Id == dl.Id);
            var shouldUpdateViewModels = false;
            if (updateItem != null)
            {
                // The comparison runs before Status is overwritten; reading it after the copy
                // would always give false.
                shouldUpdateViewModels = updateItem.Status != dl.Status;
                updateItem.IndexNum = dl.IndexNum;
                updateItem.Priority = dl.Priority;
                updateItem.ReferrerUrl = dl.ReferrerUrl;
                updateItem.FailedCount = dl.FailedCount;
                updateItem.SourceSubType = dl.SourceSubType; 
                updateItem.VideoUrl = dl.VideoUrl;
                updateItem.Status = dl.Status;
                updateItem.Progress = dl.Progress;
                updateItem.Duration = dl.Duration;
            }
            return shouldUpdateViewModels;
        }
        /// <summary>
        /// Matches the item by progress.Id and overwrites its status, speed, duration, size and
        /// progress; no item is created when none matches.
        /// </summary>
        private async Task UpdateProgress(DownloadProgress progress)
        {
            if (!this.IsDataLoaded)
                await this.LoadData(null);

            var updateItem = this.AllDownloadList.SingleOrDefault(d => d.Id == progress.Id);
            if (updateItem != null)
            {
                LogInstance.Instance.WriteLog("-- update progress " +progress.Id + " " +progress.Progress +" " +progress.Speed +" " +progress.Duration +" "+progress.FileSize+" "+progress.State);
                updateItem.Status = progress.State;
                updateItem.Speed = progress.Speed;
                updateItem.Duration = progress.Duration;
                // FileSize is cast to long because the item stores the size as a long.
                updateItem.FileSize = (long)progress.FileSize;
                updateItem.Progress = progress.Progress;

            }
        }
        /// <summary>
        /// Runs on a worker task from InternalLoadData and appends every stored record to the
        /// existing list without clearing it first.
        /// </summary>
        private void LoadDataInternal()
        {
            List<Downloading> downloadingList = Downloading.DatabaseOperation.GetDownloading();
            // When a debugger is attached and the database returns no records, execution pauses
            // here.
            if (downloadingList.Count == 0 && Debugger.IsAttached)
            {
                Debugger.Break();
            }
            foreach (Downloading dl in downloadingList)
            {
                this.AllDownloadList.Add(dl);
            }
            // The change events are sent through the UI dispatcher because this method runs off
            // the UI thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                NotifyPropertyChanged("DownloadingList");
                NotifyPropertyChanged("DownloadedList");
                NotifyPropertyChanged("DownloadedEmptyPanelVisibility");
                NotifyPropertyChanged("DownloadingEmptyPanelVisibility");
            });

        }
    }
}
