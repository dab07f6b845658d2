/*
 * Shows a subtitle's text and clears it when a timer set to that subtitle's duration ticks. A new
 * subtitle stops the running timer and restarts it with its own interval, so it replaces whatever
 * was shown.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;
using Elravex.MediaEngine.Primitives;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// Shows a subtitle's text for the subtitle's duration.
    /// </summary>
    public class SubTitleControl : ContentControl
    {
        private readonly TextBlock _text = new TextBlock();
        private readonly DispatcherTimer _timer = new DispatcherTimer();

        public SubTitleControl()
        {
            Content = _text;
            _timer.Tick += (s, e) => ClearSub();
        }

        public void ShowSubtitle(SubTitle sub)
        {
            _timer.Stop();
            _text.Text = sub.Text ?? string.Empty;
            // The timer ticks once after this interval, and ClearSub stops it on that tick, so
            // each subtitle is cleared once.
            _timer.Interval = sub.Duration;
            _timer.Start();
        }

        public void ClearSub()
        {
            _timer.Stop();
            _text.Text = string.Empty;
        }
    }
}
