/*
 * Screen modes: locked, unlocked, or captured.
 */
namespace Elravex.MediaEngine.Primitives
{
    public enum ScreenState
    {
        Locked, Unlocked, Captured
    }
}
