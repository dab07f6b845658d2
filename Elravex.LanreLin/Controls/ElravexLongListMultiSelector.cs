using System.Collections;
using Microsoft.Phone.Controls;
using Elravex.Model;
using Elravex.Utils;

namespace Elravex.LanreLin.Controls
{
    /// <summary>
    /// A multi-selector that shows a grouped source (by the names' first letters) while the files
    /// are sorted by name, and the flat source in any other sort order.
    /// </summary>
    public class ElravexLongListMultiSelector : LongListMultiSelector
    {
        private IList _groupSource;
        private IList _flatSource;

        public void SetSource(IList groupSource, IList flatSource)
        {
            _groupSource = groupSource;
            _flatSource = flatSource;
            RefreshGroupModel();
        }

        /// <summary>
        /// Takes the source that the saved sort order asks for.
        /// </summary>
        public void RefreshGroupModel()
        {
            var grouped = AppSetting.Instance.getConfig<SortOrderType>("SortOrderType", SortOrderType.Name) == SortOrderType.Name;
            IsGroupingEnabled = grouped;
            ItemsSource = grouped ? _groupSource : _flatSource;
        }
    }
}
