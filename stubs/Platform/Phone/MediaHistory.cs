// Stand-in for the phone's Media Hub history (Microsoft.Devices.MediaHistory): the hub's list of
// recently played items, kept for this run, newest first. The hub keeps its own copy of an
// item's picture, so it reads the stream it is handed and closes it.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Devices
{
    public class MediaHistoryItem
    {
        public Stream ImageStream { get; set; }
        public string Source { get; set; }
        public string Title { get; set; }
        public IDictionary<string, string> PlayerContext { get; } = new Dictionary<string, string>();
    }

    public sealed class MediaHistory
    {
        static readonly MediaHistory _instance = new MediaHistory();

        public static MediaHistory Instance
        {
            get { return _instance; }
        }

        internal List<MediaHistoryItem> RecentPlays { get; } = new List<MediaHistoryItem>();

        public void WriteRecentPlay(MediaHistoryItem item)
        {
            var picture = new MemoryStream();
            using (item.ImageStream)
                item.ImageStream.CopyTo(picture);
            picture.Position = 0;
            item.ImageStream = picture;
            lock (RecentPlays)
                RecentPlays.Insert(0, item);
        }
    }
}
