/*
 * Turns a bound collection into a background brush: an empty collection gives opaque dark gray, a
 * non-empty one near-white at alpha 153 of 255, about 60 percent opacity. A value that is not an
 * ICollection, including null, yields null.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Elravex.Model
{
    public class GroupToBackgroundBrushValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var collection = value as ICollection;
            object result = null;
            if (collection != null)
            {
                if (0 == collection.Count)
                {
                    result = new SolidColorBrush(Color.FromArgb(255, 34, 34, 34));
                }
                else
                {
                    result = new SolidColorBrush(Color.FromArgb(153, 254, 254, 254));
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
