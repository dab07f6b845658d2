/*
 * Comment model that adds nothing to the fields of WeiboContent.
 */
using System.Windows;

namespace Elravex.Social.Weibo.Model
{
    public class WeiboComment : WeiboContent
    {
        public WeiboComment()
        {
            
        }
    }
}
