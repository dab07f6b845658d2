/*
 * A web site entry that reports selection changes through a callback and writes itself out as
 * JSON. Setting IsSelected stores the value, raises the property change, then passes the site to
 * the SelectedManager delegate given to the constructor. ImageData prefers a local icon file over
 * the icon URL.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.Serialization;

namespace Elravex.Model
{
    public delegate void WebResSiteSelectedManager(WebResSite site);

    public class WebResSite : WebRes
    {
        public WebResSiteSelectedManager SelectedManager = null;
        private bool _isSelected = false;

        [DataMember(Name = "id")]
        public int? Id { get; set; }

        public WebResSite(WebResSiteSelectedManager selected)
        {
            SelectedManager = selected;
        }

        [DataMember(Name = "selected")]
        public bool IsSelected
        {
            get { return _isSelected; }
            // Each assignment, even one that repeats the current value, raises the notification
            // and calls SelectedManager.
            set
            {
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");

                SelectedManager(this);
            }
        }

        public override string ImageData
        {
            // Returns SiteIconPath when that file exists. Otherwise it starts Download for the
            // icon URL and returns the URL at once without waiting.
            get
            {
                if (File.Exists(SiteIconPath))
                {
                    return SiteIconPath;
                }
                Download(SiteIconUrl, () => {
                });

                return SiteIconUrl;
            }
        }

        [DataMember(Name = "name")]
        public override string WebName { get; set; }
        [DataMember(Name = "url")]
        public string SiteUrl { get; set; }
        [DataMember(Name = "desc")]
        public override string WebDesc { get; set; }
        public string SiteIconPath { get; set; }
        public string SiteType { get; set; }
        public string Device { get; set; }
        [DataMember(Name = "logo")]
        public string SiteIconUrl { get; set; }
        public string SiteBIconUrl { get; set; }

        /// <summary>
        /// Runs afterDownload on a thread-pool task and returns without waiting for it.
        /// </summary>
        private void Download(string url, Action afterDownload)
        {
            Task.Run(() => {
                afterDownload();               
            });
        }  

        /// <summary>
        /// Builds the JSON by hand: each value goes in as-is between quotes, and a null Id or field
        /// appears as an empty string.
        /// </summary>
        public string ToJsonString()
        {
            return "{" + string.Format("\"id\":\"{0}\", \"name\":\"{1}\", \"type\":\"{2}\", \"url\":\"{3}\", \"logo\":\"{4}\", \"b_logo\":\"{5}\", \"device\":\"{6}\", \"desc\":\"{7}\""
                , this.Id, this.WebName, this.SiteType, this.SiteUrl, this.SiteIconUrl, this.SiteBIconUrl, this.Device, this.WebDesc) + "}";
        }

    }
}
