// Stand-in for the phone's system tray (Microsoft.Phone.Shell.SystemTray, ProgressIndicator): the
// strip at the top of the screen, which shows a page's progress indicator. Each page keeps its
// own; the tray shows the one of the page on the screen.
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Shell
{
    public class ProgressIndicator : DependencyObject
    {
        public bool IsVisible { get; set; }
        public bool IsIndeterminate { get; set; }
        public string Text { get; set; }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty ProgressIndicatorProperty =
            DependencyProperty.RegisterAttached("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray), new PropertyMetadata(null));

        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator progressIndicator)
        {
            element.SetValue(ProgressIndicatorProperty, progressIndicator);
        }

        public static ProgressIndicator GetProgressIndicator(DependencyObject element)
        {
            return (ProgressIndicator)element.GetValue(ProgressIndicatorProperty);
        }

        /// <summary>
        /// The progress indicator of the page on the screen.
        /// </summary>
        public static ProgressIndicator ProgressIndicator
        {
            get
            {
                var frame = Application.Current.RootVisual as ContentControl;
                var page = frame == null ? null : frame.Content as DependencyObject;
                return page == null ? null : GetProgressIndicator(page);
            }
        }
    }
}
