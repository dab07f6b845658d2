/*
 * Runs one app-wide countdown toward HitTime on a thread-pool timer, raising CountingDown on each
 * tick until that time passes and then raising Hit once. The target time comes either from Start
 * or from the SQLite info store under KCountDownTime. IntoBackground saves the time there and
 * stops the timer without raising anything. Hit and Stop both clear the stored time, so
 * NeedCountDown reports whether a saved countdown is still waiting to be resumed.
 */
using System;
using System.Windows;
using Elravex.SQLite;
using Elravex.Utils;
using System.Threading;

namespace Elravex.MediaEngine.Common
{
    public class CountDown : Elravex.Utils.Singleton<CountDown>
    {
        public event RoutedEventHandler CountingDown;
        public event RoutedEventHandler Hit;
        public event RoutedEventHandler Cancel;

        public const String KCountDownTime = "CountDown";
        public DateTime HitTime { get; set; }

        public bool IsRunning { get { return _countTimer != null; } }
        private readonly object _lockObj = new object();
        private System.Threading.Timer _countTimer;
        public const int CHECKINTERVAL = 1000;

        private bool _isHit = false;

        public static bool NeedCountDown
        {
            get
            {
                return !string.IsNullOrEmpty(PlayList.PlayListInfo.DBAction.GetInfo(KCountDownTime, string.Empty));
            }
        }

        private void StartTimer()
        {
            if (_countTimer == null)
            {
                // The first check runs after 3000 ms, then every CHECKINTERVAL ms; calling Start
                // while a timer exists keeps this timer and only moves HitTime.
                _countTimer = new System.Threading.Timer(CheckTimer, null, 3000, CHECKINTERVAL);                
            }
        }

        private void StopTimer()
        {
            if (_countTimer != null)
            {
                _countTimer.Dispose();
                _countTimer = null;
            }
        }

        private void CheckTimer(Object state)
        {
            lock (_lockObj)
            {
                // A tick already queued when the previous tick hit returns here, so Hit fires only
                // once per Start.
                if (_isHit)
                    return;

                // Handlers run on the timer thread inside the lock, so the bodies of two ticks
                // never overlap.
                if (DateTime.Now >= HitTime)
                {
                    _isHit = true;
                    StopTimer();
                    OnHit();
                }
                else
                {
                    OnCountingDown();
                }
            }
        }

        private void OnCountingDown()
        {
            var handler = CountingDown;
            if (handler != null)
                handler(this, new RoutedEventArgs());
        }

        private void OnHit()
        {
            PlayList.PlayListInfo.DBAction.DeleteInfo(KCountDownTime);
            var handler = Hit;
            if (handler != null)
                handler(this, new RoutedEventArgs());
        }

        private void OnCancel()
        {
            PlayList.PlayListInfo.DBAction.DeleteInfo(KCountDownTime);
            var handler = Cancel;
            if (handler != null)
                handler(this, new RoutedEventArgs());
        }

        public void Start(DateTime? hitTime = null)
        {
            if (hitTime != null)
            {
                HitTime = hitTime.Value;
                _isHit = false;
                StartTimer();
            }
            else
            {
                var dateString = PlayList.PlayListInfo.DBAction.GetInfo(KCountDownTime, string.Empty);
                if (!string.IsNullOrEmpty(dateString))
                {
                    // Reads the text that IntoBackground wrote with HitTime.ToString(); a time
                    // already in the past fires Hit on the first check.
                    var date = DateTime.Parse(dateString);
                    HitTime = date;
                    _isHit = false;
                    StartTimer();
                }
            }
        }

        public void IntoBackground()
        {
            if (IsRunning)
            {
                // Keeps the target so that a later Start() with no argument resumes it.
                PlayList.PlayListInfo.DBAction.SetInfo(KCountDownTime, HitTime.ToString());
                StopTimer();
            }
        }

        public void Stop()
        {
            StopTimer();
            // Clears the stored time and raises Cancel even when no countdown was running.
            OnCancel();
        }
    }
}
