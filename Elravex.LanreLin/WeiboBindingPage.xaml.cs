/*
 * Runs the Sina weibo binding flow as a series of steps shown by the BindNav control, and
 * afterwards lets the user post a share message and follow recommended users. A new navigation
 * leaves at once if the account is already authorized. Otherwise it hosts a SinaAuthControl,
 * starts binding with this page as callback, and loads recommended users into RList.
 * OnBindCompleted records the bind result and moves to the success or login step, and
 * OnNavigatedTo uses the same flags to restore the step when the page is returned to. The Next and
 * follow buttons then lead to the recommend step and finally out of the page through GoHomeOrBack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elravex.Social.Weibo;
using Elravex.Social.Weibo.Base;
using Elravex.Utils;
using Elravex.Social.Weibo.View;
using System.Runtime.Serialization;
using Elravex.Social.Weibo.Model;
using System.ComponentModel;
using Elravex.Utils.Extensions;
using Elravex.Utils.Statistic;
using System.Windows.Controls;
using System.IO;

namespace Elravex.LanreLin
{
    /// <summary>
    /// Data contract matching a JSON object whose "sina_recommend_user" array holds the recommended
    /// users.
    /// </summary>
    [DataContract]
    public class SinaRecommandList
    {
        [DataMember(Name = "sina_recommend_user")]        
        public List<RecommandUser> List { get; set; }

        /// <summary>
        /// Returns the parsed users with every IsSelected set to true, or null when the array is
        /// absent, the JSON is malformed, or any other exception occurs (for example a null json
        /// string); callers treat null as nothing to add.
        /// </summary>
        public static List<RecommandUser> ParserRecommandUsers(String json)
        {
            try
            {
                DataContractJsonSerializer modelDcjs = new DataContractJsonSerializer(typeof(SinaRecommandList));
                using (var jsonSteam = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    try
                    {
                        var weiboList = (SinaRecommandList)modelDcjs.ReadObject(jsonSteam);

                        // Logs 0 when the array is missing rather than failing.
                        Singleton<Log>.Instance.WriteLog("-- get sina recommand list {0}", weiboList.List == null ? 0 : weiboList.List.Count);

                        if (weiboList.List != null)
                        {
                            foreach (var user in weiboList.List)
                            {
                                // Pre-marks each user so the list starts fully selected.
                                user.IsSelected = true;
                            }
                        }

                        return weiboList.List;
                    }
                    catch (SerializationException)
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {

            }

            return null;
        }
    }

    public partial class WeiboBindingPage : AppBasePage, IWeiboBindCallback, IWeiboCallback
    {
        #region Management
        const int kLoginStartIdx = 0;
        const int kLogInIndx = 1;
        const int kLogInSuccessIdx = 2;
        const int kLogInFailIdx = 3;
        const int kRecommandIdx = 4;

        /// <summary>
        /// Read from AppSetting on every access, so it reflects the current setting value.
        /// </summary>
        internal static string KRecommandURL { get { return AppSetting.Instance.WeiboRecommendUrl; } }

        /// <summary>
        /// 登录是否成功
        /// </summary>
        private bool _bindSuccess;

        /// <summary>
        /// 回调是否被调用了
        /// </summary>
        private bool _isCallbackUsed;

        /// <summary>
        /// 推荐用户数据源
        /// </summary>
        public ObservableCollection<RecommandUser> RList { get; private set; }

        /// <summary>
        /// RList is attached once as the selector's ItemsSource, so later Add calls in
        /// GetRecommendUsers appear directly in the list.
        /// </summary>
        public WeiboBindingPage()
        {
            this.InitializeComponent();

            RList = new ObservableCollection<RecommandUser>();

            this.RecommandListSelector.ItemsSource = RList;
            this.RecommandListSelector.IsSelectionEnabled = true;
        }

        #endregion

        #region BindNav Ctrl
        /// <summary>
        /// BindNav is unlocked only for the duration of this index change; BindNav_SelectionChanged
        /// relocks it through SwitchComplete.
        /// </summary>
        private void SwitchContent(int index)
        {
            this.BindNav.IsLocked = false;
            this.BindNav.SelectedIndex = index;
            this.BindNav.UpdateLayout();
        }

        private void SwitchComplete()
        {
            this.BindNav.IsLocked = true;
            this.BindNav.UpdateLayout();
        }
        #endregion

        #region Start
        private void WeiboLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            StatisticsHelper.onEvent("WeiboLogin", "微博登录");

            //切换绑定控件
            SwitchContent(kLogInIndx);
        }

        /// <summary>
        /// On a new navigation this sets up binding and loads recommendations; on any other
        /// navigation mode it only restores the step, and only if OnBindCompleted has already run.
        /// </summary>
        protected async override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (e.NavigationMode != NavigationMode.New)
            {
                if (_isCallbackUsed)
                {
                    if (_bindSuccess)
                        SwitchContent(kLogInSuccessIdx);
                    else
                        SwitchContent(kLogInIndx);
                }
            }
            else
            {
                // An already authorized account skips the whole flow, leaving via back or to the
                // weibo home page.
                var Weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
                if (Weibo.Account.IsAuthorized)
                {
                    GoHomeOrBack();
                    return;
                }

                //显示布局
                this.LayoutRoot.Visibility = Visibility.Visible;
                //添加绑定
                var weiboControl = new SinaAuthControl();
                BindingContent.Content = weiboControl;

                // Passing this as the bind callback is what makes OnBindCompleted receive the
                // login result.
                Weibo.Bind(weiboControl, this);
                this.BindingContent.UpdateLayout();
                SwitchContent(kLogInIndx);

                // The list is emptied before the fetch so the loaded users are not appended to
                // earlier entries.
                this.RList.Clear();
                
                await GetRecommendUsers();
            }

            // Selects every loaded item; this also runs on back navigation, adding the whole list
            // to SelectedItems again.
            foreach (var item in this.RecommandListSelector.ItemsSource)
            {
                this.RecommandListSelector.SelectedItems.Add(item);
            }
        }        

        #endregion

        #region LogIn
        /// <summary>
        /// The flags are set before the dispatched switch, so a later OnNavigatedTo sees the
        /// result; BeginInvoke moves the UI change onto the dispatcher thread whatever thread calls
        /// this.
        /// </summary>
        public void OnBindCompleted(bool success)
        {
            _bindSuccess = success;

            _isCallbackUsed = true;

            Dispatcher.BeginInvoke(() =>
            {
                if (success)
                    SwitchContent(kLogInSuccessIdx);
                else
                    SwitchContent(kLogInIndx);
            });
        }
        #endregion

        #region Next
        private async void SuccessNext_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
            bool isCheck = this.NotifyFriendChk.IsChecked == true;
            if (isCheck)
            {
                // The post itself runs on the dispatcher through Invoke; awaiting it means the
                // recommend step is shown only after the Post call has returned.
                await Task.Run(() =>
                {
                    Deployment.Current.Dispatcher.Invoke(() =>
                    {
                        String recommand = "我安装魔力视频播放器LanreLin WP版啦！各种格式、高清无损的音视频无须转码，拷贝即可播放！各大网站视频、新浪微博中的视频全能在线看、缓存离线看！立即安装，体验视频有魔力的感觉！下载地址：http://player.example/w";

                        string path = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
                        // The attached image is taken from Web/img under the app's local folder.
                        string fullpath = System.IO.Path.Combine(path, "Web", "img", "lanrelin-share.jpg");

                        var Weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);

                        Log.LogValue = "-------------------我安装魔力视频播放器LanreLin WP版啦！各种格式、高清无损的音视频无须转码，拷贝即可播放！各大网站视频、新浪微博中的视频全能在线看、缓存离线看！立即安装，体验视频有魔力的感觉！下载地址：http://player.example/w";

                        // This page is the callback, and its OnWeiboSuccess and OnWeiboFailed are
                        // empty, so the post's outcome does not change the flow.
                        Weibo.Post(recommand, fullpath, this, null);
                        Log.LogValue = "-------------------sent";
                    });
                });
            }   

            SwitchContent(kRecommandIdx);
        }
        #endregion

        async void RecommandBtn_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the first press reselects every item and follows nobody; a
            // second press then follows the whole list.
            if (this.RecommandListSelector.SelectedItems.Count == 0)
            {
                foreach (var recommandUser in this.RecommandListSelector.ItemsSource)
                {
                    this.RecommandListSelector.SelectedItems.Add(recommandUser);
                }

                return;
            }

            await Task.Run(() =>
            {
                Deployment.Current.Dispatcher.Invoke(() =>
                {
                    // Iterates the selector's live selection on the dispatcher thread.
                    var selectedItems = this.RecommandListSelector.SelectedItems;

                    int i = 0;
                    foreach (var recommandUser in selectedItems)
                    {
                        var data = recommandUser as RecommandUser;

                        // A failing follow call is swallowed so the remaining selected users are
                        // still followed.
                        try
                        {
                            var Weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);
                            Weibo.FollowUser(0, data.Name, this, null);

                            i++;
                        }
                        catch (Exception) { }
                    }

                    // Leaves right after issuing the follow calls, without waiting for their
                    // callbacks.
                    GoHomeOrBack();
                });
            });
        }

        #region IWeiboCallback 成员

        public void OnWeiboSuccess(object result, object context)
        {
        }

        public void OnWeiboFailed(object context)
        {
        }

        #endregion

        #region GoHome

        private void SkipBtn_Click(object sender, RoutedEventArgs e)
        {
            GoHomeOrBack();
        }

        #endregion

        /// <summary>
        /// Relocks BindNav after each index change that SwitchContent unlocked it for.
        /// </summary>
        private void BindNav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SwitchComplete();
        }

        /// <summary>
        /// Fetches the recommendation JSON and fills RList, choosing the first available source:
        /// the downloaded text, which is also saved to videoweibo.json, then that saved file, then
        /// the built-in JSON. WebClient's completion event is bridged to a Task through the
        /// TaskCompletionSource.
        /// </summary>
        async Task GetRecommendUsers()
        {
            try
            {
                WebClient wc = new WebClient();
                var tcs = new TaskCompletionSource<String>();
                wc.DownloadStringCompleted += (s, e) =>
                {
                    var path = Path.Combine(Singleton<FileManager>.Instance.LocalFolder.Path, "videoweibo.json");

                    // Any download error or cancellation falls back to the copy saved by an
                    // earlier successful download.
                    if (e.Error != null || e.Cancelled)
                    {
                        String localJson = null;
                        if (File.Exists(path))
                        {
                            try
                            {
                                using (StreamReader sr = File.OpenText(path))
                                {
                                    localJson = sr.ReadToEnd();

                                    sr.Close();
                                }
                            }
                            catch { }
                        }

                        // A missing, unreadable or empty cache file leads to the embedded default
                        // list.
                        if (string.IsNullOrEmpty(localJson))
                        {
                            localJson =
                                @"{""sina_recommend_user"":[{""avatar"":""http://tp4.sinaimg.cn/1666109895/50/1279885362/1"",""name"":""TEDtoChina""},{""avatar"":""http://tp1.sinaimg.cn/3185044912/50/40023139863/1"",""name"":""ECO视频""},{""avatar"":""http://tp4.sinaimg.cn/1886003195/50/5661678027/1"",""name"":""新浪公开课""},{""avatar"":""http://tp4.sinaimg.cn/1644311515/50/40002087945/1"",""name"":""掘图志微博""},{""avatar"":""http://tp3.sinaimg.cn/1891602434/50/40001389264/1"",""name"":""酷客春季""},{""avatar"":""http://tp1.sinaimg.cn/2375866212/50/40031890746/1"",""name"":""NBA篮球实用技巧""},{""avatar"":""http://tp2.sinaimg.cn/3097257037/50/40033318021/1"",""name"":""电影MV音乐""},{""avatar"":""http://tp4.sinaimg.cn/2615278891/50/40003292181/0"",""name"":""影视音乐网""},{""avatar"":""http://tp1.sinaimg.cn/1698229264/50/5661743588/0"",""name"":""音悦台""},{""avatar"":""http://tp4.sinaimg.cn/2346404435/50/5680792783/1"",""name"":""精彩电影收集""},{""avatar"":""http://tp1.sinaimg.cn/2281386844/50/5623749790/0"",""name"":""最热视频精选""},{""avatar"":""http://tp1.sinaimg.cn/2455062604/50/5635330478/0"",""name"":""看微博高清电影""}, {""avatar"":""http://tp2.sinaimg.cn/1639483893/50/1292323046/1"",""name"":""美剧迷""},{""avatar"":""http://tp4.sinaimg.cn/2203618091/50/5649586216/1"",""name"":""韩剧动态""},{""avatar"":""http://tp3.sinaimg.cn/1722647874/50/40031604645/1"",""name"":""大麦网""},{""avatar"":""http://tp3.sinaimg.cn/2918414262/50/5638849738/0"",""name"":""魔力追剧指南""},{""avatar"":""http://tp3.sinaimg.cn/1514136394/50/1283204023/1"",""name"":""毒舌列文""},{""avatar"":""http://tp4.sinaimg.cn/2190474723/50/5661570403/1"",""name"":""微漫友""},{""avatar"":""http://tp1.sinaimg.cn/2475951304/50/5678694552/1"",""name"":""魔力视频播放器Lanrelin""}]}";
                        }

                        tcs.TrySetResult(localJson);
                    }
                    else
                    {
                        // The result is handed over before the file write, so a failure to save
                        // the cache, which is swallowed, does not affect this load.
                        tcs.TrySetResult(e.Result);

                        try
                        {
                            using (StreamWriter sw = new StreamWriter(path))
                            {
                                sw.Write(e.Result);

                                sw.Close();
                            }

                        }
                        catch { }
                    }
                };

                wc.DownloadStringAsync(new Uri(KRecommandURL));

                string result = await tcs.Task;

                // Parsing runs on the thread pool; the awaited list is then added to the bound
                // RList back on the caller's context.
                var recommandList = await Task.Run(() => SinaRecommandList.ParserRecommandUsers(result));
                if (recommandList != null)
                {
                    foreach (var item in recommandList)
                    {
                        this.RList.Add(item);
                    }
                }

            }
            catch (AggregateException ex)
            {
                // Only AggregateException is caught here, and each inner exception is logged;
                // other exception types propagate to the awaiting OnNavigatedTo.
                for (int i = 0; i < ex.InnerExceptions.Count; i++)
                {
                    Singleton<Log>.Instance.WriteLog("-- Get Recommand User Error {0}", ex.InnerExceptions[i]);
                }
            }
        }

        /// <summary>
        /// Switches selection mode straight back on whenever it is turned off, so the list always
        /// shows its selection state.
        /// </summary>
        private void RecommandListSelector_OnIsSelectionEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.RecommandListSelector.IsSelectionEnabled == false)
            {
                this.RecommandListSelector.IsSelectionEnabled = true;
            }
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            int index = this.BindNav.SelectedIndex;

            // From the success and recommend steps, Back leaves the page, going to the main page
            // when there is no back entry; the default back is cancelled, as the page has
            // navigated itself.
            if ((index == kLogInSuccessIdx) || (index == kRecommandIdx))
            {
                e.Cancel = true;
                if (!this.NavigationService.CanGoBack)
                {
                    base.NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
                }
                else
                {
                    base.NavigationService.GoBack();
                }
            }

            // When the account is still unauthorized and the most recent back entry is the weibo
            // share page, that entry is removed so going back does not return to it.
            var Weibo = WeiboFactory.GetInstance(WeiboAccountType.Sina);

            if (!Weibo.Account.IsAuthorized)
            {
                var first = base.NavigationService.BackStack.FirstOrDefault();
                if (first != null)
                {
                    if (first.Source.OriginalString.ToLower().Contains("weibosharepage.xaml"))
                    {
                        base.NavigationService.RemoveBackEntry();
                    }
                }    
            }

            // The base handler runs in every case, including after the cancel above.
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Goes back when there is history; otherwise opens the weibo home page so the user is
        /// never left on this page.
        /// </summary>
        private void GoHomeOrBack()
        {
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
            }
            else
            {
                this.NavigationService.Navigate(new Uri("/WeiboHomePage.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Unlike GoHomeOrBack, this does nothing when there is no back entry.
        /// </summary>
        private void WeiboSkipBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
            }
        }
    }
}
