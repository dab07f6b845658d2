// Stand-in for Silverlight's input controls and their primitives (System.Windows.Controls,
// System.Windows.Controls.Primitives), shapes and transforms (System.Windows.Shapes,
// System.Windows.Media): buttons clicked by a tap, range controls and sliders moved by a drag,
// popups, text boxes. Nothing is drawn: geometry keeps its path markup, and transforms map points.
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public bool Contains(Point point)
        {
            return point.X >= X && point.X <= X + Width && point.Y >= Y && point.Y <= Y + Height;
        }
    }
}

namespace System.Windows.Media
{
    /// <summary>
    /// A shape's outline, kept as the path markup it was given.
    /// </summary>
    public class Geometry : DependencyObject
    {
        internal string Markup { get; set; }

        /// <summary>
        /// What XAML and bindings turn a path markup string into.
        /// </summary>
        public static Geometry Parse(string markup)
        {
            return new Geometry { Markup = markup };
        }
    }

    public class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public abstract class GeneralTransform : DependencyObject
    {
        public abstract Point Transform(Point point);

        /// <summary>
        /// Only the top-left and bottom-right corners go through Transform here, and their bounding
        /// box is returned. Silverlight maps all four corners, so under a rotation that is not a
        /// multiple of 90 degrees this box can be smaller than the one Silverlight gives.
        /// </summary>
        public Rect TransformBounds(Rect rect)
        {
            var topLeft = Transform(new Point(rect.X, rect.Y));
            var bottomRight = Transform(new Point(rect.X + rect.Width, rect.Y + rect.Height));
            return new Rect(Math.Min(topLeft.X, bottomRight.X), Math.Min(topLeft.Y, bottomRight.Y), Math.Abs(bottomRight.X - topLeft.X), Math.Abs(bottomRight.Y - topLeft.Y));
        }
    }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }

        public override Point Transform(Point point)
        {
            return new Point(point.X + X, point.Y + Y);
        }
    }

    /// <summary>
    /// Scales, then rotates (degrees, clockwise) about the centre, then translates.
    /// </summary>
    public class CompositeTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double Rotation { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }

        public override Point Transform(Point point)
        {
            double x = (point.X - CenterX) * ScaleX;
            double y = (point.Y - CenterY) * ScaleY;
            double angle = Rotation * Math.PI / 180;
            return new Point(x * Math.Cos(angle) - y * Math.Sin(angle) + CenterX + TranslateX,
                             x * Math.Sin(angle) + y * Math.Cos(angle) + CenterY + TranslateY);
        }
    }
}

namespace System.Windows.Shapes
{
    using System.Windows.Media;

    public class Path : FrameworkElement
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(Geometry), typeof(Path), new PropertyMetadata(null));

        public Geometry Data
        {
            get { return (Geometry)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Fill and Stretch are plain properties in this stub, not dependency properties as in
        /// Silverlight, so they do not go through GetValue and SetValue as Data does.
        /// </summary>
        public Brush Fill { get; set; }
        public Stretch Stretch { get; set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public static readonly DependencyProperty IsPressedProperty =
            DependencyProperty.Register("IsPressed", typeof(bool), typeof(ButtonBase), new PropertyMetadata(false, (d, e) => ((ButtonBase)d).OnIsPressedChanged(e)));

        public bool IsPressed
        {
            get { return (bool)GetValue(IsPressedProperty); }
            private set { SetValue(IsPressedProperty, value); }
        }

        public event RoutedEventHandler Click;

        protected virtual void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        protected virtual void OnClick()
        {
            if (Click != null)
                Click(this, new RoutedEventArgs { OriginalSource = this });
        }

        /// <summary>
        /// A tap presses and releases the button, which clicks it, unless it is disabled or a
        /// button inside it took the tap.
        /// </summary>
        internal override void OnGesture(RoutedEventArgs e)
        {
            var tap = e as GestureEventArgs;
            if (tap == null || tap.Pressed || !IsEnabled)
                return;
            tap.Pressed = true;
            IsPressed = true;
            IsPressed = false;
            OnClick();
        }
    }

    /// <summary>
    /// A value kept between a minimum and a maximum.
    /// </summary>
    public class RangeBase : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(RangeBase), new PropertyMetadata(0.0, (d, e) => ((RangeBase)d).OnValueChanged((double)e.OldValue, (double)e.NewValue)));

        double _minimum;
        double _maximum = 1;

        public double Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                Value = Value;
            }
        }

        public double Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = Math.Max(value, _minimum);
                Value = Value;
            }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, Math.Min(Math.Max(value, _minimum), _maximum)); }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        protected virtual void OnValueChanged(double oldValue, double newValue)
        {
            if (ValueChanged != null)
                ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(oldValue, newValue));
        }
    }

    /// <summary>
    /// Shown over the page while open; its child is on screen only then.
    /// </summary>
    [Markup.ContentProperty("Child")]
    public class Popup : FrameworkElement
    {
        internal static readonly Collections.Generic.List<Popup> OpenPopups = new Collections.Generic.List<Popup>();

        UIElement _child;
        bool _isOpen;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                if (_isOpen)
                    Release(_child);
                _child = value;
                if (value is FrameworkElement)
                    ((FrameworkElement)value).Parent = this;
                if (_isOpen && value is FrameworkElement)
                    ((FrameworkElement)value).SetLive(true);
            }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                if (value)
                    OpenPopups.Add(this);
                else
                    OpenPopups.Remove(this);
                var child = _child as FrameworkElement;
                if (child != null)
                    child.SetLive(value);
                var handler = value ? Opened : Closed;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler Opened;
        public event EventHandler Closed;

        internal override Collections.Generic.IList<DependencyObject> VisualChildren
        {
            get { return _isOpen && _child != null ? new DependencyObject[] { _child } : base.VisualChildren; }
        }
    }

    public static class LayoutInformation
    {
        /// <summary>
        /// Every element fills the screen here.
        /// </summary>
        public static Rect GetLayoutSlot(FrameworkElement element)
        {
            return new Rect(0, 0, element.ActualWidth, element.ActualHeight);
        }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Controls.Primitives;

    public class Button : ButtonBase
    {
    }

    /// <summary>
    /// A drag along the slider moves its value to where the finger is.
    /// </summary>
    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Slider : RangeBase
    {
        internal override void OnGesture(RoutedEventArgs e)
        {
            var started = e as ManipulationStartedEventArgs;
            var delta = e as ManipulationDeltaEventArgs;
            if (started != null)
                Value = ValueAt(started.ManipulationOrigin.X);
            else if (delta != null)
                Value = ValueAt(delta.ManipulationOrigin.X + delta.CumulativeManipulation.Translation.X);
        }

        double ValueAt(double x)
        {
            return Minimum + (Maximum - Minimum) * x / ActualWidth;
        }
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty, (d, e) => ((TextBox)d).OnTextChanged()));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value ?? string.Empty); }
        }

        void OnTextChanged()
        {
            if (TextChanged != null)
                TextChanged(this, new TextChangedEventArgs { OriginalSource = this });
        }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        /// <summary>
        /// How many characters the keyboard lets the user type; 0 for no limit.
        /// </summary>
        public int MaxLength { get; set; }

        /// <summary>
        /// The body is empty in this stub, so SelectionStart and SelectionLength are left as they
        /// were. In Silverlight, SelectAll selects the whole text, from 0 for the length of Text.
        /// </summary>
        public void SelectAll()
        {
        }

        public event TextChangedEventHandler TextChanged;
    }
}
