/*
 * Shows the current time as HH:mm in a front text block and an optional shadow copy, refreshed on
 * each tick of the inherited timer. Both text blocks are located when the template is applied.
 * ShadowEnable sets the shadow's visibility at that point and whenever it changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// Names of the two template parts the clock looks up.
    /// </summary>
    internal class ClockBlockElements
    {
        public const string FrontText = "FrontText";
        public const string ShadowText = "ShadowText";
    }

    [TemplatePart(Name = ClockBlockElements.FrontText, Type = typeof(TextBlock))]
    [TemplatePart(Name = ClockBlockElements.ShadowText, Type = typeof(TextBlock))]
    public class ClockBlock : TimerControl
    {
        /// <summary>
        /// Defaults to true, so the shadow shows unless it is turned off.
        /// </summary>
        public static readonly DependencyProperty ShadowEnableProperty = DependencyProperty.Register("ShadowEnable", typeof(bool), typeof(ClockBlock),
            new PropertyMetadata(true, (s, e) =>
            {
                var block = s as ClockBlock;
                var start = (bool)e.OldValue;
                var end = (bool)e.NewValue;
                block.onShadowEnableChanged(start, end);
            }));

        /// <summary>
        /// Before the template is applied ShadowText is null and this does nothing; OnApplyTemplate
        /// then applies the stored value.
        /// </summary>
        private void onShadowEnableChanged(bool oldValue, bool newValue)
        {
            if (ShadowText != null)
            {
                ShadowText.Visibility = newValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool ShadowEnable
        {
            get { return (bool)GetValue(ShadowEnableProperty); }
            set { SetValue(ShadowEnableProperty, value); }
        }

        public TextBlock FrontText { get; private set; }

        public TextBlock ShadowText { get; private set; }

        public ClockBlock()
        {
            DefaultStyleKey = typeof(ClockBlock);

        }

        /// <summary>
        /// Prefers named elements inside Content when Content is a FrameworkElement, and falls back
        /// to template children otherwise; either part may end up null.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var rootPanel = this.Content as FrameworkElement;
            if (rootPanel != null)
            {
                FrontText = rootPanel.FindName(ClockBlockElements.FrontText) as TextBlock;
                ShadowText = rootPanel.FindName(ClockBlockElements.ShadowText) as TextBlock;
            }
            else
            {
                FrontText = GetTemplateChild(ClockBlockElements.FrontText) as TextBlock;
                ShadowText = GetTemplateChild(ClockBlockElements.ShadowText) as TextBlock;
            }
            if (ShadowText != null)
            {
                ShadowText.Visibility = ShadowEnable ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Ignores ticks from any sender other than m_timer. Each text block is updated through its
        /// own dispatcher with 24-hour time, e.g. 14:05 at five past two in the afternoon.
        /// </summary>
        protected override void onTimer(object sender, EventArgs e)
        {
            if (m_timer == sender)
            {
                if (FrontText != null)
                {
                    FrontText.Dispatcher.BeginInvoke(() =>
                        {
                            FrontText.Text = DateTime.Now.ToString("HH:mm");
                        });
                }
                if (ShadowText != null)
                {
                    ShadowText.Dispatcher.BeginInvoke(() =>
                        {
                            ShadowText.Text = DateTime.Now.ToString("HH:mm");
                        });
                }
            }
        }
    }
}
