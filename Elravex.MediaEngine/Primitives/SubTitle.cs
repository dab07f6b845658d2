/*
 * One subtitle cue's text and display time; EmptySub is a shared blank cue lasting one second.
 */
using System;

namespace Elravex.MediaEngine.Primitives
{
 
    public class SubTitle
    {
        public static SubTitle EmptySub = new SubTitle { Text = string.Empty, Duration = TimeSpan.FromSeconds(1) };

        public string Text { get; set; }

        public TimeSpan Duration { get; set; }
    }
}
