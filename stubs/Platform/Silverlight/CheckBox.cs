// Stand-in for Silverlight's check box (System.Windows.Controls.CheckBox): the toggle button it is,
// a tap checks or unchecks it.
namespace System.Windows.Controls
{
    public class CheckBox : ToggleButton
    {
    }
}
