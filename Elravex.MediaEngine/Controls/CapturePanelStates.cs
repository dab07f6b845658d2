/*
 * Keeps the names of a visual state group and its edit states as constants, so state changes refer
 * to them without repeating strings.
 */
namespace Elravex.MediaEngine.Controls
{
    class CapturePanelStates
    {
        #region State Groups

        public static class CaptureGroups
        {
            public const string EidtGroup = "EidtGroup";
        }
        #endregion
        #region State Name

        public static class EditStates
        {
            public const string Edit = "Edit";
            public const string UnEdit = "UnEdit";
        }
        #endregion
    }
}
