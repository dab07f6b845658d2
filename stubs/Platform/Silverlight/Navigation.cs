// Stand-in for Silverlight's navigation (System.Windows.Navigation, System.Windows.Controls.Frame):
// a frame shows the page that a .xaml address names, and tells what a navigation reached or why it
// failed.
using System.Windows.Controls;

namespace System.Windows.Navigation
{
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class NavigationService
    {
        readonly Frame _frame;

        internal NavigationService(Frame frame)
        {
            _frame = frame;
        }

        public Uri Source
        {
            get { return _frame.Source; }
            set { _frame.Navigate(value); }
        }

        public Uri CurrentSource
        {
            get { return _frame.CurrentSource; }
        }

        public bool Navigate(Uri source)
        {
            return _frame.Navigate(source);
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Navigation;

    public class Frame : ContentControl
    {
        public Frame()
        {
            NavigationService = new NavigationService(this);
        }

        internal NavigationService NavigationService { get; private set; }

        /// <summary>
        /// Where the frame is, or is going.
        /// </summary>
        public Uri Source { get; private set; }

        public Uri CurrentSource { get; private set; }

        public event NavigationFailedEventHandler NavigationFailed;

        /// <summary>
        /// Starts the navigation; the page is made on the UI thread afterwards, from the class
        /// that the address's XAML names.
        /// </summary>
        public bool Navigate(Uri source)
        {
            Source = source;
            Dispatcher.BeginInvoke(() =>
            {
                var pageType = Markup.XamlLoader.ClassOf(source);
                if (pageType == null)
                {
                    if (NavigationFailed != null)
                        NavigationFailed(this, new NavigationFailedEventArgs(source, new InvalidOperationException("No page for " + source)));
                    return;
                }
                Content = Activator.CreateInstance(pageType);
                CurrentSource = source;
            });
            return true;
        }
    }
}
