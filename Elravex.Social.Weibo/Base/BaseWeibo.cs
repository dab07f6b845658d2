/*
 * Keeps the single stored account for one weibo service type and the steps that change it. The
 * constructor loads or creates Account. On success, Bind calls BindSuccess, which saves the tokens
 * and, when nickname or avatar is missing, calls the subclass's GetUserInfo. UnBind clears and
 * saves the account, then calls Close. Network operations are abstract and return void, so
 * subclasses report back through the IWeiboCallback passed in.
 */
using System.Linq;
using System.Windows.Navigation;
using Elravex.Utils;
using Elravex.Social.Weibo.Model;

namespace Elravex.Social.Weibo.Base
{
    public abstract class BaseWeibo : IWeibo
    {
        /// <summary>
        /// Assigned only in the constructor; every later change mutates this object and persists it
        /// through Save.
        /// </summary>
        public WeiboAccount Account { get; private set; }

        public const int MESSAGEPAGESIZE = 10;
        public const int REPOSTPAGESIZE = 20;
        public const int COMMENTPAGESIZE = 20;

        public BaseWeibo(WeiboAccountType type)
        {
            // Type is the primary key, so at most one row matches; FirstOrDefault yields null when
            // no account of this type was ever saved.
            Account = DataBaseHelper.InstanceMainDb.Query<WeiboAccount>("select * from WeiboAccount where Type=?", type).FirstOrDefault();

            if (Account == null || Account.Type != type)
            {
                // The new account holds no token and stays only in memory until Save runs.
                Account = new WeiboAccount(type);
            }
        }

        /// <summary>
        /// Starts the sign-in UI; an account it signs in is stored (BindSuccess), and the callback
        /// hears whether the sign-in ended that way.
        /// </summary>
        public virtual void Bind(IWeiboBinder binder, IWeiboBindCallback callback)
        {
            // Handlers are attached before binder.Bind() so an outcome raised during that call is
            // not missed; each Bind call on the same binder attaches another set.
            binder.BindComplete += (sender, account) =>
            {
                BindSuccess(account.AccessToken, account.RefreshToken, account.ExpiredTime, account.UserId);
                // Storing first means the callback already sees the new tokens in Account.
                callback.OnBindCompleted(true);
            };
            binder.BindFailed += (sender, ex) => callback.OnBindCompleted(false);
            binder.BindCancel += (sender, e) => callback.OnBindCompleted(false);
            binder.Bind();
        }

        public abstract void Bind(NavigationService navService, IWeiboBindCallback callback);

        /// <summary>
        /// Tokens are always replaced; userId is written only when nickname or avatar is empty,
        /// just before GetUserInfo runs. Save comes last in both cases.
        /// </summary>
        public void BindSuccess(string accessToken, string refreshToken, long expiredTime, string userId)
        {
            Account.SetToken(accessToken, refreshToken, expiredTime);

            if (!Account.IsUserValid)
            {
                Account.User.Id = userId;

                GetUserInfo();
            }

            Account.Save();
        }

        public void BindFailed()
        {
            
        }

        /// <summary>
        /// Clear keeps Type, so Save updates the existing row with the emptied values instead of
        /// removing it.
        /// </summary>
        public void UnBind()
        {
            Account.Clear();
            Account.Save();

            Close();
        }

        /// <summary>
        /// Empty by default; UnBind calls it after saving the cleared account.
        /// </summary>
        public virtual void Close()
        {
            
        }

        public abstract void GetUserInfo();

        public void GetUserInfoSuccess(string userId, string nickName, string avatar)
        {
            Account.User.Id = userId;
            Account.User.NickName = nickName;
            Account.User.Avatar = avatar;

            Account.Save();
        }

        public abstract void RefreshToken();

        public abstract void IsFollowedUser(ulong selfID,ulong userId,IWeiboCallback callback,object context);

        public abstract void FollowUser(ulong userId,string screen_name,IWeiboCallback callback,object context);

        public abstract void UnfollowUser(ulong userId,string screen_name,IWeiboCallback callback, object context);

        public abstract void Post(string text,string picPath,IWeiboCallback callback, object context);

        public abstract void Repost(string text,ulong weiboId,IWeiboCallback callback, object context);

        public abstract void Favorite(ulong weiboId, IWeiboCallback callback, object context);

        public abstract void RemoveFavorite(ulong weiboId, IWeiboCallback callback, object context);

        public abstract void CommentTo(string text,ulong weiboId,IWeiboCallback callback, object context);

        public abstract void ReplyComment(string text, ulong weiboId, ulong commentId, IWeiboCallback callback, object context);

        public abstract void DeletePost(ulong weiboId, IWeiboCallback callback, object context);

        public abstract void DeleteComment(ulong commentId, IWeiboCallback callback, object context);

        public abstract void GetComments(int page,ulong weiboId,IWeiboCallback callback, object context);

        public abstract void GetReposts(int page, ulong weiboId, IWeiboCallback callback, object context);

        public abstract void GetUserInfo(ulong uid, string screen_name, IWeiboCallback callback, object context);

        public abstract void GetWeiboVideoMessages(int page,IWeiboCallback callback, object context);
        public abstract void GetWeiboVideoMessages(int page, ulong userId, IWeiboCallback callback, object context);
        public abstract void GetFavoriteWeiboVideoMessages(int page, IWeiboCallback callback, object context);

    }
}
