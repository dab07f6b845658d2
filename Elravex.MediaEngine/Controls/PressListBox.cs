using System.Windows;
using System.Windows.Controls;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// A list box whose items show when they are pressed.
    /// </summary>
    public class PressListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new PressListBoxItem();
        }
    }
}
