/*
 * A gesture handler receives the three manipulation events and reports, through one flag per
 * phase, whether it handles the start, delta and complete stages.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Input;


namespace Elravex.MediaEngine.Gesture
{
    public interface IGestureHandler
    {
        bool IsHandledStart { get; }

        bool IsHandledDelta { get; }

        bool IsHandledComplete { get; }

        void onManipulationCompleted(object sender, ManipulationCompletedEventArgs e);
        void onManipulationDelta(object sender, ManipulationDeltaEventArgs e);
        void onManipulationStarted(object sender, ManipulationStartedEventArgs e);
    }
}
