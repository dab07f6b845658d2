/*
 * Builds the list of web resource sites for the add-site page and the video menu that is built
 * from it. The constructor formats the list's request address and file paths, then calls
 * InitiAsync. InitiAsync reads a cached site list, or starts a download and shows the embedded
 * default list until it finishes. It then marks the sites found in the user's saved file as
 * selected and raises WebVideoMenuList. A finished download writes the cache, clears the static
 * IsFileOutOfDate flag and calls InitiAsync again. SaveSelectedSite writes the current selection
 * to the file that the next load reads.
 */
namespace Elravex.LanreLin.ViewModels {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;

    using Microsoft.Phone.Info;

    using Elravex.Common;
    using Elravex.LanreLin.Resources;
    using Elravex.Model;
    using Elravex.Social.Weibo.Model;
    using Elravex.Utils;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// View model behind the site page; the static IsFileOutOfDate flag and the static SinaWebRes
    /// entry are shared by every instance.
    /// </summary>
    public class AddWebResSitePageViewModel : INotifyPropertyChanged {
        /// <summary>
        /// Placeholders in order: app type, app version, culture display name, device name, OS
        /// version, the list's address (AppSetting.SiteListUrl). The constructor fills them in this
        /// same order.
        /// </summary>
        private const string ResSiteUrl = "{5}?app={0}&v={1}&cult={2}&d={3}&os={4}";

        /// <summary>
        /// Sent as the app parameter, the first placeholder of ResSiteUrl.
        /// </summary>
        private const string AppType = "wp_pro";

        #region Define

        /// <summary>
        /// Same shape as the downloaded list: a resource_sites array of site objects. It is used
        /// when there is no fresh cache, while a download is pending, or when the loaded text is
        /// not valid JSON. Parsing keeps only entries whose device field contains wp8, so three of
        /// its five entries reach WebResSiteList: one entry lists only other devices and another
        /// has no device field.
        /// </summary>
        private const string DefaultWebJson =
            "{\"resource_sites\" :[{\"id\":\"5\", \"name\":\"金山快盘\", \"type\":\"NetDisk\", \"url\":\"http://www.kuaipan.cn/\", \"logo\":\"http://api.resportal.example/json/icon/clouddisk_default.png\", \"b_logo\":\"http://api.resportal.example/json/icon/clouddisk_default_b.png\", \"device\":\"ios,wp8,android\"},{\"id\":\"2\", \"name\":\"360云盘\", \"type\":\"NetDisk\", \"url\":\"http://yunpan.360.cn/\", \"logo\":\"http://api.resportal.example/json/icon/clouddisk_360.png\", \"b_logo\":\"http://api.resportal.example/json/icon/clouddisk_360_b.png\", \"device\":\"ios,wp8,android\"},{\"id\":\"1\", \"name\":\"百度云网盘\", \"type\":\"NetDisk\", \"url\":\"http://pan.mb.baidu.com/pan/\", \"logo\":\"http://api.resportal.example/json/icon/clouddisk_baidu.png\", \"b_logo\":\"http://api.resportal.example/json/icon/clouddisk_baidu_b.png\", \"device\":\"ios,wp8,android\"},{\"id\":\"4\", \"name\":\"华为网盘\", \"type\":\"NetDisk\", \"url\":\"http://dbank.vmall.com/netdisk/mdbank/index.html\", \"logo\":\"http://api.resportal.example/json/icon/clouddisk_huawei.png\", \"b_logo\":\"http://api.resportal.example/json/icon/clouddisk_huawei_b.png\", \"device\":\"ios,android\"},{\"id\":\"3\", \"name\":\"115网盘\", \"type\":\"NetDisk\", \"url\":\"http://m.115.com/\", \"logo\":\"http://api.resportal.example/json/icon/clouddisk_115.png\", \"b_logo\":\"http://api.resportal.example/json/icon/clouddisk_115_b.png\"}]}";

        /// <summary>
        /// Cache of the last downloaded list, kept in ResWebSiteFolder.
        /// </summary>
        private const string WebJsonFile = "website_res_list.json";

        /// <summary>
        /// Holds the user's selected sites in the same resource_sites shape; SaveSelectedSite
        /// writes it and InitiAsync reads it.
        /// </summary>
        private const string UserWebJsonFile = "user_website_res_list.json";

        /// <summary>
        /// Built once, when the type is initialized, so its WebDesc comes from the account database
        /// at that moment. Every instance returns this same object as the last fixed menu entry,
        /// and OnWeiboAccountChanged updates it in place.
        /// </summary>
        private static readonly WebRes SinaWebRes = new WebRes() 
        {
            IsWebResSite = false, 
            WebName = AppResources.MenuSinaWeiboVideo, 
            WebDesc = GetWeiboSinaUserName(), 
            PathData =
                "M17.726,22.5677C17.1737,22.5677 16.726,23.0154 16.726,23.5677C16.726,24.12 17.1737,24.5677 17.726,24.5677C18.2783,24.5677 18.726,24.12 18.726,23.5677C18.726,23.0154 18.2783,22.5677 17.726,22.5677zM12.726,19.5677C11.6214,19.5677 10.726,20.4631 10.726,21.5677C10.726,22.6723 11.6214,23.5677 12.726,23.5677C13.8306,23.5677 14.726,22.6723 14.726,21.5677C14.726,20.4631 13.8306,19.5677 12.726,19.5677zM15.2623,17.1879C15.3753,17.187 15.4884,17.1884 15.6017,17.1923C18.6372,17.2965 21.3512,19.681 21.3512,22.4423C21.3512,25.2038 19.351,27.5677 14.727,27.8174C11.4783,27.9928 8.90041,26.0733 8.7276,23.3172C8.49229,19.5644 11.7614,17.2177 15.2623,17.1879zM16.7114,14.061C8.57473,14.0046 3.84911,19.8675 4.10182,23.0688C4.47681,27.8191 9.47666,30.0695 16.4764,29.5693C23.2103,29.088 27.3511,24.5077 27.3511,21.1938C27.3511,17.8798 24.4771,14.2888 17.1014,14.0682C16.9705,14.0643 16.8405,14.0619 16.7114,14.061zM28.9176,5.35892C31.2043,5.36608 33.2628,6.95132 33.7788,9.27739C33.9376,9.99351 33.9342,10.7078 33.7931,11.382L33.7838,11.4241L33.7267,11.4153L33.7221,11.4371C33.5945,11.9803 33.1674,12.4304 32.5861,12.5594C31.7774,12.7388 30.9763,12.2285 30.7969,11.4198C30.724,11.0912 30.765,10.7639 30.8935,10.4791L30.8943,10.4774L30.8967,10.4286C30.9022,10.2638 30.8873,10.0955 30.8499,9.92701C30.6107,8.84862 29.5427,8.16831 28.4643,8.4075L28.454,8.36128L28.3803,8.35696C27.7431,8.30378 27.1869,7.84374 27.0412,7.18661C26.8954,6.52948 27.2049,5.87745 27.7599,5.55981L27.8249,5.52473L27.8146,5.47859C27.8568,5.46925 27.8989,5.46046 27.941,5.45224L28.0545,5.43155L28.1058,5.41601C28.1305,5.4092 28.1555,5.40299 28.1807,5.39739C28.3324,5.36375 28.4838,5.35436 28.6308,5.36663L28.6956,5.36318C28.7698,5.3601 28.8438,5.35869 28.9176,5.35892zM16.8456,4.66078C17.0069,4.66042 17.157,4.66894 17.295,4.68622C22.736,5.36753 15.2547,13.0708 22.1012,10.0677C27.85,7.54658 30.1011,10.6927 29.2262,13.6929C28.7287,15.3991 29.2262,15.8181 31.1427,16.2341C35.0587,17.0841 37.101,23.0686 30.3091,27.9018C24.2583,32.2075 14.6011,32.4432 8.72629,30.6937C4.42497,29.4129 -3.02396,25.0683 1.30991,16.7351C5.67185,8.34773 13.5659,4.66811 16.8456,4.66078zM29.278,0.000487C33.2646,0.039979 37.0084,2.47781 38.5204,6.42655C39.6621,9.40829 39.2813,12.5986 37.7602,15.1415L37.7137,15.2172L37.6447,15.1662L37.6095,15.1998C37.3431,15.4419 36.9892,15.5895 36.6009,15.5895C35.7724,15.5895 35.1009,14.918 35.1009,14.0895C35.1009,13.753 35.2117,13.4423 35.3989,13.192L35.4367,13.1439L35.5081,12.9978C36.297,11.3311 36.4301,9.35735 35.7187,7.49932C34.3579,3.94547 30.4147,2.13991 26.848,3.40301L26.7732,3.43056L26.7512,3.44183C26.5545,3.53662 26.3339,3.58975 26.1009,3.58976C25.2724,3.58976 24.6009,2.91821 24.6009,2.08979C24.6009,1.44259 25.0108,0.891121 25.5851,0.680817L25.609,0.672731L25.6057,0.663928C26.8145,0.201058 28.0577,-0.011603 29.278,0.000487z"
        };

        /// <summary>
        /// Starts true, so the first load in a process downloads the list instead of trusting the
        /// cache. Only a successful cache write in the download handler sets it to false, and
        /// nothing in this class sets it back. Later instances therefore read the cache directly.
        /// </summary>
        public static bool IsFileOutOfDate = true;

        /// <summary>
        /// Created by InitiAsync when it does not exist; both JSON files live here.
        /// </summary>
        private static readonly string ResWebSiteFolder = Path.Combine(
            Singleton<FileManager>.Instance.ShellContentFolder,
            "PanRes");

        /// <summary>
        /// Filled once in the constructor and used for every download this instance starts.
        /// </summary>
        private readonly string _currentResSiteUrl;

        private readonly string _webJsonFilePath;

        private readonly string _userWebJsonFilePath;

        /// <summary>
        /// Per-instance guard, so repeated InitiAsync calls while a request is pending start no
        /// second WebClient.
        /// </summary>
        private bool _isDownloading;

        #endregion

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        public event SeletedValueChangeEvent OnItemSeletedChange;

        /// <summary>
        /// Copying the delegate to a local means a handler removed between the null check and the
        /// call cannot cause a null call.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName) {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raised through the callback that each parsed WebResSite receives; the constructor
        /// subscribes to it.
        /// </summary>
        private void OnSeletedValueChangeHandler(SeletedValueChangeEventArgs args) {
            SeletedValueChangeEvent handler = OnItemSeletedChange;
            if (null != handler) {
                handler(this, args);
            }
        }
        #endregion

        #region Construct

        /// <summary>
        /// All fields are assigned before InitiAsync queues its work, which reads them.
        /// </summary>
        public AddWebResSitePageViewModel() {
            // Arguments follow the placeholder order of ResSiteUrl: AppType, version, culture,
            // device and OS, with the site list address in slot five as the base.
            _currentResSiteUrl = string.Format(
                ResSiteUrl,
                AppType,
                AppManifest.Version,
                CultureInfo.CurrentCulture.DisplayName,
                DeviceExtendedProperties.GetValue("DeviceName"),
                Environment.OSVersion,
                AppSetting.Instance.SiteListUrl);

            _webJsonFilePath = Path.Combine(ResWebSiteFolder, WebJsonFile);
            _userWebJsonFilePath = Path.Combine(ResWebSiteFolder, UserWebJsonFile);
            
            // Returns at once; the list is filled later on the dispatcher, so WebResSiteList is
            // still null right after construction.
            InitiAsync();
            // When the Weibo account changes, the shared Sina entry's description is refreshed.
            NotificationCenter.Default.AddObserver(
                this.OnWeiboAccountChanged, "notify_weiboaccount_changed", null);
            // A selection change on any site re-raises WebVideoMenuList, whose getter rebuilds the
            // menu from the current selection.
            OnItemSeletedChange += (sender, e) => NotifyPropertyChanged("WebVideoMenuList");
        }

        #endregion

        /// <summary>
        /// Passed as a delegate to each WebResSite built in ParseSiteResList, which lets a site
        /// report itself through OnItemSeletedChange.
        /// </summary>
        private void WebResSiteSelectedManager(WebResSite webSite) {
            this.OnSeletedValueChangeHandler(new SeletedValueChangeEventArgs(webSite));
        }

        /// <summary>
        /// Kept as one collection across reloads: InitiAsync creates it once and later only clears
        /// and refills it.
        /// </summary>
        public ObservableCollection<WebResSite> WebResSiteList { get; set; }

        /// <summary>
        /// Finds the name by exact string comparison of SiteUrl. It returns the first match's
        /// WebName, or null when the list is missing, empty or has no such URL.
        /// </summary>
        public string GetSiteNameByUrl(string url) {
            if (WebResSiteList != null && WebResSiteList.Count > 0) {
                return
                    WebResSiteList.Where(webResSite => webResSite.SiteUrl == url)
                    .Select(webResSite => webResSite.WebName)
                    .FirstOrDefault();
            }

            return null;
        }

        /// <summary>
        /// 获取所选的网址列表
        /// </summary>
        public IEnumerable<WebResSite> SeletedWebResSiteList {
            // A lazy iterator: each enumeration scans WebResSiteList again and yields the sites
            // whose IsSelected is true at that moment.
            get {
                if (WebResSiteList != null && WebResSiteList.Count > 0) {
                    foreach (var webResSite in WebResSiteList) {
                        if (webResSite.IsSelected) {
                            yield return webResSite;
                        }
                    }
                }
            }

            // A null value leaves every selection unchanged, and an empty value clears all of
            // them. Each site is first cleared, then set again if == matches any item in value, so
            // the result holds exactly the listed sites.
            set {
                if (WebResSiteList != null && WebResSiteList.Count > 0 && value != null) {
                    foreach (WebResSite resSite in this.WebResSiteList) {
                        resSite.IsSelected = false;
                        foreach (WebResSite webResSite in value) {
                            if (resSite == webResSite) {
                                resSite.IsSelected = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list on each call. It holds two newly built entries and then the shared
        /// SinaWebRes, always in that order and always before any selected site.
        /// </summary>
        private IEnumerable<WebRes> StaticWebVideoMenuList {
            get {
                return new List<WebRes>() 
                {
                    new WebRes() 
                    {
                        // IsWebResSite false marks these entries as fixed menu items, unlike the
                        // WebResSite entries added after them.
                        IsWebResSite = false, 
                        WebName = AppResources.MenuDownload, 
                        WebDesc = AppResources.OfflineVideoDownloadName, 
                        PathData =
                            "M25.5,29L26.5,29C26.7761,29 27,29.2239 27,29.5L27,30.5C27,30.7761 26.7761,31 26.5,31L25.5,31C25.2239,31 25,30.7761 25,30.5L25,29.5C25,29.2239 25.2239,29 25.5,29zM20.5,29L21.5,29C21.7761,29 22,29.2239 22,29.5L22,30.5C22,30.7761 21.7761,31 21.5,31L20.5,31C20.2239,31 20,30.7761 20,30.5L20,29.5C20,29.2239 20.2239,29 20.5,29zM6.5,29L16.5,29C16.7761,29 17,29.2239 17,29.5L17,30.5C17,30.7761 16.7761,31 16.5,31L6.5,31C6.22386,31 6,30.7761 6,30.5L6,29.5C6,29.2239 6.22386,29 6.5,29zM0.5,23L8.5,23C8.77614,23 9,23.2239 9,23.5L9,25.5C9,25.7761 8.77614,26 8.5,26L3,26L3,34L30,34L30,26L24.5,26C24.2239,26 24,25.7761 24,25.5L24,23.5C24,23.2239 24.2239,23 24.5,23L32.5,23C32.7761,23 33,23.2239 33,23.5L33,24.5L33,25.5L33,34.5L33,36.5C33,36.7761 32.7761,37 32.5,37L30.5,37L2.5,37L0.5,37C0.223858,37 0,36.7761 0,36.5L0,34.5L0,25.5L0,24.5L0,23.5C0,23.2239 0.223858,23 0.5,23zM13,0L20.0001,0C20.5524,0 21.0001,0.447719 21.0001,1.00001L21.0001,13.5001L28.521,13.5001L16.5,25.521L4.479,13.5001L11.9999,13.5001L11.9999,1.00001C11.9999,0.447719 12.4477,0 13,0z"
                    }, 
                    new WebRes() 
                    {
                        IsWebResSite = false, 
                        WebName = AppResources.MenuWebBrowser, 
                        WebDesc = AppResources.OnlineWebVideoBrowserName, 
                        PathData =
                            "M4.5,30L10.4974,30L10.562,30.2171C10.8663,31.1956 11.2877,32.1226 11.8097,32.9817L11.8211,33L4.5,33C4.22386,33 4,32.7761 4,32.5L4,30.5C4,30.2239 4.22386,30 4.5,30zM22.5,18C22.0599,18 21.6276,18.0334 21.2055,18.0979L21.0137,18.1297L20.9482,18.1897C19.7195,19.3136 17.267,21.505 17.267,22.8752C17.267,24.8752 18.017,24.8752 18.017,24.8752L18.5171,23.5002C18.5171,23.5002 19.7672,23.5002 19.8922,24.0002C20.0172,24.5002 20.8922,24.6252 20.8922,24.6252C20.8922,24.6252 21.2673,27.2502 20.5172,28.1252C19.7672,29.0002 19.392,29.1252 19.392,29.1252L19.267,31.3752L18.767,32.0002C18.767,32.0002 16.892,29.6252 16.767,28.7502C16.642,27.8752 16.5169,25.1252 16.5169,25.1252L15.392,23.7502C15.392,23.7502 15.3216,22.7658 14.9701,22.59L14.9544,22.5839L14.9299,22.6304C14.3354,23.791 14,25.1063 14,26.5C14,31.1944 17.8056,35 22.5,35C23.0868,35 23.6597,34.9405 24.213,34.8273L24.3237,34.8032L24.3395,34.7852C25.1639,33.8632 26.517,32.6248 26.517,32.6248C26.517,32.6248 28.642,30.3748 28.267,30.3748C27.892,30.3748 27.517,28.6249 27.517,28.6249C27.517,28.6249 26.267,28.1249 25.267,28.1249C24.267,28.1249 23.642,25.2498 23.642,25.2498C23.642,25.2498 23.517,23.1248 24.892,22.3748C25.1498,22.2344 25.3812,22.1773 25.5954,22.1791C26.5233,22.1865 27.1264,23.2967 28.142,23.4998C28.8061,23.6326 29.6818,23.589 30.3569,23.519L30.4579,23.5081L30.4104,23.3833C30.1313,22.6756 29.7601,22.0143 29.3113,21.4143L29.2627,21.3508L29.222,21.3357C29.1557,21.3101 29.0873,21.2817 29.017,21.2505C27.892,20.7504 26.8751,20.375 24.875,20.125C23.1904,19.9144 22.9407,19.5831 23.0549,18.1307L23.0643,18.0191L22.9374,18.0111C22.7925,18.0037 22.6467,18 22.5,18zM22.5,16C28.299,16 33,20.701 33,26.5C33,32.299 28.299,37 22.5,37C16.701,37 12,32.299 12,26.5C12,20.701 16.701,16 22.5,16zM8.5,4L18.5,4C18.7761,4 19,4.22386 19,4.5L19,5.5C19,5.77614 18.7761,6 18.5,6L8.5,6C8.22386,6 8,5.77614 8,5.5L8,4.5C8,4.22386 8.22386,4 8.5,4zM4.5,4L5.5,4C5.77614,4 6,4.22386 6,4.5L6,5.5C6,5.77614 5.77614,6 5.5,6L4.5,6C4.22386,6 4,5.77614 4,5.5L4,4.5C4,4.22386 4.22386,4 4.5,4zM2,0L21,0C22.1046,0 23,0.895431 23,2L23,14.0108L22.8226,14.0041C22.7154,14.0014 22.6079,14 22.5,14C22.0685,14 21.6422,14.0219 21.2219,14.0645L21,14.0899L21,3C21,2.44772 20.5523,2 20,2L3,2C2.44772,2 2,2.44772 2,3L2,34C2,34.5523 2.44772,35 3,35L13.3381,35L13.6612,35.3388C14.2267,35.9044 14.8461,36.4159 15.5111,36.8652L15.7159,37L2,37C0.89543,37 0,36.1046 0,35L0,2C0,0.895431 0.89543,0 2,0z"
                    }, 
                    SinaWebRes, 
                };
            }
        }

        /// <summary>
        /// Reads the first Sina account from the main database. It returns that account's nickname
        /// when the nickname is not empty, otherwise the default Sina Weibo video text.
        /// </summary>
        private static string GetWeiboSinaUserName() {
            var weiboAccount = DataBaseHelper.InstanceMainDb.Query<WeiboAccount>(
                "select * from WeiboAccount where Type=?", WeiboAccountType.Sina).FirstOrDefault();
            if (weiboAccount != null && !string.IsNullOrEmpty(weiboAccount.UserNickName)) {
                return weiboAccount.UserNickName;
            }
            return AppResources.SinaWeiboVideoName;
        }

        private void OnWeiboAccountChanged(Notification notify, object cookie) {
            // Dispatched so the update runs on the UI thread. It changes the static entry, so the
            // menus of all instances see the new description.
            Deployment.Current.Dispatcher.BeginInvoke(() => { SinaWebRes.WebDesc = GetWeiboSinaUserName(); });
        }

        /// <summary>
        /// Builds a new collection on every read: the three fixed entries, then the selected sites
        /// in WebResSiteList order. With two sites selected it holds five items.
        /// </summary>
        public ObservableCollection<WebRes> WebVideoMenuList {
            get {
                var list = new ObservableCollection<WebRes>();

                foreach (WebRes staticWebRes in StaticWebVideoMenuList) {
                    list.Add(staticWebRes);
                }

                foreach (WebResSite webResSite in SeletedWebResSiteList) {
                    list.Add(webResSite);
                }

                return list;
            }
        }

        /// <summary>
        /// 保存选中的网页列表
        /// </summary>
        public Task SaveSelectedSite() {
            // Runs on a thread-pool thread. Any failure is swallowed, so the returned task
            // completes without fault even when nothing was written.
            var task = Task.Run(
                () => {
                    try {
                        using (var writer = new StreamWriter(_userWebJsonFilePath, false, Encoding.UTF8)) {
                            // Each selected site adds its ToJsonString text and a comma. With
                            // sites A and B the text ends in A,B, before the trim.
                            string json = this.SeletedWebResSiteList.Aggregate(
                                "{ \"resource_sites\" : [ ", (current, webResSite) => current + webResSite.ToJsonString() + ",");
                            // TrimEnd removes the trailing comma, so the two-site case closes as [
                            // A,B]}. With nothing selected the text ends in a space, nothing is
                            // trimmed, and the result is a valid empty array.
                            json = json.TrimEnd(new [] { ',' }) + "]}";
                            writer.Write(json);
                            writer.Close();
                        }
                    }
                    catch (Exception) {
                    }
                });
            return task;
        }

        /// <summary>
        /// Task.Run only posts the body to the dispatcher, so all file reads, parsing and list
        /// changes happen on the UI thread. The method returns void, so callers cannot wait for it.
        /// The constructor calls it, and so does the download handler after a successful cache
        /// write.
        /// </summary>
        public void InitiAsync() {
            Task.Run(
                () => Deployment.Current.Dispatcher.BeginInvoke(
                    () => {
                        // A failure to create the folder is swallowed; the later reads and writes
                        // in that folder then fail inside their own catches.
                        if (!Directory.Exists(ResWebSiteFolder)) {
                            try {
                                Directory.CreateDirectory(ResWebSiteFolder);
                            }
                            catch (Exception) {
                            }
                        }
                        string json;
                        #region 获取ResWebsiteJson

                        string userJson = null;
                        // The cache is used only when the file exists and a download has succeeded
                        // during this process.
                        if (File.Exists(_webJsonFilePath) && !IsFileOutOfDate) {
                            string jsonStr = null;
                            try {
                                using (StreamReader webJson = File.OpenText(_webJsonFilePath)) {
                                    jsonStr=webJson.ReadToEnd();
                                    webJson.Close();
                                }
                            }
                            catch (Exception) {
                            }
                            // A read error and an empty file both fall back to the default list.
                            json = string.IsNullOrEmpty(jsonStr) ? DefaultWebJson : jsonStr;
                        }
                        else {
                            // Reached on the first load of a process or when the cache file is
                            // missing. Once a download is pending, later calls skip starting
                            // another one and show the default list.
                            if (!_isDownloading) {
                                _isDownloading = true;
                                var webClient = new System.Net.WebClient();
                                webClient.DownloadStringCompleted += (s, e) => {
                                    try {
                                        // e.Result throws when the request failed, before the
                                        // cache is touched, so a failed download keeps the cache
                                        // of an earlier run. The catch lets the handler go on, so
                                        // _isDownloading is still reset.
                                        string result = e.Result;
                                        if (File.Exists(_webJsonFilePath)) {
                                            File.Delete(_webJsonFilePath);
                                        }

                                        // append false overwrites any earlier content of the cache
                                        // file.
                                        using (var writer = new StreamWriter(_webJsonFilePath, false, Encoding.UTF8)) {
                                            writer.Write(result);
                                            writer.Close();
                                            // Set only after the write has succeeded, so the
                                            // reload that follows reads this file instead of
                                            // starting a new download.
                                            IsFileOutOfDate = false;
                                        }
                                    }
                                    catch {
                                    }

                                    // Only a fresh cache is reloaded; after a failed download the
                                    // default list stays, and nothing is downloaded again.
                                    if (!IsFileOutOfDate) {
                                        // Only queues the reload, which runs after _isDownloading
                                        // has been reset below. That reload finds IsFileOutOfDate
                                        // false and reads the cache.
                                        InitiAsync();
                                    }

                                    _isDownloading = false;
                                };

                                // The request uses the address built in the constructor.
                                webClient.DownloadStringAsync(new Uri(_currentResSiteUrl));
                            }

                            // The default list is shown at once while any download is pending; the
                            // reload after a successful download replaces it.
                            json = DefaultWebJson;
                        }

                        #endregion

                        #region 获取用户保存的Json

                        // With no saved file, userJson stays null and nothing is preselected.
                        if (File.Exists(_userWebJsonFilePath)) {
                            // A read error leaves userJson null, so no site is preselected.
                            try {
                                using (StreamReader userWebJson = File.OpenText(_userWebJsonFilePath)) {
                                    userJson = userWebJson.ReadToEnd();
                                    userWebJson.Close();
                                }
                            }
                            catch (Exception) {
                            }
                        }

                        // Validates only the site list text, for example a cached response that is
                        // not JSON. The saved user text is not checked here; ParseSiteResList
                        // swallows its parse errors.
                        try {
                            JObject.Parse(json);
                        }
                        catch (Exception) {
                            // Writes both the rejected text and the default that replaces it.
                            Log.LogValue = "错误json: " + json;
                            json = DefaultWebJson;
                            Log.LogValue = "设置默认json: " + json;
                        }

                        var list = ParseSiteResList(json);
                        // A null or empty userJson yields an empty list.
                        IEnumerable<WebResSite> seletedList = ParseSiteResList(userJson);

                        // Clearing the existing collection keeps its identity for anything already
                        // bound to it.
                        if (this.WebResSiteList == null) {
                            WebResSiteList = new ObservableCollection<WebResSite>();
                        }
                        else {
                            WebResSiteList.Clear();
                        }

                        // Matching uses the name and URL pair, because the saved sites are new
                        // objects parsed from the file. A saved site whose URL has changed stays
                        // unselected, and saved sites missing from the current list are dropped.
                        foreach (var webResSite in list) {
                            foreach (var seletedSite in seletedList) {
                                if (webResSite.WebName == seletedSite.WebName
                                    && webResSite.SiteUrl == seletedSite.SiteUrl) {
                                    webResSite.IsSelected = true;
                                }
                            }
                            // Each site is added after its IsSelected flag has been set.
                            WebResSiteList.Add(webResSite);
                        }

                        // Makes the menu rebuild with the new selection; WebVideoMenuList reads
                        // WebResSiteList afresh.
                        NotifyPropertyChanged("WebVideoMenuList");

                        #endregion
                    })
            );
        }

        /// <summary>
        /// Returns the sites parsed so far, and never null. A missing or non-array resource_sites
        /// leaves jsonResArray null, so the loop throws and the catch returns an empty list. An
        /// error partway through keeps the entries added before it.
        /// </summary>
        private IEnumerable<WebResSite> ParseSiteResList(string webResJson) {
            IList<WebResSite> list = new List<WebResSite>();

            if (String.IsNullOrEmpty(webResJson)) {
                return list;
            }

            try {
                var jsonObject = JObject.Parse(webResJson);
                // as JArray gives null instead of throwing when the value is some other token.
                var jsonResArray = jsonObject["resource_sites"] as JArray;
                foreach (JToken jsResSite in jsonResArray) {
                    int id;
                    dynamic jsId = jsResSite["id"];
                    // A missing or non-numeric id becomes 0; a numeric one is read as its text.
                    int.TryParse(jsId != null ? jsId.ToString() : "0", out id);
                    dynamic type = jsResSite["type"];
                    dynamic name = jsResSite["name"];
                    dynamic url = jsResSite["url"];
                    dynamic logoUrl = jsResSite["logo"];
                    dynamic bLogoUrl = jsResSite["b_logo"];
                    dynamic device = jsResSite["device"];
                    dynamic desc = jsResSite["desc"];
                    // A missing device field, or a JSON null in it, skips the entry entirely.
                    if (device != null && device.Value != null) {
                        string devices = device.Value.ToString();
                        // A plain case-sensitive substring test: "ios,wp8,android" passes and
                        // "ios,android" is skipped.
                        if (devices.Contains("wp8")) {
                            // Missing fields get fallbacks: an empty description, URL, large icon
                            // and type, the literal text name for the name, and icon for the icon
                            // URL. Each site receives WebResSiteSelectedManager as its callback.
                            list.Add(
                                new WebResSite(WebResSiteSelectedManager) 
                                {
                                    Id = id, 
                                    WebDesc = desc != null
                                                  ? desc.Value
                                                  : string.Empty,
                                    WebName = name != null ? name.Value : "name",
                                    SiteUrl = url != null ? url.Value : string.Empty,
                                    SiteIconUrl = logoUrl != null
                                                      ? logoUrl.Value
                                                      : "icon",
                                    SiteBIconUrl = bLogoUrl != null
                                                       ? bLogoUrl.Value
                                                       : string.Empty,
                                    SiteType = type != null ? type.Value : string.Empty, 
                                    Device = devices
                                });
                        }
                    }
                }
            }
            catch (Exception) {
            }

            // Entries keep the order in which they appear in the JSON array.
            return list;
        }
    }
}
