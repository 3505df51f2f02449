// Stand-in for the GTK4, GDK, GIO and WebKitGTK bindings (GirCore's Gtk, Gdk, Gio, WebKit): plain widget
// objects with a parent/child tree, an allocation given by the MAUI arrange, CSS classes, controllers
// and tick callbacks on the GLib loop stand-in. Nothing is drawn. File dialogs take their answer from
// UserAnswers; WebKit keeps the loaded HTML and the scripts run in it, and raises decide-policy when a
// URI is loaded.
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;

namespace Gdk
{
    [Flags]
    public enum ModifierType : uint { ControlMask = 4 }

    public sealed class Display
    {
        private static readonly Display s_default = new();

        public static Display GetDefault() => s_default;
    }

    public sealed class FrameClock
    {
        internal static readonly FrameClock Instance = new();
    }
}

namespace Gio
{
    public sealed class File
    {
        private readonly string _path;

        private File(string path) => _path = path;

        public static File NewForPath(string path) => new(path);

        public string GetPath() => _path;
    }
}

namespace Gtk
{
    public delegate bool TickCallback(Widget widget, Gdk.FrameClock frameClock);

    public enum PropagationPhase { Capture }

    public enum PolicyType { Always, Never }

    public interface StyleProvider { }

    public class Widget
    {
        private readonly List<Widget> _children = new();
        private readonly List<EventController> _controllers = new();
        private Widget? _parent;
        private int _allocatedWidth;
        private int _allocatedHeight;

        public IReadOnlyList<EventController> Controllers => _controllers;

        public Widget? GetParent() => _parent;

        public Widget? GetFirstChild() => _children.FirstOrDefault();

        public Widget? GetNextSibling()
        {
            if (_parent is null) return null;
            var index = _parent._children.IndexOf(this);
            return index + 1 < _parent._children.Count ? _parent._children[index + 1] : null;
        }

        /// <summary>
        /// Moves the widget out of any former parent, and null detaches it, unlike GTK, whose
        /// set_parent expects a widget without a parent and a non-null parent.
        /// </summary>
        internal void SetParent(Widget? parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        /// <summary>
        /// Ignores the class, unlike GTK, which adds it to the widget so that style rules can match
        /// it.
        /// </summary>
        public void AddCssClass(string cssClass) { }

        public Gdk.Display GetDisplay() => Gdk.Display.GetDefault();

        public virtual int GetAllocatedWidth() => _allocatedWidth;

        public virtual int GetAllocatedHeight() => _allocatedHeight;

        public int GetWidth() => GetAllocatedWidth();

        public int GetHeight() => GetAllocatedHeight();

        internal void Allocate(int width, int height)
        {
            _allocatedWidth = width;
            _allocatedHeight = height;
        }

        /// <summary>
        /// This and the next four calls do nothing here, unlike GTK, where expand flags and size
        /// requests shape the allocation and the queue calls schedule a new layout or redraw.
        /// </summary>
        public void SetHexpand(bool expand) { }

        public void SetVexpand(bool expand) { }

        public void SetSizeRequest(int width, int height) { }

        public void QueueResize() { }

        public void QueueDraw() { }

        public void AddController(EventController controller) => _controllers.Add(controller);

        public uint AddTickCallback(TickCallback callback) =>
            GLib.MainContext.Default.AddTick(() => callback(this, Gdk.FrameClock.Instance));

        public void RemoveTickCallback(uint id) => GLib.MainContext.Default.RemoveTick(id);
    }

    public class Window : Widget
    {
        internal const int ScreenWidth = 1920;
        internal const int ScreenHeight = 1080;

        private int _defaultWidth = 1024;
        private int _defaultHeight = 768;
        private bool _maximized;

        public void SetDefaultSize(int width, int height)
        {
            _defaultWidth = width;
            _defaultHeight = height;
        }

        public void GetDefaultSize(out int width, out int height)
        {
            width = _defaultWidth;
            height = _defaultHeight;
        }

        /// <summary>
        /// A maximized window reports a fixed 1920 by 1080 here, and otherwise its default size,
        /// unlike GTK, which reports the size the window was actually given.
        /// </summary>
        public override int GetAllocatedWidth() => _maximized ? ScreenWidth : _defaultWidth;

        public override int GetAllocatedHeight() => _maximized ? ScreenHeight : _defaultHeight;

        public bool IsMaximized() => _maximized;

        /// <summary>
        /// Takes effect at once here, unlike GTK, where maximizing is a request the window manager
        /// may grant later.
        /// </summary>
        public void Maximize() => _maximized = true;

        /// <summary>
        /// These three settings are ignored here, unlike GTK, which applies them to the window's
        /// decorations and resizing.
        /// </summary>
        public void SetDecorated(bool setting) { }

        public void SetDeletable(bool setting) { }

        public void SetResizable(bool resizable) { }

        public Widget? GetChild() => GetFirstChild();

    }

    public class Box : Widget { }
    public class Button : Widget { }
    public class ListView : Widget { }

    public class Label : Widget
    {
        public string? Markup { get; private set; }

        public void SetMarkup(string markup) => Markup = markup;
    }

    public class Entry : Widget
    {
        private string _text = string.Empty;

        internal event Action<string>? Changed;

        public void SetText(string text)
        {
            if (_text == text) return;
            _text = text;
            Changed?.Invoke(text);
        }
    }

    public class ScrolledWindow : Widget
    {
        /// <summary>
        /// Both settings are ignored here, unlike GTK, where they change how and when scrollbars
        /// appear.
        /// </summary>
        public void SetOverlayScrolling(bool overlayScrolling) { }

        public void SetPolicy(PolicyType horizontal, PolicyType vertical) { }
    }

    public class TextView : Widget
    {
        private readonly TextBuffer _buffer = new();

        public TextBuffer GetBuffer() => _buffer;
    }

    public struct TextIter
    {
        internal int Offset;

        public int GetOffset() => Offset;
    }

    public sealed class TextMark
    {
        internal int Offset;
    }

    // Offsets count characters (code points), as GTK's do.
    public sealed class TextBuffer
    {
        private readonly TextMark _insert = new();
        private readonly TextMark _selectionBound = new();

        internal string Text { get; private set; } = string.Empty;

        internal event Action? Changed;
        internal event Action? SelectionChanged;

        internal int InsertOffset => _insert.Offset;
        internal int SelectionBoundOffset => _selectionBound.Offset;

        public TextMark GetInsert() => _insert;

        public void GetIterAtMark(out TextIter iter, TextMark mark) => iter = new TextIter { Offset = mark.Offset };

        public void GetIterAtOffset(out TextIter iter, int charOffset) =>
            iter = new TextIter { Offset = Math.Clamp(charOffset, 0, CharCount(Text)) };

        public bool GetSelectionBounds(out TextIter start, out TextIter end)
        {
            start = new TextIter { Offset = Math.Min(_insert.Offset, _selectionBound.Offset) };
            end = new TextIter { Offset = Math.Max(_insert.Offset, _selectionBound.Offset) };
            return start.Offset != end.Offset;
        }

        public void Insert(TextIter iter, string text, int length)
        {
            if (length >= 0) text = text[..Math.Min(length, text.Length)];
            var index = Utf16Index(Text, iter.Offset);
            var added = CharCount(text);
            Text = Text.Insert(index, text);
            foreach (var mark in new[] { _insert, _selectionBound })
                if (mark.Offset >= iter.Offset) mark.Offset += added;
            Changed?.Invoke();
        }

        public void Delete(TextIter start, TextIter end)
        {
            var (from, to) = (Math.Min(start.Offset, end.Offset), Math.Max(start.Offset, end.Offset));
            var index = Utf16Index(Text, from);
            Text = Text.Remove(index, Utf16Index(Text, to) - index);
            foreach (var mark in new[] { _insert, _selectionBound })
                mark.Offset = mark.Offset > to ? mark.Offset - (to - from) : Math.Min(mark.Offset, from);
            Changed?.Invoke();
        }

        public void PlaceCursor(TextIter where) => SelectRange(where, where);

        public void SelectRange(TextIter insert, TextIter bound)
        {
            _insert.Offset = insert.Offset;
            _selectionBound.Offset = bound.Offset;
            SelectionChanged?.Invoke();
        }

        internal void SetText(string text)
        {
            Text = text;
            _insert.Offset = _selectionBound.Offset = CharCount(text);
            Changed?.Invoke();
        }

        internal static int CharCount(string text) => text.Length - text.Count(char.IsLowSurrogate);

        internal static int Utf16Index(string text, int charOffset)
        {
            var index = 0;
            for (var count = 0; index < text.Length && count < charOffset; count++)
                index += char.IsHighSurrogate(text[index]) && index + 1 < text.Length ? 2 : 1;
            return index;
        }
    }

    public sealed class CssProvider : StyleProvider
    {
        public static CssProvider New() => new();

        /// <summary>
        /// The CSS is neither parsed nor applied here, unlike GTK, which loads its rules into the
        /// provider, and AddProviderForDisplay below likewise installs nothing.
        /// </summary>
        public void LoadFromString(string @string) { }
    }

    public static class StyleContext
    {
        public static void AddProviderForDisplay(Gdk.Display display, StyleProvider provider, uint priority) { }
    }

    public abstract class EventController
    {
        /// <summary>
        /// Ignored here, unlike GTK, where the phase decides whether the controller sees an event
        /// before its target does.
        /// </summary>
        public void SetPropagationPhase(PropagationPhase phase) { }
    }

    public sealed class EventControllerKey : EventController
    {
        public delegate bool KeyPressedSignal(EventControllerKey sender, KeyPressedSignalArgs args);

        public sealed class KeyPressedSignalArgs : EventArgs
        {
            public uint Keyval { get; init; }
            public Gdk.ModifierType State { get; init; }
        }

        public event KeyPressedSignal? OnKeyPressed;

        public static EventControllerKey New() => new();

        // What a key press on the controller's widget does; true when a handler took it.
        public bool EmitKeyPressed(uint keyval, Gdk.ModifierType state) =>
            OnKeyPressed?.GetInvocationList().Cast<KeyPressedSignal>()
                .Any(handler => handler(this, new KeyPressedSignalArgs { Keyval = keyval, State = state })) == true;
    }

    public sealed class FileDialog
    {
        public string? Title { get; private set; }

        public static FileDialog New() => new();

        public void SetTitle(string title) => Title = title;

        /// <summary>
        /// The modal flag and the initial name are ignored here, unlike GTK, which uses them in the
        /// dialog it shows.
        /// </summary>
        public void SetModal(bool modal) { }

        public void SetInitialName(string? name) { }

        public Task<Gio.File?> OpenAsync(Window? parent) => Answer();

        public Task<Gio.File?> SelectFolderAsync(Window? parent) => Answer();

        public Task<Gio.File?> SaveAsync(Window? parent) => Answer();

        private Task<Gio.File?> Answer()
        {
            var path = UserAnswers.Take(Title ?? "file dialog");
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : Gio.File.NewForPath(path));
        }
    }
}

namespace WebKit
{
    public enum PolicyDecisionType { NavigationAction }

    public class PolicyDecision
    {
        internal bool Ignored { get; private set; }

        public void Ignore() => Ignored = true;
    }

    public sealed class URIRequest
    {
        private readonly string _uri;

        internal URIRequest(string uri) => _uri = uri;

        public string GetUri() => _uri;
    }

    public sealed class NavigationAction
    {
        private readonly URIRequest _request;

        internal NavigationAction(URIRequest request) => _request = request;

        public URIRequest GetRequest() => _request;
    }

    public sealed class NavigationPolicyDecision : PolicyDecision
    {
        private readonly NavigationAction _action;

        internal NavigationPolicyDecision(string uri) => _action = new NavigationAction(new URIRequest(uri));

        public NavigationAction GetNavigationAction() => _action;
    }

    public sealed class FindController
    {
        public void SearchFinish() { }
    }

    public class WebView : Gtk.Widget
    {
        public delegate bool DecidePolicySignal(WebView sender, DecidePolicySignalArgs args);

        public sealed class DecidePolicySignalArgs : EventArgs
        {
            public PolicyDecision Decision { get; init; } = null!;
            public PolicyDecisionType DecisionType { get; init; }
        }

        private readonly List<string> _scripts = new();

        public event DecidePolicySignal? OnDecidePolicy;

        // The scripts run in the page, in order. There is no JavaScript engine: each one gives nothing back.
        public IReadOnlyList<string> Scripts => _scripts;

        public Task<string?> EvaluateJavascriptAsync(string script)
        {
            _scripts.Add(script);
            return Task.FromResult<string?>(null);
        }

        // The last document given to LoadHtml, and its base URI.
        public string? Html { get; private set; }

        /// <summary>
        /// The base URI is not kept here, unlike WebKitGTK, which resolves the page's relative
        /// links and resources against it.
        /// </summary>
        public void LoadHtml(string content, string? baseUri)
        {
            Html = content;
        }

        // Like a click on a link: decide-policy runs its handlers until one takes the decision;
        // unless the navigation was ignored, the view leaves its document for the URI.
        public void LoadUri(string uri)
        {
            var args = new DecidePolicySignalArgs { Decision = new NavigationPolicyDecision(uri), DecisionType = PolicyDecisionType.NavigationAction };
            OnDecidePolicy?.GetInvocationList().Cast<DecidePolicySignal>().Any(handler => handler(this, args));
            if (args.Decision.Ignored) return;
            Html = null;
        }

        public void StopLoading() { }
    }
}
