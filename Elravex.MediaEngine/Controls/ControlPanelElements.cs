/*
 * Holds the element names for the unlocked, locked, background and capture panels as string
 * constants.
 */
namespace Elravex.MediaEngine.Controls
{
    internal class ControlPanelElements
    {
        public const string UnLockedPanelRoot = "unlockedPanel";
        public const string LockedPanelRoot = "lockedPanel";
        public const string BackgroundRoot = "backgroundPanel";
        public const string CapturePanelRoot = "capturePanel";
    }
}
