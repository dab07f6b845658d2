/*
 * Holds a Weibo user as the JSON deserializer fills it. Only the follow flag raises
 * PropertyChanged, so a bound follow button updates when that flag flips while the other fields
 * change silently. Clear resets every field, and IsValid tells whether anything still identifies
 * the user.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Elravex.Social.Weibo.Model
{
    /// <summary>
    /// A Weibo user under the Weibo JSON names; IsFollowing tells whether the signed-in account
    /// follows this user.
    /// </summary>
    public class WeiboUser : INotifyPropertyChanged
    {
        private bool _isFollowing;

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("screen_name")]
        public string NickName { get; set; }

        [JsonProperty("profile_image_url")]
        public string Avatar { get; set; }

        [JsonProperty("following")]
        public bool IsFollowing
        {
            get { return _isFollowing; }
            set
            {
                _isFollowing = value;

                NotifyPropertyChanged("IsFollowing");
            }
        }

        /// <summary>
        /// Known by id or by name.
        /// </summary>
        public bool IsValid()
        {
            // A user known only by screen name counts as valid, and so does one known only by id;
            // a cleared user is invalid.
            return !string.IsNullOrEmpty(Id) || !string.IsNullOrEmpty(NickName);
        }

        public void Clear()
        {
            Id = null;
            NickName = null;
            Avatar = null;
            // Set through the property rather than the field, so listeners see the flag drop to
            // false when the user is cleared.
            IsFollowing = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
