using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Elravex.Model;

namespace Elravex.LanreLin
{
    /// <summary>
    /// The icon of a folder: the app's path style for the camera roll, the SD card or a folder.
    /// </summary>
    public class FolderIconPathStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var folder = value as VideoFolder;
            if (folder == null)
                return null;
            var key = folder.IsCameraFolder() ? "CameraFolderPathStyle" : folder.IsSDCardFolder() ? "SDCardFolderPathStyle" : "FolderPathStyle";
            return Application.Current.Resources[key] as Style;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
