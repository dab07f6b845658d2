/*
 * Maps an integer to Visibility: 0 gives Collapsed, any other int gives Visible (for example 3 or
 * -1), and a value that cannot be unboxed as int gives Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// 加载进度条显示转换
    /// </summary>
    public class LoadingVisibleConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null value throws NullReferenceException here, and a boxed long or string
                // throws InvalidCastException; both land in the catch below.
                int status = (int)value;
                if (status == 0)
                {
                    return Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way only, so a binding that writes back gets
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
