/*
 * Sets up the connector for the Tencent account type by passing WeiboAccountType.Tencent to the
 * BaseWeibo constructor, and shares one instance through GetInstance. Every operation overridden
 * here throws NotImplementedException as soon as it is called. That covers binding, token refresh,
 * user lookups, follow and unfollow, posting, reposting, favorites, comments, deletion and paged
 * lists. Callers reaching these members through a Tencent connector get that exception rather than
 * a callback.
 */
using System;
using System.Windows.Navigation;
using Elravex.Social.Weibo.Base;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo
{
    /// <summary>
    /// Connector registered under WeiboAccountType.Tencent; all behaviour comes from BaseWeibo.
    /// </summary>
    public class TencentWeibo : BaseWeibo
    {
        /// <summary>
        /// Created once at type load; GetInstance always returns this same object.
        /// </summary>
        internal static readonly TencentWeibo instance = new TencentWeibo();
        /// <summary>
        /// Returns the field set at type load, so repeated calls yield the same object; nothing in
        /// this class resets or replaces it.
        /// </summary>
        public static TencentWeibo GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The constructor is public, so callers can build further instances apart from the shared
        /// one; the account type is fixed to Tencent through the base constructor.
        /// </summary>
        public TencentWeibo()
            : base(WeiboAccountType.Tencent)
        {
        }

        /// <summary>
        /// The navigation service and bind callback are never used, so the caller's page navigation
        /// and callback are left untouched when this throws.
        /// </summary>
        public override void Bind(NavigationService navService, IWeiboBindCallback callback)
        {
            //不支持绑定
            throw new NotImplementedException();
        }

        /// <summary>
        /// No token state is read or written before the throw.
        /// </summary>
        public override void RefreshToken()
        {
           //不支持
            throw new NotImplementedException();
        }


        /// <summary>
        /// This parameterless overload throws just like the lookup by uid and screen name further
        /// down.
        /// </summary>
        public override void GetUserInfo()
        {
            //不支持
            throw new NotImplementedException();
        }

        /// <summary>
        /// The throw comes first, so callback is never invoked and context is never handed back; a
        /// caller waiting on the callback gets an exception instead.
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

        /// <summary>
        /// Neither text nor picPath is inspected, so null or empty arguments produce the same
        /// exception rather than a validation error.
        /// </summary>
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
        /// Page numbers are not range-checked; page 0, 1 or a negative value all end in the same
        /// exception.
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

        /// <summary>
        /// The overload that takes userId behaves like the page-only version above it.
        /// </summary>
        public override void GetWeiboVideoMessages(int page, ulong userId, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }

        /// <summary>
        /// Like every other override in this class, this one throws without doing any work.
        /// </summary>
        public override void GetFavoriteWeiboVideoMessages(int page, IWeiboCallback callback, object context)
        {
            //不支持
            throw new NotImplementedException();
        }
    }
}
