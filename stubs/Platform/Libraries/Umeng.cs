// Stand-in for the Umeng analytics SDK (UmengSDK), a phone-only analytics service: events go to
// whatever watches the phone (the launcher prints them) and, when debugging, to the console's
// error stream; no online parameters are ever returned.
using System;
using System.Collections.Generic;

namespace UmengSDK
{
    public class OnlineParamEventArgs : EventArgs
    {
        public bool IsUpdate { get; set; }
        public IEnumerable<KeyValuePair<string, string>> Result { get; set; }
    }

    public delegate void OnlineParamUpdatedHandler(int statusCode, OnlineParamEventArgs e);

    public static class UmengAnalytics
    {
        public static bool IsDebug { get; set; }

        public static event OnlineParamUpdatedHandler UpdateOnlineParamCompleted;

        public static void Init(string appKey, string channel)
        {
            Report("init " + channel);
        }

        public static void SetSessionInterval(int seconds)
        {
        }

        public static void TrackPageStart(string pageName)
        {
            Report("page start " + pageName);
        }

        public static void TrackPageEnd(string pageName)
        {
            Report("page end " + pageName);
        }

        public static void TrackEvent(string eventId)
        {
            Report("event " + eventId);
        }

        public static void TrackEvent(string eventId, string label)
        {
            Report("event " + eventId + " " + label);
        }

        public static void TrackEvent(string eventId, long duration)
        {
            Report("event " + eventId + " " + duration);
        }

        public static void TrackEvent(string eventId, string label, long duration)
        {
            Report("event " + eventId + " " + label + " " + duration);
        }

        /// <summary>
        /// The service can't be reached: the request completes with no update.
        /// </summary>
        public static void UpdateOnlineParamAsync(string appKey)
        {
            var handler = UpdateOnlineParamCompleted;
            if (handler != null)
                handler(-1, new OnlineParamEventArgs { IsUpdate = false });
        }

        /// <summary>
        /// What the service would receive, one report a line.
        /// </summary>
        internal static Action<string> Reported;

        static void Report(string line)
        {
            if (Reported != null)
                Reported(line);
            if (IsDebug)
                Console.Error.WriteLine("[umeng] " + line);
        }
    }
}
