// Stand-in for MAUI's run-time XAML inflation (Microsoft.Maui.Controls.Xaml): builds the element tree of
// an embedded XAML file onto the page or application, registers x:Name in its name scope, hooks the events
// it names, and applies {DynamicResource}, {Binding}, DataTemplate, attached Grid properties and merged
// ResourceDictionary sources. Only the XAML features FoxNotes' files use.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath) => FilePath = filePath;
        public string FilePath { get; }
    }

    // Written by the build step for every XAML file: its resource name, project path and x:Class.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type? type)
        {
            ResourceId = resourceId;
            Path = path;
            Type = type;
        }

        public string ResourceId { get; }
        public string Path { get; }
        public Type? Type { get; }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : notnull
        {
            var id = callingType.Assembly.GetCustomAttributes<XamlResourceIdAttribute>().FirstOrDefault(a => a.Type == callingType)
                ?? throw new InvalidOperationException($"No XAML resource for {callingType}.");
            XamlReader.Load(view, callingType.Assembly, id);
            return view;
        }
    }

    internal sealed class XamlReader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        private static readonly Regex Markup = new(@"^\{\s*(\w+)\s*([^}]*)\}$");

        private readonly object _root;
        private readonly Assembly _assembly;
        private readonly string _path;

        private XamlReader(object root, Assembly assembly, string path)
        {
            _root = root;
            _assembly = assembly;
            _path = path;
        }

        internal static void Load(object target, Assembly assembly, XamlResourceIdAttribute id)
        {
            using var stream = assembly.GetManifestResourceStream(id.ResourceId)
                ?? throw new InvalidOperationException($"Missing embedded XAML {id.ResourceId}.");
            var scope = new NameScope();
            if (target is BindableObject bindable) NameScope.SetNameScope(bindable, scope);
            new XamlReader(target, assembly, id.Path).Fill(target, XDocument.Load(stream).Root!, scope);
        }

        private object Create(XElement element, INameScope scope)
        {
            if (element.Name.LocalName == nameof(DataTemplate))
            {
                var content = element.Elements().Single();
                return new DataTemplate(() => Create(content, new NameScope()));
            }
            // Element names resolve only to types in the Microsoft.Maui.Controls namespace of the
            // controls assembly, so an element under another xmlns prefix throws here, whereas
            // MAUI maps each xmlns to its CLR namespace.
            var type = typeof(Element).Assembly.GetType($"{typeof(Element).Namespace}.{element.Name.LocalName}")
                ?? throw new InvalidOperationException($"Unknown XAML element {element.Name.LocalName}.");
            var instance = Activator.CreateInstance(type)!;
            Fill(instance, element, scope);
            return instance;
        }

        private void Fill(object target, XElement element, INameScope scope)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                if (attribute.Name.Namespace == X)
                {
                    // Only x:Name is acted on here, and any other x: attribute, such as x:Key or
                    // x:DataType, is skipped silently, unlike MAUI, where x:Key gives the key of a
                    // resource dictionary entry.
                    if (name == "Name") scope.RegisterName(attribute.Value, target);
                }
                else if (name.Contains('.'))
                {
                    var (ownerName, property) = (name[..name.IndexOf('.')], name[(name.IndexOf('.') + 1)..]);
                    var setter = typeof(Element).Assembly.GetType($"{typeof(Element).Namespace}.{ownerName}")!.GetMethod("Set" + property)!;
                    setter.Invoke(null, new[] { target, ConvertString(attribute.Value, setter.GetParameters()[1].ParameterType) });
                }
                else if (type.GetEvent(name) is { } eventInfo)
                {
                    var handler = _root.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .First(m => m.Name == attribute.Value && m.GetParameters().Length == 2);
                    eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType!, _root, handler));
                }
                else if (target is ResourceDictionary dictionary && name == "Source")
                {
                    LoadSource(dictionary, attribute.Value);
                }
                else
                {
                    SetAttribute(target, name, attribute.Value);
                }
            }

            foreach (var child in element.Elements())
            {
                var isPropertyElement = child.Name.LocalName.Contains('.');
                var propertyName = isPropertyElement
                    ? child.Name.LocalName[(child.Name.LocalName.IndexOf('.') + 1)..]
                    : type.GetCustomAttribute<ContentPropertyAttribute>()?.Name
                        ?? throw new InvalidOperationException($"{type.Name} takes no content.");
                var values = isPropertyElement ? child.Elements().Select(e => Create(e, scope)).ToList() : new List<object> { Create(child, scope) };
                SetContent(target, type.GetProperty(propertyName)!, values);
            }
        }

        private static void SetContent(object target, PropertyInfo property, List<object> values)
        {
            var current = property.GetValue(target);
            var add = current?.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
            if (add is not null && !(values.Count == 1 && property.CanWrite && property.PropertyType.IsInstanceOfType(values[0])))
            {
                foreach (var value in values) add.Invoke(current, new[] { value });
                return;
            }
            property.SetValue(target, values.Single());
        }

        private void SetAttribute(object target, string name, string value)
        {
            var match = Markup.Match(value);
            if (match.Success && target is BindableObject bindable)
            {
                var bindableProperty = (BindableProperty)target.GetType()
                    .GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)!.GetValue(null)!;
                var argument = match.Groups[2].Value.Trim();
                // Only DynamicResource and Binding are understood here, and StaticResource,
                // x:Static or any other extension throws below, unlike MAUI.
                switch (match.Groups[1].Value)
                {
                    case "DynamicResource":
                        ((Element)bindable).SetDynamicResource(bindableProperty, argument);
                        return;
                    case "Binding":
                        // The whole argument becomes the binding path, so named parts such as
                        // Path=Title or Mode=TwoWay are not parsed the way MAUI parses them.
                        bindable.SetBinding(bindableProperty, new Binding(argument.Length == 0 ? "." : argument));
                        return;
                }
                throw new InvalidOperationException($"Unsupported markup extension {value}.");
            }
            var property = target.GetType().GetProperty(name) ?? throw new InvalidOperationException($"{target.GetType().Name} has no {name}.");
            property.SetValue(target, ConvertString(value, property.PropertyType));
        }

        private void LoadSource(ResourceDictionary dictionary, string source)
        {
            var folder = _path.Contains('/') ? _path[.._path.LastIndexOf('/')] + "/" : string.Empty;
            var path = folder + source;
            var id = _assembly.GetCustomAttributes<XamlResourceIdAttribute>().FirstOrDefault(a => a.Path == path)
                ?? throw new InvalidOperationException($"No XAML resource at {path}.");
            Load(dictionary, _assembly, id);
        }

        private static object? ConvertString(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            Func<double[]> numbers = () => value.Split(',', StringSplitOptions.TrimEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            // A stroke shape is read only as RoundRectangle followed by a single radius, whereas
            // MAUI also takes per-corner radii and other shapes.
            return type switch
            {
                _ when type == typeof(string) || type == typeof(object) => value,
                _ when type.IsEnum => Enum.Parse(type, value, ignoreCase: true),
                _ when type == typeof(bool) => bool.Parse(value),
                _ when type == typeof(int) => int.Parse(value, CultureInfo.InvariantCulture),
                _ when type == typeof(double) => double.Parse(value, CultureInfo.InvariantCulture),
                _ when type == typeof(Color) => Color.Parse(value),
                _ when type == typeof(LayoutOptions) => typeof(LayoutOptions).GetField(value)!.GetValue(null),
                _ when type == typeof(Thickness) => numbers() switch
                {
                    [var uniform] => new Thickness(uniform),
                    [var horizontal, var vertical] => new Thickness(horizontal, vertical),
                    [var left, var top, var right, var bottom] => new Thickness(left, top, right, bottom),
                    _ => throw new FormatException(value),
                },
                _ when type == typeof(RowDefinitionCollection) => new RowDefinitionCollection(GridLengths(value).Select(l => new RowDefinition(l)).ToArray()),
                _ when type == typeof(ColumnDefinitionCollection) => new ColumnDefinitionCollection(GridLengths(value).Select(l => new ColumnDefinition(l)).ToArray()),
                _ when type == typeof(Shape) && value.StartsWith(nameof(RoundRectangle)) =>
                    new RoundRectangle { CornerRadius = new CornerRadius(double.Parse(value[nameof(RoundRectangle).Length..], CultureInfo.InvariantCulture)) },
                _ => throw new InvalidOperationException($"Cannot convert '{value}' to {type.Name}."),
            };
        }

        /// <summary>
        /// A weighted star such as 2* falls through to double.Parse and throws here, whereas MAUI
        /// reads it as a star length of weight 2.
        /// </summary>
        private static IEnumerable<GridLength> GridLengths(string value) =>
            value.Split(',', StringSplitOptions.TrimEntries).Select(part => part switch
            {
                "*" => GridLength.Star,
                "Auto" => GridLength.Auto,
                _ => new GridLength(double.Parse(part, CultureInfo.InvariantCulture)),
            });
    }
}
