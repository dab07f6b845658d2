// Stand-in for the Windows Phone Toolkit's PhoneTextBox (Microsoft.Phone.Controls): a text box;
// the launcher or a test types into it.
namespace Microsoft.Phone.Controls
{
    public class PhoneTextBox : System.Windows.Controls.TextBox
    {
    }
}
