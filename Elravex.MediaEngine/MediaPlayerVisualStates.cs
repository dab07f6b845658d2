/*
 * String constants naming visual state groups and the states inside each group: stretch mode,
 * screen lock and popup open or closed. The nested classes only hold values; the outer class has
 * no members beyond an empty constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Elravex.MediaEngine
{
	internal class MediaPlayerVisualStates
	{
		public MediaPlayerVisualStates()
		{
		}

		internal static class GroupNames
		{
			internal const string StretchStates = "StretchStates";
			internal const string ScreenLockStates = "ScreenLockStates";

			internal const string PopupStates = "PopupStates";
		}

		internal static class PopupStates
		{
			internal const string PopupOpen = "PopupOpen";
			internal const string PopupClose = "PopupClose";
		}

		internal static class ScreenLockStates
		{
			/// <summary>
			/// The state strings are Locked and Unlocked, not the constant names.
			/// </summary>
			internal const string ScreenLocked = "Locked";
			internal const string ScreenUnLocked = "Unlocked";
		}


		internal static class StretchStates
		{
			/// <summary>
			/// These values are spelled like the members of the Stretch enumeration, so a Stretch
			/// value's name can serve as the state name.
			/// </summary>
			internal const string StrechNone = "None";
			internal const string StrechFill = "Fill";
			internal const string StrechUniform = "Uniform";
			internal const string StrechUniformToFill = "UniformToFill";
		}
	}
}
