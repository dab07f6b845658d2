// Stand-in for Silverlight's data binding (System.Windows.Data): a binding reads its path from its
// Source, else from the target's inherited DataContext, through its converter, into the target's
// property; it reads again when an object on the path raises PropertyChanged (or, for a
// dependency object, changes that property) and when the DataContext changes. A TwoWay binding
// writes a change of the target's dependency property back to the path's last property.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace System.Windows
{
    public sealed class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public partial class FrameworkElement
    {
        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            return BindingOperations.SetBinding(this, dp, binding);
        }

        /// <summary>
        /// The DataContext this element inherits may have changed: its bindings, and those below
        /// it that inherit it, read it again.
        /// </summary>
        internal void OnDataContextChanged()
        {
            BindingOperations.Refresh(this);
            foreach (var child in VisualChildren)
            {
                var element = child as FrameworkElement;
                if (element != null && !element.HasLocalValue(DataContextProperty))
                    element.OnDataContextChanged();
            }
        }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay = 1,
        OneTime = 2,
        TwoWay = 3
    }

    /// <summary>
    /// This stub's Binding keeps only Path, Source, Mode, Converter and ConverterParameter;
    /// Silverlight's Binding also has ElementName, RelativeSource, StringFormat, FallbackValue,
    /// TargetNullValue, UpdateSourceTrigger and validation settings, none of which exist here.
    /// </summary>
    public class Binding
    {
        public Binding()
        {
        }

        public Binding(string path)
        {
            Path = new PropertyPath(path);
        }

        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public BindingMode Mode { get; set; } = BindingMode.OneWay;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    public static class BindingOperations
    {
        static readonly ConditionalWeakTable<DependencyObject, Dictionary<string, BindingExpression>> _bindings =
            new ConditionalWeakTable<DependencyObject, Dictionary<string, BindingExpression>>();

        public static BindingExpression SetBinding(DependencyObject target, DependencyProperty dp, Binding binding)
        {
            var property = BindingExpression.FindProperty(target.GetType(), dp.Name);
            return SetBinding(target, dp.Name, property != null && property.CanWrite ? property : null, dp, binding);
        }

        /// <summary>
        /// Binds a property that XAML names.
        /// </summary>
        internal static BindingExpression SetBinding(DependencyObject target, PropertyInfo property, Binding binding)
        {
            return SetBinding(target, property.Name, property, null, binding);
        }

        static BindingExpression SetBinding(DependencyObject target, string name, PropertyInfo property, DependencyProperty dp, Binding binding)
        {
            var expressions = _bindings.GetOrCreateValue(target);
            BindingExpression old;
            if (expressions.TryGetValue(name, out old))
                old.Detach();
            var expression = new BindingExpression(target, name, property, dp, binding);
            expressions[name] = expression;
            expression.Refresh(true);
            return expression;
        }

        /// <summary>
        /// Whether a binding gives the target's property its value.
        /// </summary>
        internal static bool IsBound(DependencyObject target, string name)
        {
            Dictionary<string, BindingExpression> expressions;
            return _bindings.TryGetValue(target, out expressions) && expressions.ContainsKey(name);
        }

        /// <summary>
        /// The target's bindings read their source again, if it changed.
        /// </summary>
        internal static void Refresh(DependencyObject target)
        {
            Dictionary<string, BindingExpression> expressions;
            if (!_bindings.TryGetValue(target, out expressions))
                return;
            foreach (var expression in new List<BindingExpression>(expressions.Values))
                expression.Refresh(false);
        }
    }

    /// <summary>
    /// Only ParentBinding is public in this stub; Silverlight's BindingExpression also exposes
    /// DataItem and UpdateSource, so code that calls UpdateSource to push a value back by hand
    /// finds no such method here.
    /// </summary>
    public sealed class BindingExpression
    {
        readonly DependencyObject _target;
        readonly string _name;
        readonly PropertyInfo _property;
        readonly DependencyProperty _dp;
        readonly List<Action> _detach = new List<Action>();
        bool _evaluated;
        object _source;
        object _leaf;
        PropertyInfo _leafProperty;
        bool _updatingTarget;

        internal BindingExpression(DependencyObject target, string name, PropertyInfo property, DependencyProperty dp, Binding binding)
        {
            _target = target;
            _name = name;
            _property = property;
            _dp = dp;
            ParentBinding = binding;
            if (binding.Mode == BindingMode.TwoWay)
            {
                // This stub writes a TwoWay value back on every change of the target property.
                // Silverlight's TextBox.Text, by default, writes back only when the box loses
                // focus.
                _target.ValueChanged += OnTargetChanged;
                _detach.Add(() => _target.ValueChanged -= OnTargetChanged);
            }
        }

        public Binding ParentBinding { get; private set; }

        internal void Detach()
        {
            StopListening();
            foreach (var detach in _detach)
                detach();
            _detach.Clear();
        }

        Type TargetType
        {
            get { return _property != null ? _property.PropertyType : _dp.PropertyType; }
        }

        /// <summary>
        /// Walks the path from the source, listening to each object on it, and sets the target.
        /// With force unset, nothing is done while the source is the one already read.
        /// </summary>
        internal void Refresh(bool force)
        {
            var element = _target as FrameworkElement;
            // A bound DataContext reads the one it would inherit.
            if (element != null && _name == "DataContext")
                element = element.Parent as FrameworkElement;
            object source = ParentBinding.Source ?? (element == null ? null : element.DataContext);
            if (!force && _evaluated && ReferenceEquals(source, _source))
                return;
            _source = source;
            _evaluated = true;
            StopListening();

            string path = ParentBinding.Path == null ? "" : ParentBinding.Path.Path.Trim();
            // Only plain dotted names such as "Order.Customer.Name" are walked here. Silverlight
            // paths also take indexers such as "Items[0]" and attached properties in parentheses
            // such as "(Grid.Row)". In this stub, such a step finds no property through
            // FindProperty, so the walk ends with a null value.
            string[] parts = path.Length == 0 || path == "." ? new string[0] : path.Split('.');
            object value = source;
            _leaf = null;
            _leafProperty = null;
            for (int i = 0; i < parts.Length && value != null; i++)
            {
                var property = FindProperty(value.GetType(), parts[i]);
                var getter = property == null ? null : property.GetGetMethod();
                if (getter == null)
                {
                    value = null;
                    break;
                }
                if (ParentBinding.Mode != BindingMode.OneTime)
                    Listen(value, parts[i]);
                if (i == parts.Length - 1)
                {
                    _leaf = value;
                    _leafProperty = property;
                }
                value = getter.Invoke(getter.IsStatic ? null : value, null);
            }
            if (source == null && parts.Length > 0)
                return;

            var converter = ParentBinding.Converter;
            if (converter != null)
                value = converter.Convert(value, TargetType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
            object converted;
            if (!TryConvert(value, TargetType, out converted))
                return;
            _updatingTarget = true;
            try
            {
                if (_property != null)
                    _property.SetValue(_target, converted);
                else
                    _target.SetValue(_dp, converted);
            }
            finally
            {
                _updatingTarget = false;
            }
        }

        readonly List<Action> _listening = new List<Action>();

        void StopListening()
        {
            foreach (var stop in _listening)
                stop();
            _listening.Clear();
        }

        void Listen(object owner, string name)
        {
            var notifying = owner as INotifyPropertyChanged;
            if (notifying != null)
            {
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                        SourceChanged();
                };
                notifying.PropertyChanged += handler;
                _listening.Add(() => notifying.PropertyChanged -= handler);
            }
            var dependencyObject = owner as DependencyObject;
            if (dependencyObject != null)
            {
                EventHandler<DependencyPropertyChangedEventArgs> handler = (sender, e) =>
                {
                    if (e.Property.Name == name)
                        SourceChanged();
                };
                dependencyObject.ValueChanged += handler;
                _listening.Add(() => dependencyObject.ValueChanged -= handler);
            }
        }

        void SourceChanged()
        {
            if (_target.Dispatcher.CheckAccess())
                Refresh(true);
            else
                _target.Dispatcher.BeginInvoke(() => Refresh(true));
        }

        /// <summary>
        /// A TwoWay binding's target changed (typed, picked, switched): the value goes back to
        /// the path's last property.
        /// </summary>
        void OnTargetChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var setter = _leafProperty == null ? null : _leafProperty.GetSetMethod();
            if (_updatingTarget || e.Property.Name != _name || setter == null)
                return;
            object value = e.NewValue;
            var converter = ParentBinding.Converter;
            if (converter != null)
                value = converter.ConvertBack(value, _leafProperty.PropertyType, ParentBinding.ConverterParameter, CultureInfo.CurrentCulture);
            object converted;
            if (TryConvert(value, _leafProperty.PropertyType, out converted))
                setter.Invoke(setter.IsStatic ? null : _leaf, new[] { converted });
        }

        /// <summary>
        /// The value as the property's type takes it: as it is, from text as XAML reads it, or
        /// as text.
        /// </summary>
        static bool TryConvert(object value, Type type, out object converted)
        {
            converted = value;
            if (value == null)
            {
                var underlying = type.IsValueType && Nullable.GetUnderlyingType(type) == null;
                converted = underlying ? Activator.CreateInstance(type) : null;
                return true;
            }
            if (type.IsInstanceOfType(value))
                return true;
            if (type == typeof(string))
            {
                converted = value.ToString();
                return true;
            }
            if (value is string)
                return Markup.XamlLoader.TryConvert((string)value, type, out converted);
            try
            {
                converted = Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The public property of that name, the most derived one where a class hides another.
        /// </summary>
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property;
            }
            return null;
        }
    }
}
