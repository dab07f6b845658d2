/*
 * Gives subclasses a tick each second through the overridable onTimer, but only while the control
 * is loaded: the timer starts on Loaded and stops on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// A control that hears a tick every second while it is on the screen.
    /// </summary>
    public class TimerControl : ContentControl
    {
        protected DispatcherTimer m_timer;

        public TimerControl()
        {
            Loaded += (s, e) =>
            {
                // Created on the first load only, so a later load restarts the same timer rather
                // than adding a second Tick handler.
                if (m_timer == null)
                {
                    m_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    m_timer.Tick += onTimer;
                }
                m_timer.Start();
            };
            Unloaded += (s, e) =>
            {
                if (m_timer != null)
                {
                    m_timer.Stop();
                }
            };
        }

        /// <summary>
        /// Does nothing here; a subclass overrides it to act on each tick.
        /// </summary>
        protected virtual void onTimer(object sender, EventArgs e)
        {
        }
    }
}
