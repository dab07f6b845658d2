/*
 * Picks a foreground brush from a bound collection: medium gray when it is empty, white when it
 * has items, and null when the value is not an ICollection.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Elravex.Model
{
    public class GroupToForegroundBrushValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var collection = value as ICollection;
            object result = null;
            if (collection != null)
            {
                if (0 == collection.Count)
                {
                    result = new SolidColorBrush(Color.FromArgb(255, 88, 88, 88));
                }
                else
                {
                    result = new SolidColorBrush(Colors.White);
                }
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion back is not supported and always throws.
            throw new NotImplementedException();
        }
    }
}
