/*
 * Holds one web video entry: its title, video address, referring page and media source sub-type,
 * which starts as Online for new items.
 */
using Elravex.MediaEngine.Primitives;
using System;

namespace Elravex.LanreLin
{
    class WebItem
    {
        public string Title { get; set; }
        public string VideoUrl { get; set; }
        public MediaSourceSubType Type { get; set; }
        public string ReferenceUrl { get; set; }
        public WebItem()
        {
            Type = MediaSourceSubType.Online;
        }
    }
}
