using System;
using System.Windows;
using System.Windows.Input;

namespace Elravex.MediaEngine.Gesture
{
    /// <summary>
    /// A one-finger drag on the watched element. Its direction is fixed by its first move; a
    /// handler that takes a drag of that direction, started in that place, reports it from start
    /// to completion as parts of the element's size (a drag across the whole width gives 1).
    /// </summary>
    public abstract class DragGestureHandler : IGestureHandler
    {
        private GestureOrientation _orientation;
        private Point _origin;
        private Size _size;

        public bool IsHandledStart { get; private set; }

        public bool IsHandledDelta { get; private set; }

        public bool IsHandledComplete { get; private set; }

        public void onManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            var container = e.ManipulationContainer as FrameworkElement ?? sender as FrameworkElement;
            _size = new Size(container.ActualWidth, container.ActualHeight);
            _origin = e.ManipulationOrigin;
            _orientation = GestureOrientation.Unknown;
            IsHandledStart = IsHandledDelta = IsHandledComplete = false;
        }

        public void onManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            var total = e.CumulativeManipulation.Translation;
            if (_orientation == GestureOrientation.Unknown)
            {
                _orientation = Math.Abs(total.X) >= Math.Abs(total.Y) ? GestureOrientation.Horizontal : GestureOrientation.Vertical;
            }

            IsHandledDelta = Takes(_orientation, _origin.X / _size.Width);
            if (!IsHandledDelta)
            {
                return;
            }

            var part = new Point(total.X / _size.Width, total.Y / _size.Height);
            if (!IsHandledStart)
            {
                IsHandledStart = true;
                OnGesture(GestureAction.Start, part, e.DeltaManipulation.Translation.X);
            }
            OnGesture(GestureAction.Delta, part, e.DeltaManipulation.Translation.X);
        }

        public void onManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            IsHandledComplete = IsHandledStart;
            if (IsHandledStart)
            {
                var total = e.TotalManipulation.Translation;
                OnGesture(GestureAction.Complete, new Point(total.X / _size.Width, total.Y / _size.Height), 0);
            }
        }

        /// <summary>
        /// Whether the handler takes a drag of this direction that started at this part of the
        /// width (0 the left edge, 1 the right).
        /// </summary>
        protected abstract bool Takes(GestureOrientation orientation, double originPart);

        /// <summary>
        /// The drag so far, as parts of the width and height, and the last horizontal step.
        /// </summary>
        protected abstract void OnGesture(GestureAction action, Point part, double stepX);
    }
}
