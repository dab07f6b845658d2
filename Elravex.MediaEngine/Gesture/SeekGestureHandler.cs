/*
 * Turns horizontal drags, wherever they start, into Seeking events. Each event carries an offset
 * in proportion to the whole Duration and the direction of the last horizontal step.
 */
using System;
using System.Windows;

namespace Elravex.MediaEngine.Gesture
{
    /// <summary>
    /// A sideways drag seeks: across the whole width it moves by the whole duration.
    /// </summary>
    public class SeekGestureHandler : DragGestureHandler
    {
        public TimeSpan Duration { get; set; }

        public event EventHandler<SeekGestureEventArgs> Seeking;

        protected override bool Takes(GestureOrientation orientation, double originPart)
        {
            // Every horizontal drag is taken, whatever the part of the width it started from.
            return orientation == GestureOrientation.Horizontal;
        }

        protected override void OnGesture(GestureAction action, Point part, double stepX)
        {
            if (Seeking != null)
            {
                // Example: with a Duration of 10 minutes, a drag across 30% of the width gives
                // SeekPos 3 minutes. Direction follows only the last step, and is UnChanged on
                // completion, where stepX is 0.
                Seeking(this, new SeekGestureEventArgs
                {
                    Action = action,
                    SeekPos = TimeSpan.FromMilliseconds(Duration.TotalMilliseconds * part.X),
                    Direction = stepX > 0 ? SeekDirection.Forward : stepX < 0 ? SeekDirection.Backward : SeekDirection.UnChanged
                });
            }
        }
    }
}
