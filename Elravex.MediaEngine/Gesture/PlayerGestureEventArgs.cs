using System;
using System.Windows.Input;

namespace Elravex.MediaEngine.Gesture
{
    public class PlayerGestureEventArgs : EventArgs
    {
        public GestureAction Action { get; set; }

        /// <summary>
        /// The manipulation step; null when the gesture completes.
        /// </summary>
        public ManipulationDeltaEventArgs Manipulation { get; set; }

        /// <summary>
        /// Set by a listener that acted on the drag, so no gesture handler acts on it too.
        /// </summary>
        public bool IsHandled { get; set; }
    }
}
