/*
 * Describes a site read from the JSON that Utility.GetDefaultSites returns, with JSON names mapped
 * by the DataMember attributes and Logo left out of serialization. GetAllSite parses that JSON on
 * first use and caches the list in a static field. GetSite scans the list and returns null when no
 * site has the id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Elravex.Utils;
using Elravex.Utils.Extensions;

namespace Elravex.Model
{
    [DataContract]
    public class Site
    {
        private static List<Site> _sites;

        [DataMember(Name = "siteId")]
        public int SiteId { get; set; }

        [DataMember(Name = "siteName")]
        public string Name { get; set; }

        [DataMember(Name = "siteUrl")]
        public string Url { get; set; }

        [IgnoreDataMember]
        public string Logo { get; set; }

        public static Site GetSite(int siteId)
        {
            var sites = GetAllSite();
            if (sites != null)
                foreach (var site in sites)
                {
                    if (site.SiteId == siteId)
                        return site;
                }
            return null;
        }

        public static List<Site> GetAllSite()
        {
            if (_sites == null)
            {
                var json = Utility.GetDefaultSites();
                // If parsing yields null, the cache stays empty and the next call parses again.
                _sites = json.Deserialize<List<Site>>();
            }
            return _sites;
        }
    }
}
