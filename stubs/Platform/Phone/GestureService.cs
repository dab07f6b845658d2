// Stand-in for the Windows Phone Toolkit's gesture listener (Microsoft.Phone.Controls:
// GestureService, GestureListener, FlickGestureEventArgs, with Silverlight's Orientation of a
// flick): an element's listener holds the handlers the app adds; no finger flicks here, so Flick
// is never raised.
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical,
        Horizontal
    }
}

namespace Microsoft.Phone.Controls
{
    public class FlickGestureEventArgs : EventArgs
    {
        public Orientation Direction { get; internal set; }
        public double HorizontalVelocity { get; internal set; }
        public double VerticalVelocity { get; internal set; }
    }

    public class GestureListener
    {
        public event EventHandler<FlickGestureEventArgs> Flick;
    }

    public static class GestureService
    {
        static readonly ConditionalWeakTable<DependencyObject, GestureListener> Listeners = new ConditionalWeakTable<DependencyObject, GestureListener>();

        /// <summary>
        /// The element's listener, made the first time it is asked for.
        /// </summary>
        public static GestureListener GetGestureListener(DependencyObject element)
        {
            return Listeners.GetOrCreateValue(element);
        }
    }
}
