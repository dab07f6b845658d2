/*
 * Adds actions to a media source that put it on the phone's Start screen or share it to Weibo or
 * WeChat. Each public action hands its work to Task.Run and then back to the UI dispatcher, where
 * it reads the source's caption, thumbnail, duration and referrer URL. Private helpers shorten the
 * tile title, format the duration and show toasts. A purchase prompt keeps its dismissal handler
 * in a static field.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Threading.Tasks;
using Elravex.LanreLin.Resources;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Elravex.Utils;
using Elravex.Model;
using Elravex.Download;
using Elravex.MediaEngine;
using Elravex.Utils.Extensions;
using Elravex.MediaEngine.Common;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Coding4Fun.Toolkit.Controls;
using Microsoft.Phone.Tasks;
using Elravex.Share;
using Elravex.Social.Weibo;
using Elravex.Net.Utils;
using Elravex.LanreLin.Controls;

namespace Elravex.LanreLin.Extensions
{
    public static class IMediaSourceExtension
    {
        /// <summary>
        /// Shortens a caption for a tile title by display width. Characters from 0x20 to 0x7F count
        /// 1 and all others count 2, and characters are added until the count reaches 16, then
        /// "..." is added. Example: "Holiday trip video" (18 ASCII characters) becomes "Holiday
        /// trip vid...". A 10-character wide-script caption becomes its first 8 characters plus
        /// "...".
        /// </summary>
        private static string SubString(string srcString)
        {
            if (!string.IsNullOrEmpty(srcString))
            {
                // Captions of 9 characters or fewer are never cut. A longer caption that never
                // reaches a width of 16, such as 12 ASCII characters, also comes back whole and
                // gets no "...".
                if (srcString.Length > 9)
                {
                    int nLen = 0;  //计算字符串的长度，双字节字符计数+2
                    char[] ch = srcString.ToCharArray();
                    var sb = new StringBuilder();
                    foreach (char chr in ch)
                    {
                        // The lower-cased copy is used only for the range test; the original
                        // character is what gets appended.
                        var c = char.ToLower(chr);
                        if (c >= 0x0020 && c <= 0x007f) nLen++;
                        else nLen += 2;

                        sb.Append(chr);
                        if (nLen >= 16)
                        {
                            sb.Append("...");
                            break;
                        }
                    }

                    return sb.ToString();
                }
                else
                {
                    return srcString;
                }
            }

            return srcString;
        }

        /// <summary>
        /// Holds the handler from the latest purchase prompt. Each call to the prompt method
        /// replaces it.
        /// </summary>
        static EventHandler<DismissedEventArgs> _noFreeHandler;

        /// <summary>
        /// 获取无水印Pro 提示dialog
        /// </summary>
        private static void mViewModel_FreeVersionCheck()
        {
            // The event is logged before the dialog opens, so it is counted even if the user
            // cancels.
            Elravex.Utils.Statistic.StatisticsHelper.onEvent("PurchaseDialog", "主动点击");
            CustomMessageBox dialog = new CustomMessageBox();
            dialog.Caption = AppResources.AppToast;
            dialog.Message = AppResources.SettingUpgradeToProMsg;
            dialog.LeftButtonContent = AppResources.CancelName;
            dialog.RightButtonContent = AppResources.YesName;
            dialog.IsFullScreen = false;
            _noFreeHandler = (s1, e1) =>
            {
                switch (e1.Result)
                {
                    // Only the right (Yes) button does anything: it opens the store detail page
                    // for the Pro app's ID. All other results just close the dialog.
                    case CustomMessageBoxResult.RightButton:
                        Elravex.Utils.Statistic.StatisticsHelper.onEvent("Purchase", "主动点击");
                        MarketplaceDetailTask lMarketplaceDetailTask = new MarketplaceDetailTask();
                        lMarketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
                        lMarketplaceDetailTask.ContentIdentifier = AppSetting.Instance.GetAppID(AppType.ElravexVideoPro);
                        lMarketplaceDetailTask.Show();
                        break;
                    case CustomMessageBoxResult.LeftButton:
                        break;
                    case CustomMessageBoxResult.None:
                        break;
                    default:
                        break;
                }
            };
            dialog.Dismissed += _noFreeHandler;
            dialog.Show();
        }

        /// <summary>
        /// PinToStart
        /// </summary>
        /// <param name="source"></param>
        public static void PinToStart(this IMediaSource source)
        {
            if (source == null)
            {
                return;
            }

            // The work is queued off the caller and then invoked on the UI dispatcher, because
            // creating tiles and showing a MessageBox need the UI thread.
            Task.Run(() =>
            {
                Deployment.Current.Dispatcher.Invoke(() =>
                {
                    // The navigation URI is both the tile's launch target and its identity. Local
                    // files get "?path=<Id>", downloads get "?dl=<Id>", and any other source type
                    // gets plain "/MainPage.xaml". Only one branch can match, since SourceType
                    // holds one value.
                    StringBuilder navString = new StringBuilder("/MainPage.xaml");
                    //如果是本地文件
                    //Local
                    if (source.SourceType == MediaSourceType.Local)
                    {
                        VideoFile file = source as VideoFile;
                        navString.AppendFormat("?{0}={1}", "path", file.Id.Value);
                    }

                    //如果是离线的
                    //Downloading
                    if (source.SourceType == MediaSourceType.Downloading)
                    {
                        Downloading dFile = source as Downloading;
                        navString.AppendFormat("?{0}={1}", "dl", dFile.Id.Value);
                    }

                    string originIconPath = source.Thumbnail;
                    // Only the file name is taken from this FileInfo. It names both the copy and
                    // the isostore URI below.
                    FileInfo iconFile = new FileInfo(originIconPath);
                    // Tile images have to come from the Shared/ShellContent area of isolated
                    // storage, so the thumbnail is copied into a "Titls" subfolder there. The
                    // folder is created on first use.
                    string titlesFolder = Path.Combine(Singleton<FileManager>.Instance.ShellContentFolder, "Titls");
                    if (!FileManager.isFolderExists(titlesFolder))
                    {
                        FileManager.createFolder(titlesFolder);
                    }

                    string newIconPath = Path.Combine(titlesFolder, iconFile.Name);

                    if (File.Exists(source.Thumbnail))
                    {
                        try
                        {
                            // An older copy with the same name is deleted first so the new copy
                            // can take its place.
                            if (File.Exists(newIconPath))
                            {
                                File.Delete(newIconPath);
                                Log.LogValue = "delete :" + newIconPath;
                            }
                            FileManager.copyFile(originIconPath, newIconPath);
                        }
                        catch (FileNotFoundException e)
                        {
                            Singleton<Log>.Instance.WriteLog("file {0} not found." + e, source.Thumbnail);
                        }
                        catch (Exception)
                        {
                        }

                    }

                    // This URI points at the same file name under Shared/ShellContent/Titls. It is
                    // used only if the copy is actually there.
                    Uri backgroundPath = new Uri("isostore:/Shared/ShellContent/Titls/" + iconFile.Name, UriKind.Absolute);
                    if (!File.Exists(newIconPath))
                    {
                        backgroundPath = new Uri("/Assets/Imgs/VideoDefaultIcon.png", UriKind.Relative);
                    }

                    var tileData = new StandardTileData
                    {
                        BackgroundImage = backgroundPath
                    };
                    // The front of the tile shows the shortened caption. The back shows the
                    // formatted duration and the full caption, with no back image.
                    tileData.Title = SubString(source.Caption);
                    string timeLong = ConvertToTimeString(source.Duration);
                    tileData.BackTitle = timeLong;
                    tileData.BackContent = source.Caption;
                    tileData.BackBackgroundImage = null;

                    // Duplicates are found by the whole navigation URI. An existing tile triggers
                    // a notice instead of a second tile.
                    ShellTile tile2 = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString() == navString.ToString());
                    if (tile2 == null)
                    {
                        ShellTile.Create(new Uri(navString.ToString(), UriKind.Relative), tileData);
                    }
                    else
                    {
                        MessageBox.Show(AppResources.AlreadyPined);
                    }
                });
            });
        }

        /// <summary>
        /// ConvertToTimeString
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        static string ConvertToTimeString(double d)
        {
            // Duration is in milliseconds. Anything over 3,600,000 gets hours: 5,025,000 ms gives
            // "01:23:45", while 83,000 ms gives "01:23".
            TimeSpan ts = TimeSpan.FromMilliseconds(d);
            if (d > 1 * 3600 * 1000) //如果大于 1小时
            {
                return ts.ToString(@"hh\:mm\:ss");
            }
            else
            {
                return ts.ToString(@"mm\:ss");
            }
        }

        /// <summary>
        /// ShareToWeibo
        /// </summary>
        /// <param name="source"></param>
        /// <param name="navigationService"></param>
        public static void ShareToWeibo(this IMediaSource source, NavigationService navigationService)
        {
            // The network check comes before the null check, so a null source with no connection
            // still shows the offline toast.
            if (!Reachability.IsRealNetworkConnect())
            {
                ShowToast(AppResources.NetworkAlertNotConnected, 3000);
                return;
            }
            if (source == null)
            {
                return;
            }

            Task.Run(() =>
            {
                Deployment.Current.Dispatcher.Invoke(() =>
                {
                    //如果是离线的
                    //Downloading
                    if (source is Downloading)
                    {
                        // The last extension is removed from the caption: "clip.final.mp4" becomes
                        // "clip.final". A caption without a dot stays as it is.
                        string fileName = source.Caption;
                        if (fileName.Contains("."))
                        {
                            fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
                        }
                        // Downloads add their referrer URL to the message. The text and the image
                        // path are each escaped because they become query-string values for the
                        // share page.
                        var text = Uri.EscapeDataString(AppResources.WeiboShareMsgPrefix + fileName + " " + source.ReferrerUrl);
                        var image = source.Thumbnail;
                        // A missing thumbnail is replaced by a bundled share image, so the share
                        // page always gets an image path.
                        if (!File.Exists(image))
                        {
                            image = "/Assets/Imgs/weibovideo_default.png";
                        }
                        image = Uri.EscapeDataString(image);
                        navigationService.Navigate(new Uri(string.Format("/Elravex.LanreLin;component/WeiboSharePage.xaml?text={0}&image={1}"
                            , text, image), UriKind.Relative));
                    }

                    //如果是本地媒体
                    //Local
                    else if (source is VideoFile)
                    {
                        string fileName = source.Caption;
                        if (fileName.Contains("."))
                        {
                            fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
                        }

                        var text = Uri.EscapeDataString(AppResources.WeiboShareMsgPrefix + fileName);
                        var image = source.Thumbnail;
                        if (!File.Exists(image))
                        {
                            if (source.IsMusic)
                            {
                                image = "/Assets/Imgs/MusicDefaultIcon.png";
                            }
                            else
                            {
                                image = "/Assets/Imgs/VideoDefaultIcon.png";
                            }
                        }

                        image = Uri.EscapeDataString(image);
                        navigationService.Navigate(new Uri(string.Format("/Elravex.LanreLin;component/WeiboSharePage.xaml?text={0}&image={1}"
                            , text, image), UriKind.Relative));
                    }
                });
            });
        }

        /// <summary>
        /// ShareToWeixin
        /// </summary>
        /// <param name="source"></param>
        public static void ShareToWeiChat(this IMediaSource source, ReqType req)
        {
            // req chooses the WeChat target, either a chat session or the timeline. Other values
            // reach the sending code but match no branch when the thumbnail is missing.
            if (!Reachability.IsRealNetworkConnect())
            {
                ShowToast(AppResources.NetworkAlertNotConnected, 3000);
                return;
            }

            //1.将缩略图压缩后的字节数组
            Task.Run(() =>
            {
                Deployment.Current.Dispatcher.Invoke(() =>
                {
                    var preView = source.Thumbnail;

                    string fileName = source.Caption;
                    if (fileName.Contains("."))
                    {
                        fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
                    }

                    // This small preview is the thumbnail scaled to 240x180, or a bundled 176x176
                    // image when the thumbnail file is missing. Every message type below uses it.
                    byte[] thumbBytes = File.Exists(preView) ?
                        Utility.GetZoomBytes(preView, 240, 180)
                        : Utility.ReadRes("Assets/extension-large-176x176.png");
                    //2.1 如果是可以打开的网页视频就把网页链接发送过去
                    if (source.ReferrerUrl != null && source.ReferrerUrl.StartsWith("http") &&
                        source.SourceSubType != MediaSourceSubType.BaiduPanWebview &&
                        source.SourceSubType != MediaSourceSubType.HeiPan &&
                        source.SourceSubType != MediaSourceSubType.TVBox
                    )
                    {
                        WeChatMessageSender.SendPageMessage(req, "",
                            string.Format(AppResources.WeChatShareMsgPrefix,fileName),
                            thumbBytes, source.ReferrerUrl);

                    }
                    else //2.2 如果不是可以打开的网页视频就将截图发送过去
                    {


                        if (File.Exists(preView))
                        {
                            // The full scaled screenshot is the image body and thumbBytes is its
                            // preview. If either one comes back null, a text message is sent
                            // instead.
                            var thumb = Utility.GetZoomBytes(preView);
                            if (thumb != null && thumbBytes != null)
                            {
                                WeChatMessageSender.SendImageMessage(req, AppResources.LanreLinScreenshotShare,
                                    AppResources.WeChatTipsName, thumbBytes, thumb, null);
                            }
                            else
                            {
                                WeChatMessageSender.SendTextMessage(req, "",
                                    string.Format(AppResources.WeChatShareMsgPrefix,fileName), thumbBytes);
                            }
                        }
                        else
                        {
                            // With no thumbnail file, a chat session gets a text message and the
                            // timeline gets the bundled image as both body and preview.
                            if (req == ReqType.WXSceneSession)
                            {
                                WeChatMessageSender.SendTextMessage(req, "", string.Format(AppResources.WeChatShareMsgPrefix,fileName),
                                    thumbBytes);
                            }

                            if (req == ReqType.WXSceneTimeline)
                            {
                                WeChatMessageSender.SendImageMessage(req, AppResources.LanreLinScreenshotShare,
                                    AppResources.WeChatTipsName, thumbBytes, thumbBytes, null);

                            }
                        }
                    }
                });
            });

        }

        /// <summary>
        /// 弹出右负Toast
        /// </summary>
        public static void ShowToast(string msg, int millisecond)
        {
            // millisecond sets how long the toast stays before it hides. Every caller here passes
            // 3000.
            ToastPrompt toast = new ToastPrompt()
            {
                Message = msg,
                MillisecondsUntilHidden = millisecond
            };
            toast.Show();
        }
    }
}
