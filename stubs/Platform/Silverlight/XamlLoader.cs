// Stand-in for Silverlight's XAML parser (Application.LoadComponent): builds the elements a .xaml
// describes. Types come from the element's xmlns; x:Name is registered in the root's name scope;
// literal attribute values that convert to the property's type are set, {Binding …} becomes a
// binding (Binding.cs) and {StaticResource key} the resource found up the tree of what is being
// built, else in the app's resources; others (styles, values no stand-in property takes, resources
// the phone's theme gave) are left unset; child elements go to the content property; event
// attributes are wired to the root's method of that name. Templates and storyboards are kept as
// XAML, with the resources they can see.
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
            WithAncestors(new List<object>(), () => Fill(root, component, component, scope));
        }

        /// <summary>
        /// The objects being built, outermost first: where a StaticResource is looked up.
        /// </summary>
        [ThreadStatic]
        static List<object> _ancestors;

        static void WithAncestors(List<object> ancestors, Action build)
        {
            var outer = _ancestors;
            _ancestors = ancestors;
            try
            {
                build();
            }
            finally
            {
                _ancestors = outer;
            }
        }

        /// <summary>
        /// Builds a template's tree, with a name scope of its own kept by its root.
        /// </summary>
        internal static FrameworkElement BuildTree(XElement content, object eventRoot, List<object> ancestors)
        {
            var scope = new Dictionary<string, object>();
            FrameworkElement root = null;
            WithAncestors(new List<object>(ancestors ?? new List<object>()), () => root = (FrameworkElement)Build(content, eventRoot, scope));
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
            // Every loaded assembly's Themes/generic.xaml is searched, and the first style whose
            // target matches wins. Silverlight looks for a default style only in the assembly that
            // defines the DefaultStyleKey type.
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
                        // Only the style's first ControlTemplate is used. The style's other
                        // setters, which Silverlight applies to the control, are ignored here.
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
                ((FrameworkTemplate)target).Ancestors = new List<object>(_ancestors);
                return;
            }
            // A storyboard's child animations are never built here, whereas Silverlight's parser
            // creates them as part of the storyboard.
            if (target is Storyboard)
                return;

            _ancestors.Add(target);
            try
            {
                foreach (var child in element.Elements())
                {
                    if (child.Name.LocalName.Contains("."))
                        SetPropertyElement(child, target, type, eventRoot, scope);
                    else
                        AddContent(element, target, type, KeyOf(child), Build(child, eventRoot, scope));
                }
            }
            finally
            {
                _ancestors.RemoveAt(_ancestors.Count - 1);
            }
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                AddContent(element, target, type, null, element.Value.Trim());
        }

        /// <summary>
        /// A resource's key: its x:Key, else its x:Name.
        /// </summary>
        static string KeyOf(XElement element)
        {
            return (string)element.Attribute(XName.Get("Key", XamlNs)) ?? (string)element.Attribute(XName.Get("Name", XamlNs));
        }

        /// <summary>
        /// The value of {StaticResource key} or {Binding …} (a Binding), or false when the text is
        /// no such markup or the resource is not found.
        /// </summary>
        static bool TryMarkup(XElement context, string text, out object value)
        {
            value = null;
            text = text.Trim();
            if (!text.StartsWith("{", StringComparison.Ordinal) || !text.EndsWith("}", StringComparison.Ordinal))
                return false;
            text = text.Substring(1, text.Length - 2).Trim();
            int space = text.IndexOf(' ');
            string kind = space < 0 ? text : text.Substring(0, space);
            string arguments = space < 0 ? "" : text.Substring(space + 1);
            if (kind == "StaticResource")
                return TryFindResource(arguments.Trim(), out value);
            // Markup extensions other than StaticResource and Binding, such as {x:Null},
            // {TemplateBinding …} or {RelativeSource …}, give false here. TryConvert also refuses
            // text that starts with a brace, so the property stays unset, while Silverlight's
            // parser resolves these extensions.
            if (kind != "Binding")
                return false;
            var binding = new Data.Binding();
            foreach (var argument in SplitArguments(arguments))
            {
                int equals = argument.IndexOf('=');
                string name = equals < 0 ? "Path" : argument.Substring(0, equals).Trim();
                string text2 = equals < 0 ? argument : argument.Substring(equals + 1).Trim();
                object resolved;
                if (!TryMarkup(context, text2, out resolved))
                    resolved = text2;
                if (name == "Path")
                    binding.Path = new PropertyPath(text2);
                else if (name == "Mode")
                    binding.Mode = (Data.BindingMode)Enum.Parse(typeof(Data.BindingMode), text2);
                else if (name == "Source")
                    binding.Source = resolved;
                else if (name == "Converter")
                    binding.Converter = resolved as Data.IValueConverter;
                else if (name == "ConverterParameter")
                    binding.ConverterParameter = resolved;
            }
            value = binding;
            return true;
        }

        /// <summary>
        /// Splits "a, b={c, d}" at the commas outside braces.
        /// </summary>
        static IEnumerable<string> SplitArguments(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    string part = text.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                        yield return part;
                    start = i + 1;
                }
                else if (text[i] == '{')
                    depth++;
                else if (text[i] == '}')
                    depth--;
            }
        }

        static bool TryFindResource(string key, out object value)
        {
            for (int i = _ancestors.Count - 1; i >= 0; i--)
            {
                var ancestor = _ancestors[i];
                var dictionary = ancestor as ResourceDictionary
                    ?? (ancestor is FrameworkElement ? ((FrameworkElement)ancestor).Resources : null)
                    ?? (ancestor is Application ? ((Application)ancestor).Resources : null);
                if (dictionary != null && dictionary.TryGetValue(key, out value))
                    return true;
            }
            value = null;
            // A key found nowhere gives false and the attribute is left unset, whereas Silverlight
            // throws a XamlParseException for a StaticResource it cannot find.
            return Application.Current != null && Application.Current.Resources.TryGetValue(key, out value);
        }

        static void SetAttribute(XElement element, object target, Type type, string name, string value, object eventRoot)
        {
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                string ownerNamespace = element.Attributes().First(a => a.Name.LocalName == name).Name.NamespaceName;
                var owner = ResolveType(XName.Get(name.Substring(0, dot), ownerNamespace.Length > 0 ? ownerNamespace : element.Name.NamespaceName));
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
            // An attribute that names no writable property is skipped silently. Silverlight's
            // parser throws a XamlParseException for an unknown attribute.
            if (property == null || !property.CanWrite)
                return;
            if (TryMarkup(element, value, out result))
            {
                var binding = result as Data.Binding;
                if (binding != null && target is DependencyObject)
                    Data.BindingOperations.SetBinding((DependencyObject)target, property, binding);
                else if (binding == null && (result == null || property.PropertyType.IsInstanceOfType(result)))
                    property.SetValue(target, result);
            }
            else if (TryConvert(value, property.PropertyType, out result))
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

            var items = new List<KeyValuePair<string, object>>();
            _ancestors.Add(value);
            try
            {
                foreach (var e in child.Elements())
                {
                    var item = new KeyValuePair<string, object>(KeyOf(e), Build(e, eventRoot, scope));
                    items.Add(item);
                    if (value is IDictionary)
                        ((IDictionary)value)[item.Key ?? NameOf(item.Value)] = item.Value;
                }
            }
            finally
            {
                _ancestors.RemoveAt(_ancestors.Count - 1);
            }
            if (value is IDictionary)
                return;
            if (value is IList && !(value is string))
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

        /// <summary>
        /// An unkeyed item is stored under its Name or else its type, so an implicit Style sits
        /// under typeof(Style) rather than under its TargetType, which is the key Silverlight gives
        /// it.
        /// </summary>
        static object NameOf(object value)
        {
            var element = value as FrameworkElement;
            return element != null && element.Name != null ? (object)element.Name : value.GetType();
        }

        static void AddContent(XElement element, object target, Type type, string key, object value)
        {
            var attribute = type.GetCustomAttributes(typeof(ContentPropertyAttribute), true).OfType<ContentPropertyAttribute>().FirstOrDefault();
            if (attribute == null)
            {
                if (target is IDictionary)
                    ((IDictionary)target)[key ?? NameOf(value)] = value;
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

        /// <summary>
        /// Any failure gives false, and the callers then leave the property unset, whereas
        /// Silverlight throws a XamlParseException for an attribute value it cannot convert.
        /// </summary>
        internal static bool TryConvert(string text, Type type, out object value)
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
                else if (type == typeof(Color) && text.StartsWith("#", StringComparison.Ordinal) && text.Length == 9)
                {
                    // This branch takes only the nine-character #AARRGGBB form. #RRGGBB and named
                    // colours such as Red, which Silverlight converts, fall through to the later
                    // branches instead.
                    uint argb = Convert.ToUInt32(text.Substring(1), 16);
                    value = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                }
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
            // The assembly part of a clr-namespace was dropped above, so every loaded assembly is
            // searched and the first one holding that full type name wins. Silverlight looks only
            // in the assembly the xmlns names.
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

    public static class XamlReader
    {
        /// <summary>
        /// The object a piece of XAML describes.
        /// </summary>
        public static object Load(string xaml)
        {
            return XamlLoader.BuildTree(XDocument.Parse(xaml).Root, null, null);
        }
    }

    /// <summary>
    /// A language tag that elements carry (their text is not shaped here).
    /// </summary>
    public class XmlLanguage
    {
        public string IetfLanguageTag { get; private set; }

        public static XmlLanguage GetLanguage(string ietfLanguageTag)
        {
            return new XmlLanguage { IetfLanguageTag = ietfLanguageTag };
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
