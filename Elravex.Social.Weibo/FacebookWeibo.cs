/*
 * Connects the Facebook account type to the weibo interface without any remote operation. A single
 * shared instance is built when the type initializes; its base constructor loads or creates the
 * Facebook account row, and GetInstance returns it. Each abstract member is overridden to throw
 * NotImplementedException. Only inherited account members such as BindSuccess, UnBind and
 * GetUserInfoSuccess do work.
 */
using System;
using System.Windows.Navigation;

using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo
{
    public class FacebookWeibo : BaseWeibo
    {
        /// <summary>
        /// The base constructor's database query runs when this initializer does.
        /// </summary>
        internal static readonly FacebookWeibo instance = new FacebookWeibo();

        /// <summary>
        /// Returns the shared object; the public constructor still lets code make separate
        /// instances, each with its own loaded copy of the account.
        /// </summary>
        public static FacebookWeibo GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Passing Facebook makes the base constructor load the row keyed by that type.
        /// </summary>
        public FacebookWeibo()
            : base(WeiboAccountType.Facebook)
        {
            
        }

        /// <summary>
        /// Only this navigation overload throws; the inherited Bind that takes a binder is not
        /// overridden and still runs its event flow.
        /// </summary>
        public override void Bind(NavigationService navService, IWeiboBindCallback callback)
        {
            //不支持绑定
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws like the rest; the stored token is never renewed through this class.
        /// </summary>
        public override void RefreshToken()
        {
           //不支持
            throw new NotImplementedException();
        }


        /// <summary>
        /// BindSuccess calls this when the stored nickname or avatar is empty, and the exception
        /// then leaves BindSuccess before its Save.
        /// </summary>
        public override void GetUserInfo()
        {
            //不支持
            throw new NotImplementedException();
        }

        /// <summary>
        /// The follow, post, favorite and comment operations below all throw the same way, whatever
        /// their arguments.
        /// </summary>
        public override void IsFollowedUser(ulong selfID, ulong userId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void FollowUser(ulong userId, string screen_name, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void UnfollowUser(ulong userId, string screen_name, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void Post(string text, string picPath, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void Repost(string text, ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void Favorite(ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void RemoveFavorite(ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void CommentTo(string text, ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void ReplyComment(string text, ulong weiboId, ulong commentId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void DeletePost(ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void DeleteComment(ulong commentId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        /// <summary>
        /// Paged reads throw before the page number is looked at, so no page range applies.
        /// </summary>
        public override void GetComments(int page, ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void GetReposts(int page, ulong weiboId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void GetUserInfo(ulong uid, string screen_name, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void GetWeiboVideoMessages(int page, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void GetWeiboVideoMessages(int page, ulong userId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        public override void GetFavoriteWeiboVideoMessages(int page, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }
    }
}
