// Stand-in for Silverlight's dependency property system (System.Windows): values kept per object,
// defaults and change callbacks from the property's metadata.
using System.Collections.Generic;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class DependencyProperty
    {
        DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata ?? new PropertyMetadata(null);
            if (Metadata.DefaultValue == null && propertyType.IsValueType)
                Metadata.DefaultValue = Activator.CreateInstance(propertyType);
        }

        internal string Name { get; private set; }
        internal Type PropertyType { get; private set; }
        internal Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }
    }

    public abstract class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher { get { return Dispatcher.UI; } }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.Metadata.DefaultValue;
        }

        internal bool HasLocalValue(DependencyProperty dp)
        {
            return _values.ContainsKey(dp);
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            // Any object is stored as given. Silverlight's SetValue throws when the value does not
            // fit the property's type, but this stub never checks PropertyType, so a wrong value
            // only fails later, when a typed getter casts it.
            _values[dp] = value;
            if (Equals(old, value))
                return;
            var e = new DependencyPropertyChangedEventArgs(dp, old, value);
            OnPropertyChanged(e);
            if (ValueChanged != null)
                ValueChanged(this, e);
        }

        /// <summary>
        /// Any property of this object changed: what bindings listen to.
        /// </summary>
        internal event EventHandler<DependencyPropertyChangedEventArgs> ValueChanged;

        internal virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            var callback = e.Property.Metadata.PropertyChangedCallback;
            if (callback != null)
                callback(this, e);
        }
    }
}
