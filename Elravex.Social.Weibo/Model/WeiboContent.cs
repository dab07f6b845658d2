using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Elravex.Social.Weibo.Model
{
    /// <summary>
    /// What a post and a comment share: id, text, author and time, under the Weibo JSON names. A
    /// content whose author is missing (a deleted post) keeps an empty user.
    /// </summary>
    public class WeiboContent : INotifyPropertyChanged
    {
        [JsonProperty("id")]
        public ulong Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("user")]
        public WeiboUser User { get; set; } = new WeiboUser();

        [JsonProperty("created_at")]
        [JsonConverter(typeof(WeiboDateTimeConverter))]
        public DateTime CreatedAt { get; set; }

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
