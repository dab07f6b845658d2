/*
 * Turns vertical drags that start on the right half of the element into VolumeChanged events. Each
 * event's Level is the drag so far in percent of the element's height.
 */
using System;
using System.Windows;

namespace Elravex.MediaEngine.Gesture
{
    /// <summary>
    /// An upward or downward drag on the right half sets the volume.
    /// </summary>
    public class VolumeGesturehandler : DragGestureHandler
    {
        public event EventHandler<LevelGestureRoutedEventArgs> VolumeChanged;

        protected override bool Takes(GestureOrientation orientation, double originPart)
        {
            // The right half includes the exact middle (0.5), which the brightness handler leaves
            // out.
            return orientation == GestureOrientation.Vertical && originPart >= 0.5;
        }

        protected override void OnGesture(GestureAction action, Point part, double stepX)
        {
            if (VolumeChanged != null)
            {
                // Example: a drag 60 pixels up a 400-pixel-high element gives part.Y −0.15 and
                // Level −15.
                VolumeChanged(this, new LevelGestureRoutedEventArgs { Action = action, Level = (int)(part.Y * 100) });
            }
        }
    }
}
