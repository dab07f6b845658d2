/*
 * Visual state names and their group names for a bubble's drag and edit states, kept as string
 * constants so code and template refer to the same states.
 */
namespace Elravex.MediaEngine.Controls
{
    internal class BubbleVisualStates
    {
        internal static class DragStates
        {
            public const string Draged = "DragedState";

            public const string UnDraged = "UnDragedState";
        }

        internal static class EditStates
        {
            public const string Edited = "EditedState";

            public const string UnEdited = "UnEditedState";
        }

        internal static class GroupNames
        {
            public const string EditStates = "EditStates";

            public const string DragStates = "DragStates";
        }
    }
}
