/*
 * Direction of a seek, with a third value meaning no change.
 */
namespace Elravex.MediaEngine.Gesture
{
    public enum SeekDirection
    { 
        Forward = 0,
        Backward = 1,
        UnChanged=2
    }
}
