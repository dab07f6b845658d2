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

        /// <summary>
        /// The element's children in the visual tree, in order.
        /// </summary>
        internal virtual IList<DependencyObject> VisualChildren
        {
            get { return Array.Empty<DependencyObject>(); }
        }
    }

    public partial class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public DependencyObject Parent { get; internal set; }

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

        /// <summary>
        /// Makes this element the parent of a child element it takes.
        /// </summary>
        internal void Adopt(object child)
        {
            var element = child as FrameworkElement;
            if (element != null)
            {
                element.Parent = this;
                element.OnDataContextChanged();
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
                    group.CurrentState = state;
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
        public VisualState CurrentState { get; internal set; }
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
    /// Animations run nowhere here: a storyboard only stands in the element tree.
    /// </summary>
    public sealed class Storyboard : DependencyObject
    {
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
