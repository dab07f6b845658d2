/*
 * Backs the transfer page for uploads that pass through a web server shared by all instances
 * through a static, lazily created field. Start subscribes to the server's status events and
 * resets it, and Stop unsubscribes and stops it. Each status event is moved onto the UI thread,
 * where it updates CurrentStatus, writes a log row, and starts or stops a one-second timer that
 * announces Speed again. Two visibility properties are computed from the server state and the
 * current status, and progress stays visible once it has been shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Elravex.HttpServer;
using Elravex.LanreLin.transfer;
using Elravex.Utils;

namespace Elravex.LanreLin.ViewModels
{
    public class TransferViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This works as a latch: once it is set to Visible, nothing in this class sets it back.
        /// </summary>
        private Visibility _progressInfoVisibility = Visibility.Collapsed;

        public TransferStatus CurrentStatus
        {
            get { return _currentStatus; }
            set 
            {
                // Repeated status events with the same value, such as successive TRS_INPROGRESS
                // events, raise no notifications. Both visibility properties depend on the status,
                // so they are announced again with it.
                if (_currentStatus != value)
                {
                    _currentStatus = value;
                    this.NotifyPropertyChanged("CurrentStatus");
                    this.NotifyPropertyChanged("WifiOnImageVisibility");
                    this.NotifyPropertyChanged("ProgressInfoVisibility");
                }
            }
        }

        public Visibility WifiOnImageVisibility
        {
            get
            {
                // Once the progress info has been shown, the Wi-Fi image stays hidden.
                if (_progressInfoVisibility == Visibility.Visible)
                {
                    return Visibility.Collapsed;
                }
                else if (WebServer.ServerStatus >= WebServerStatus.Started)
                {
                    // The >= test relies on enum order, so Started and any later value count as
                    // running. While a transfer is beginning or in progress, the image gives way
                    // to the progress info.
                    if (CurrentStatus == TransferStatus.TRS_INPROGRESS || CurrentStatus == TransferStatus.TRS_BEGIN)
                    {
                        return Visibility.Collapsed;
                    }
                    else
                    {
                        return Visibility.Visible;
                    }
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Visibility ProgressInfoVisibility
        {
            get
            {
                if (_progressInfoVisibility == Visibility.Visible)
                {
                    return _progressInfoVisibility;
                }
                else if (WebServer.ServerStatus >= WebServerStatus.Started)
                {
                    if (CurrentStatus == TransferStatus.TRS_INPROGRESS || CurrentStatus == TransferStatus.TRS_BEGIN)
                    {
                        // The latch is set only inside this getter, so it takes effect when a
                        // binding reads the property after a notification.
                        _progressInfoVisibility = Visibility.Visible;
                    }
                }
                return _progressInfoVisibility;
            }
        }

        public ObservableCollection<TransferItemViewModel> TransferLog { get; private set; }

        public ElravexWebServer WebServer
        {
            get
            {
                // The field is static, so all instances share the server that is created on first
                // access.
                if (_mWebServer == null)
                {
                    _mWebServer = new ElravexWebServer();
                }
                return _mWebServer;
            }
        }

        public static void ClearElravexWebServer()
        {
            if (_mWebServer != null)
            {
                // After clearing, the next WebServer access creates a new server. Handlers
                // attached to the old server are not moved to the new one.
                _mWebServer.stopServer();
                _mWebServer = null;
            }
        }

        public void Start()
        {
            CurrentStatus = TransferStatus.TRS_NOT_START;
            WebServer.TransferStatusChanged += OnTransferStatusChanged;
            WebServer.reset();
        }

        public void Stop()
        {
            // The shared server instance is kept after stopping, so a later Start uses the same
            // server again.
            WebServer.TransferStatusChanged -= OnTransferStatusChanged;
            WebServer.stopServer();
        }

        public void OnTransferStatusChanged(TransferEventArgs args)
        {
            // The calling thread is blocked until the UI thread has applied the event, so events
            // are handled one at a time and in order. For this reason it must not be called on the
            // UI thread, which would end up waiting for a callback queued behind itself.
            EventWaitHandle wait = new AutoResetEvent(false);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.CurrentStatus = args.status;
                if (args.status == TransferStatus.TRS_BEGIN)
                {
                    Log(args.FileName, TransferStatus.TRS_BEGIN);
                    speedTestBegin();
                }
                else if (args.status == TransferStatus.TRS_SUCCESS)
                {
                    Log(args.FileName, TransferStatus.TRS_SUCCESS);
                    speedTestEnd();
                }
                else if (args.status == TransferStatus.TRS_FAILED)
                {
                    Log(args.FileName, TransferStatus.TRS_FAILED);
                    speedTestEnd();
                }
                else if (args.status == TransferStatus.TRS_CANCEL)
                {
                    Log(args.FileName, TransferStatus.TRS_CANCEL);
                    speedTestEnd();
                }
                else if (args.status == TransferStatus.TRS_INPROGRESS)
                {
                    // In-progress events only update the status and pass on the byte count. They
                    // write no log row.
                    setTransferBytes(args.TransferSize);

                }
                wait.Set();
            });

            wait.WaitOne();
        }

        public TransferViewModel()
        {
            this.TransferLog = new ObservableCollection<TransferItemViewModel>();
            this.CurrentStatus = TransferStatus.TRS_NOT_START;
        }

        public void Log(string str, TransferStatus status)
        {
            // The lookup is outside the try block, so a status missing from StatusDic throws to
            // the caller. All six statuses used here have entries.
            string statusStr = StatusDic[status];
            try
            {
                // A row with the same file name is removed and a new one is put at the top, so
                // each file shows once and the newest is first. A row with a null FileName makes
                // Equals throw inside the try, and the exception is logged.
                var item = TransferLog.FirstOrDefault(l => l.FileName.Equals(str));
                if (item != null)
                {
                    this.TransferLog.Remove(item);
                }
                this.TransferLog.Insert(0, new TransferItemViewModel()
                {
                    FileName = str,
                    State = statusStr,
                });
            }
            catch (Exception e)
            {
                Singleton<Log>.Instance.WriteLog("-- transfer add log exception: {0}", e);
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        string _speed;
        public string Speed
        {
            get { return _speed; }
            // Setting Speed raises no notification itself. The timer tick announces it every
            // second.
            private set { _speed = value; }
        }

        private DateTime _startTime;
        private DispatcherTimer _notifyTimer;
        private void speedTestBegin()
        {
            _startTime = DateTime.Now;
            this.Speed = string.Empty;
            // The timer is created and its handler attached only once, then reused for every
            // transfer.
            if (_notifyTimer == null)
            {
                _notifyTimer = new DispatcherTimer();
                _notifyTimer.Interval = TimeSpan.FromSeconds(1);
                _notifyTimer.Tick += _notifyTimer_Tick;
            }
            _notifyTimer.Start();
        }

        void _notifyTimer_Tick(object sender, EventArgs e)
        {
            // 定时刷新一下速度显示
            NotifyPropertyChanged("Speed");
        }

        private void speedTestEnd()
        {
            // This runs on success, failure and cancel: the speed text is cleared and the timer is
            // stopped.
            this.Speed = string.Empty;
            if (_notifyTimer != null)
            {
                _notifyTimer.Stop();
            }
        }

        private void setTransferBytes(UInt32 bytes)
        {

        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private static ElravexWebServer _mWebServer = null;
        private static readonly Dictionary<TransferStatus, string> StatusDic;
        private TransferStatus _currentStatus;

        static TransferViewModel()
        {
            var dic = new Dictionary<TransferStatus, string>();
            // TRS_BEGIN and TRS_INPROGRESS share the uploading text, and TRS_NOT_START maps to an
            // empty string so that Log finds an entry for every status it receives.
            dic.Add(TransferStatus.TRS_BEGIN, Resources.AppResources.TransferUploading);
            dic.Add(TransferStatus.TRS_INPROGRESS, Resources.AppResources.TransferUploading);
            dic.Add(TransferStatus.TRS_CANCEL, Resources.AppResources.TransferUploadCancel);
            dic.Add(TransferStatus.TRS_FAILED, Resources.AppResources.TransferUploadFailed);
            dic.Add(TransferStatus.TRS_SUCCESS, Resources.AppResources.TransferUploadDone);
            dic.Add(TransferStatus.TRS_NOT_START, string.Empty);
            StatusDic = dic;
        }
    }
}
