/*
 * A range control that shows the device battery charge, either as a bar clipped to the charge
 * fraction or as a percentage text, chosen by Display. A DispatcherTimer is created on Loaded and
 * polls the battery every Interval; Unloaded stops it and drops it. OnApplyTemplate looks up the
 * template parts and hooks the bar's SizeChanged, so the clip is recomputed whenever the bar is
 * resized as well as on each tick. Interval is copied into a timer only when one is created, which
 * is on the first Loaded after construction or after an Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Coding4Fun.Toolkit.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Tasks;
using Elravex.Utils.Extensions;
using Windows.Phone.Devices.Power;
namespace Elravex.MediaEngine.Controls
{
    /// <summary>
    /// 电池控件
    /// </summary>
    [TemplatePart(Name = "BatteryIndicator", Type = typeof(TextBlock))]
    [TemplatePart(Name = "BatteryContainer", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "BatteryProgressBar", Type = typeof(FrameworkElement))]
    public class BatteryControl : RangeBase
    {
        /// <summary>
        /// Defaults to Progress, and the change callback passes the old and new values on to
        /// onDisplayTypeChanged.
        /// </summary>
        public static readonly DependencyProperty DisplayTypeProperty =
          DependencyProperty.Register("DisplayTypeProperty", typeof(DisplayType), typeof(BatteryControl),
          new PropertyMetadata(DisplayType.Progress,
              (d, e) =>
              {
                  BatteryControl o = d as BatteryControl;
                  if (null != d)
                  {
                      DisplayType oldValue = (DisplayType)e.OldValue;
                      DisplayType newValue = (DisplayType)e.NewValue;
                      o.onDisplayTypeChanged(oldValue, newValue);
                  }
              }));

        /// <summary>
        /// 电池显示类型
        /// </summary>
        public DisplayType Display
        {
            get { return (DisplayType)GetValue(DisplayTypeProperty); }
            set { SetValue(DisplayTypeProperty, value); }
        }

        /// <summary>
        /// 当Display属性值发生变化的时候
        /// </summary>
        protected virtual void onDisplayTypeChanged(DisplayType oldValue, DisplayType newValue)
        {
            // Progress shows the clipped bar and hides the text; any other value does the reverse.
            // Both parts are null until a template is applied, so a change made earlier is
            // applied to them when the template is applied.
            if (DisplayType.Progress == newValue)
            {
                if(null != this.BatteryProgressBar)
                {
                    this.BatteryProgressBar.Visibility = Visibility.Visible;
                }
                if (null != this.BatteryIndicator)
                {
                    this.BatteryIndicator.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                if(null != this.BatteryProgressBar)
                {
                    this.BatteryProgressBar.Visibility = Visibility.Collapsed;
                }
                if (null != this.BatteryIndicator)
                {
                    this.BatteryIndicator.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// 电池进度条
        /// </summary>
        public FrameworkElement BatteryProgressBar { get; private set; }

        /// <summary>
        /// 电池指示
        /// </summary>
        public TextBlock BatteryIndicator { get; private set; }

        /// <summary>
        /// 电池容器
        /// </summary>
        public FrameworkElement BatteryContainer { get; private set; }

        /// <summary>
        /// 电池更新时间
        /// </summary>
        public TimeSpan Interval { get; set; }

        /// <summary>
        /// 构造电池控件
        /// </summary>
        public BatteryControl()
        {
            // Lets the control pick up its default style, which must supply the named template
            // parts.
            this.DefaultStyleKey = typeof(BatteryControl);
            this.Loaded += new RoutedEventHandler(onLoaded);
            this.Unloaded += new RoutedEventHandler(onUnloaded);
            // Maximum is the divisor for the bar's clip width, so 100 maps the charge percent
            // straight onto a fraction of the bar.
            this.Minimum = 1;
            this.Maximum = 100;
            // Defaults to polling every 10 seconds.
            this.Interval = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Null while the control is unloaded, so each load after an unload builds a fresh timer
        /// that uses the current Interval.
        /// </summary>
        protected DispatcherTimer m_timer;

        void onUnloaded(object sender, RoutedEventArgs e)
        {
            if (null != m_timer)
            {
                m_timer.Stop();
                m_timer = null;
            }
        }
        /// <summary>
        /// Reuses an existing timer if Loaded fires again without an Unloaded. Nothing is read here
        /// at once; the first value comes from the bar's SizeChanged or from the first tick.
        /// </summary>
        void onLoaded(object sender, RoutedEventArgs e)
        {
            if (null == m_timer)
            {
                m_timer = new DispatcherTimer();
                m_timer.Interval = this.Interval;
                m_timer.Tick += onTimer;
            }
            m_timer.Start();
        }

        protected void onTimer(object sender, EventArgs e)
        {
            // Ticks from any timer other than the current one are ignored.
            if (null != m_timer && m_timer == sender)
            {
                this.UpdateBatteryValue();
            }
        }
        void UpdateBatteryValue()
        {
            // Nothing is updated when IsInDesignMode returns true, so Value keeps its earlier
            // value.
            if (!this.IsInDesignMode())
            {
                base.Value = Windows.Phone.Devices.Power.Battery.GetDefault().RemainingChargePercent;
                if (null != this.BatteryProgressBar)
                {
                    double width = this.BatteryProgressBar.ActualWidth;
                    // The visible part of the bar is Value / Maximum of its width: a 40-pixel bar
                    // at 75 % gets a clip 30 pixels wide and as tall as the bar.
                    var clipWidth = width * this.Value / this.Maximum;
                    this.BatteryProgressBar.Clip = new RectangleGeometry
                    {
                        Rect = new Rect(0, 0, clipWidth, this.BatteryProgressBar.ActualHeight)
                    };
                }
                if (null != this.BatteryIndicator)
                {
                    // The cast truncates, so 57.9 shows as "57%".
                    this.BatteryIndicator.Text = string.Format("{0}%", (int)this.Value);
                }
            }
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no BatteryContainer, the bar and text are not looked up at all.
            this.BatteryContainer = this.GetTemplateChild("BatteryContainer") as FrameworkElement;
            if(null != this.BatteryContainer)
            {
                this.BatteryProgressBar = this.GetTemplateChild("BatteryProgressBar") as FrameworkElement;
                this.BatteryProgressBar.SizeChanged += BatteryProgressBar_SizeChanged;
                this.BatteryIndicator = this.GetTemplateChild("BatteryIndicator") as TextBlock;
                // Display may have changed before the parts existed, so its current value is
                // applied to them here.
                this.onDisplayTypeChanged(this.Display, this.Display);
            }
        }

        /// <summary>
        /// The clip rectangle depends on ActualWidth and ActualHeight, so it has to be rebuilt
        /// after every resize.
        /// </summary>
        void BatteryProgressBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateBatteryValue();
        }
    }
}
