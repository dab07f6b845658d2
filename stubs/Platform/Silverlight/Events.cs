// Stand-in for Silverlight's event argument types (System.Windows, System.Windows.Input).
namespace System.Windows
{
    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }

        public Exception ErrorException { get; private set; }
    }
}

namespace System.Windows.Input
{
    public sealed class ManipulationStartedEventArgs : RoutedEventArgs
    {
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
    }
}
