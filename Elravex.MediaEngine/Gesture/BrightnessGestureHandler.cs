/*
 * Turns vertical drags that start on the left half of the element into BrightnessChanged events.
 * Each event's Level is the drag so far in percent of the element's height.
 */
using System;
using System.Windows;

namespace Elravex.MediaEngine.Gesture
{
    /// <summary>
    /// An upward or downward drag on the left half sets the brightness.
    /// </summary>
    public class BrightnessGestureHandler : DragGestureHandler
    {
        public event EventHandler<LevelGestureRoutedEventArgs> BrightnessChanged;

        protected override bool Takes(GestureOrientation orientation, double originPart)
        {
            // A drag starting exactly at half the width (0.5) goes to the volume handler instead.
            return orientation == GestureOrientation.Vertical && originPart < 0.5;
        }

        protected override void OnGesture(GestureAction action, Point part, double stepX)
        {
            if (BrightnessChanged != null)
            {
                // Example: a drag 150 pixels down a 600-pixel-high element gives part.Y 0.25 and
                // Level 25; the cast truncates toward zero.
                BrightnessChanged(this, new LevelGestureRoutedEventArgs { Action = action, Level = (int)(part.Y * 100) });
            }
        }
    }
}
