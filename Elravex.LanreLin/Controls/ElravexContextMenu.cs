using System.Windows;
using Microsoft.Phone.Controls;

namespace Elravex.LanreLin.Controls
{
    /// <summary>
    /// A context menu that code opens at a point of its owner, not only on a touch and hold.
    /// </summary>
    public class ElravexContextMenu : ContextMenu
    {
        public void Open(Point position)
        {
            Margin = new Thickness(position.X, position.Y, 0, 0);
            Open();
        }

        public void Open(System.Windows.Input.GestureEventArgs e)
        {
            Open(e.GetPosition(Owner as UIElement));
        }
    }
}
