using System.Windows;

namespace Elravex.MediaEngine.Menu
{
    /// <summary>
    /// The player's main menu: each of its buttons asks the host for one of the other menus, or
    /// for an action; the sleep timer opens inside it.
    /// </summary>
    public partial class MainMenu : PlayerMenu
    {
        public MainMenu()
        {
            InitializeComponent();
        }

        private void AutoCloseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSubMenu(MenuIdentify.Menu_Id_AutoClose);
        }

        /// <summary>
        /// The capture screen takes the whole page, so the menus close before it opens.
        /// </summary>
        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            if (MenuService != null)
            {
                MenuService.CloseAllMenu();
            }
        }
    }
}
