using System.Windows;

namespace Elravex.Utils
{
    public static class ThemeDetector
    {
        /// <summary>
        /// The phone's theme, as its resource PhoneDarkThemeVisibility tells; dark when unset.
        /// </summary>
        public static AppTheme CurrentTheme
        {
            get
            {
                var visibility = Application.Current.Resources["PhoneDarkThemeVisibility"];
                return visibility == null || (Visibility)visibility == Visibility.Visible ? AppTheme.Dark : AppTheme.Light;
            }
        }
    }
}
