// Stand-in for Silverlight's XAML parser (Application.LoadComponent): builds the elements a .xaml
// describes. Types come from the element's xmlns; x:Name is registered in the root's name scope;
// literal attribute values that convert to the property's type are set, others (bindings, styles,
// resources by key, values no stand-in property takes) are left unevaluated; child elements go to
// the content property; event attributes are wired to the root's method of that name. Templates
// and storyboards are kept as XAML.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    public partial class Application
    {
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string assemblyName;
            string path = PackagePath(resourceLocator, out assemblyName);
            using (var stream = OpenEmbedded(path))
            {
                if (stream == null)
                    throw new IOException("No XAML resource " + resourceLocator);
                Markup.XamlLoader.Load(XDocument.Load(stream).Root, component);
            }
        }
    }
}

namespace System.Windows.Markup
{
    internal static class XamlLoader
    {
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes",
            "System.Windows.Media", "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Documents"
        };

        /// <summary>
        /// The class (x:Class) of the XAML an address names, if it is in the program.
        /// </summary>
        internal static Type ClassOf(Uri uri)
        {
            string assemblyName;
            using (var stream = Application.OpenEmbedded(Application.PackagePath(uri, out assemblyName)))
            {
                if (stream == null)
                    return null;
                string name = (string)XDocument.Load(stream).Root.Attribute(XName.Get("Class", XamlNs));
                return name == null ? null : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            }
        }

        /// <summary>
        /// Fills the existing root object from its XAML; its names go to its own name scope.
        /// </summary>
        internal static void Load(XElement root, object component)
        {
            var scope = new Dictionary<string, object>();
            var element = component as FrameworkElement;
            if (element != null)
                element.NameScope = scope;
            Fill(root, component, component, scope);
        }

        /// <summary>
        /// Builds a template's tree, with a name scope of its own kept by its root.
        /// </summary>
        internal static FrameworkElement BuildTree(XElement content, object eventRoot)
        {
            var scope = new Dictionary<string, object>();
            var root = (FrameworkElement)Build(content, eventRoot, scope);
            root.NameScope = scope;
            return root;
        }

        /// <summary>
        /// The template of the style for the type in any part's Themes/generic.xaml.
        /// </summary>
        internal static ControlTemplate DefaultTemplate(Type styleKey)
        {
            if (styleKey == null)
                return null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Replace('\\', '/').EndsWith("Themes/generic.xaml", StringComparison.OrdinalIgnoreCase)))
                {
                    XElement dictionary;
                    using (var stream = assembly.GetManifestResourceStream(name))
                        dictionary = XDocument.Load(stream).Root;
                    foreach (var style in dictionary.Elements().Where(e => e.Name.LocalName == "Style"))
                    {
                        if (ResolveType(style, (string)style.Attribute("TargetType")) != styleKey)
                            continue;
                        var value = style.Descendants().FirstOrDefault(e => e.Name.LocalName == "ControlTemplate");
                        if (value != null)
                            return new ControlTemplate { Content = value.Elements().FirstOrDefault() };
                    }
                }
            }
            return null;
        }

        static object Build(XElement element, object eventRoot, Dictionary<string, object> scope)
        {
            var type = ResolveType(element.Name);
            if (type == null)
                throw new XamlParseException("No type for element " + element.Name);
            if (type == typeof(string))
                return element.Value;
            var target = Activator.CreateInstance(type, true);
            Fill(element, target, eventRoot, scope);
            return target;
        }

        static void Fill(XElement element, object target, object eventRoot, Dictionary<string, object> scope)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes())
            {
                var name = attribute.Name;
                if (attribute.IsNamespaceDeclaration || name.NamespaceName == "http://schemas.openxmlformats.org/markup-compatibility/2006")
                    continue;
                if (name.NamespaceName == XamlNs || (name.NamespaceName.Length == 0 && name.LocalName == "Name"))
                {
                    if (name.LocalName == "Name")
                    {
                        scope[attribute.Value] = target;
                        var nameProperty = type.GetProperty("Name");
                        if (nameProperty != null && nameProperty.PropertyType == typeof(string) && nameProperty.CanWrite)
                            nameProperty.SetValue(target, attribute.Value);
                    }
                    continue;
                }
                SetAttribute(element, target, type, name.LocalName, attribute.Value, eventRoot);
            }

            if (target is FrameworkTemplate)
            {
                ((FrameworkTemplate)target).Content = element.Elements().FirstOrDefault();
                ((FrameworkTemplate)target).EventRoot = eventRoot;
                return;
            }
            if (target is Storyboard)
                return;

            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName.Contains("."))
                    SetPropertyElement(child, target, type, eventRoot, scope);
                else
                    AddContent(element, target, type, child.Attribute(XName.Get("Key", XamlNs)), Build(child, eventRoot, scope));
            }
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                AddContent(element, target, type, null, element.Value.Trim());
        }

        static void SetAttribute(XElement element, object target, Type type, string name, string value, object eventRoot)
        {
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                var owner = ResolveType(XName.Get(name.Substring(0, dot), element.Name.NamespaceName));
                var setter = owner == null ? null : owner.GetMethod("Set" + name.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
                object converted;
                if (setter != null && TryConvert(value, setter.GetParameters()[1].ParameterType, out converted))
                    setter.Invoke(null, new[] { target, converted });
                return;
            }
            var eventInfo = type.GetEvent(name);
            if (eventInfo != null)
            {
                var handler = eventRoot == null ? null : eventRoot.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (handler == null)
                    throw new XamlParseException("No handler " + value + " for event " + name);
                eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, eventRoot, handler));
                return;
            }
            var property = type.GetProperty(name);
            object result;
            if (property != null && property.CanWrite && TryConvert(value, property.PropertyType, out result))
                property.SetValue(target, result);
        }

        static void SetPropertyElement(XElement child, object target, Type type, object eventRoot, Dictionary<string, object> scope)
        {
            string name = child.Name.LocalName;
            var owner = ResolveType(XName.Get(name.Substring(0, name.IndexOf('.')), child.Name.NamespaceName));
            string propertyName = name.Substring(name.IndexOf('.') + 1);
            object value = null;
            var property = owner != null && owner.IsAssignableFrom(type) ? type.GetProperty(propertyName) : null;
            if (property != null)
                value = property.GetValue(target);
            else if (owner != null)
            {
                var getter = owner.GetMethod("Get" + propertyName, BindingFlags.Public | BindingFlags.Static);
                if (getter != null)
                    value = getter.Invoke(null, new[] { target });
            }
            if (value == null && (property == null || !property.CanWrite))
            {
                var setter = owner == null ? null : owner.GetMethod("Set" + propertyName, BindingFlags.Public | BindingFlags.Static);
                if (setter != null && child.Elements().Count() == 1)
                    setter.Invoke(null, new[] { target, Build(child.Elements().First(), eventRoot, scope) });
                return;
            }

            var items = child.Elements().Select(e => new KeyValuePair<XAttribute, object>(e.Attribute(XName.Get("Key", XamlNs)), Build(e, eventRoot, scope))).ToList();
            if (value is IDictionary)
            {
                foreach (var item in items)
                    ((IDictionary)value)[item.Key != null ? item.Key.Value : NameOf(item.Value)] = item.Value;
            }
            else if (value is IList && !(value is string))
            {
                foreach (var item in items)
                    ((IList)value).Add(item.Value);
            }
            else if (property != null && property.CanWrite && items.Count == 1 && property.PropertyType.IsInstanceOfType(items[0].Value))
                property.SetValue(target, items[0].Value);
            else if (property != null && property.CanWrite && items.Count == 0)
            {
                object converted;
                if (TryConvert(child.Value.Trim(), property.PropertyType, out converted))
                    property.SetValue(target, converted);
            }
        }

        static object NameOf(object value)
        {
            var element = value as FrameworkElement;
            return element != null && element.Name != null ? (object)element.Name : value.GetType();
        }

        static void AddContent(XElement element, object target, Type type, XAttribute key, object value)
        {
            var attribute = type.GetCustomAttributes(typeof(ContentPropertyAttribute), true).OfType<ContentPropertyAttribute>().FirstOrDefault();
            if (attribute == null)
            {
                if (target is IDictionary)
                    ((IDictionary)target)[key != null ? key.Value : NameOf(value)] = value;
                else if (target is IList)
                    ((IList)target).Add(value);
                else
                    throw new XamlParseException(type.Name + " takes no content (" + element.Name + ")");
                return;
            }
            var property = type.GetProperty(attribute.Name);
            var current = property.GetValue(target);
            if (current is IList && !(current is string))
                ((IList)current).Add(value);
            else
                property.SetValue(target, value);
        }

        static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (text.StartsWith("{", StringComparison.Ordinal))
                return false;
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (type == typeof(string) || type == typeof(object))
                    value = text;
                else if (type.IsEnum)
                    value = Enum.Parse(type, text, true);
                else if (type == typeof(double) && text == "Auto")
                    value = double.NaN;
                else if (type.IsPrimitive)
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                else if (type == typeof(TimeSpan))
                    value = TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                else if (type == typeof(Uri))
                    value = new Uri(text, UriKind.RelativeOrAbsolute);
                else if (type.IsAssignableFrom(typeof(BitmapImage)))
                    value = new BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
                else
                {
                    var parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                    if (parse == null)
                        return false;
                    value = parse.Invoke(null, new object[] { text });
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static Type ResolveType(XElement context, string prefixed)
        {
            if (prefixed == null)
                return null;
            int colon = prefixed.IndexOf(':');
            var ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(prefixed.Substring(0, colon));
            return ns == null ? null : ResolveType(ns + prefixed.Substring(colon + 1));
        }

        static Type ResolveType(XName name)
        {
            IEnumerable<string> namespaces;
            if (name.NamespaceName == Presentation)
                namespaces = PresentationNamespaces;
            else if (name.NamespaceName.StartsWith("clr-namespace:", StringComparison.Ordinal))
                namespaces = new[] { name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] };
            else
                return null;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            foreach (var ns in namespaces)
            {
                foreach (var assembly in assemblies)
                {
                    var type = assembly.GetType(ns + "." + name.LocalName);
                    if (type != null)
                        return type;
                }
            }
            return null;
        }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message)
            : base(message)
        {
        }
    }
}
