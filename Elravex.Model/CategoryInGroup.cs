using System.Collections.ObjectModel;

namespace Elravex.Model
{
    /// <summary>
    /// 文件夹分类
    /// </summary>
    public class CategoryInGroup : ObservableCollection<VideoFolder>
    {
        /// <summary>
        /// Holds the video folders listed under one heading; the heading text is exposed as Key so
        /// a grouped list can show it.
        /// </summary>
        public CategoryInGroup(string groupName)
        {
            Key = groupName;
        }

        /// <summary>
        /// GroupName is a key
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Is any item in this category
        /// </summary>
        public bool HasItems
        {
            // True only when the group holds at least one folder, so empty headings can be styled
            // or hidden.
            get { return Count > 0; }
        }
    }
}
