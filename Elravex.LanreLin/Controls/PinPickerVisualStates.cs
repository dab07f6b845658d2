/*
 * Gathers, as string constants, the names of two visual state groups and of the two states listed
 * under each group, nested so callers write GroupNames.SetupStates or InputStates.InputCorrect.
 */
namespace Elravex.LanreLin.Controls
{
    internal static class PinPickerVisualStates
    {
        internal static class GroupNames
        {
            /// <summary>
            /// These group values carry a "Pin" prefix that their constant names lack, while every
            /// state value below matches its constant's name.
            /// </summary>
            internal const string SetupStates = "PinSetupStates";
            internal const string InputStates = "PinInputStates";
        }

        internal static class SetupStates
        {
            internal const string FirstInput = "FirstInput";
            internal const string SecondInput = "SecondInput";
        }

        internal static class InputStates
        {
            internal const string InputCorrect = "InputCorrect";
            internal const string InputIncorrect = "InputIncorrect";
        }
    }
}
