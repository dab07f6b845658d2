/*
 * Runs a queue of video downloads stored in a database, keeping up to
 * AppSetting.Instance.MaxDownloadCount of them active at once through a NativeDownloader and
 * reporting changes to the UI through NotificationCenter. The running set is three collections
 * keyed by row Id: the list of active Downloading rows, a map from row Id to the id the native
 * downloader returned, and a per-row dictionary used to throttle saves and spot stalls. A timer
 * queues CheckStatus every two seconds on _workQueue. CheckStatus polls each transfer, saves
 * progress, finishes or fails rows and restarts stalled ones. Each finish or removal calls
 * DownloadNext, which queues DownloadNextThread to fill free slots from the database. Public calls
 * such as Cancel, StopAll and ChangeDownloadCount take _dataLock, while ToggleStatus, Redownload
 * and DownloadNextThread run as queued actions; every network change stops the running transfers
 * and, when a connection is present, picking starts again.
 */
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Storage;
using Elravex.AVEngine;
using Elravex.Common;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Model;
using Elravex.Net.Utils;
using Elravex.Utils;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Elravex.Download
{
    // DownloadHelper component
    public class DownloadHelper : Singleton<DownloadHelper>
    {
        /// <summary>
        /// CheckStatus drops a row from the running set once its FailedCount reaches this value
        /// while polling; it also sets SUCCESSPROGRESS.
        /// </summary>
        public const int MAXRETRYCOUNT = 3;
        /// <summary>
        /// DownloadNextThread asks the database for rows with this failure count on every pass and
        /// hands each of them to DownloadFailHandler.
        /// </summary>
        public const int FAILEDCOUNTTOREPARSER = 3;
        /// <summary>
        /// Written into FailedCount for rows handed to DownloadFailHandler, both in
        /// DownloadNextThread and in the URL-less branch of Queue, in place of a real count.
        /// </summary>
        public const int FAILEDCOUNTNEVERREACH = 999;
        /// <summary>
        /// 12 * 10 = 120 polls. CheckStatus restarts a transfer once its speed-plus-progress sum
        /// has matched the previous poll more than this many times in a row, about four minutes at
        /// CHECKINTERVAL 2000.
        /// </summary>
        public const int MAXSAMESPEEDCOUNT = 12 * 10;
        /// <summary>
        /// Used two ways in CheckStatus: as the Progress value written when a row completes, and as
        /// the delay in milliseconds before a stalled transfer is reset.
        /// </summary>
        public const int FAILEDRETRYMOD = 100;
        public const int CHECKINTERVAL = 2000;
        /// <summary>
        /// (int)(3 * 33.0) = 99. A native failure report at progress 99 or above is treated as a
        /// completed download.
        /// </summary>
        public const int SUCCESSPROGRESS = (int)(MAXRETRYCOUNT * 33.0);

        /// <summary>
        /// Backing field for getInstance; it caches whatever
        /// Singleton&lt;DownloadHelper&gt;.Instance returns on first call.
        /// </summary>
        private static DownloadHelper _instance;
        private static object _dataLock = new object();
        private static object _downloadLock = new object();

        /// <summary>
        /// Guards the pass in DownloadNextThread that resumes rows already marked Downloading in
        /// the database. That pass sets it true; only PauseCurrent and Reset set it back to false,
        /// so the pass runs again after a network change or a stall restart.
        /// </summary>
        private bool _isDownloading = false;
        /// <summary>
        /// Set to null by CloseCatcher and recreated on demand by StartCatcherDownloading.
        /// </summary>
        public NativeDownloader CacheManager { get; private set; }
        /// <summary>
        /// Rows with an active native transfer. StopAll, PauseCurrent and CloseCatcher clear this
        /// list together with _currentCatcher and _currentState.
        /// </summary>
        private List<Downloading> _currentDownloadingArray;
        /// <summary>
        /// Maps a row Id to the id StartCatcherDownloading returned; StopCatcherDownloading and
        /// NativeDownloader.CheckState take that id.
        /// </summary>
        private Dictionary<int?, int> _currentCatcher;
        /// <summary>
        /// Per-row tracking for CheckStatus under the keys "lastSaveTime" (seconds since 1970, -1
        /// until the first poll), "lastSpeed" (the last speed-plus-progress sum) and
        /// "sameSpeedCount". An entry is created lazily on a row's first poll.
        /// </summary>
        private Dictionary<int?, Dictionary<string, int>> _currentState;
        /// <summary>
        /// Fires every CHECKINTERVAL ms after a 3000 ms delay. Its callback runs on a thread-pool
        /// thread and only queues CheckStatus onto _workQueue.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Receives CheckStatus, DownloadNextThread, the bodies of ToggleStatus and Redownload, and
        /// stall resets. Of these, only CheckStatus and the stall-reset action take _dataLock
        /// themselves.
        /// </summary>
        private readonly SerializeOperation _workQueue;

        /// <summary>
        /// When true, DownloadNext returns at once. Setting it does not stop transfers that are
        /// already running.
        /// </summary>
        public bool Paused { get; set; }
        /// <summary>
        /// Starts true and is set to false by the first DownloadNextThread run.
        /// </summary>
        public bool FirstRun { get; private set; }

        public LimitSpaceType LimitSpaceType { get; set; }

        private WeakEventListener<DownloadHelper, object, NetworkNotificationEventArgs> _weakNetworkListener;
        /// <summary>
        /// The shared instance, the one Singleton gives. The constructor is public, so other
        /// instances can still be created directly.
        /// </summary>
        public static DownloadHelper getInstance()
        {
            lock (_dataLock)
            {
                if (_instance == null)
                {
                    _instance = Instance;
                }
            }
            return _instance;
        }

        public DownloadHelper()
        { 
            _currentDownloadingArray = new List<Downloading>();
            _currentCatcher=new Dictionary<int?,int>();
            _currentState = new Dictionary<int?, Dictionary<string, int>>();

            _workQueue = new SerializeOperation();

            Paused = false;
            CacheManager = new NativeDownloader();
            _timer = new Timer((obj) =>
            {
                _workQueue.DispatchAction(CheckStatus, null, null);
            }, null, 3000, CHECKINTERVAL);

            FirstRun = true;

            // DeviceNetworkInformation.NetworkAvailabilityChanged is a static event, so it is
            // subscribed through the listener rather than this instance. OnEventAction forwards
            // each event to NetworkAvailabilityChanged, and OnDetachAction removes the
            // subscription.
            _weakNetworkListener = new WeakEventListener<DownloadHelper, object, NetworkNotificationEventArgs>(this);
            _weakNetworkListener.OnEventAction = (instance, source, eventArgs) => instance.NetworkAvailabilityChanged(source, eventArgs);
            _weakNetworkListener.OnDetachAction = weakEventListener => DeviceNetworkInformation.NetworkAvailabilityChanged -= weakEventListener.OnEvent;
            DeviceNetworkInformation.NetworkAvailabilityChanged += _weakNetworkListener.OnEvent;
        }

        ~DownloadHelper()
        {
            _timer = null;
        }

        /// <summary>
        /// Any change, including a characteristic update, stops every running transfer through
        /// PauseCurrent. Database statuses stay Downloading, so when a connection is present
        /// DownloadNext's resume pass starts those rows again with new native transfers.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, NetworkNotificationEventArgs e)
        {
            string msg;
            switch (e.NotificationType)
            {
                case NetworkNotificationType.InterfaceConnected:
                    msg = "Connected to ";
                    break;
                case NetworkNotificationType.InterfaceDisconnected:
                    msg = "Disconnected from ";
                    break;
                case NetworkNotificationType.CharacteristicUpdate:
                    msg = "Characteristics changed for ";
                    break;
                default:
                    msg = "Unknown change with ";
                    break;
            }
            // The log line holds the local time, the kind of change, and the interface name and
            // type.
            msg = string.Format("---- {0} {1} {2} ({3})", DateTime.Now, msg, e.NetworkInterface.InterfaceName, e.NetworkInterface.InterfaceType);
            Log.Instance.WriteLog(msg);

            if (Reachability.IsNetworkConnect())
            {
                PauseCurrent();
                DownloadNext();
            }
            else
            {
                PauseCurrent();
            }
        }

        /// <summary>
        /// Removes a download entirely: it stops the transfer if it is running, deletes the
        /// database row and the m3u8 folder, and posts a Remove notification by id. The row only
        /// has to exist for the running-set check; the delete, folder removal and notification run
        /// even when GetDownloading returns null.
        /// </summary>
        public void Cancel(int downloadingId)
        {
            lock (_dataLock)
            {
                Downloading downloading = Downloading.DatabaseOperation.GetDownloading(downloadingId);
                if (downloading != null && _currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        // The loop reuses the downloading variable. When no entry matches, it is
                        // left holding the last element, so the Id test after the loop is what
                        // decides whether a match was found.
                        downloading = _currentDownloadingArray[i];
                        if (downloading.Id == downloadingId)
                        {
                            break;
                        }
                    }

                    if (downloading != null && downloading.Id == downloadingId)
                    {
                        // A running entry with no catcher id stays in the running set, and no new
                        // pick is queued for it.
                        if (_currentCatcher.ContainsKey(downloadingId))
                        {
                            int catcherId = _currentCatcher[downloadingId];
                            StopCatcherDownloading(catcherId);

                            _currentCatcher.Remove(downloadingId);
                            _currentState.Remove(downloadingId);
                            _currentDownloadingArray.Remove(downloading);

                            DownloadNext();
                        }
                    }
                }

                // The database delete runs for every id, whether or not it was running.
                Downloading.DatabaseOperation.Delete(downloadingId);
                var folder = Downloading.GetM3u8Folder(downloadingId);
                if (FileManager.isFolderExists(folder))
                {
                    FileManager.deleteFolder(folder);
                }
                NotifyDownloadChangedById(downloadingId, DownloadOperation.Remove);
            }
        }

        /// <summary>
        /// Does what Cancel does for each element, under a single hold of _dataLock. Elements may
        /// be boxed ints or Downloading objects; a Downloading with a null Id uses -1. Any other
        /// element leaves the id at 0 with no row, so only the delete, folder removal and
        /// notification run for id 0. DownloadNext may be called once per cancelled running
        /// element.
        /// </summary>
        public void BatchCancel(List<object> downloadIdArray)
        {
            if (downloadIdArray == null || downloadIdArray.Count == 0)
            {
                return;
            }

            lock (_dataLock)
            {
                foreach (Object obj in downloadIdArray)
                {
                    Downloading downloading = null;
                    int downloadingId = 0;
                    if (obj is int)
                    {
                        downloadingId = (int) obj;
                        downloading = Downloading.DatabaseOperation.GetDownloading(downloadingId);
                    }
                    else if (obj is Downloading)
                    {
                        downloading = (Downloading) obj;
                        downloadingId = downloading.Id != null ? (int) downloading.Id : -1;
                    }

                    if (downloading != null && _currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                    {
                        for (int i = 0; i < _currentDownloadingArray.Count; i++)
                        {
                            downloading = _currentDownloadingArray[i];
                            if (downloading.Id == downloadingId)
                            {
                                break;
                            }
                        }

                        // Unlike Cancel, the running entry is removed here even when it has no
                        // catcher id.
                        if (downloading != null && downloading.Id == downloadingId)
                        {
                            if (_currentCatcher != null && _currentCatcher.ContainsKey(downloadingId))
                            {
                                int catcherId = _currentCatcher[downloadingId];
                                StopCatcherDownloading(catcherId);

                            }
                            _currentCatcher.Remove(downloadingId);
                            _currentState.Remove(downloadingId);
                            _currentDownloadingArray.Remove(downloading);
                            DownloadNext();
                        }
                    }

                    Downloading.DatabaseOperation.Delete(downloadingId);

                    var folder = Downloading.GetM3u8Folder(downloadingId);
                    if (FileManager.isFolderExists(folder))
                    {
                        FileManager.deleteFolder(folder);
                    }
                    NotifyDownloadChangedById(downloadingId, DownloadOperation.Remove);
                }
            }
        }

        /// <summary>
        /// Stores a row built by the caller and posts an Add notification with no target. Returns
        /// Insert's result, or false for null. DownloadNext is not called, so the row waits for the
        /// next pick.
        /// </summary>
        public bool Queue(Downloading downloading)
        {
            if (downloading == null)
            {
                return false;
            }

            bool inserted = true;
            lock (_dataLock)
            {
                inserted = Downloading.DatabaseOperation.Insert(downloading);
            }

            if (inserted)
            {
                NotifyDownloadChanged(null, DownloadOperation.Add);
            }

            return inserted;
        }

        /// <summary>
        /// Creates a Pending row from a video URL or, failing that, a referrer, and starts picking
        /// if a slot is free. It is rejected when both URLs are empty or name is null. Returns
        /// false when a row with the same VideoUrl already exists, so a given video URL is queued
        /// only once.
        /// </summary>
        public bool Queue(string videoUrl, string name, string referrerUrl, MediaSourceSubType type)
        {
            if ((string.IsNullOrEmpty(videoUrl) && string.IsNullOrEmpty(referrerUrl)) || name == null)
            {
                return false;
            }

            bool queued = false;
            lock (_dataLock)
            {
                Downloading downloading = Downloading.DatabaseOperation.GetDownloadingByVideoUrl(videoUrl);
                if (downloading == null)
                {
                    Downloading.DatabaseOperation.Insert(
                        new Downloading
                        {
                            VideoUrl = videoUrl,
                            ReferrerUrl = referrerUrl,
                            FileName = name,
                            Status = DownloadStatus.Pending,
                            Progress = 0,
                            FileSize = 0,
                            Priority = 0,
                            PlayTime = 0,
                            PlayPosition = 0,
                            SourceSubType = type
                        });

                    // StartCatcherDownloading rejects an empty URL, so a row with no video URL
                    // cannot be started as it is. Instead it is found again by referrer, given
                    // FAILEDCOUNTNEVERREACH, saved, and handed straight to DownloadFailHandler.
                    if (string.IsNullOrEmpty(videoUrl))
                    {
                        var d = Downloading.DatabaseOperation.GetDownloadingByReferrer(referrerUrl);
                        if (d != null)
                        {
                            d.FailedCount = FAILEDCOUNTNEVERREACH;
                            Downloading.DatabaseOperation.Update(d);
                            Singleton<DownloadFailHandler>.Instance.QueueFailDownloading((int) d.Id);
                        }
                    }

                    queued = true;

                    NotifyDownloadChanged(null, DownloadOperation.Add);
                    // Picking runs only below the limit; otherwise the new row waits until a slot
                    // frees up.
                    if (_currentDownloadingArray.Count < AppSetting.Instance.MaxDownloadCount)
                    {
                        DownloadNext();
                    }
                }
            }

            return queued;
        }

        /// <summary>
        /// Changes Priority only on the in-memory copy of a running row. Nothing is written to the
        /// database, and ids that are not running are ignored. ToggleStatus reads this value when
        /// it chooses which running row to stop.
        /// </summary>
        public void UpdatePriority(int downloadingId, int priority)
        {
            lock (_dataLock)
            {
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        Downloading downloading = _currentDownloadingArray[i];
                        if (downloading.Id == downloadingId)
                        {
                            downloading.Priority = priority;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cycles a row's status as a queued action. Downloading goes to Stopped, Failed or Stopped
        /// goes to Pending, and Pending goes to Downloading and starts at once. Any other status is
        /// saved and notified unchanged. The running copy is used ahead of a fresh database read,
        /// so in-memory values such as Priority carry into the save.
        /// </summary>
        public void ToggleStatus(int downloadingId)
        {
            _workQueue.DispatchAction(() =>
            {
                Downloading curDix = null;
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        Downloading temp = _currentDownloadingArray[i];
                        if (temp.Id == downloadingId)
                        {
                            curDix = temp;
                            break;
                        }
                    }
                }

                if (curDix == null)
                {
                    curDix = Downloading.DatabaseOperation.GetDownloading(downloadingId);
                }

                if (curDix != null)
                {
                    if (curDix.Status == DownloadStatus.Downloading)
                    {
                        curDix.Status = DownloadStatus.Stopped;
                    }
                    else if (curDix.Status == DownloadStatus.Failed || curDix.Status == DownloadStatus.Stopped)
                    {
                        curDix.Status = DownloadStatus.Pending;
                    }
                    else if (curDix.Status == DownloadStatus.Pending)
                    {
                        // At the limit, one running row is stopped to make room. The scan keeps
                        // the row with the largest Priority, and on a tie the one with the larger
                        // Id. For rows (Id 5, Priority 0), (Id 3, Priority 2) and (Id 7, Priority
                        // 2) it picks Id 7. That row is put back to Pending in the database.
                        if (_currentDownloadingArray != null && _currentDownloadingArray.Count >= AppSetting.Instance.MaxDownloadCount)
                        {
                            Downloading curMinItem = null;
                            foreach (Downloading item in _currentDownloadingArray)
                            {
                                if (curMinItem == null || item.Priority > curMinItem.Priority	||
                                    item.Priority == curMinItem.Priority && item.Id > curMinItem.Id
                                    )
                                {
                                    curMinItem = item;
                                }
                            }

                            if (curMinItem != null)
                            {
                                curMinItem.Status = DownloadStatus.Pending;
                                Downloading.DatabaseOperation.Update(curMinItem);
                                NotifyDownloadChanged(curMinItem, DownloadOperation.Update);

                                int? downloadId = curMinItem.Id;
                                // Only a row with a catcher id is taken out of the running set; a
                                // row without one stays in the list.
                                if (_currentCatcher.ContainsKey(downloadId))
                                {
                                    int catcherId = _currentCatcher[downloadId];
                                    StopCatcherDownloading(catcherId);
                                    //cancel downloading
                                    _currentCatcher.Remove(downloadId);
                                    _currentState.Remove(downloadId);
                                    _currentDownloadingArray.Remove(curMinItem);
                                }
                            }
                        }
                        curDix.Status = DownloadStatus.Downloading;
                    }

                    Downloading.DatabaseOperation.Update(curDix);
                    NotifyDownloadChanged(curDix, DownloadOperation.Update);
          
                    // The new status is saved and notified before the native transfer is stopped
                    // or started.
                    if (curDix.Status == DownloadStatus.Stopped)
                    {
                        int? downloadId = curDix.Id;
                        if (_currentCatcher.ContainsKey(downloadId))
                        {
                            int catcherId = _currentCatcher[downloadId];
                            StopCatcherDownloading(catcherId);
                            //cancel downloading
                            _currentCatcher.Remove(downloadId);
                            _currentState.Remove(downloadId);
                            _currentDownloadingArray.Remove(curDix);
                            curDix = null;
                        }
                    }
                    else if (curDix.Status == DownloadStatus.Downloading)
                    {
                        int catchId = -2;
                        catchId = StartCatcherDownloading(curDix.VideoUrl, Downloading.GetM3u8Folder(curDix.Id), curDix.ReferrerUrl);

                        // Here only a non-negative id counts as started, unlike the pick loop in
                        // DownloadNextThread, which fails only on -1.
                        if (catchId > -1)
                        {
                            _currentDownloadingArray.Add(curDix);
                            _currentCatcher.Add(curDix.Id, catchId);
                        }
                        else
                        {
                            // A failed start is recorded as Failed with FailedCount one higher,
                            // and the row does not enter the running set.
                            curDix.Status = DownloadStatus.Failed;
curDix.FailedCount++;
                            Downloading.DatabaseOperation.Update(curDix);
                            NotifyDownloadChanged(curDix, DownloadOperation.Update);
                        }
                    }

                    // Fills any slots that are still free, including one freed by stopping a row.
                    if (_currentDownloadingArray.Count < AppSetting.Instance.MaxDownloadCount)
                    {
                        DownloadNext();
                    }
                }
            }, null, null);
        }

        /// <summary>
        /// Starts more transfers. It does nothing when Paused or offline, calls StopAll when
        /// HaveFreeSpace is false, and otherwise queues DownloadNextThread. Almost every path that
        /// frees a slot calls it, including actions already running on _workQueue.
        /// </summary>
        public void DownloadNext()
        {
            if (Paused || !Reachability.IsNetworkConnect())
            {
                return;
            }

            if (HaveFreeSpace())
            {
                _workQueue.DispatchAction(DownloadNextThread, null, null);
            }
            else
            {
                // Low space stops every running transfer and calls the database StopAll through
                // StopAll.
                StopAll();
                return;
            }
        }

        /// <summary>
        /// Fills free slots up to MaxDownloadCount in three steps. First, a resume pass restarts
        /// rows already marked Downloading. Second, rows at FAILEDCOUNTTOREPARSER failures are
        /// handed to DownloadFailHandler. Third, rows from GetNextDownloading are started until the
        /// limit is reached or none is left. It takes no lock itself.
        /// </summary>
        public void DownloadNextThread()
        {
            
            FirstRun = false;
            int catcherId = -2;

            // The three collections are rebuilt if they are null.
            if (_currentDownloadingArray == null)
            {
                _currentDownloadingArray = new List<Downloading>();
            }

            if (_currentCatcher == null)
            {
                _currentCatcher=new Dictionary<int?, int>();
            }

            if (_currentState == null)
            {
                _currentState=new Dictionary<int?, Dictionary<string, int>>();
            }

            // Rows marked Downloading in the database but not running, for example after
            // PauseCurrent, are restarted here. Once the limit is reached, the rest are set back
            // to Pending. In this pass any id below 0 counts as a failed start.
            if (!_isDownloading)
            {
                _isDownloading = true;
                List<Downloading> downloadings = Downloading.DatabaseOperation.GetDownloading(DownloadStatus.Downloading);
                if (downloadings != null && downloadings.Count > 0)
                {
                    for (int i = 0; i < downloadings.Count; i++)
                    {
                        Downloading downloading = downloadings[i];
                        bool hasCatch = false;
                        foreach (Downloading working in _currentDownloadingArray)
                        {
                            if (working.Id == downloading.Id)
                            {
                                hasCatch = true;
                                break;
                            }
                        }

                        if (!hasCatch)
                        {
                            if (_currentDownloadingArray.Count >= AppSetting.Instance.MaxDownloadCount)
                            {
                                    downloading.Status = DownloadStatus.Pending;
                                    Downloading.DatabaseOperation.Update(downloading);
                                    NotifyDownloadChanged(downloading, DownloadOperation.Update);
                            }
                            else
                            {
                                catcherId = StartCatcherDownloading(downloading.VideoUrl, Downloading.GetM3u8Folder(downloading.Id), downloading.ReferrerUrl);
                                if (catcherId > -1)
                                {
                                    _currentDownloadingArray.Add(downloading);
                                    _currentCatcher.Add(downloading.Id, catcherId);
                                }
                                else
                                {
                                    downloading.Status = DownloadStatus.Failed;
                                    downloading.FailedCount++;
                                    Downloading.DatabaseOperation.Update(downloading);
                                    NotifyDownloadChanged(downloading, DownloadOperation.Update);
                                }
                            }
                        }
                    }
                }
            }

            // Runs on every pass, not only the first. Rows reach this count through failed starts
            // here and in ToggleStatus, and through failure reports polled in CheckStatus.
            var fails = Downloading.DatabaseOperation.GetDownloadingByFailedCount(FAILEDCOUNTTOREPARSER);
            foreach (var f in fails)
            {
                f.FailedCount = FAILEDCOUNTNEVERREACH;
                Downloading.DatabaseOperation.Update(f);
                Singleton<DownloadFailHandler>.Instance.QueueFailDownloading((int)f.Id);
            }

            // Example: with a limit of 3 and one row running, at most two rows are started. Each
            // started row is saved as Downloading before the next GetNextDownloading call.
            while (_currentDownloadingArray.Count < AppSetting.Instance.MaxDownloadCount)
            {
                Downloading downloading = Downloading.DatabaseOperation.GetNextDownloading();
                if (downloading == null)
                {
                    break;
                }

                catcherId = StartCatcherDownloading(downloading.VideoUrl, Downloading.GetM3u8Folder(downloading.Id), downloading.ReferrerUrl);
                // Only -1 counts as a failure here. Any other value, including -2, is treated as a
                // started transfer. A failure ends this pass and queues the next, which hands a
                // row at its third failure to the re-parse above before picking again.
                if (catcherId == -1)
                {
                    downloading.Status = DownloadStatus.Failed;
                    downloading.FailedCount++;
                    Downloading.DatabaseOperation.Update(downloading);
                    NotifyDownloadChanged(downloading, DownloadOperation.Update);
                    DownloadNext();
                    break;
                }
                else
                {
                    downloading.Status = DownloadStatus.Downloading;
                    // FullName is filled once, from the row Id, the first time the row starts.
                    if (string.IsNullOrEmpty(downloading.FullName))
                    {
                        downloading.FullName = Downloading.GetFullName((int) downloading.Id);
                    }
                    Downloading.DatabaseOperation.Update(downloading);

                    _currentDownloadingArray.Add(downloading);
                    _currentCatcher.Add(downloading.Id, catcherId);
                    NotifyDownloadChanged(downloading, DownloadOperation.Update);
                }
            }
        }

        /// <summary>
        /// Requires IsRealNetworkConnect, a separate check from the IsNetworkConnect used by
        /// DownloadNext; when it fails, nothing changes. The database StartAll runs before the
        /// Reset notification and the pick.
        /// </summary>
        public void StartAll()
        {
            lock (_dataLock)
            {
                if (!Reachability.IsRealNetworkConnect())
                {
                    return;
                }

                Downloading.DatabaseOperation.StartAll();
                NotifyDownloadChanged(null, DownloadOperation.Reset);
                DownloadNext();
            }
        }

        /// <summary>
        /// Stops and forgets every running transfer, closes the native downloader, calls the
        /// database StopAll and posts a Reset notification. Unlike PauseCurrent, it leaves
        /// _isDownloading unchanged.
        /// </summary>
        public void StopAll()
        {
            lock (_dataLock)
            {
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        Downloading downloading = _currentDownloadingArray[i];
                        var downloadId = downloading.Id;
                        if (_currentCatcher.ContainsKey(downloadId))
                        {
                            int catcherId = _currentCatcher[downloadId];
                            StopCatcherDownloading(catcherId);
                        }
                    }

                    // The native downloader is closed only when the running set was non-empty;
                    // with nothing running it stays open.
                    _currentDownloadingArray.Clear();
                    _currentCatcher.Clear();
                    _currentState.Clear();

                    // CloseCatcher also sets CacheManager to null. StartCatcherDownloading creates
                    // a new one.
                    CloseCatcher();
                }
                Downloading.DatabaseOperation.StopAll();
                NotifyDownloadChanged(null, DownloadOperation.Reset);
            }
        }

        /// <summary>
        /// Stops running transfers and clears the in-memory sets, but leaves database statuses as
        /// they are, so the rows stay marked Downloading. Clearing _isDownloading lets the next
        /// DownloadNextThread pass restart them. Every network change calls this method.
        /// </summary>
        public void PauseCurrent()
        {
            lock (_dataLock)
            {
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        Downloading downloading = _currentDownloadingArray[i];
                        var downloadId = downloading.Id;
                        if (_currentCatcher.ContainsKey(downloadId))
                        {
                            int catcherId = _currentCatcher[downloadId];
                            StopCatcherDownloading(catcherId);
                        }
                    }
                    // The Reset notification is built before the sets are cleared, but NotifyMain
                    // posts it through the dispatcher, so listeners run later.
                    NotifyDownloadChanged(null, DownloadOperation.Reset);

                    _currentDownloadingArray.Clear();
                    _currentCatcher.Clear();
                    _currentState.Clear();

                    CloseCatcher();
                }
                _isDownloading = false;
            }
        }

        /// <summary>
        /// Called on the work queue after a stall. It stops the transfer and drops it from the
        /// running set, then lets DownloadNext start it again, because the row is still marked
        /// Downloading.
        /// </summary>
        public void Reset(int? downloadingId)
        {
            var downloadId = downloadingId;
            if (_currentCatcher.ContainsKey(downloadId))
            {
                int catcherId = _currentCatcher[downloadId];
                
                StopCatcherDownloading(catcherId);
                _currentCatcher.Remove(downloadId);
            }

            if (_currentState.ContainsKey(downloadId))
            {
                _currentState.Remove(downloadId);
            }

            // The Remove inside foreach is followed at once by break, so the enumerator is never
            // advanced after the list changes.
            foreach (Downloading temp in _currentDownloadingArray)
            {
                if (temp.Id == downloadingId)
                {
                    _currentDownloadingArray.Remove(temp);
                    break;
                }
            }

            // Clearing the flag lets the next pass restart this row, which is still marked
            // Downloading in the database, together with any other row in that state.
            _isDownloading = false;
            DownloadNext();
        }

        /// <summary>
        /// Returns true when any row is marked Downloading, or when GetNextDownloading has a row to
        /// offer. It reads only the database and takes no lock.
        /// </summary>
        public bool HasDownloading()
        {
            bool found = false;
            List<Downloading> downloadings = Downloading.DatabaseOperation.GetDownloading(DownloadStatus.Downloading);
            if (downloadings != null && downloadings.Count > 0)
            {
                found = true;
            }
            else
            {
                Downloading downloading = Downloading.DatabaseOperation.GetNextDownloading();
                if (downloading != null)
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Restarts a download from nothing as a queued action. The m3u8 folder is deleted, and
        /// progress, size, priority, play time, play position and failure count are set to zero.
        /// </summary>
        public void Redownload(int downloadingId)
        {
            _workQueue.DispatchAction(() =>
            {
                Downloading downloading = null;
                bool inUse = false;
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        downloading = _currentDownloadingArray[i];
                        if (downloading.Id == downloadingId)
                        {
                            break;
                        }
                    }

                    if (downloading != null && downloading.Id == downloadingId)
                    {
                        inUse = true;
                    }
                }

                // A running row restarts in place: it keeps its running-list entry and gets a new
                // catcher id. If the new start fails, the row stays marked Downloading, and the
                // catcher map keeps the id of the stopped transfer.
                if (inUse)
                {
                    int catcherId;
                    var downloadId = downloading.Id;
                    if (_currentCatcher.ContainsKey(downloadId))
                    {
                        catcherId = _currentCatcher[downloadId];
                        StopCatcherDownloading(catcherId);
                    }
                    //if temp download exists, remove it
                    var tempdownloadfolder = Downloading.GetM3u8Folder(downloadingId);
                    if (FileManager.isFolderExists(tempdownloadfolder))
                    {
                        //delete it
                        FileManager.deleteFolder(tempdownloadfolder);
                    }

                    downloading.Status = DownloadStatus.Downloading;
                    downloading.Progress = 0;
                    downloading.FileSize = 0;
                    downloading.Priority = 0;
                    downloading.PlayTime = 0;
                    downloading.PlayPosition = 0;
                    downloading.FailedCount = 0;

                    Downloading.DatabaseOperation.Update(downloading);

                    catcherId = StartCatcherDownloading(downloading.VideoUrl, Downloading.GetM3u8Folder(downloadingId),downloading.ReferrerUrl);
                    if (catcherId > -1)
                    {
                        if (_currentCatcher.ContainsKey(downloading.Id))
                        {
                            _currentCatcher.Remove(downloading.Id);
                        }
                        _currentCatcher.Add(downloading.Id, catcherId);
                    }
                    // Dropping the tracking entry makes CheckStatus start its save timer and stall
                    // count afresh for the new transfer.
                    if (_currentState.ContainsKey(downloading.Id))
                    {
                        _currentState.Remove(downloading.Id);
                    }
                }
                else
                {
                    // The record may be gone if the item was cancelled or deleted in the meantime.
                    downloading = Downloading.DatabaseOperation.GetDownloading(downloadingId);
                    if (downloading == null)
                    {
                        return;
                    }
                    var tempdownloadfolder = Downloading.GetM3u8Folder(downloadingId);
                    if (FileManager.isFolderExists(tempdownloadfolder))
                    {
                        //delete it
                        FileManager.deleteFolder(tempdownloadfolder);
                    }
                    // A row that is not running goes back to Pending and waits for DownloadNext to
                    // pick it.
                    downloading.Status = DownloadStatus.Pending;
                    downloading.Progress = 0;
                    downloading.FileSize = 0;
                    downloading.Priority = 0;
                    downloading.PlayTime = 0;
                    downloading.PlayPosition = 0;
                    downloading.FailedCount = 0;
                    Downloading.DatabaseOperation.Update(downloading);
                    NotifyStatusChanged(downloading);
                    DownloadNext();
                }
            }, null, null);
        }

        /// <summary>
        /// Stops and clears the running set only when the native downloader is open. CacheManager
        /// is set to null in every case, so StopCatcherDownloading does nothing until
        /// StartCatcherDownloading creates a new downloader.
        /// </summary>
        public void CloseCatcher()
        {
            if (CacheManager != null && CacheManager.IsOpen())
            {
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        Downloading downloading = _currentDownloadingArray[i];
                        if (_currentCatcher.ContainsKey(downloading.Id))
                        {
                            int catcherId = _currentCatcher[downloading.Id];
                            StopCatcherDownloading(catcherId);
                        }
                    }

                    _currentDownloadingArray.Clear();
                    _currentCatcher.Clear();
                    _currentState.Clear();
                }
                CacheManager.Close();
            }

            CacheManager = null;
        }

        /// <summary>
        /// Returns the native transfer id, or -1 when url or folder is empty, the network is down,
        /// or the downloader cannot be opened. Otherwise the result is whatever
        /// NativeDownloader.StartDownloading returns. Callers differ on which values count as
        /// started.
        /// </summary>
        public int StartCatcherDownloading(string url, string folder, string referrer)
        {
            int ret = -1;
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(folder))
            {
                Log.Instance.WriteLog("-- cannot start native downloading for url or folder is null");
                return ret;
            }

            if (Reachability.IsNetworkConnect())
            {
                if (CacheManager == null)
                {
                    CacheManager=new NativeDownloader();
                }

                if (!CacheManager.IsOpen())
                {
                    CacheManager.Open();
                }

                if (CacheManager.IsOpen())
                {
                    // The headers are sent as one string, each line ending in CRLF: a Referer
                    // line, an optional Cookie line, then the User-Agent line.
                    StringBuilder headers = new StringBuilder();
                    // Cookies are looked up, by the video URL's host, only when a referrer is
                    // given.
                    if (referrer != null && referrer.Length > 0)
                    {
                        headers.AppendFormat("Referer: {0}\r\n",referrer);
                        try
                        {
                            // A URL that Uri cannot parse throws here. The error is swallowed and
                            // the transfer starts without a cookie.
                            var uri = new Uri(url);
                            string cookie = CookieStore.Get(uri.Host);
                            if (!string.IsNullOrEmpty(cookie))
                            {
                                headers.AppendFormat("Cookie: {0}\r\n",cookie);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The User-Agent line is fixed and is added with or without a referrer.
                    headers.AppendFormat("User-Agent: Mozilla/5.0 (compatible; MSIE 10.0; Windows Phone 8.0; Trident/6.0; IEMobile/10.0; ARM; Touch; NOKIA; Lumia 920)\r\n");

                    ret = CacheManager.StartDownloading(url, folder, headers.ToString());
                }
            }
            else
            {
                Log.Instance.WriteLog("-- cannot start native downloading for network cannot access.");
            }

            return ret;
        }

        /// <summary>
        /// Does nothing when the downloader is null or closed, as it is after CloseCatcher. The id
        /// is passed through unchecked, including the -2 that CheckStatus uses for a row with no
        /// catcher id.
        /// </summary>
        public void StopCatcherDownloading(int catcherId)
        {
            if (CacheManager != null && CacheManager.IsOpen())
            {
                CacheManager.StopDownloading(catcherId);
            }
        }

        /// <summary>
        /// Applies a new concurrency limit. Below it, DownloadNext is called, and it fills up to
        /// AppSetting.Instance.MaxDownloadCount, not up to count. Above it, rows are stopped from
        /// the end of the running list until count remain, set to Pending and saved. For example, 5
        /// running with count 2 stops the rows at indices 4, 3 and 2. No notification is posted for
        /// the stopped rows.
        /// </summary>
        public void ChangeDownloadCount(int count)
        {
            lock (_dataLock)
            {
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count < count)
                {
                    DownloadNext();
                }
                else if (_currentDownloadingArray.Count > count)
                {
                    for (int i = _currentDownloadingArray.Count - 1; i >= count; i--)
                    {
                        Downloading downloading = _currentDownloadingArray[i];

                        var downloadId = downloading.Id;
                        if (_currentCatcher.ContainsKey(downloadId))
                        {
                            int catcherId = _currentCatcher[downloadId];
                            StopCatcherDownloading(catcherId);
                            _currentCatcher.Remove(downloadId);
                        }
                        if (_currentState.ContainsKey(downloadId))
                        {
                            _currentState.Remove(downloadId);
                        }
                        downloading.Status = DownloadStatus.Pending;
                        Downloading.DatabaseOperation.Update(downloading);
                        _currentDownloadingArray.Remove(downloading);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every CHECKINTERVAL ms through _workQueue, which serialises it with the other
        /// queued actions. It also takes _dataLock.
        /// </summary>
        public void CheckStatus()
        {
            // The lock covers the whole if statement below, so the entire polling loop runs under
            // _dataLock.
            lock (_dataLock)
            if (CacheManager != null && CacheManager.IsOpen())
            {
                if (_currentDownloadingArray != null && _currentDownloadingArray.Count > 0)
                {
                    for (int i = 0; i < _currentDownloadingArray.Count; i++)
                    {
                        int state = -1;
                        int progress = 0, speed = 0;
                        UInt64 duration, fileSize;
                        duration = fileSize = 0;

                        Downloading downloading = _currentDownloadingArray[i];
                        if (downloading != null)
                        {
                            int? downloadId = downloading.Id;
                            // A row with no catcher id is polled with -2.
                            int catchId = -2;
                            if (_currentCatcher.ContainsKey(downloadId))
                            {
                                catchId = _currentCatcher[downloadId];
                                
                            }
                            Dictionary<string, int> stateDic = null;
                            if (_currentState.ContainsKey(downloadId))
                            {
                                stateDic = _currentState[downloadId];
                            }
                            // First poll of a row: lastSaveTime -1 marks that nothing has been
                            // saved yet.
                            if (stateDic == null)
                            {
                                stateDic = new Dictionary<string, int>();
                                stateDic.Add("lastSaveTime", -1);
                                stateDic.Add("lastSpeed", 0);
                                stateDic.Add("sameSpeedCount", 0);
                                _currentState.Add(downloadId, stateDic);
                            }
                            CacheManager.CheckState(catchId, out state, out speed, out progress, out duration, out fileSize);

                            DownloadStatus status = DownloadStatus.Downloading;
                            // Native state codes: 0 is Pending, 1 Downloaded, 2 Downloading and 3
                            // Failed. Any other code keeps the Downloading default.
                            switch (state)
                            {
                                case 0:
                                    {
                                        status = DownloadStatus.Pending;
                                    }
                                    break;
                                case 1:
                                    {
                                        status = DownloadStatus.Downloaded;
                                    }
                                    break;
                                case 2:
                                    {
                                        status = DownloadStatus.Downloading;
                                    }
                                    break;
                                case 3:
                                    {
                                        status = DownloadStatus.Failed;
                                    }
                                    break;
                            }

                            // A Pending report leaves the row untouched for this poll.
                            if (status != DownloadStatus.Pending)
                            {
                                if (status == DownloadStatus.Failed)
                                {
                                    // Example: a failure report at progress 99 is taken as success
                                    // and finishes the row just like state 1; at progress 98 it
                                    // counts as a failure.
                                    if (progress >= SUCCESSPROGRESS)
                                    {
                                        status = DownloadStatus.Downloaded;
                                    }
                                    else
                                    {
                                        // FailedCount carries over from earlier polls and failed
                                        // starts, so a row may reach MAXRETRYCOUNT on its first
                                        // reported failure here. Below the limit, the row stays
                                        // running. Either way, the row then goes through the
                                        // progress update below for this poll with status Failed.
                                        downloading.FailedCount++;

                                        if (downloading.FailedCount >= MAXRETRYCOUNT)
                                        {
                                            downloading.Status = DownloadStatus.Failed;
                                            Downloading.DatabaseOperation.Update(downloading);
                                            StopCatcherDownloading(catchId);

                                            if (_currentCatcher.ContainsKey(downloadId))
                                            {
                                                _currentCatcher.Remove(downloadId);
                                            }
                                            if (_currentState.ContainsKey(downloadId))
                                            {
                                                _currentState.Remove(downloadId);
                                            }
                                            _currentDownloadingArray.Remove(downloading);

                                            DownloadNext();
                                        }
                                    }
                                }

                                // Completion sets Progress to FAILEDRETRYMOD, which is 100; the
                                // row is saved only when its status changes. The row is then
                                // queued to MediaInfoParser and taken out of the running set.
                                if (status == DownloadStatus.Downloaded)
                                {
                                    downloading.Progress = FAILEDRETRYMOD;
                                    if (downloading.Status != status)
                                    {
                                        downloading.Status = status;
                                        Downloading.DatabaseOperation.Update(downloading);
                                        NotifyDownloadChanged(downloading, DownloadOperation.Update);
                                    }
                                    StopCatcherDownloading(catchId);
                                    Singleton<MediaInfoParser>.Instance.AddJob(new ParserJob(downloading));

                                    if (_currentCatcher.ContainsKey(downloadId))
                                    {
                                        _currentCatcher.Remove(downloadId);
                                    }

                                    if (_currentState.ContainsKey(downloadId))
                                    {
                                        _currentState.Remove(downloadId);
                                    }

                                    _currentDownloadingArray.Remove(downloading);
                                    DownloadNext();
                                }
                                else
                                {
                                    // The stored Duration is kept when the native side reports 0.
                                    downloading.Progress = progress;
                                    if (duration > 0)
                                    {
                                        downloading.Duration = duration;
                                    }
                                    downloading.FileSize = (long) fileSize;

                                    // Saves are throttled. The first poll only records the time;
                                    // later polls save when more than 2 seconds have passed.
                                    // Example: with lastSaveTime 1000, a time of 1002.4 saves and
                                    // stores 1002, while 1002.0 does not. Progress notifications
                                    // are posted on every poll regardless.
                                    int now = 0;
                                    //save
                                    now = stateDic["lastSaveTime"];
                                    if (now == -1)
                                    {
                                        DateTime currentTime = DateTime.Now;
                                        // Seconds since 1970 are taken from local time and stored
                                        // as an int.
                                        TimeSpan elapsedTime = currentTime.Subtract(new DateTime(1970, 1, 1));
                                        now = (int) elapsedTime.TotalSeconds;
                                        stateDic["lastSaveTime"] = now;
                                    }
                                    else
                                    {
                                        DateTime currentTime = DateTime.Now;
                                        TimeSpan elapsedTime = currentTime.Subtract(new DateTime(1970, 1, 1));
                                        var dd = elapsedTime.TotalSeconds;
                                        if (dd - now > 2)
                                        {
                                            now = (int) DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                                            stateDic["lastSaveTime"] = now;

                                            Downloading.DatabaseOperation.Update(downloading);
                                        }
                                    }
                                    // The notification carries the mapped status, which is Failed
                                    // for a row that reported a failure this poll.
                                    NotifyStatusChanged(downloading.Id.Value, status, speed, progress, duration, fileSize);

                                    //check same
                                    var lastSpeed = stateDic["lastSpeed"];
                                    var sameSpeedCount = stateDic["sameSpeedCount"];
                                    // Speed and progress are compared as a sum, not as a pair.
                                    // Speed 10 with progress 30 followed by speed 0 with progress
                                    // 40 both give 40, so they count as unchanged.
                                    if (lastSpeed == speed + progress)
                                    {
                                        sameSpeedCount++;
                                        stateDic["sameSpeedCount"] = sameSpeedCount;
                                    }
                                    else
                                    {
                                        sameSpeedCount = 0;
                                        stateDic["sameSpeedCount"] = sameSpeedCount;
                                    }
                                    // The 121st consecutive match counts as a stall. The counter
                                    // is zeroed, so another restart needs 121 more matches.
                                    if (sameSpeedCount > MAXSAMESPEEDCOUNT)
                                    {
                                        stateDic["sameSpeedCount"] = 0;
                                        
                                        // The restart waits FAILEDRETRYMOD (100) ms on a pool
                                        // thread, then runs Reset on the work queue under
                                        // _dataLock. Reset changes the same collections this
                                        // loop is walking.
                                        Action backAction = () =>
                                        {
                                            Thread.Sleep(FAILEDRETRYMOD);
                                            _workQueue.DispatchAction(() =>
                                            {
                                                lock (_dataLock)
                                                {
                                                    Reset(downloading.Id);
                                                }
                                            }, null, null);
                                        };
                                        // The lambda captures the loop's current row, and Reset
                                        // receives its Id when it runs.
                                        Task.Run(backAction);
                                    }
                                    
                                    // The sum is stored for the next poll's comparison.
                                    lastSpeed = speed + progress;
                                    stateDic["lastSpeed"] = lastSpeed;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares free space with AppSetting.Instance.MinCacheStoreSize for the chosen store.
        /// Space_2M needs more than 200 * 1024 * 1024 = 209,715,200 bytes, Space_5M more than
        /// 524,288,000, Space_1G more than 1,073,741,824 and Space_2G more than 2,147,483,648. A
        /// false result makes DownloadNext call StopAll.
        /// </summary>
        public bool HaveFreeSpace()
        {
            if (AppSetting.Instance.CacheDirectoryLocation == DownloadStoreType.IsolatedStorage)
            {
                long availableSpace;
                using (var isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    availableSpace = isoFile.AvailableFreeSpace;
                }

                // For isolated storage, any size setting other than these four falls through to
                // the final false.
                if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_2M)
                {
                    return availableSpace > 200 * 1024 * 1024;
                }
                else if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_5M)
                {
                    return availableSpace > 500 * 1024 * 1024;
                }
                else if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_1G)
                {
                    return availableSpace > 1024 * 1024 * 1024;
                }
                else if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_2G)
                {
                    return availableSpace > (long)(2147483648);
                }
            }
            else if (AppSetting.Instance.CacheDirectoryLocation == DownloadStoreType.ExternalStorage)
            {
                // The async device query is waited on through Result, which blocks the caller.
                // Only the first device returned is checked.
                var t = ExternalStorage.GetExternalStorageDevicesAsync();
                var device = t.Result.FirstOrDefault();
                if (device != null)
                {
                    var availableSpace = FileSystem.NativeFileSystem.GetDiskInfo(device.RootFolder.Path).FreeBytesAvailable;
                    if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_2M)
                    {
                        return availableSpace > 200 * 1024 * 1024;
                    }
                    else if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_5M)
                    {
                        return availableSpace > 500 * 1024 * 1024;
                    }
                    else if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_1G)
                    {
                        return availableSpace > 1024 * 1024 * 1024;
                    }
                    else if (AppSetting.Instance.MinCacheStoreSize == AvailableMinSpaceType.Space_2G)
                    {
                        return availableSpace > (ulong)2147483648;
                    }
                }
                // For external storage, no device, or a size setting outside the four handled
                // values, counts as enough space.
                return true;
            }

            // Reached for isolated storage with an unhandled size setting, and for any other store
            // location.
            return false;
        }

        /// <summary>
        /// Posts through Dispatcher.BeginInvoke, so NotificationCenter listeners run asynchronously
        /// on the UI thread, whichever thread made the change.
        /// </summary>
        private void NotifyMain(DownloadNotification notification)
        {
            Deployment.Current.Dispatcher.BeginInvoke(
                () => NotificationCenter.Default.PostNotification(notification)
                );
        }

        /// <summary>
        /// Posts notify_downloading_changed. Target is set only for a row that has an Id, so a null
        /// or unsaved row gives a notification that carries just the operation.
        /// </summary>
        private void NotifyDownloadChanged(Downloading downloading, DownloadOperation opt)
        {
            DownloadNotification notify = new DownloadNotification
            {
                Name = ("notify_downloading_changed"),
                Sender = this,
                Operation = opt
            };
            
            if (downloading != null)
            {
                if (downloading.Id.HasValue)
                {
                    notify.Target = downloading;
                }
            }

            NotifyMain(notify);
        }

        /// <summary>
        /// Cancel and BatchCancel call this after deleting the row, so the notification names it
        /// only by TargetId.
        /// </summary>
        private void NotifyDownloadChangedById(int downloadId, DownloadOperation opt)
        {
            DownloadNotification notify = new DownloadNotification
            {
                Name = ("notify_downloading_changed"),
                Sender = this,
                Operation = opt,
                TargetId = downloadId
            };

            NotifyMain(notify);
        }

        /// <summary>
        /// Posts notify_downloadingstatus_changed with the live values from a CheckState poll.
        /// </summary>
        private void NotifyStatusChanged(int downloadingId, DownloadStatus state, int speed, int progress, ulong duration, ulong fileSize)
        {
            DownloadNotification notify = new DownloadNotification
            {
                Name = ("notify_downloadingstatus_changed"),
                Sender = this,
                Operation = DownloadOperation.UpdateProgress,
                Progress = new DownloadProgress
                {
                    Id = downloadingId,
                    State = state,
                    Speed = speed,
                    Progress = progress,
                    Duration = duration,
                    FileSize = fileSize
                }
            };

            NotifyMain(notify);
        }

        /// <summary>
        /// Posts the same notification built from the row's stored fields, with Duration and
        /// FileSize cast to ulong. Rows without an Id are skipped.
        /// </summary>
        private void NotifyStatusChanged(Downloading download)
        {
            if (download.Id != null)
            {
                DownloadNotification notify = new DownloadNotification
                {
                    Name = ("notify_downloadingstatus_changed"),
                    Sender = this,
                    Operation = DownloadOperation.UpdateProgress,
                    Progress = new DownloadProgress
                    {
                        Id = (int) download.Id,
                        State = download.Status,
                        Speed = download.Speed,
                        Progress = download.Progress,
                        Duration = (ulong) download.Duration,
                        FileSize = (ulong) download.FileSize
                    }
                };

                NotifyMain(notify);
            }
        }

        private void GenerationFailedDownload()
        {
        }
    }
}
