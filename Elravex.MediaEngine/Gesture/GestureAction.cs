/*
 * Phases of a manipulation gesture, matching the started, delta and completed events.
 */
using Microsoft.Phone.Controls;
using System.Windows;

namespace Elravex.MediaEngine.Gesture
{
    public enum GestureAction
    {
        Start,
        Delta,
        Complete,
    }
}
