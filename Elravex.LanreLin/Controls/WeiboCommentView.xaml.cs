/*
 * Handles taps and menu choices for one item view whose DataContext can be a WeiboComment or a
 * WeiboMessage. Reply and repost store a WeiboShareContent in the static
 * WeiboSharePage.CurrentShareContent and only then navigate to the share page. That order lets the
 * newly opened page find its content. Control_Loaded labels the context menu's first item to match
 * what Reply_Click will do for the bound type. Copy and the avatar tap work on any bound
 * WeiboContent.
 */
using Elravex.LanreLin.Resources;
using Elravex.Social.Weibo.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elravex.LanreLin.Controls
{
    public partial class WeiboCommentView : UserControl
    {
        public WeiboCommentView()
        {
            InitializeComponent();
        }

        private void Reply_Click(object sender, RoutedEventArgs e)
        {
            var context = this.DataContext;
            if (context == null)
            {
                return;
            }

            var contextType = context.GetType();
            // The check compares exact runtime types, so a subclass of either type matches neither
            // branch, and any other type does nothing.
            if (contextType == typeof(WeiboComment))
            {
                WeiboComment comment = this.DataContext as WeiboComment;
                // A reply also needs the id of the message being viewed, which only an enclosing
                // WeiboDetailPage supplies; outside one, the reply is dropped silently.
                WeiboDetailPage detailPage = this.GetParentByType<WeiboDetailPage>();
                if (detailPage == null)
                {
                    return;
                }

                // The static share content must be assigned before Navigate, or the share page
                // would open with stale or null content.
                WeiboSharePage.CurrentShareContent = new WeiboShareContent()
                {
                    AccountType = WeiboAccountType.SinaWeibo,
                    ShareOpt = WeiboShareOpt.Reply,
                    CommentId = comment.Id,
                    WeiboId = detailPage.ViewModel.Message.Id,
                };
                (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboSharePage.xaml", UriKind.Relative));
            }
            else if (contextType == typeof(WeiboMessage))
            {
                WeiboMessage weiboMessage = this.DataContext as WeiboMessage;
                // The repost text quotes the original as "//@nick: text"; for nick "a" and text
                // "b" it becomes "//@a: b".
                WeiboSharePage.CurrentShareContent = new WeiboShareContent()
                {
                    AccountType = WeiboAccountType.SinaWeibo,
                    ShareOpt = WeiboShareOpt.Repost,
                    WeiboId = weiboMessage.Id,
                    Message = "//@" + weiboMessage.User.NickName + ": " + weiboMessage.Text
                };
                (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboSharePage.xaml", UriKind.Relative));
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            var weiboContent = this.DataContext as WeiboContent;
            if (weiboContent != null)
            {
                Clipboard.SetText(weiboContent.Text);
            }
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            var context = this.DataContext;
            if (context == null)
            {
                return;
            }

            // This assumes the menu's first item is the reply/repost entry that Reply_Click
            // serves.
            var item = WeiboContextMenu.Items[0] as Microsoft.Phone.Controls.MenuItem;
            if (item != null)
            {
                // The header uses the same exact-type test as Reply_Click: a WeiboMessage gets
                // Repost, and every other non-null context gets Reply.
                item.Header = context.GetType() == typeof(WeiboMessage) ? AppResources.WeiboOptRepost : AppResources.WeiboOptReply;
            }
        }

        private void LayoutRoot_Tap(object sender, GestureEventArgs e)
        {
            // A tap anywhere on the item opens its context menu, passing the gesture so the menu
            // can position itself.
            WeiboContextMenu.Open(e);
        }

        private void AvatarButton_Tap(object sender, GestureEventArgs e)
        {
            // Marking the tap handled keeps ancestor Tap handlers that skip handled events from
            // also acting on it.
            e.Handled = true;

            var weiboContent = this.DataContext as WeiboContent;
            if (weiboContent == null || weiboContent.User == null)
            {
                return;
            }

            ViewModels.WeiboUserViewModel.CurrentWeiboUser = weiboContent.User;
            (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new Uri("/WeiboUserPage.xaml", UriKind.Relative));
        }
    }
}
