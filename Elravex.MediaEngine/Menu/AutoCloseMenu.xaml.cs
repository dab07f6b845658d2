/*
 * Offers a sleep timer. The first radio button in the panel stops a running CountDown singleton,
 * and the later buttons start it for a fixed number of minutes, after which all menus are closed.
 * On each load the button list is rebuilt from the panel's direct RadioButton children, and the
 * first button shows whether the countdown is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Elravex.MediaEngine.Common;
using Elravex.Utils;
using SysControl = System.Windows.Controls;


namespace Elravex.MediaEngine.Menu
{
    /// <summary>
    /// Formats the bound string with the converter parameter as its single argument, e.g. value
    /// "{0} min" with parameter "15" gives "15 min".
    /// </summary>
    public class AutoCloseTimerContentConverter : IValueConverter
    {       

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var content = value as string;
            var time = parameter as string;

            return string.Format(content, time);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public partial class AutoCloseMenu : PlayerMenu
    {
        private List<RadioButton> _listButtons = new List<RadioButton>();

        public AutoCloseMenu()
        {
            InitializeComponent();

            Loaded += AutoCloseMenu_Loaded;
            Unloaded += AutoCloseMenu_Unloaded;
        }

        void AutoCloseMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            _listButtons[0].Checked -= CloseButton_Checked;
        }

        private void AutoCloseMenu_Loaded(object sender, RoutedEventArgs e)
        {
            _listButtons.Clear();

            // The list is read again on every load, so each button's position in the panel decides
            // its meaning in RadioButton_Checked.
            _listButtons = ContentPanel.Children.OfType<RadioButton>().ToList();

            if (_listButtons.Count > 1)
            {
                if (Singleton<CountDown>.Instance.IsRunning)
                {
                    _listButtons[0].IsChecked = false;
                }
                else
                {
                    _listButtons[0].IsChecked = true;
                }

            }

            // Attached after IsChecked is set so the initial check does not stop the countdown;
            // Unloaded removes it again so reloads do not add a second handler.
            _listButtons[0].Checked += CloseButton_Checked;
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_listButtons != null && _listButtons.Count > 0)
            {
                int index = _listButtons.IndexOf(sender as RadioButton);
                // Index 0 is the stop button, which CloseButton_Checked handles, and -1 means the
                // sender is not in the list; neither starts a timer.
                if (index > 0)
                {
                    TimeSpan time = TimeSpan.Zero;
                    switch (index)
                    {
                        case 1:
                            time = TimeSpan.FromMinutes(15);
                            break;

                        case 2:
                            time = TimeSpan.FromMinutes(30);
                            break;
                        case 3:
                            time = TimeSpan.FromMinutes(60);
                            break;
                        case 4:
                            time = TimeSpan.FromMinutes(120);
                            break;
                        case 5:
                            time = TimeSpan.FromMinutes(180);
                            break;

                        default:
                            break;
                    }

                    // The countdown target is the current time plus the chosen span, e.g. index 3
                    // gives now plus 60 minutes; an index above 5 keeps TimeSpan.Zero and targets
                    // the current time.
                    Singleton<CountDown>.Instance.Start(DateTime.Now.Add(time));
                }
            }

            if (MenuService != null)
            {
                MenuService.CloseAllMenu();
            }
        }

        private void CloseButton_Checked(object sender, RoutedEventArgs e)
        {
            if (Singleton<CountDown>.Instance.IsRunning)
            {
                Singleton<CountDown>.Instance.Stop();
            }


            if (MenuService != null)
            {
                MenuService.CloseAllMenu();
            }
        }

    }
}
