// Stand-in for Silverlight's elements (System.Windows.Controls): panels, content controls, text
// and images, holding what code and XAML give them. Nothing is laid out or drawn.
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// A panel's children: each one added gets the panel as its parent.
    /// </summary>
    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement _owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            _owner.Adopt(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            _owner.Release(this[index]);
            base.SetItem(index, item);
            _owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            _owner.Release(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                _owner.Release(item);
            base.ClearItems();
        }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        protected Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return new List<DependencyObject>(Children); }
        }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));

        public static int GetRow(FrameworkElement element)
        {
            return (int)element.GetValue(RowProperty);
        }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.SetValue(RowProperty, value);
        }
    }

    /// <summary>
    /// The surface the native renderer drew on; here it only keeps what it is given.
    /// </summary>
    public class DrawingSurfaceBackgroundGrid : Grid
    {
        internal object ContentProvider { get; private set; }
        internal object ManipulationHandler { get; private set; }

        public void SetBackgroundContentProvider(object provider)
        {
            ContentProvider = provider;
        }

        public void SetBackgroundManipulationHandler(object manipulationHandler)
        {
            ManipulationHandler = manipulationHandler;
        }
    }

    public class StackPanel : Panel
    {
    }

    public class Canvas : Panel
    {
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                Release(_child);
                _child = value;
                Adopt(value);
            }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return _child == null ? base.VisualChildren : new DependencyObject[] { _child }; }
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                Release(_content);
                _content = value;
                Adopt(value);
            }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get
            {
                var templated = base.VisualChildren;
                // A Content that is not a UIElement, such as a string, gives no visual child here,
                // whereas Silverlight shows such content through a ContentPresenter, as text for a
                // string.
                if (templated.Count > 0 || !(_content is UIElement))
                    return templated;
                return new DependencyObject[] { (UIElement)_content };
            }
        }
    }

    public class ScrollViewer : ContentControl
    {
    }

    /// <summary>
    /// Where a control's template shows the control's content.
    /// </summary>
    public class ContentPresenter : FrameworkElement
    {
        internal override IList<DependencyObject> VisualChildren
        {
            get
            {
                // Silverlight's ContentPresenter has its own Content and ContentTemplate
                // properties, set through the control's template; this one has neither and shows
                // the UIElement Content of the nearest ContentControl found by walking up Parent.
                // If none is found, or that Content is not a UIElement, it shows no child.
                var parent = Parent;
                while (parent is FrameworkElement && !(parent is ContentControl))
                    parent = ((FrameworkElement)parent).Parent;
                var content = parent == null ? null : ((ContentControl)parent).Content as UIElement;
                return content == null ? base.VisualChildren : new DependencyObject[] { content };
            }
        }
    }

    public class ToggleButton : Primitives.ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, (d, e) => ((ToggleButton)d).OnIsCheckedChanged((bool?)e.NewValue)));

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        internal virtual void OnIsCheckedChanged(bool? isChecked)
        {
            // A null IsChecked raises no event here, whereas Silverlight's ToggleButton raises its
            // Indeterminate event for null; this stub has no such event.
            var handler = isChecked == true ? Checked : isChecked == false ? Unchecked : null;
            if (handler != null)
                handler(this, new RoutedEventArgs { OriginalSource = this });
        }

        protected override void OnClick()
        {
            OnToggle();
            base.OnClick();
        }

        protected internal virtual void OnToggle()
        {
            IsChecked = IsChecked != true;
        }
    }

    /// <summary>
    /// Checking one unchecks the others of its group: those with its GroupName under the same
    /// root, or, without a name, those in the same panel.
    /// </summary>
    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnIsCheckedChanged(bool? isChecked)
        {
            if (isChecked == true)
            {
                DependencyObject scope = Parent;
                while (GroupName != null && scope is FrameworkElement && ((FrameworkElement)scope).Parent != null)
                    scope = ((FrameworkElement)scope).Parent;
                foreach (var other in Members(scope))
                {
                    if (other != this && other.GroupName == GroupName && (GroupName != null || other.Parent == Parent))
                        other.IsChecked = false;
                }
            }
            base.OnIsCheckedChanged(isChecked);
        }

        protected internal override void OnToggle()
        {
            IsChecked = true;
        }

        static IEnumerable<RadioButton> Members(DependencyObject scope)
        {
            var element = scope as UIElement;
            if (element == null)
                yield break;
            foreach (var child in element.VisualChildren)
            {
                if (child is RadioButton)
                    yield return (RadioButton)child;
                foreach (var inner in Members(child))
                    yield return inner;
            }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        UIElement _content;

        public UIElement Content
        {
            get { return _content; }
            set
            {
                Release(_content);
                _content = value;
                Adopt(value);
            }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return _content == null ? base.VisualChildren : new DependencyObject[] { _content }; }
        }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// These are plain properties here, so Foreground starts as null and FontSize as 0, whereas
        /// Silverlight's TextBlock has dependency properties with a default brush and a non-zero
        /// size.
        /// </summary>
        public string Text { get; set; } = string.Empty;
        public Media.Brush Foreground { get; set; }
        public double FontSize { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    /// <summary>
    /// XAML kept as written, built into elements when it is used.
    /// </summary>
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal Xml.Linq.XElement Content { get; set; }

        /// <summary>
        /// The root of the XAML the template was written in, whose methods its events call.
        /// </summary>
        internal object EventRoot { get; set; }

        /// <summary>
        /// What was being built around the template, whose resources it can use.
        /// </summary>
        internal List<object> Ancestors { get; set; }

        internal FrameworkElement Build(object eventRoot)
        {
            return Content == null ? null : XamlLoader.BuildTree(Content, eventRoot, Ancestors);
        }
    }

    public class ControlTemplate : FrameworkTemplate
    {
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent()
        {
            return Build(EventRoot);
        }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
