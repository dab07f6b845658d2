/*
 * Extends a list box item with a read-only IsPressed flag that turns on when an unhandled left
 * mouse press lands on the item and turns off when the mouse leaves or focus is lost. Each change
 * of the flag goes through the dependency property callback to UpdateVisualState, which moves the
 * template into the Pressed state of the CommonStates group while the flag is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elravex.Utils.Extensions;


namespace Elravex.MediaEngine.Controls
{
    [TemplateVisualState(Name = StatePressed, GroupName = GroupCommon)]
    public class PressListBoxItem : ListBoxItem
    {
        #region Properties

        /// <summary>
        /// Public to read, but set only by this class's mouse and focus overrides, so bindings and
        /// templates can observe it but not drive it.
        /// </summary>
        public bool IsPressed
        {
            get { return (bool) GetValue(IsPressedProperty); }
            private set { SetValue(IsPressedProperty, value); }
        }

        #endregion

        #region DependencyProperty

        public static readonly DependencyProperty IsPressedProperty = DependencyProperty.Register("IsPressed",
            typeof (bool), typeof (PressListBoxItem),
            new PropertyMetadata(false, OnIsPressedPropertyChanged));

        #endregion

        #region Static Method

        private static void OnIsPressedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pressItem = d as PressListBoxItem;
            pressItem.OnIsPressedChanged(e);
        }

        #endregion

        private void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            UpdateVisualState(true);
        }

        /// <summary>
        /// Acts only while pressed; when the flag is false, no state change is made here.
        /// </summary>
        private void UpdateVisualState(bool useTransitions = true)
        {
            if (IsPressed)
            {
                this.GoToVisualState(StatePressed);
            }
        }

        #region Constants
        internal const string StatePressed = "Pressed";
        internal const string GroupCommon = "CommonStates";
        #endregion

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);

            try
            {
                IsPressed = false;

            }
            finally
            {
                UpdateVisualState(true);
            }
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            UpdateVisualState(true);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Captured before the base call, because the base handler may mark the event handled
            // itself and that must not block the press.
            bool handledBefore = e.Handled;
            base.OnMouseLeftButtonDown(e);

            if (handledBefore)
            {
                return;
            }

            // Skipped when an earlier handler already handled the press, so the item is not marked
            // pressed for a tap it did not own.
            IsPressed = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            IsPressed = false;


        }
    }
}
