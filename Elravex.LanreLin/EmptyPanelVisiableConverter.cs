using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Elravex.LanreLin
{
    /// <summary>
    /// Shows the tips panel of an empty list: a count of 0 gives Visible, any other Collapsed.
    /// </summary>
    public class EmptyPanelVisiableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int && (int)value == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
