/*
 * A one-way binding converter that turns the bound value's text into upper case.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Elravex.Utils.Converter
{
    public class StringUpperConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Uses the current culture, not the culture argument, and a null value throws.
            return value.ToString().ToUpper();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
