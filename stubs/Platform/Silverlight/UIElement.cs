// Stand-in for Silverlight's element tree (System.Windows, System.Windows.Controls,
// System.Windows.Media): elements with names, visibility and children, controls with visual
// states. Nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public abstract class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity { get; set; } = 1;
        public Media.Transform RenderTransform { get; set; }
        public Media.Geometry Clip { get; set; }

        public event EventHandler<Input.GestureEventArgs> Tap;
        public event EventHandler<Input.GestureEventArgs> Hold;
        public event EventHandler<Input.GestureEventArgs> DoubleTap;
        public event EventHandler<Input.ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<Input.ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<Input.ManipulationCompletedEventArgs> ManipulationCompleted;
        public event Input.KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event Input.MouseEventHandler MouseEnter;
        public event Input.MouseEventHandler MouseLeave;

        /// <summary>
        /// The element's children in the visual tree, in order.
        /// </summary>
        internal virtual IList<DependencyObject> VisualChildren
        {
            get { return Array.Empty<DependencyObject>(); }
        }

        /// <summary>
        /// Nothing is laid out here.
        /// </summary>
        public void UpdateLayout()
        {
        }

        /// <summary>
        /// Every element fills the screen here, so no element is offset from another.
        /// </summary>
        public Media.GeneralTransform TransformToVisual(UIElement visual)
        {
            return new Media.TranslateTransform();
        }

        /// <summary>
        /// A touch gesture on this element: its handlers hear it, then those of each element
        /// above it, until one marks it handled.
        /// </summary>
        internal void RaiseFocus(bool got, RoutedEventArgs e)
        {
            var handler = got ? GotFocus : LostFocus;
            if (handler != null)
                handler(this, e);
        }

        internal void RaiseGesture<T>(Func<UIElement, EventHandler<T>> handlers, T args) where T : RoutedEventArgs
        {
            if (args.OriginalSource == null)
                args.OriginalSource = this;
            for (var element = this; element != null; element = (element as FrameworkElement)?.Parent as UIElement)
            {
                element.OnGesture(args);
                var handler = handlers(element);
                if (handler != null)
                    handler(element, args);
                var handled = args as Input.IHandledEventArgs;
                if (handled != null && handled.Handled)
                    return;
            }
        }

        internal static EventHandler<Input.GestureEventArgs> TapOf(UIElement e) { return e.Tap; }
        internal static EventHandler<Input.GestureEventArgs> HoldOf(UIElement e) { return e.Hold; }
        internal static EventHandler<Input.GestureEventArgs> DoubleTapOf(UIElement e) { return e.DoubleTap; }
        internal static EventHandler<Input.ManipulationStartedEventArgs> StartedOf(UIElement e) { return e.ManipulationStarted; }
        internal static EventHandler<Input.ManipulationDeltaEventArgs> DeltaOf(UIElement e) { return e.ManipulationDelta; }
        internal static EventHandler<Input.ManipulationCompletedEventArgs> CompletedOf(UIElement e) { return e.ManipulationCompleted; }

        /// <summary>
        /// What a control does itself with a gesture that reaches it, before its handlers.
        /// </summary>
        internal virtual void OnGesture(RoutedEventArgs e)
        {
        }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class Style : DependencyObject
    {
    }

    public enum FlowDirection
    {
        LeftToRight,
        RightToLeft
    }

    public partial class FrameworkElement : UIElement
    {
        bool _isLive;
        bool _loadedRaised;

        public string Name { get; set; }
        public object Tag { get; set; }
        public Style Style { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public Thickness Margin { get; set; }
        public Markup.XmlLanguage Language { get; set; }
        public FlowDirection FlowDirection { get; set; }
        public DependencyObject Parent { get; internal set; }

        /// <summary>
        /// Nothing is laid out: an element is as wide as it is set to be, else as its parent, and
        /// the outermost fills the screen.
        /// </summary>
        public double ActualWidth
        {
            get
            {
                var parent = Parent as FrameworkElement;
                return !double.IsNaN(Width) ? Width : parent != null ? parent.ActualWidth : Application.Current.Host.Content.ActualWidth;
            }
        }

        public double ActualHeight
        {
            get
            {
                var parent = Parent as FrameworkElement;
                return !double.IsNaN(Height) ? Height : parent != null ? parent.ActualHeight : Application.Current.Host.Content.ActualHeight;
            }
        }

        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));

        /// <summary>
        /// The object the element's bindings read: its own, else its parent's.
        /// </summary>
        public object DataContext
        {
            get
            {
                if (HasLocalValue(DataContextProperty))
                    return GetValue(DataContextProperty);
                var parent = Parent as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }
            set
            {
                object old = DataContext;
                SetValue(DataContextProperty, value);
                if (!ReferenceEquals(old, value))
                    OnDataContextChanged();
            }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        /// <summary>
        /// Makes this element the parent of a child element it takes; the child is shown when this
        /// element is.
        /// </summary>
        internal void Adopt(object child)
        {
            var element = child as FrameworkElement;
            if (element != null)
            {
                element.Parent = this;
                element.OnDataContextChanged();
                if (_isLive)
                    element.SetLive(true);
            }
        }

        /// <summary>
        /// Lets go of a child element it no longer holds.
        /// </summary>
        internal void Release(object child)
        {
            var element = child as FrameworkElement;
            if (element != null && element.Parent == this)
            {
                element.Parent = null;
                element.SetLive(false);
            }
        }

        /// <summary>
        /// The element enters the tree on screen (the root visual, an open popup or dialog): its
        /// controls take their templates at once, and Loaded follows on the UI thread, parents
        /// first; leaving it raises Unloaded.
        /// </summary>
        internal void SetLive(bool live)
        {
            if (_isLive == live)
                return;
            _isLive = live;
            var control = this as Controls.Control;
            if (live && control != null)
                control.ApplyTemplate();
            if (live)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (_isLive && !_loadedRaised)
                    {
                        _loadedRaised = true;
                        if (Loaded != null)
                            Loaded(this, new RoutedEventArgs { OriginalSource = this });
                    }
                });
            }
            foreach (var child in VisualChildren.OfType<FrameworkElement>())
                child.SetLive(live);
            if (!live && _loadedRaised)
            {
                _loadedRaised = false;
                if (Unloaded != null)
                    Unloaded(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        /// <summary>
        /// The names registered by the XAML this element was loaded from, when it is such a root.
        /// </summary>
        internal Dictionary<string, object> NameScope { get; set; }

        /// <summary>
        /// Finds a named object: first in this element's own name scope, then in its subtree.
        /// </summary>
        public object FindName(string name)
        {
            object found;
            if (NameScope != null && NameScope.TryGetValue(name, out found))
                return found;
            if (Name == name)
                return this;
            foreach (var child in VisualChildren.OfType<FrameworkElement>())
            {
                found = child.FindName(name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        /// <summary>
        /// A key that is not there reads as null.
        /// </summary>
        public new object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }

    public static class VisualStateManager
    {
        /// <summary>
        /// Moves the control to the named state of whichever of its template root's groups holds
        /// it; false when no group does.
        /// </summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            var root = VisualTreeHelperRoot(control);
            if (root == null)
                return false;
            foreach (VisualStateGroup group in GetVisualStateGroups(root))
            {
                var state = group.States.OfType<VisualState>().FirstOrDefault(s => s.Name == stateName);
                if (state != null)
                {
                    group.GoTo(state, control);
                    return true;
                }
            }
            return false;
        }

        static FrameworkElement VisualTreeHelperRoot(Control control)
        {
            var children = control.VisualChildren;
            return children.Count == 1 ? children[0] as FrameworkElement : null;
        }

        public static readonly DependencyProperty VisualStateGroupsProperty =
            DependencyProperty.RegisterAttached("VisualStateGroups", typeof(IList), typeof(VisualStateManager), new PropertyMetadata(null));

        public static IList GetVisualStateGroups(FrameworkElement obj)
        {
            var groups = (IList)obj.GetValue(VisualStateGroupsProperty);
            if (groups == null)
            {
                groups = new List<VisualStateGroup>();
                obj.SetValue(VisualStateGroupsProperty, groups);
            }
            return groups;
        }
    }

    [Markup.ContentProperty("States")]
    public class VisualStateGroup : DependencyObject
    {
        public string Name { get; set; }
        public IList States { get; } = new List<VisualState>();
        public VisualState CurrentState { get; private set; }

        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanged;

        /// <summary>
        /// Moves to the state; the change is told only when the state is a new one.
        /// </summary>
        internal void GoTo(VisualState state, Control control)
        {
            var old = CurrentState;
            if (old == state)
                return;
            CurrentState = state;
            if (CurrentStateChanged != null)
                CurrentStateChanged(this, new VisualStateChangedEventArgs { OldState = old, NewState = state, Control = control });
        }
    }

    public class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState OldState { get; internal set; }
        public VisualState NewState { get; internal set; }
        public Control Control { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplateVisualStateAttribute : Attribute
    {
        public string Name { get; set; }
        public string GroupName { get; set; }
    }

    [Markup.ContentProperty("Storyboard")]
    public class VisualState : DependencyObject
    {
        public string Name { get; set; }
        public Media.Animation.Storyboard Storyboard { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        FrameworkElement _templateRoot;

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// The type whose style in a part's Themes/generic.xaml gives the control its template.
        /// </summary>
        protected object DefaultStyleKey { get; set; }

        public ControlTemplate Template { get; set; }

        static Control _focused;

        /// <summary>
        /// The control takes the focus (the keyboard's, for a text box) from the one that had it,
        /// which hears LostFocus before this one hears GotFocus.
        /// </summary>
        public bool Focus()
        {
            var old = _focused;
            if (old == this)
                return true;
            _focused = this;
            if (old != null)
            {
                var lost = new RoutedEventArgs { OriginalSource = old };
                old.OnLostFocus(lost);
                old.RaiseFocus(false, lost);
            }
            var got = new RoutedEventArgs { OriginalSource = this };
            OnGotFocus(got);
            RaiseFocus(true, got);
            return true;
        }

        protected virtual void OnMouseEnter(Input.MouseEventArgs e)
        {
        }

        protected virtual void OnMouseLeave(Input.MouseEventArgs e)
        {
        }

        protected virtual void OnMouseLeftButtonDown(Input.MouseButtonEventArgs e)
        {
        }

        protected virtual void OnGotFocus(RoutedEventArgs e)
        {
        }

        protected virtual void OnLostFocus(RoutedEventArgs e)
        {
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return _templateRoot == null ? base.VisualChildren : new DependencyObject[] { _templateRoot }; }
        }

        /// <summary>
        /// Builds the template (the control's own, else its default style's) once, then lets the
        /// control find its parts.
        /// </summary>
        public bool ApplyTemplate()
        {
            if (_templateRoot != null)
                return false;
            var template = Template ?? Markup.XamlLoader.DefaultTemplate(DefaultStyleKey as Type);
            if (template == null)
                return false;
            _templateRoot = template.Build(this);
            Adopt(_templateRoot);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate()
        {
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return _templateRoot == null ? null : _templateRoot.FindName(childName) as DependencyObject;
        }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            var element = reference as UIElement;
            return element == null ? 0 : element.VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren[childIndex];
        }

        /// <summary>
        /// The popups open over the app, the latest last.
        /// </summary>
        public static Collections.Generic.IEnumerable<Controls.Primitives.Popup> GetOpenPopups()
        {
            return Controls.Primitives.Popup.OpenPopups.ToList();
        }

        public static DependencyObject GetParent(DependencyObject reference)
        {
            var element = reference as FrameworkElement;
            return element == null ? null : element.Parent;
        }
    }
}

namespace System.Windows.Data
{
    using System.Globalization;

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.ComponentModel
{
    using System.Windows;

    public static class DesignerProperties
    {
        /// <summary>
        /// No designer runs here.
        /// </summary>
        public static bool GetIsInDesignMode(DependencyObject element)
        {
            return false;
        }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Animations draw nothing here: a storyboard stands in the element tree, and beginning,
    /// pausing or resuming it changes nothing on the screen.
    /// </summary>
    public sealed class Storyboard : DependencyObject
    {
        public void Begin()
        {
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }
    }
}

namespace System.Windows
{
    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }
}
