/*
 * Template part names for a bubble control, kept as string constants.
 */
namespace Elravex.MediaEngine.Controls
{
    internal class BubbleControlElement
    {
        public const string TextContent = "TextContent";
        public const string EditButton = "EditButton";
        public const string LayoutRoot = "LayoutRoot";
    }
}
