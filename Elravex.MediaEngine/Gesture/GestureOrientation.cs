namespace Elravex.MediaEngine.Gesture
{
    /// <summary>
    /// The direction of the gesture (vertical or horizontal)
    /// </summary>
    public enum GestureOrientation 
    { 
        /// <summary>
        /// Unknown is negative so it stays apart from the two real directions.
        /// </summary>
        Unknown = -1,
        Vertical = 0,
        Horizontal = 1,
    }
}
