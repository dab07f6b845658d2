using System;

namespace Elravex.MediaEngine.Gesture
{
    public class SeekGestureEventArgs : EventArgs
    {
        public GestureAction Action { get; set; }

        /// <summary>
        /// The offset from where the drag started; negative backward.
        /// </summary>
        public TimeSpan SeekPos { get; set; }

        public SeekDirection Direction { get; set; }
    }
}
