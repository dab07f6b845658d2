/*
 * Hosts a set of overlay panels and switches them among the Locked, Unlocked and Captured screen
 * states. Setting ScreenState runs onLockStateChanged. That method moves the template's
 * ScreenLockStates visual group, sees that updateLockPanel runs either through the group's
 * CurrentStateChanged or directly, and then raises LockStateChanged. updateLockPanel shows one of
 * the locked, unlocked or capture panels found by name in Content, starting or stopping their
 * timers and the capture. OnApplyTemplate has to find those panels before the state logic can act
 * on them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elravex.MediaEngine.Primitives;
using Elravex.Utils.Extensions;

namespace Elravex.MediaEngine.Controls
{
    [TemplateVisualState(GroupName = "ScreenLockStates", Name = "Locked")]
    [TemplateVisualState(GroupName = "ScreenLockStates", Name = "Unlocked")]
    [TemplatePart(Name = "unlockedPanel", Type = typeof(AutoHidePanel))]
    [TemplatePart(Name = "lockedPanel", Type = typeof(AutoHidePanel))]
    [TemplatePart(Name = "capturePanel", Type = typeof(CapturePanel))]
    [TemplatePart(Name = "backgroundPanel", Type = typeof(FrameworkElement))]
    public class ControlPanel : ContentControl
    {
        /// <summary>
        /// Template's ScreenLockStates group. It is kept so its handler can be detached on a new
        /// template and its current state compared before and after a change.
        /// </summary>
        VisualStateGroup _visualStateGroup;
        /// <summary>
        /// Registered under the name LockState but read and written through ScreenState, with
        /// Unlocked as the default. The callback runs only when the value actually changes, so
        /// setting the same state again does not refresh the panels.
        /// </summary>
        public static readonly DependencyProperty LockStateProperty = DependencyProperty.Register("LockState", typeof(ScreenState), typeof(ControlPanel),
            new PropertyMetadata(ScreenState.Unlocked, new PropertyChangedCallback((d, e) =>
            {
                var panel = d as ControlPanel;
                if (panel != null)
                {
                    var newValue = (ScreenState)e.NewValue;
                    var oldValue = (ScreenState)e.OldValue;
                    panel.onLockStateChanged(newValue, oldValue);
                }

            })));

        /// <summary>
        /// Backing delegate for LockStateChanged; the explicit accessors only combine handlers into
        /// it.
        /// </summary>
        RoutedEventHandler _lockStateChanged;
        public event RoutedEventHandler LockStateChanged
        {
            add
            {
                _lockStateChanged += value;
            }
            remove
            {
                _lockStateChanged -= value;
            }
        }

        /// <summary>
        /// Goes to the visual state named after the new value (Locked, Unlocked or Captured). It
        /// records the group's state beforehand to tell whether the group really moved, and raises
        /// LockStateChanged last.
        /// </summary>
        private void onLockStateChanged(ScreenState newValue, ScreenState oldValue)
        {
            var stateBefore = _visualStateGroup == null ? null : _visualStateGroup.CurrentState;
            this.GoToVisualState(newValue.ToString(), true);

            // When the template's state group moves to a new state, its CurrentStateChanged runs
            // updateLockPanel; otherwise (no group, or no state of that name, as for Captured, or
            // the same state again, as from Captured back to Unlocked) the update is done here.
            if (_visualStateGroup == null || _visualStateGroup.CurrentState == stateBefore)
            {
                updateLockPanel();
            }

            if (_lockStateChanged != null)
            {
                // Invoked directly with a new RoutedEventArgs and this control as sender, so it
                // does not travel through the element tree.
                _lockStateChanged(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// 获取或设置控件的状态
        /// </summary>
        public ScreenState ScreenState
        {
            get { return (ScreenState)GetValue(LockStateProperty); }
            set { SetValue(LockStateProperty, value); }
        }

        public AutoHidePanel LockedPanel { get; private set; }

        public AutoHidePanel UnlockedPanel { get; private set; }

        public FrameworkElement BackgroundRoot { get; private set; }

        public CapturePanel CapturePanel { get; private set; }

        /// <summary>
        /// LockedPanel only in the Locked state; Unlocked and Captured both give UnlockedPanel,
        /// which is null if that part was not found.
        /// </summary>
        public AutoHidePanel DisplayingPanel
        {
            get
            {
                if (this.ScreenState == ScreenState.Locked)
                {
                    return this.LockedPanel;
                }
                return this.UnlockedPanel;
            }
        }

        public ControlPanel()
        {
            this.DefaultStyleKey = typeof(ControlPanel);
        }

        /// <summary>
        /// Stops the shown panel's timer while the pointer is over the control; OnMouseLeave turns
        /// it back on.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            this.DisplayingPanel.IsTimerEnabled = false;
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            this.DisplayingPanel.IsTimerEnabled = true;
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Detaches the handlers from the previous group and background first, so a reapplied
        /// template neither leaves old elements wired to this control nor subscribes twice.
        /// </summary>
        public override void OnApplyTemplate()
        {
            if (_visualStateGroup != null)
            {
                _visualStateGroup.CurrentStateChanged -= OnVisualStateChanged;
            }

            if (this.BackgroundRoot != null)
            {
                this.BackgroundRoot.MouseEnter -= Background_MouseEnter;
            }

            base.OnApplyTemplate();

            // Parts are looked up by name in the Content element's name scope, not with
            // GetTemplateChild. If Content is not a FrameworkElement, the four properties keep
            // their earlier values.
            FrameworkElement root = this.Content as FrameworkElement;
            if (root != null)
            {
                //background
                this.BackgroundRoot = root.FindName("backgroundPanel") as FrameworkElement;

                this.LockedPanel = root.FindName("lockedPanel") as AutoHidePanel;
                this.UnlockedPanel = root.FindName("unlockedPanel") as AutoHidePanel;
                this.CapturePanel = root.FindName("capturePanel") as CapturePanel;
            }

            if (this.BackgroundRoot != null)
            {
                this.BackgroundRoot.MouseEnter += Background_MouseEnter;
            }

            this._visualStateGroup = this.TryGetVisualStateGroup("ScreenLockStates");
            if (this._visualStateGroup != null)
            {
                this._visualStateGroup.CurrentStateChanged += OnVisualStateChanged;
            }

            // Brings the newly found panels into line with the current state at once, since no
            // state change has happened for them yet.
            updateLockPanel();

            this.DisplayingPanel.Reset();
        }

        /// <summary>
        /// Hovering the background toggles the panel for the current state through ShowHide.
        /// </summary>
        private void Background_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowHide();
        }

        private void OnVisualStateChanged(object sender, VisualStateChangedEventArgs e)
        {
            updateLockPanel();
        }

        /// <summary>
        /// Makes the panel for the current state visible and collapses the others. Timers run only
        /// on the visible locked or unlocked panel, and any part that was not found is skipped.
        /// </summary>
        private void updateLockPanel()
        {
            if (this.ScreenState == ScreenState.Locked)
            {
                if (this.LockedPanel != null)
                {
                    this.LockedPanel.Visibility = Visibility.Visible;
                    this.LockedPanel.IsTimerEnabled = true;
                }

                if (this.UnlockedPanel != null)
                {
                    this.UnlockedPanel.IsTimerEnabled = false;
                    this.UnlockedPanel.Visibility = Visibility.Collapsed;
                }

                if (this.CapturePanel != null)
                {
                    this.CapturePanel.Visibility = Visibility.Collapsed;
                }
            }
            else if (this.ScreenState == ScreenState.Unlocked)
            {
                if (this.LockedPanel != null)
                {
                    this.LockedPanel.Visibility = Visibility.Collapsed;
                    this.LockedPanel.IsTimerEnabled = false;
                }

                if (this.UnlockedPanel != null)
                {
                    this.UnlockedPanel.IsTimerEnabled = true;
                    this.UnlockedPanel.Visibility = Visibility.Visible;
                }

                // Leaving capture collapses the capture panel and then ends the capture; the
                // Locked branch only collapses it and does not call EndCapture.
                if (this.CapturePanel != null)
                {
                    this.CapturePanel.Visibility = Visibility.Collapsed;
                    this.CapturePanel.EndCapture();
                }
            }
            else if (this.ScreenState == ScreenState.Captured)
            {
                if (this.LockedPanel != null)
                {
                    this.LockedPanel.Visibility = Visibility.Collapsed;
                    this.LockedPanel.IsTimerEnabled = false;
                }

                if (this.UnlockedPanel != null)
                {
                    this.UnlockedPanel.IsTimerEnabled = false;
                    this.UnlockedPanel.Visibility = Visibility.Collapsed;
                }

                // Capture begins before the panel is shown, the reverse of the order used in the
                // Unlocked branch.
                if (this.CapturePanel != null)
                {
                    this.CapturePanel.BeginCapture();
                    this.CapturePanel.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Flips the chosen panel between Visible and Collapsed and resets it either way. In the
        /// Captured state the else branch picks UnlockedPanel, so a background hover can make it
        /// visible again although updateLockPanel collapsed it.
        /// </summary>
        internal void ShowHide()
        {
            AutoHidePanel panel = null;
            if (this.ScreenState == ScreenState.Locked)
            {
                panel = this.LockedPanel;
            }
            else
            {
                panel = this.UnlockedPanel;
            }

            if (panel == null)
            {
                return;
            }

            if (panel.Visibility == Visibility.Collapsed)
            {
                panel.Visibility = Visibility.Visible;
            }
            else
            {
                panel.Visibility = Visibility.Collapsed;
            }

            panel.Reset();
        }
    }
}
