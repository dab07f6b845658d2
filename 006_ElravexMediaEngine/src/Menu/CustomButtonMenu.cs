using Microsoft.Phone.Controls;
using Elravex.MediaEngine.Controls;
using Elravex.MediaEngine.Models;
using System.Windows.Controls;
using Utility.Data;

namespace Elravex.MediaEngine.Menu
{
    public partial class CustomButtonMenu : PlayerMenu
    {
        public CustomButtonMenu()
        {
            // Loads the XAML; reorderListBox stays null until this call returns.
            InitializeComponent();
        }
        
    }
}
