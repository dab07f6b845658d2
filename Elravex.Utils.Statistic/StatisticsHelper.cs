/*
 * Wraps the UmengAnalytics SDK in static calls for startup, page views and custom events, using an
 * app key chosen from the current app type. On launch it starts an asynchronous fetch of online
 * parameters. When the fetch completes, the handler copies each returned key/value pair into
 * AppSetting and then unsubscribes itself.
 */
using System.Collections.Generic;
using UmengReporter = UmengSDK.UmengAnalytics;
using UmengSDK;

namespace Elravex.Utils.Statistic
{
    public class StatisticsHelper
    {
        public const string CHANNEL_DEFAULT = "Default";


        /// <summary>
        /// Evaluated on every read from Utility.CurrentAppType, so Init and the online-parameter
        /// fetch use the same key. Every type other than PhoneA gets the second key.
        /// </summary>
        private static string UMENG_APPKEY
        { 
            get {
                switch (Utility.CurrentAppType)
                {
                    case AppType.PhoneA:
                        return "YOUR_UMENG_APPKEY_A";
                    case AppType.PhoneC:
                        return "YOUR_UMENG_APPKEY_B";
                    default:
                        return "YOUR_UMENG_APPKEY_B";
                }
            }
        }

        /// <summary>
        /// SDK启动的时候初始化
        /// </summary>
        public static void Init()
        {
            UmengReporter.Init(UMENG_APPKEY, CHANNEL_DEFAULT);
        }

        // 设置debug模式
        public static void setDebug(bool isDebug)
        {
            // The session interval is changed only when debug is turned on; turning debug off
            // leaves whatever interval was last set.
            UmengReporter.IsDebug=isDebug;
            if (isDebug)
            {
                UmengReporter.SetSessionInterval(5);
            }
        }


        // 应用启动方法
        public static void onLaunching()
        {
            // Launch only starts the online-parameter fetch; the values arrive later through the
            // completion handler.
            updateOnlineConfig();
        }

        // 热启动方法
        public static void onActivated()
        {
        }

        // 统计PageView
        public static void onPageStart(string pageName)
        {
            UmengReporter.TrackPageStart(pageName);
        }

        // 统计PageView结束
        public static void onPageEnd(string pageName)
        {
            UmengReporter.TrackPageEnd(pageName);
        }

        // 自定义事件

        public static void onEvent(string eventId)
        {
            UmengReporter.TrackEvent(eventId);
        }

        // 统计发生次数，可以设定一个标签
        public static void onEvent(string eventId, string label)
        {
            UmengReporter.TrackEvent(eventId, label);
        }

        // 自定义事件
        // 自定义事件有时需要记录该事件的持续时间，而友盟正好提供了这个功能，友盟官方建议以1/1,000.00秒为单位来
        // 计量持续时间。
        public static void onEventDuration(string eventId, long duration)
        {
            UmengReporter.TrackEvent(eventId, duration);
        }

        // 自定义事件
        public static void onEventDuration(string eventId, string label, long duration)
        {
            UmengReporter.TrackEvent(eventId, label, duration);
        }

        private static void updateOnlineConfig() {
            // The handler is subscribed before the async call starts, so a completion that arrives
            // quickly is still caught.
            UmengReporter.UpdateOnlineParamCompleted += UmengAnalytics_UpdateOnlineParamCompleted;
            UmengReporter.UpdateOnlineParamAsync(UMENG_APPKEY);
        }

        static void UmengAnalytics_UpdateOnlineParamCompleted(int statusCode,OnlineParamEventArgs e)
        {
            // 操作成功
            if (statusCode == 0 && e != null && e.IsUpdate && e.Result != null)
            {
                foreach (KeyValuePair<string, string> para in e.Result)
                {
                    AppSetting.Instance.setOnlineConfig(para.Key, para.Value);
                }
            }
            // Runs on success and failure alike, making each subscription one-shot, so the next
            // fetch registers afresh.
            UmengReporter.UpdateOnlineParamCompleted -= UmengAnalytics_UpdateOnlineParamCompleted;
        }
    }
}
