/*
 * Lets the user pick the style of the PlayList in DataContext from radio buttons whose Tag holds a
 * PlayListStyle number. On load the button matching the current style is checked and Checked
 * handlers are attached; picking a button writes the style back, reports Menu_ChangePlaySytle and
 * closes all menus.
 */
namespace Elravex.MediaEngine.Menu
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    public partial class PlayListStyleMenu : PlayerMenu
    {
        public PlayListStyleMenu()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(PlayListStyleMenu_Loaded);
            this.Unloaded += new RoutedEventHandler(PlayListStyleMenu_Unloaded);
        }


        /// <summary>
        /// Detaches the handlers so that a later Loaded, which attaches them again, does not leave
        /// a button with two; MenuFactory reuses this instance, so it can load many times.
        /// </summary>
        void PlayListStyleMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (var uiElement in ContentPanel.Children)
            {
                RadioButton button = uiElement as RadioButton;
                if (button != null)
                {
                    button.Checked -= Button_Checked;
                }
            }
        }

        void PlayListStyleMenu_Loaded(object sender, RoutedEventArgs e)
        {
            PlayList list = DataContext as PlayList;

            if (list != null)
            {
                int tag = (int)list.CurrentStyle;
                // Tags must be unique among the buttons, since SingleOrDefault throws when two
                // match; no match leaves every button unchecked.
                RadioButton btn = ContentPanel.Children.OfType<RadioButton>().SingleOrDefault(b => Convert.ToInt32(b.Tag) == tag);

                if (btn != null)
                {
                    btn.IsChecked = true;
                }

                // Handlers are attached on a later dispatcher pass, after the initial check above,
                // so restoring the current style is not taken as a user choice.
                Dispatcher.BeginInvoke(() =>
                    {
                        foreach (var uiElement in ContentPanel.Children)
                        {
                            RadioButton button = uiElement as RadioButton;
                            if (button != null)
                            {
                                button.Checked += new RoutedEventHandler(Button_Checked);
                            }
                        }
                    });
            }


        }

        private void Button_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton button = sender as RadioButton;
            PlayList list = DataContext as PlayList;
            if (list != null)
            {
                if (button != null)
                {
                    PlayListStyle style = (PlayListStyle)Convert.ToInt32(button.Tag);
                    list.CurrentStyle = style;
                }

                base.OnMenuAction(sender, Primitives.PlayerButtonType.Menu_ChangePlaySytle);
            }

            // Menus are closed even when DataContext is not a PlayList.
            if (MenuService != null)
            {
                MenuService.CloseAllMenu(null);
            }
        }
    }
}
