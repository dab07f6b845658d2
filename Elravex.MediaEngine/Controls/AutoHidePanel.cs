using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// A panel that collapses itself when it has been shown for a while with its timer on.
    /// </summary>
    public class AutoHidePanel : Grid
    {
        private readonly DispatcherTimer _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        private bool _isTimerEnabled;

        public AutoHidePanel()
        {
            _hideTimer.Tick += (s, e) =>
            {
                _hideTimer.Stop();
                Visibility = Visibility.Collapsed;
            };
        }

        public bool IsTimerEnabled
        {
            get { return _isTimerEnabled; }
            set
            {
                _isTimerEnabled = value;
                Reset();
            }
        }

        /// <summary>
        /// Starts the wait again from now, while the panel is shown and its timer is on.
        /// </summary>
        public void Reset()
        {
            _hideTimer.Stop();
            if (_isTimerEnabled && Visibility == Visibility.Visible)
            {
                _hideTimer.Start();
            }
        }
    }
}
