/*
 * An observable list of video files under one group key, where HasItems is true once it holds any
 * file.
 */
using System.Collections.ObjectModel;
using Elravex.Model;

namespace Elravex.Model
{
    public class FileItemInGroup : ObservableCollection<VideoFile>
    {
        public FileItemInGroup(string groupName)
        {
            Key = groupName;
        }
        public string Key { get; set; }
        public bool HasItems
        {
            get { return this.Count > 0; }
        }
    }
}
