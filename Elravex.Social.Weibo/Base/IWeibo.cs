/*
 * Declares the social actions and paged queries that each provider implements: following, posting,
 * reposting, favoriting, commenting and deleting, plus fetching comments, reposts, user info and
 * video message pages. No method returns a value. Each takes an IWeiboCallback and a context
 * object, so its outcome comes back through the callback's success or failure method.
 */
using Elravex.Social.Weibo.Model;
using Newtonsoft.Json;

namespace Elravex.Social.Weibo.Base
{
    internal interface IWeibo
    {
        #region Weibo Actions
        /// <summary>
        /// Checks the follow relation between the account selfID and the user uuserId.
        /// </summary>
        void IsFollowedUser(ulong selfID, ulong uuserId, IWeiboCallback callback, object context);

        void FollowUser(ulong userId, string screen_name, IWeiboCallback callback, object context);

        void UnfollowUser(ulong userId, string screen_name, IWeiboCallback callback, object context);

        void Post(string text, string picPath, IWeiboCallback callback, object context);

        void Repost(string text, ulong weiboId, IWeiboCallback callback, object context);

        void Favorite(ulong weiboId, IWeiboCallback callback, object context);

        void RemoveFavorite(ulong weiboId, IWeiboCallback callback, object context);

        void CommentTo(string text, ulong weiboId, IWeiboCallback callback, object context);

        void ReplyComment(string text, ulong weiboId, ulong commentId, IWeiboCallback callback, object context);

        void DeletePost(ulong weiboId, IWeiboCallback callback, object context);

        void DeleteComment(ulong commentId, IWeiboCallback callback, object context);

        #region Weibo LoadMore

        /// <summary>
        /// page selects which page of results to fetch; it has the same role in the other paged
        /// queries below.
        /// </summary>
        void GetComments(int page, ulong weiboId, IWeiboCallback callback, object context);

        void GetReposts(int page, ulong weiboId, IWeiboCallback callback, object context);

        void GetUserInfo(ulong uid, string screen_name, IWeiboCallback callback, object context);

        void GetWeiboVideoMessages(int page, IWeiboCallback callback, object context);

        /// <summary>
        /// Same query as the overload above, limited to the messages of userId.
        /// </summary>
        void GetWeiboVideoMessages(int page, ulong userId, IWeiboCallback callback, object context);

        void GetFavoriteWeiboVideoMessages(int page, IWeiboCallback callback, object context);

        #endregion Weibo LoadMore

        #endregion Weibo Actions
    }
}
