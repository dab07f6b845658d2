// Stand-in for Silverlight's event argument types (System.Windows, System.Windows.Input) and the
// phone's touch screen, which raises the tap and manipulation events.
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
    /// <summary>
    /// Event data that a handler can mark handled, which stops the event going further up.
    /// </summary>
    internal interface IHandledEventArgs
    {
        bool Handled { get; }
    }

    public enum Key
    {
        Enter = 3
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class GestureEventArgs : RoutedEventArgs, IHandledEventArgs
    {
        internal Point Position { get; set; }

        /// <summary>
        /// Whether a button under the finger has taken the tap as its click.
        /// </summary>
        internal bool Pressed { get; set; }

        public bool Handled { get; set; }

        /// <summary>
        /// Every element fills the screen here, so the point is the same relative to any.
        /// </summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return Position;
        }
    }

    public sealed class ManipulationDelta
    {
        public Point Translation { get; internal set; }
        public Point Scale { get; internal set; } = new Point(1, 1);
    }

    public sealed class PinchManipulation
    {
        public double CumulativeScale { get; internal set; }
    }

    public sealed class ManipulationStartedEventArgs : RoutedEventArgs, IHandledEventArgs
    {
        public UIElement ManipulationContainer { get; internal set; }
        public Point ManipulationOrigin { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs, IHandledEventArgs
    {
        public UIElement ManipulationContainer { get; internal set; }
        public Point ManipulationOrigin { get; internal set; }
        public ManipulationDelta DeltaManipulation { get; internal set; }
        public ManipulationDelta CumulativeManipulation { get; internal set; }

        /// <summary>
        /// Set while two fingers pinch; null for a one-finger drag.
        /// </summary>
        public PinchManipulation PinchManipulation { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs, IHandledEventArgs
    {
        public UIElement ManipulationContainer { get; internal set; }
        public Point ManipulationOrigin { get; internal set; }
        public ManipulationDelta TotalManipulation { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace Platform
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// The phone's touch screen: the launcher or a test touches an element at a point of the
    /// screen (logical pixels), and the element and those above it hear the gesture.
    /// </summary>
    internal static class Touch
    {
        internal static void Tap(UIElement element, double x = 0, double y = 0)
        {
            element.RaiseGesture(UIElement.TapOf, new GestureEventArgs { Position = new Point(x, y) });
        }

        internal static void DoubleTap(UIElement element, double x = 0, double y = 0)
        {
            element.RaiseGesture(UIElement.DoubleTapOf, new GestureEventArgs { Position = new Point(x, y) });
        }

        /// <summary>
        /// One finger put down at (x, y), moved by (dx, dy) in a few steps, and lifted.
        /// </summary>
        internal static void Drag(UIElement element, double x, double y, double dx, double dy, int steps = 4)
        {
            Manipulate(element, new Point(x, y), steps, i => new ManipulationDeltaEventArgs
            {
                DeltaManipulation = new ManipulationDelta { Translation = new Point(dx / steps, dy / steps) },
                CumulativeManipulation = new ManipulationDelta { Translation = new Point(dx * i / steps, dy * i / steps) }
            }, new ManipulationDelta { Translation = new Point(dx, dy) });
        }

        /// <summary>
        /// Two fingers around (x, y) spread (scale above 1) or pinched (below 1), and lifted.
        /// </summary>
        internal static void Pinch(UIElement element, double x, double y, double scale, int steps = 4)
        {
            Manipulate(element, new Point(x, y), steps, i => new ManipulationDeltaEventArgs
            {
                DeltaManipulation = new ManipulationDelta(),
                CumulativeManipulation = new ManipulationDelta(),
                PinchManipulation = new PinchManipulation { CumulativeScale = 1 + (scale - 1) * i / steps }
            }, new ManipulationDelta { Scale = new Point(scale, scale) });
        }

        static void Manipulate(UIElement element, Point origin, int steps, Func<int, ManipulationDeltaEventArgs> delta, ManipulationDelta total)
        {
            element.RaiseGesture(UIElement.StartedOf, new ManipulationStartedEventArgs { ManipulationContainer = element, ManipulationOrigin = origin });
            for (int i = 1; i <= steps; i++)
            {
                var args = delta(i);
                args.ManipulationContainer = element;
                args.ManipulationOrigin = origin;
                element.RaiseGesture(UIElement.DeltaOf, args);
            }
            element.RaiseGesture(UIElement.CompletedOf, new ManipulationCompletedEventArgs { ManipulationContainer = element, ManipulationOrigin = origin, TotalManipulation = total });
        }
    }
}
