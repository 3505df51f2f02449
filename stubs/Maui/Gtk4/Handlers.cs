// Stand-in for MAUI's handler base classes (Microsoft.Maui.Handlers) and the GTK4 backend's handlers:
// each creates its native stand-in widget and keeps the few values the app reads natively in step
// (entry and text view text, caret and selection; label text; web view navigation and HTML).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;

namespace Microsoft.Maui.Handlers
{
    public abstract class ElementHandler<TVirtualView, TPlatformView> : IElementHandler
        where TVirtualView : class, IElement
        where TPlatformView : class
    {
        public TVirtualView? VirtualView { get; private set; }
        public TPlatformView? PlatformView { get; private set; }

        object? IElementHandler.PlatformView => PlatformView;
        IElement? IElementHandler.VirtualView => VirtualView;

        protected abstract TPlatformView CreatePlatformView();

        protected virtual void ConnectHandler(TPlatformView platformView) { }

        protected virtual void DisconnectHandler(TPlatformView platformView) { }

        public void SetVirtualView(IElement view)
        {
            VirtualView = (TVirtualView)view;
            // There is no property mapper, so a view's properties reach the platform view only as
            // far as a ConnectHandler override copies them, unlike MAUI handlers, which map every
            // registered property on SetVirtualView.
            if (PlatformView is not null) return;
            PlatformView = CreatePlatformView();
            ConnectHandler(PlatformView);
        }

        public void DisconnectHandler()
        {
            if (PlatformView is not null) DisconnectHandler(PlatformView);
            VirtualView = null;
            PlatformView = null;
        }
    }

    public abstract class ViewHandler<TVirtualView, TPlatformView> : ElementHandler<TVirtualView, TPlatformView>, IViewHandler
        where TVirtualView : class, IView
        where TPlatformView : class
    {
        IView? IViewHandler.VirtualView => VirtualView;
    }
}

namespace Microsoft.Maui.Platforms.Linux.Gtk4.Handlers
{
    public class LayoutHandler : ViewHandler<ILayout, GtkLayoutPanel>
    {
        protected override GtkLayoutPanel CreatePlatformView() => new(VirtualView!);
    }

    internal sealed class GtkViewHandler<TNative> : ViewHandler<IView, TNative> where TNative : Gtk.Widget, new()
    {
        protected override TNative CreatePlatformView() => new();
    }

    internal sealed class WindowHandler : ElementHandler<Window, Gtk.Window>
    {
        protected override Gtk.Window CreatePlatformView() => new();

    }

    internal sealed class EntryHandler : ViewHandler<Entry, Gtk.Entry>
    {
        protected override Gtk.Entry CreatePlatformView() => new();

        protected override void ConnectHandler(Gtk.Entry platformView)
        {
            platformView.SetText(VirtualView?.Text ?? string.Empty);
            platformView.Changed += OnNativeChanged;
            VirtualView!.TextChanged += OnTextChanged;
        }

        protected override void DisconnectHandler(Gtk.Entry platformView)
        {
            platformView.Changed -= OnNativeChanged;
            VirtualView!.TextChanged -= OnTextChanged;
        }

        private void OnNativeChanged(string text)
        {
            if (VirtualView is { } entry && entry.Text != text) entry.Text = text;
        }

        private void OnTextChanged(object? sender, TextChangedEventArgs e) => PlatformView?.SetText(e.NewTextValue ?? string.Empty);
    }

    // The editor's native view is a Gtk.TextView inside a Gtk.ScrolledWindow; buffer edits and the
    // buffer's caret/selection flow back to Text, CursorPosition and SelectionLength, and the other way.
    internal sealed class EditorHandler : ViewHandler<Editor, Gtk.TextView>, INativeContainer
    {
        private readonly Gtk.ScrolledWindow _scrolled = new();
        private bool _syncing;

        public Gtk.Widget? Outer => _scrolled;
        public Gtk.Widget? ChildContainer => PlatformView;

        protected override Gtk.TextView CreatePlatformView()
        {
            var view = new Gtk.TextView();
            view.SetParent(_scrolled);
            return view;
        }

        protected override void ConnectHandler(Gtk.TextView platformView)
        {
            var buffer = platformView.GetBuffer();
            buffer.SetText(VirtualView?.Text ?? string.Empty);
            buffer.Changed += OnBufferChanged;
            buffer.SelectionChanged += OnBufferSelectionChanged;
            VirtualView!.PropertyChanged += OnPropertyChanged;
        }

        protected override void DisconnectHandler(Gtk.TextView platformView)
        {
            platformView.GetBuffer().Changed -= OnBufferChanged;
            platformView.GetBuffer().SelectionChanged -= OnBufferSelectionChanged;
            VirtualView!.PropertyChanged -= OnPropertyChanged;
        }

        private void Sync(Action action)
        {
            if (_syncing) return;
            _syncing = true;
            try { action(); }
            finally { _syncing = false; }
        }

        private void OnBufferChanged() => Sync(() =>
        {
            var buffer = PlatformView!.GetBuffer();
            VirtualView!.Text = buffer.Text;
            CopySelection(buffer);
        });

        private void OnBufferSelectionChanged() => Sync(() => CopySelection(PlatformView!.GetBuffer()));

        private void CopySelection(Gtk.TextBuffer buffer)
        {
            var start = Gtk.TextBuffer.Utf16Index(buffer.Text, Math.Min(buffer.InsertOffset, buffer.SelectionBoundOffset));
            var end = Gtk.TextBuffer.Utf16Index(buffer.Text, Math.Max(buffer.InsertOffset, buffer.SelectionBoundOffset));
            VirtualView!.CursorPosition = start;
            VirtualView.SelectionLength = end - start;
        }

        private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Sync(() =>
        {
            var buffer = PlatformView!.GetBuffer();
            var text = VirtualView!.Text ?? string.Empty;
            if (e.PropertyName == InputView.TextProperty.PropertyName && buffer.Text != text)
            {
                buffer.SetText(text);
                CopySelection(buffer);
            }
            else if (e.PropertyName is nameof(InputView.CursorPosition) or nameof(InputView.SelectionLength))
            {
                var start = Math.Clamp(VirtualView.CursorPosition, 0, text.Length);
                var end = Math.Clamp(start + VirtualView.SelectionLength, start, text.Length);
                buffer.GetIterAtOffset(out var insert, Gtk.TextBuffer.CharCount(text[..start]));
                buffer.GetIterAtOffset(out var bound, Gtk.TextBuffer.CharCount(text[..end]));
                buffer.SelectRange(insert, bound);
            }
        });
    }

    // decide-policy first asks the WebView's Navigating handlers; a cancelled navigation is ignored and
    // the signal stops there, as a handler returning TRUE stops a GTK signal emission.
    internal sealed class WebViewHandler : ViewHandler<WebView, WebKit.WebView>
    {
        /// <summary>
        /// Only Navigating is forwarded. The WebView's Source is never loaded into the native view
        /// and Navigated is never raised, as MAUI's WebView handler does.
        /// </summary>
        protected override WebKit.WebView CreatePlatformView() => new();

        protected override void ConnectHandler(WebKit.WebView platformView)
        {
            platformView.OnDecidePolicy += OnDecidePolicy;
        }

        protected override void DisconnectHandler(WebKit.WebView platformView) => platformView.OnDecidePolicy -= OnDecidePolicy;

        private bool OnDecidePolicy(WebKit.WebView sender, WebKit.WebView.DecidePolicySignalArgs args)
        {
            if (VirtualView is null || args.Decision is not WebKit.NavigationPolicyDecision decision) return false;
            var url = decision.GetNavigationAction().GetRequest().GetUri();
            var navigating = new WebNavigatingEventArgs(url);
            VirtualView.SendNavigating(navigating);
            if (!navigating.Cancel) return false;
            args.Decision.Ignore();
            return true;
        }
    }

    // A Gtk.ScrolledWindow holding the Gtk.ListView whose rows are the item views.
    internal sealed class CollectionViewHandler : ViewHandler<CollectionView, Gtk.ScrolledWindow>, INativeContainer
    {
        private readonly Gtk.ListView _list = new();

        public Gtk.Widget? Outer => PlatformView;
        public Gtk.Widget? ChildContainer => _list;

        protected override Gtk.ScrolledWindow CreatePlatformView()
        {
            var scrolled = new Gtk.ScrolledWindow();
            _list.SetParent(scrolled);
            return scrolled;
        }
    }
}
