using System.Windows;

namespace Elravex.MediaEngine.Gesture
{
    public class LevelGestureRoutedEventArgs : RoutedEventArgs
    {
        public GestureAction Action { get; set; }

        /// <summary>
        /// The drag in percent of the height: negative up, positive down.
        /// </summary>
        public int Level { get; set; }
    }
}
