// Stand-in for MAUI's visual elements and layouts (VisualElement, View, Layout, Grid, stack layouts,
// FlexLayout, BindableLayout, ScrollView, Border, BoxView, brushes, RoundRectangle). Property holders: no
// drawing and no real measuring; arranging gives every child its requested size or its parent's size.
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;

namespace Microsoft.Maui.Controls
{
    public class VisualElement : Element, IView
    {
        private static void OnLayoutChanged(BindableObject bindable, object? oldValue, object? newValue) => ((VisualElement)bindable).InvalidateMeasure();

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create<VisualElement, Color?>(nameof(BackgroundColor));
        /// <summary>
        /// IsVisible, WidthRequest and HeightRequest are the only properties here whose change
        /// requests a new layout pass.
        /// </summary>
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create<VisualElement, bool>(nameof(IsVisible), true, OnLayoutChanged);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create<VisualElement, bool>(nameof(IsEnabled), true);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create<VisualElement, bool>(nameof(InputTransparent));
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create<VisualElement, double>(nameof(Opacity), 1d);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create<VisualElement, double>(nameof(WidthRequest), -1d, OnLayoutChanged);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create<VisualElement, double>(nameof(HeightRequest), -1d, OnLayoutChanged);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create<VisualElement, double>(nameof(MinimumWidthRequest), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create<VisualElement, double>(nameof(MinimumHeightRequest), -1d);
        public static readonly BindableProperty ZIndexProperty = BindableProperty.Create<VisualElement, int>(nameof(ZIndex));
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create<VisualElement, bool>(nameof(IsFocused));
        public static readonly BindableProperty WidthProperty = BindableProperty.Create<VisualElement, double>(nameof(Width), -1d);
        public static readonly BindableProperty HeightProperty = BindableProperty.Create<VisualElement, double>(nameof(Height), -1d);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create<VisualElement, Style?>(nameof(Style), null,
            (bindable, _, style) => ((Style?)style)?.Apply((Element)bindable));

        private ResourceDictionary? _resources;

        public Color? BackgroundColor { get => (Color?)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty)!; set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty)!; set => SetValue(IsEnabledProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty)!; set => SetValue(InputTransparentProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty)!; set => SetValue(OpacityProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty)!; set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty)!; set => SetValue(HeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty)!; set => SetValue(MinimumWidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty)!; set => SetValue(MinimumHeightRequestProperty, value); }
        public int ZIndex { get => (int)GetValue(ZIndexProperty)!; set => SetValue(ZIndexProperty, value); }
        public bool IsFocused => (bool)GetValue(IsFocusedProperty)!;
        public double Width => (double)GetValue(WidthProperty)!;
        public double Height => (double)GetValue(HeightProperty)!;
        public Style? Style { get => (Style?)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        public ResourceDictionary Resources { get => _resources ??= new ResourceDictionary(); set => _resources = value; }
        internal override ResourceDictionary? LocalResources => _resources;

        public new IViewHandler? Handler { get => (IViewHandler?)base.Handler; set => base.Handler = value; }
        IViewHandler? IView.Handler { get => Handler; set => Handler = value; }

        public Window? Window
        {
            get
            {
                for (Element? element = Parent; element is not null; element = element.Parent)
                    if (element is Window window) return window;
                return null;
            }
        }

        public event EventHandler? SizeChanged;
        public event EventHandler? Unfocused;

        public bool Focus()
        {
            if (!IsFocused)
            {
                SetValueCore(IsFocusedProperty, true);
            }
            // Focus reports success every time and raises no Focused event, while MAUI's result
            // says whether the view really took focus.
            return true;
        }

        public void Unfocus()
        {
            if (!IsFocused) return;
            SetValueCore(IsFocusedProperty, false);
            Unfocused?.Invoke(this, EventArgs.Empty);
        }

        // Asks the page root's panel for a new layout pass (its LayoutDirty flag).
        protected virtual void InvalidateMeasure() => GtkHost.InvalidateLayout(this);

        void IView.InvalidateMeasure() => InvalidateMeasure();

        internal void Relayout() => InvalidateMeasure();

        internal void Arrange(Rect bounds)
        {
            var width = IsVisible ? bounds.Width : 0;
            var height = IsVisible ? bounds.Height : 0;
            var changed = width != Width || height != Height;
            SetValueCore(WidthProperty, width);
            SetValueCore(HeightProperty, height);
            (Handler?.PlatformView as Gtk.Widget)?.Allocate((int)width, (int)height);
            foreach (var child in LogicalChildren.OfType<VisualElement>())
            {
                // Each child is placed at the origin with its requested size, capped at this
                // element's size, or else at the full size. Margin, padding, alignment options,
                // spacing and Grid rows and columns play no part, unlike MAUI's layout managers.
                child.Arrange(new Rect(0, 0,
                    child.WidthRequest >= 0 ? Math.Min(child.WidthRequest, width) : width,
                    child.HeightRequest >= 0 ? Math.Min(child.HeightRequest, height) : height));
            }
            if (changed) SizeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public readonly record struct LayoutOptions(LayoutAlignment Alignment, bool Expands)
    {
        public static readonly LayoutOptions Center = new(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new(LayoutAlignment.Fill, false);
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public class View : VisualElement
    {
        /// <summary>
        /// HorizontalOptions, VerticalOptions and Margin are plain properties here, so bindings and
        /// style setters cannot target them as they can MAUI's bindable properties.
        /// </summary>
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public Thickness Margin { get; set; }
    }

    // Children of a layout: adding one gives it its parent (and a handler once the layout has one).
    internal sealed class ElementCollection : System.Collections.ObjectModel.Collection<IView>
    {
        private readonly Element _owner;

        public ElementCollection(Element owner) => _owner = owner;

        protected override void InsertItem(int index, IView item)
        {
            base.InsertItem(index, item);
            _owner.AdoptChild(item as Element);
            (_owner as VisualElement)?.Relayout();
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            _owner.ReleaseChild(item as Element);
            (_owner as VisualElement)?.Relayout();
        }

        protected override void ClearItems()
        {
            var items = this.ToList();
            base.ClearItems();
            foreach (var item in items) _owner.ReleaseChild(item as Element);
            (_owner as VisualElement)?.Relayout();
        }
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout : View, ILayout
    {
        protected Layout() => Children = new ElementCollection(this);

        public IList<IView> Children { get; }
        public Thickness Padding { get; set; }

        internal override IEnumerable<Element> LogicalChildren => Children.OfType<Element>();

        public void Add(IView child) => Children.Add(child);

        /// <summary>
        /// The constraints come back unchanged and no child is measured, whereas MAUI returns the
        /// size the layout's children need.
        /// </summary>
        public Size CrossPlatformMeasure(double widthConstraint, double heightConstraint) => new(widthConstraint, heightConstraint);

        public Size CrossPlatformArrange(Rect bounds)
        {
            Arrange(bounds);
            return bounds.Size;
        }
    }

    public enum GridUnitType { Absolute, Auto, Star }

    public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public static readonly GridLength Auto = new(1, GridUnitType.Auto);
        public static readonly GridLength Star = new(1, GridUnitType.Star);
        public static implicit operator GridLength(double value) => new(value);
    }

    public sealed class RowDefinition
    {
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class RowDefinitionCollection : List<RowDefinition>
    {
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    public class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.Create<Grid, int>("Row");
        public static readonly BindableProperty ColumnProperty = BindableProperty.Create<Grid, int>("Column");
        public static readonly BindableProperty RowSpanProperty = BindableProperty.Create<Grid, int>("RowSpan", 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.Create<Grid, int>("ColumnSpan", 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
        public double RowSpacing { get; set; }
        public double ColumnSpacing { get; set; }

        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        public void Add(IView view, int column = 0, int row = 0)
        {
            if (view is BindableObject bindable)
            {
                SetColumn(bindable, column);
                SetRow(bindable, row);
            }
            while (ColumnDefinitions.Count <= column) ColumnDefinitions.Add(new ColumnDefinition());
            while (RowDefinitions.Count <= row) RowDefinitions.Add(new RowDefinition());
            Children.Add(view);
        }
    }

    public abstract class StackBase : Layout
    {
        public double Spacing { get; set; }
    }

    public class VerticalStackLayout : StackBase { }

    public class HorizontalStackLayout : StackBase { }

    public class FlexLayout : Layout
    {
        public FlexDirection Direction { get; set; }
        public FlexWrap Wrap { get; set; }
        public FlexJustify JustifyContent { get; set; }
        public FlexAlignItems AlignItems { get; set; }
        public FlexAlignContent AlignContent { get; set; }
    }

    // One child per item of ItemsSource, made by ItemTemplate (without one, a label with the item's text),
    // with the item as its BindingContext; rebuilt when either changes.
    public static class BindableLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create<Layout, System.Collections.IEnumerable?>("ItemsSource", null,
            (bindable, _, _) => CreateChildren((Layout)bindable));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create<Layout, DataTemplate?>("ItemTemplate", null,
            (bindable, _, _) => CreateChildren((Layout)bindable));

        public static void SetItemTemplate(BindableObject bindable, DataTemplate? itemTemplate) => bindable.SetValue(ItemTemplateProperty, itemTemplate);

        private static void CreateChildren(Layout layout)
        {
            layout.Children.Clear();
            var template = (DataTemplate?)layout.GetValue(ItemTemplateProperty);
            // The list is read once per change of ItemsSource or ItemTemplate, and
            // collection-changed notifications are not followed as MAUI does. With no ItemTemplate
            // the cast template is null here and the loop throws, where MAUI shows each item in a
            // default label.
            foreach (var item in (System.Collections.IEnumerable?)layout.GetValue(ItemsSourceProperty) ?? Array.Empty<object>())
            {
                var view = (View)template!.CreateContent();
                view.BindingContext = item;
                layout.Children.Add(view);
            }
        }
    }

    // A view with one content child (Border, ScrollView).
    public abstract class ContentHost : View
    {
        private View? _content;

        public View? Content
        {
            get => _content;
            set
            {
                if (ReferenceEquals(_content, value)) return;
                ReleaseChild(_content);
                _content = value;
                AdoptChild(value);
                OnPropertyChanged();
            }
        }

        public Thickness Padding { get; set; }

        internal override IEnumerable<Element> LogicalChildren => _content is null ? Array.Empty<Element>() : new Element[] { _content };
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : ContentHost
    {
        public ScrollOrientation Orientation { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    [ContentProperty(nameof(Content))]
    public class Border : ContentHost
    {
        public static readonly BindableProperty StrokeProperty = BindableProperty.Create<Border, Brush?>(nameof(Stroke));

        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public Shapes.Shape? StrokeShape { get; set; }
        public double StrokeThickness { get; set; } = 1;
    }

    public class BoxView : View
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create<BoxView, Color?>(nameof(Color));

        public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public abstract class Brush : Element { }

    public class SolidColorBrush : Brush
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create<SolidColorBrush, Color?>(nameof(Color));

        public SolidColorBrush() { }
        public SolidColorBrush(Color color) => Color = color;

        public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public abstract class Shape : View { }

    public class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get; set; }
    }
}
