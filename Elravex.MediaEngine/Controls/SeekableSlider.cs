/*
 * A Slider subclass that switches its template between the IsScrubbing and IsNotScrubbing visual
 * states as a touch manipulation starts and completes, so the template can react while the thumb
 * is dragged. The two nested static classes hold the state and group names as constants, which the
 * TemplateVisualState attributes and the constructor's handlers share. A template part name class
 * lists horizontal and vertical element names alongside them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Elravex.Utils.Extensions;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// String constants naming the horizontal and vertical thumb, template and available-bar
    /// elements.
    /// </summary>
    internal static class SeekableSliderTemplateParts
    {
        internal const string HorizontalTemplate = "HorizontalTemplate";
        internal const string HorizontalThumb = "HorizontalThumb";
        internal const string HorizontalAvailableBar = "HorizontalAvailableBar";

        internal const string VerticalTemplate = "VerticalTemplate";
        internal const string VerticalThumb = "VerticalThumb";
        internal const string VerticalAvailableBar = "VerticalAvailableBar";
    }

    /// <summary>
    /// Group and state names shared by the class attributes and the runtime state switches.
    /// </summary>
    internal static class TimelineVisualStates
    {
        internal static class GroupNames
        {
            internal const string ScrubbingStates = "ScrubbingStates";
        }

        internal static class ScrubbingStates
        {
            internal const string IsScrubbing = "IsScrubbing";
            internal const string IsNotScrubbing = "IsNotScrubbing";
        }
    }

    /// <summary>
    /// The timeline slider: its template shows whether the finger is dragging it.
    /// </summary>
    [TemplateVisualState(GroupName = TimelineVisualStates.GroupNames.ScrubbingStates, Name = TimelineVisualStates.ScrubbingStates.IsScrubbing)]
    [TemplateVisualState(GroupName = TimelineVisualStates.GroupNames.ScrubbingStates, Name = TimelineVisualStates.ScrubbingStates.IsNotScrubbing)]
    public class SeekableSlider : Slider
    {
        public SeekableSlider()
        {
            // Makes the control look up the default style keyed to SeekableSlider instead of
            // Slider's.
            DefaultStyleKey = typeof(SeekableSlider);
            // Each manipulation moves the template into one of the two scrubbing states, with no
            // other state set beforehand.
            ManipulationStarted += (s, e) => this.GoToVisualState(TimelineVisualStates.ScrubbingStates.IsScrubbing);
            ManipulationCompleted += (s, e) => this.GoToVisualState(TimelineVisualStates.ScrubbingStates.IsNotScrubbing);
        }
    }
}
