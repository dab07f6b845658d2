/*
 * A PlayerMenu subclass whose layout comes entirely from its paired XAML markup.
 */
using Microsoft.Phone.Controls;
using Elravex.MediaEngine.Controls;
using System.Windows.Controls;

namespace Elravex.MediaEngine.Menu
{
    public partial class CustomButtonMenu : PlayerMenu
    {
        public CustomButtonMenu()
        {
            // Builds the XAML-defined elements, so they exist only after this call.
            InitializeComponent();
        }
        
    }
}
