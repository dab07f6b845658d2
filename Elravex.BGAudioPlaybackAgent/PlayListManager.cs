/*
 * Keeps a shared play list current for the background audio agent by polling on a worker thread.
 * StartCheck creates and starts the thread. Every two seconds the thread reloads PlayList from the
 * database under locker when the list is missing or NeedUpdate reports a change, and it arms
 * CountDown so that its Hit event closes the player's current track. StopCheck clears the loop
 * flag, joins the thread and drops it, and the finalizer calls StopCheck.
 */
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Elravex.MediaEngine;
using static Elravex.MediaEngine.PlayList;
using Elravex.Utils;
using System;
using System.Linq;
using System.Threading;
using Elravex.MediaEngine.Common;

namespace Elravex.BGAudioPlaybackAgent
{
    public class PlayListManager : Singleton<PlayListManager>
    {
        /// <summary>
        /// The polling thread assigns this under locker. A failed load leaves the previous value in
        /// place.
        /// </summary>
        public static PlayList PlayList { get; set; }

        public static object locker = new object();

        private static void CheckUpate()
        {
            while (_threadRunning)
            {
                // A new agent process has no list yet: it loads the saved one.
                if (PlayList == null || PlayListInfo.DBAction.NeedUpdate())
                {
                    lock (locker)
                    {
                        try
                        {
                            // Any exception from the load is swallowed, so PlayList keeps its old
                            // value, possibly null, and the check repeats on the next pass.
                            PlayList = Elravex.MediaEngine.PlayList.DBAction.LoadFromDB();
                        }
                        catch
                        {
                        }
                    }
                    // Forces a collection right after the list is replaced, so the old list can be
                    // reclaimed promptly.
                    GC.Collect();
                }
                
                //  停止定时器
                if (CountDown.NeedCountDown && !CountDown.Instance.IsRunning)
                {
                    CountDown.Instance.Hit += (s, e) =>
                        {
                            try
                            {
                                // The player is closed only when a track is loaded, and errors
                                // from the player are ignored.
                                if (Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Track != null)
                                {
                                    Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Close();
                                }
                            }
                            catch
                            {
                            }
                        };
                    CountDown.Instance.Start();
                }
                
                // A stop request is seen only after this sleep ends, so StopCheck can wait up to
                // about two seconds.
                Thread.Sleep(2000);
            }
        }

        private static void RecordMemory()
        {
            string str = DateTime.Now.ToLongTimeString() + " memory conditions: " + Environment.NewLine +
                "\tApplicationCurrentMemoryUsage: " + DeviceStatus.ApplicationCurrentMemoryUsage.ToString() + Environment.NewLine +
                "\tApplicationPeakMemoryUsage: " + DeviceStatus.ApplicationPeakMemoryUsage.ToString() + Environment.NewLine +
                "\tApplicationMemoryUsageLimit: " + DeviceStatus.ApplicationMemoryUsageLimit.ToString() + Environment.NewLine +
                "\tDeviceTotalMemory: " + DeviceStatus.DeviceTotalMemory.ToString() + Environment.NewLine +
                "\tApplicationWorkingSetLimit: " + DeviceExtendedProperties.GetValue("ApplicationWorkingSetLimit") + Environment.NewLine;
        }

        private static Thread _checkThread;
        /// <summary>
        /// CheckUpate reads this as its loop condition. StopCheck clears it.
        /// </summary>
        private static bool _threadRunning = true;

        public static void StartCheck()
        {
            if (_checkThread == null)
            {
                _checkThread = new Thread(CheckUpate);
                _threadRunning = true;
            }
            _checkThread.Start();
            
        }

        public static void StopCheck()
        {
            if (_checkThread != null)
            {
                _threadRunning = false;
                // Join blocks until the loop exits, so the thread has finished before the field is
                // set to null.
                _checkThread.Join();

                _checkThread = null;
            }
        }

        ~PlayListManager()
        {
            StopCheck();
        }
    }
}
