/*
 * Carries the button type and the menu for menu actions and for menu opened or closed
 * notifications.
 */
using System.Windows;
using Elravex.MediaEngine.Primitives;


namespace Elravex.MediaEngine.Menu
{
    public class PlayerMenuActionEventArgs : RoutedEventArgs
    {
        public PlayerButtonType ButtonType { get; set; }
        public PlayerMenu Menu { get; set; }
    }
}
