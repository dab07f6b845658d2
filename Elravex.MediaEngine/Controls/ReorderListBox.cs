using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// A list box whose items the user drags up or down to put them in another order: the item
    /// moves in the ItemsSource by as many rows as the finger went.
    /// </summary>
    public class ReorderListBox : ListBox
    {
        public ReorderListBox()
        {
            ManipulationCompleted += ReorderListBox_ManipulationCompleted;
        }

        private void ReorderListBox_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            var list = ItemsSource as IList;
            var dragged = e.ManipulationContainer as FrameworkElement;
            if (list == null || dragged == null || dragged == this || Items.Count == 0)
            {
                return;
            }

            int from = Items.IndexOf(dragged.DataContext);
            double rowHeight = ActualHeight / Items.Count;
            int to = Math.Max(0, Math.Min(Items.Count - 1, from + (int)Math.Round(e.TotalManipulation.Translation.Y / rowHeight)));
            if (from < 0 || from == to)
            {
                return;
            }

            var item = list[from];
            list.RemoveAt(from);
            list.Insert(to, item);
            e.Handled = true;
        }
    }
}
