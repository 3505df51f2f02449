// Stand-in for Microsoft.Maui.Controls' object model: BindableObject/BindableProperty (values that raise
// PropertyChanged), {Binding} to the BindingContext, Element (parent, handler, name scope, dynamic
// resources), ResourceDictionary, Style/Setter. Only the members FoxNotes calls.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    public sealed class BindableProperty
    {
        /// <summary>
        /// The declaringType argument is dropped in this stub, while MAUI's BindableProperty keeps
        /// it as DeclaringType.
        /// </summary>
        private BindableProperty(string propertyName, Type returnType, Type declaringType, object? defaultValue)
        {
            PropertyName = propertyName;
            ReturnType = returnType;
            DefaultValue = defaultValue;
        }

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public object? DefaultValue { get; }
        internal Action<BindableObject, object?, object?>? Changed { get; private init; }

        internal static BindableProperty Create<TOwner, TValue>(string name, TValue defaultValue = default!,
            Action<BindableObject, object?, object?>? changed = null) =>
            new(name, typeof(TValue), typeof(TOwner), defaultValue) { Changed = changed };
    }

    /// <summary>
    /// This stub's Binding has no Mode, Converter or StringFormat, so values flow only from the
    /// source into the target, whereas MAUI bindings can also write back to the source in TwoWay
    /// mode.
    /// </summary>
    public sealed class Binding
    {
        public Binding(string path, object? source = null)
        {
            Path = path;
            Source = source;
        }

        public string Path { get; }
        public object? Source { get; }

        /// <summary>
        /// Each dot-separated segment is read as a public instance property, and a missing one
        /// yields null. Indexer segments such as [0], which MAUI paths accept, are not understood
        /// here.
        /// </summary>
        internal object? Resolve(object? source)
        {
            if (Path == ".") return source;
            foreach (var part in Path.Split('.'))
                source = source?.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance)?.GetValue(source);
            return source;
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create<BindableObject, object?>(nameof(BindingContext));

        private readonly Dictionary<BindableProperty, object?> _values = new();
        private readonly Dictionary<BindableProperty, (Binding Binding, INotifyPropertyChanged? Source)> _bindings = new();
        private object? _inheritedBindingContext;

        public event PropertyChangedEventHandler? PropertyChanged;

        public IDispatcher Dispatcher { get; } = GLib.MainContext.Default.Dispatcher;

        public object? BindingContext
        {
            get => _values.TryGetValue(BindingContextProperty, out var own) ? own : _inheritedBindingContext;
            set
            {
                _values[BindingContextProperty] = value;
                OnBindingContextChanged();
            }
        }

        public object? GetValue(BindableProperty property) =>
            _values.TryGetValue(property, out var value) ? value : property.DefaultValue;

        public void SetValue(BindableProperty property, object? value)
        {
            OnLocalValueSet(property);
            SetValueCore(property, value);
        }

        internal virtual void OnLocalValueSet(BindableProperty property) { }

        internal void SetValueCore(BindableProperty property, object? value)
        {
            value = ConvertValue(value, property.ReturnType);
            var old = GetValue(property);
            if (_values.ContainsKey(property) && Equals(old, value)) return;
            _values[property] = value;
            property.Changed?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
        }

        // A Color given to a Brush property becomes a SolidColorBrush, as MAUI's implicit conversion does.
        internal static object? ConvertValue(object? value, Type type)
        {
            if (value is null || type.IsInstanceOfType(value)) return value;
            if (value is Color color && type.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(color);
            // Other mismatched values are stored as they are. MAUI instead tries its type
            // converters and leaves the property unchanged when conversion fails.
            return value;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void SetBinding(BindableProperty targetProperty, Binding binding)
        {
            RemoveBinding(targetProperty);
            _bindings[targetProperty] = (binding, null);
            ApplyBinding(targetProperty);
        }

        private void RemoveBinding(BindableProperty property)
        {
            if (_bindings.Remove(property, out var old) && old.Source is not null)
                old.Source.PropertyChanged -= OnBindingSourceChanged;
        }

        private void ApplyBinding(BindableProperty property)
        {
            var (binding, oldSource) = _bindings[property];
            var source = binding.Source ?? BindingContext;
            if (oldSource is not null) oldSource.PropertyChanged -= OnBindingSourceChanged;
            var observed = source as INotifyPropertyChanged;
            if (observed is not null) observed.PropertyChanged += OnBindingSourceChanged;
            _bindings[property] = (binding, observed);
            SetValueCore(property, binding.Resolve(source));
        }

        /// <summary>
        /// Only the first path segment is watched, on the top source, and a null or empty property
        /// name refreshes only "." bindings. MAUI listens on every object along the path and treats
        /// an empty name as a change to all properties.
        /// </summary>
        private void OnBindingSourceChanged(object? sender, PropertyChangedEventArgs e)
        {
            foreach (var property in _bindings.Keys.ToList())
            {
                var binding = _bindings[property].Binding;
                if (binding.Path == "." || binding.Path.Split('.')[0] == e.PropertyName)
                    ApplyBinding(property);
            }
        }

        internal void SetInheritedBindingContext(object? context)
        {
            _inheritedBindingContext = context;
            if (!_values.ContainsKey(BindingContextProperty)) OnBindingContextChanged();
        }

        private void OnBindingContextChanged()
        {
            foreach (var property in _bindings.Keys.ToList())
            {
                if (_bindings[property].Binding.Source is null) ApplyBinding(property);
            }
            OnPropertyChanged(nameof(BindingContext));
            foreach (var child in BindingChildren) child.SetInheritedBindingContext(BindingContext);
        }

        internal virtual IEnumerable<BindableObject> BindingChildren => Array.Empty<BindableObject>();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public abstract class Element : BindableObject, IElement
    {
        private static readonly List<WeakReference<Element>> s_dynamicElements = new();
        private readonly Dictionary<BindableProperty, string> _dynamicResources = new();
        private Element? _parent;
        private IElementHandler? _handler;

        static Element() => ResourceDictionary.ValueChanged += OnResourceChanged;

        public event EventHandler? HandlerChanged;

        public Element? Parent
        {
            get => _parent;
            set
            {
                if (ReferenceEquals(_parent, value)) return;
                _parent = value;
                SetInheritedBindingContext(value?.BindingContext);
                foreach (var property in _dynamicResources.Keys.ToList()) ApplyDynamicResource(property);
                OnPropertyChanged(nameof(Parent));
            }
        }

        public IElementHandler? Handler
        {
            get => _handler;
            set
            {
                if (ReferenceEquals(_handler, value)) return;
                if (value is not null && !ReferenceEquals(value.VirtualView, this)) value.SetVirtualView(this);
                _handler = value;
                HandlerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal virtual IEnumerable<Element> LogicalChildren => Array.Empty<Element>();

        internal override IEnumerable<BindableObject> BindingChildren => LogicalChildren;

        // Called when a child joins this element: it gets its parent, and a handler if this one has one.
        internal void AdoptChild(Element? child)
        {
            if (child is null) return;
            child.Parent = this;
            if (Handler is not null) Microsoft.Maui.Platforms.Linux.Gtk4.Platform.GtkHost.Realize(child, this);
        }

        internal void ReleaseChild(Element? child)
        {
            if (child is null) return;
            Microsoft.Maui.Platforms.Linux.Gtk4.Platform.GtkHost.Unrealize(child);
            child.Parent = null;
        }

        public object? FindByName(string name)
        {
            for (Element? element = this; element is not null; element = element.Parent)
            {
                if (NameScope.GetNameScope(element) is { } scope) return scope.FindByName(name);
            }
            return null;
        }

        public void SetDynamicResource(BindableProperty property, string key)
        {
            if (_dynamicResources.Count == 0)
                lock (s_dynamicElements) s_dynamicElements.Add(new WeakReference<Element>(this));
            _dynamicResources[property] = key;
            ApplyDynamicResource(property);
        }

        internal override void OnLocalValueSet(BindableProperty property) => _dynamicResources.Remove(property);

        private void ApplyDynamicResource(BindableProperty property)
        {
            if (_dynamicResources.TryGetValue(property, out var key) && TryFindResource(key, out var value))
                SetValueCore(property, value);
        }

        internal bool TryFindResource(string key, out object? value)
        {
            for (Element? element = this; element is not null; element = element.Parent)
            {
                if (element.LocalResources is { } resources && resources.TryGetValue(key, out value)) return true;
            }
            value = null;
            return Application.Current?.Resources.TryGetValue(key, out value) == true;
        }

        internal virtual ResourceDictionary? LocalResources => null;

        private static void OnResourceChanged(string key)
        {
            List<Element> live = new();
            lock (s_dynamicElements)
            {
                s_dynamicElements.RemoveAll(reference => !reference.TryGetTarget(out _));
                foreach (var reference in s_dynamicElements)
                    if (reference.TryGetTarget(out var element)) live.Add(element);
            }
            foreach (var element in live)
            {
                foreach (var (property, _) in element._dynamicResources.Where(pair => pair.Value == key).ToList())
                    element.ApplyDynamicResource(property);
            }
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name)!;
    }

    public sealed class ResourceDictionary
    {
        private readonly Dictionary<string, object> _values = new();

        internal static event Action<string>? ValueChanged;

        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

        public object this[string key]
        {
            get => TryGetValue(key, out var value) ? value! : throw new KeyNotFoundException(key);
            set
            {
                if (_values.TryGetValue(key, out var old) && Equals(old, value)) return;
                _values[key] = value;
                ValueChanged?.Invoke(key);
            }
        }

        public void Add(string key, object value)
        {
            _values.Add(key, value);
            ValueChanged?.Invoke(key);
        }

        public bool TryGetValue(string key, out object? value)
        {
            if (_values.TryGetValue(key, out var own))
            {
                value = own;
                return true;
            }
            foreach (var merged in MergedDictionaries.Reverse())
                if (merged.TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }
    }

    public sealed class Setter
    {
        public BindableProperty? Property { get; set; }
        public object? Value { get; set; }
    }

    public sealed class Style
    {
        public Style(Type targetType) => TargetType = targetType;

        public Type TargetType { get; }
        public Style? BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        /// <summary>
        /// This stub neither checks TargetType nor ranks style values below local ones. Setters go
        /// through SetValue, so they also drop any dynamic resource on that property. MAUI throws
        /// when the element does not fit TargetType and lets local values win over the style.
        /// </summary>
        internal void Apply(Element element)
        {
            BasedOn?.Apply(element);
            foreach (var setter in Setters.Where(s => s.Property is not null))
            {
                if (setter.Value is DynamicResource dynamic) element.SetDynamicResource(setter.Property!, dynamic.Key);
                else element.SetValue(setter.Property!, setter.Value);
            }
        }
    }
}

namespace Microsoft.Maui.Controls.Internals
{
    public sealed class DynamicResource
    {
        public DynamicResource(string key) => Key = key;
        public string Key { get; }
    }

    public interface INameScope
    {
        object? FindByName(string name);
        void RegisterName(string name, object scopedElement);
    }

    public sealed class NameScope : INameScope
    {
        private static readonly BindableProperty NameScopeProperty = BindableProperty.Create<NameScope, INameScope?>("NameScope");
        private readonly Dictionary<string, object> _names = new();

        public object? FindByName(string name) => _names.GetValueOrDefault(name);

        /// <summary>
        /// A repeated name silently replaces the earlier entry here, while MAUI's NameScope throws
        /// ArgumentException for a name already registered.
        /// </summary>
        public void RegisterName(string name, object scopedElement) => _names[name] = scopedElement;

        public static INameScope? GetNameScope(BindableObject bindable) => (INameScope?)bindable.GetValue(NameScopeProperty);

        public static void SetNameScope(BindableObject bindable, INameScope value) => bindable.SetValue(NameScopeProperty, value);
    }
}
