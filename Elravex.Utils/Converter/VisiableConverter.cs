/*
 * Five one-way binding converters that return a Visibility without reading the bound value. Two
 * return a fixed result, one depends on the app type, and two read the seek type setting, so that
 * only the panel matching the current seek mode shows. ConvertBack throws in each, so their
 * bindings must be one-way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Elravex.Utils.Converter
{
    public class DebugVisiableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Always returns Collapsed, whatever the value, so any bound element never shows.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ProVersionVisiableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns Visible only when the app type is LanreLinPro; every other type collapses
            // the element.
            if (Utility.CurrentAppType == AppType.LanreLinPro)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ReleaseVisiableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Always returns Visible, regardless of the bound value.
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Shows the seek-rate panel while the player seeks by percent; the bound value only tells
    /// when to look again.
    /// </summary>
    public class SeekRatePanelVisableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return AppSetting.Instance.SeekType == SeekPolicy.SeekByPercent ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Shows the seek-step panel while the player seeks by seconds.
    /// </summary>
    public class SeekStepPanelVisableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Mirrors the percent converter above. A SeekType that is neither SeekBySeconds nor
            // SeekByPercent collapses both panels.
            return AppSetting.Instance.SeekType == SeekPolicy.SeekBySeconds ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
