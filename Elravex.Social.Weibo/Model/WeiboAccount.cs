/*
 * Holds one weibo account row: the token fields plus the WeiboUser whose id, nickname and avatar
 * are mapped to their own columns. Type is the key, so Save inserts the first time a type is
 * stored and updates afterwards, then posts a notification carrying the type. The Ignore-marked
 * checks derive sign-in and expiry state from these fields, with ExpiredTime in milliseconds.
 */
using System;
using System.Windows;

using Elravex.Common;
using Elravex.SQLite;
using Elravex.Utils;

namespace Elravex.Social.Weibo.Model
{
    public class WeiboAccount
    {
        [Column("Type")]
        [PrimaryKey]
        public WeiboAccountType Type { get; private set; }

        [Column("AccessToken")]
        public string AccessToken { get; private set; }

        [Column("RefreshToken")]
        public string RefreshToken { get; private set; }

        [Column("ExpiredTime")]
        public long ExpiredTime { get; private set; }

        [Ignore]
        public WeiboUser User { get; private set; }

        [Column("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Both constructors create User first, because these column properties read and write
        /// through it.
        /// </summary>
        [Column("UserId")]
        public string UserId
        {
            get { return User.Id; }
            set { User.Id = value; }
        }

        [Column("UserNickName")]
        public string UserNickName
        {
            get { return User.NickName; }
            set { User.NickName = value; }
        }

        [Column("UserAvatar")]
        public string UserAvatar
        {
            get { return User.Avatar; }
            set { User.Avatar = value; }
        }

        public WeiboAccount()
        {
            User = new WeiboUser();
        }

        public WeiboAccount(WeiboAccountType type)
        {
            Type = type;
            User = new WeiboUser();

        }

        public void SetToken(string accesToken, string refreshToken, long expiredTime)
        {
            AccessToken = accesToken;
            RefreshToken = refreshToken;
            ExpiredTime = expiredTime;
        }

        [Ignore]
        public bool IsAuthorized
        {
            get { return !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(UserId); }
        }

        [Ignore]
        public bool IsUserValid
        {
            // Only nickname and avatar count; an empty id still passes.
            get { return !string.IsNullOrEmpty(User.NickName) && !string.IsNullOrEmpty(User.Avatar); }
        }

        /// <summary>
        /// 检查token是否已经过期
        /// </summary>
        [Ignore]
        public bool IsExpired
        {
            get
            {
                // Ticks / 10000 turns the clock into milliseconds, the unit ExpiredTime is
                // compared in; an ExpiredTime of 0 never counts as expired.
                return IsAuthorized && ExpiredTime > 0 && ExpiredTime <= DateTime.Now.Ticks / 10000;
            }
        }

        /// <summary>
        /// 检查token是否一周内将会过期
        /// </summary>
        [Ignore]
        public bool IsToBeExpired
        {
            get
            {
                // 7 * 24 * 3600 * 1000 is 604,800,000 ms, one week, which fits in int before being
                // added to the long.
                return IsAuthorized && ExpiredTime > 0
                        && ExpiredTime <= DateTime.Now.Ticks / 10000 + 7 * 24 * 3600 * 1000;
            }        
        }
        
        /// <summary>
        /// Type is left alone so a later Save still targets the same row.
        /// </summary>
        public void Clear()
        {
            AccessToken = null;
            RefreshToken = null;
            ExpiredTime = 0;

            User.Clear();
            Id = 0;
        }

        public void Save()
        {
            var p = DataBaseHelper.InstanceMainDb.ExecuteScalar<int>("select count(*) from WeiboAccount where Type=?", Type);

            if (p == 0)
            {
                DataBaseHelper.InstanceMainDb.Insert(this);
            }
            else
            {
                DataBaseHelper.InstanceMainDb.Update(this);
            }

            NotificationCenter.Default.PostNotification("notify_weiboaccount_changed", null, Type);
        }
    }
}
