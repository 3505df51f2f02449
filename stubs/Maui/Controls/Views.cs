// Stand-in for MAUI's controls: Label, Button, Entry, Editor, Image, CollectionView (with its DataTemplate),
// WebView, ActivityIndicator, GraphicsView. Property holders raising PropertyChanged and the control
// events; SendClicked/SendCompleted are MAUI's own ways of raising a click or a completion.
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }

    public enum EditorAutoSizeOption { Disabled }

    public enum SelectionMode { None, Single }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string? oldTextValue, string? newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string? OldTextValue { get; }
        public string? NewTextValue { get; }
    }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create<Label, string?>(nameof(Text));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create<Label, Color?>(nameof(TextColor));

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get; set; } = 14;
        public string? FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;
        public int MaxLines { get; set; } = -1;
        public TextAlignment HorizontalTextAlignment { get; set; }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create<Button, Color?>(nameof(TextColor));
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create<Button, Color?>(nameof(BorderColor));
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create<Button, double>(nameof(BorderWidth), -1d);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create<Button, int>(nameof(CornerRadius), -1);
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create<Button, FontAttributes>(nameof(FontAttributes));
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create<Button, double>(nameof(FontSize), 14d);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create<Button, Thickness>(nameof(Padding));
        public static readonly BindableProperty TextProperty = BindableProperty.Create<Button, string?>(nameof(Text));

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color? BorderColor { get => (Color?)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public double BorderWidth { get => (double)GetValue(BorderWidthProperty)!; set => SetValue(BorderWidthProperty, value); }
        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty)!; set => SetValue(CornerRadiusProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty)!; set => SetValue(FontAttributesProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty)!; set => SetValue(FontSizeProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty)!; set => SetValue(PaddingProperty, value); }
        public string? FontFamily { get; set; }
        public object? CommandParameter { get; set; }

        public event EventHandler? Clicked;

        // What a click does: nothing while the button is disabled.
        public void SendClicked()
        {
            // Only Clicked is raised. MAUI's Button also executes its Command with
            // CommandParameter, and this stub has no Command.
            if (IsEnabled) Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public abstract class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create<InputView, string?>(nameof(Text), null,
            (bindable, oldValue, newValue) => ((InputView)bindable).TextChanged?.Invoke(bindable, new TextChangedEventArgs((string?)oldValue, (string?)newValue)));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create<InputView, Color?>(nameof(TextColor));
        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create<InputView, Color?>(nameof(PlaceholderColor));
        /// <summary>
        /// Any int is accepted here, while MAUI's CursorPosition and SelectionLength reject
        /// negative values with an ArgumentException.
        /// </summary>
        public static readonly BindableProperty CursorPositionProperty = BindableProperty.Create<InputView, int>(nameof(CursorPosition));
        public static readonly BindableProperty SelectionLengthProperty = BindableProperty.Create<InputView, int>(nameof(SelectionLength));

        public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color? PlaceholderColor { get => (Color?)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
        public int CursorPosition { get => (int)GetValue(CursorPositionProperty)!; set => SetValue(CursorPositionProperty, value); }
        public int SelectionLength { get => (int)GetValue(SelectionLengthProperty)!; set => SetValue(SelectionLengthProperty, value); }
        public string? Placeholder { get; set; }
        public double FontSize { get; set; } = 14;
        public string? FontFamily { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsTextPredictionEnabled { get; set; } = true;

        public event EventHandler<TextChangedEventArgs>? TextChanged;
    }

    public class Entry : InputView
    {
        public bool IsPassword { get; set; }
        public ReturnType ReturnType { get; set; }
        public ClearButtonVisibility ClearButtonVisibility { get; set; }

        public event EventHandler? Completed;

        // What pressing Enter in the entry does.
        public void SendCompleted()
        {
            if (IsEnabled) Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Editor : InputView
    {
        public EditorAutoSizeOption AutoSize { get; set; }
    }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create<ActivityIndicator, Color?>(nameof(Color));

        public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public bool IsRunning { get; set; }
    }

    public class GraphicsView : View
    {
        public IDrawable? Drawable { get; set; }

        public event EventHandler<TouchEventArgs>? EndInteraction;

        // What releasing a click or touch at these points inside the view does.
        public void SendEndInteraction(PointF[] touches) => EndInteraction?.Invoke(this, new TouchEventArgs(touches));
    }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; init; } = string.Empty;
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create<Image, ImageSource?>(nameof(Source));

        public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    }

    public static class ToolTipProperties
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create<BindableObject, object?>("Text");

        public static void SetText(BindableObject bindable, object value) => bindable.SetValue(TextProperty, value);
    }

    public sealed class DataTemplate
    {
        private readonly Func<object> _loadTemplate;

        public DataTemplate(Func<object> loadTemplate) => _loadTemplate = loadTemplate;

        public object CreateContent() => _loadTemplate();
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// previousSelection is ignored in this stub, while MAUI's SelectionChangedEventArgs also
        /// exposes it as PreviousSelection.
        /// </summary>
        public SelectionChangedEventArgs(object? previousSelection, object? currentSelection)
        {
            CurrentSelection = currentSelection is null ? Array.Empty<object>() : new[] { currentSelection };
        }

        public IReadOnlyList<object> CurrentSelection { get; }
    }

    // One templated view per item of ItemsSource, kept in step with an observable collection.
    public class CollectionView : View
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create<CollectionView, object?>(nameof(SelectedItem), null,
            (bindable, oldValue, newValue) => ((CollectionView)bindable).SelectionChanged?.Invoke(bindable, new SelectionChangedEventArgs(oldValue, newValue)));

        private readonly List<(object Item, View View)> _itemViews = new();
        private IEnumerable? _itemsSource;

        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        /// <summary>
        /// Single is this stub's default, while MAUI's CollectionView starts with
        /// SelectionMode.None.
        /// </summary>
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;
        public DataTemplate? ItemTemplate { get; set; }

        public IEnumerable? ItemsSource
        {
            get => _itemsSource;
            set
            {
                if (_itemsSource is INotifyCollectionChanged oldSource) oldSource.CollectionChanged -= OnItemsChanged;
                _itemsSource = value;
                if (value is INotifyCollectionChanged newSource) newSource.CollectionChanged += OnItemsChanged;
                OnItemsChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

        // The views shown for the items, in order.
        public IReadOnlyList<View> ItemViews => _itemViews.Select(pair => pair.View).ToList();

        internal override IEnumerable<Element> LogicalChildren => _itemViews.Select(pair => pair.View);

        /// <summary>
        /// Every item gets its view up front, and views are matched to items by reference. MAUI's
        /// CollectionView creates item views lazily as they come into view.
        /// </summary>
        private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            var items = _itemsSource?.Cast<object>().ToList() ?? new List<object>();
            foreach (var stale in _itemViews.Where(pair => !items.Any(item => ReferenceEquals(item, pair.Item))).ToList())
            {
                _itemViews.Remove(stale);
                ReleaseChild(stale.View);
            }
            var ordered = new List<(object Item, View View)>();
            foreach (var item in items)
            {
                var existing = _itemViews.FirstOrDefault(pair => ReferenceEquals(pair.Item, item));
                if (existing.View is null && ItemTemplate?.CreateContent() is View view)
                {
                    view.BindingContext = item;
                    existing = (item, view);
                    AdoptChild(view);
                }
                if (existing.View is not null) ordered.Add(existing);
            }
            _itemViews.Clear();
            _itemViews.AddRange(ordered);
            Relayout();
        }
    }

    public class WebNavigatingEventArgs : EventArgs
    {
        public WebNavigatingEventArgs(string url) => Url = url;

        public string Url { get; }
        public bool Cancel { get; set; }
    }

    public class WebView : View
    {
        public event EventHandler<WebNavigatingEventArgs>? Navigating;

        internal void SendNavigating(WebNavigatingEventArgs args) => Navigating?.Invoke(this, args);

        // The script runs in the native web view, which has no JavaScript engine: it gives nothing back.
        public async Task<string> EvaluateJavaScriptAsync(string script) =>
            Handler?.PlatformView is WebKit.WebView native ? (await native.EvaluateJavascriptAsync(script))! : null!;
    }
}
