// Stand-in for the MAUI hosting API (MauiApp, its builder, handler and font registration) and for the
// Linux GTK4 backend (Microsoft.Maui.Platforms.Linux.Gtk4): the application runner with its main loop,
// GtkLayoutPanel, LayoutHandler and the handlers that give each element a native stand-in widget when it
// joins a window. Also the queue of answers that stands in for the user at the screen.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platforms.Linux.Gtk4.Handlers;

namespace Microsoft.Maui.Hosting
{
    public interface IMauiHandlersCollection
    {
        IMauiHandlersCollection AddHandler<TType, TTypeRender>() where TType : IElement where TTypeRender : IElementHandler;
    }

    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public sealed class MauiAppBuilder : IMauiHandlersCollection, IFontCollection
    {
        internal Type? ApplicationType { get; set; }
        internal Dictionary<Type, Type> Handlers { get; } = new();
        internal List<(string File, string? Alias)> Fonts { get; } = new();

        public MauiApp Build() => new(this);

        IMauiHandlersCollection IMauiHandlersCollection.AddHandler<TType, TTypeRender>()
        {
            Handlers[typeof(TType)] = typeof(TTypeRender);
            return this;
        }

        IFontCollection IFontCollection.AddFont(string filename, string? alias)
        {
            Fonts.Add((filename, alias));
            return this;
        }
    }

    public sealed class MauiApp
    {
        internal MauiApp(MauiAppBuilder builder)
        {
            ApplicationType = builder.ApplicationType ?? throw new InvalidOperationException("No application type: call UseMauiAppLinuxGtk4<TApp>().");
            Handlers = new Dictionary<Type, Type>(builder.Handlers);
            Fonts = builder.Fonts.ToList();
        }

        internal Type ApplicationType { get; }
        internal IReadOnlyDictionary<Type, Type> Handlers { get; }
        public IReadOnlyList<(string File, string? Alias)> Fonts { get; }

        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
    }

    public static class HostingExtensions
    {
        public static MauiAppBuilder ConfigureMauiHandlers(this MauiAppBuilder builder, Action<IMauiHandlersCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(builder);
            return builder;
        }

        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(builder);
            return builder;
        }
    }
}

namespace Microsoft.Maui.Platforms.Linux.Gtk4
{
    public static class Gtk4HostingExtensions
    {
        public static MauiAppBuilder UseMauiAppLinuxGtk4<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.ApplicationType = typeof(TApp);
            return builder;
        }

        // The Essentials stand-ins (stubs/Maui/Essentials) already keep Linux preferences: nothing to install.
        public static MauiAppBuilder AddLinuxGtk4Essentials(this MauiAppBuilder builder) => builder;
    }
}

namespace Microsoft.Maui.Platforms.Linux.Gtk4.Platform
{
    // Starts the application as the GTK4 backend does: the App, its first window with every element's
    // handler, then the main loop until the last window closes.
    public abstract class GtkMauiApplication
    {
        protected abstract MauiApp CreateMauiApp();

        public Application? Application { get; private set; }

        // Activation without the loop: the caller's thread becomes the loop's thread and pumps it.
        public void Launch()
        {
            GLib.MainContext.Default = new GLib.MainContext();
            GLib.MainContext.Default.Acquire();
            GtkHost.LastWindowClosed = null;
            var mauiApp = CreateMauiApp();
            GtkHost.Registered = mauiApp.Handlers;
            Application = (Application)Activator.CreateInstance(mauiApp.ApplicationType)!;
            var window = Application.OpenFirstWindow();
            GtkHost.Realize(window, null);
            Console.WriteLine($"[GTK4] window '{window.Title}' open; fonts: {string.Join(", ", mauiApp.Fonts.Select(f => f.Alias ?? f.File))}");
        }

        public void Run(string[] args)
        {
            Launch();
            var loop = new GLib.MainLoop();
            GtkHost.LastWindowClosed = loop.Quit;
            loop.Run();
        }
    }

    // The user's answers, in order: the text of the button a question is answered with, or the path a
    // file dialog is answered with. An empty queue (or null) is the cancel button.
    public static class UserAnswers
    {
        private static readonly ConcurrentQueue<string?> s_answers = new();
        private static readonly List<string> s_messages = new();

        public static void Enqueue(string? answer) => s_answers.Enqueue(answer);

        public static void Clear()
        {
            s_answers.Clear();
            lock (s_messages) s_messages.Clear();
        }

        // Every alert and question shown, as "title: message".
        public static IReadOnlyList<string> Messages
        {
            get { lock (s_messages) return s_messages.ToList(); }
        }

        internal static void Show(string title, string message)
        {
            lock (s_messages) s_messages.Add($"{title}: {message}");
            Console.WriteLine($"[ALERT] {title}: {message}");
        }

        internal static string? Take(string question)
        {
            s_answers.TryDequeue(out var answer);
            Console.WriteLine($"[ANSWER] {question} -> {answer ?? "(cancel)"}");
            return answer;
        }
    }

    public class GtkLayoutPanel : Gtk.Widget
    {
        private readonly ILayout _layout;

        public GtkLayoutPanel(ILayout layout) => _layout = layout;

        // While true the panel runs no layout of its own: its owner measures and arranges it.
        public bool IsExternallyManaged { get; set; }

        // Set when the layout under the panel changed and needs a new arrange.
        public bool LayoutDirty { get; set; } = true;

        public Size CrossPlatformMeasure(double widthConstraint, double heightConstraint) =>
            _layout.CrossPlatformMeasure(widthConstraint, heightConstraint);

        public Size CrossPlatformArrange(Rect bounds) => _layout.CrossPlatformArrange(bounds);
    }

    internal interface INativeContainer
    {
        Gtk.Widget? Outer { get; }
        Gtk.Widget? ChildContainer { get; }
    }

    internal static class GtkHost
    {
        internal static IReadOnlyDictionary<Type, Type> Registered { get; set; } = new Dictionary<Type, Type>();
        internal static Action? LastWindowClosed { get; set; }

        // Gives the element (and everything under it) a handler and a native widget under its parent's.
        internal static void Realize(Element element, Element? parent)
        {
            if (element.Handler is null)
            {
                var handler = CreateHandler(element);
                handler.SetVirtualView(element);
                Outer(handler)?.SetParent(ChildContainer(parent?.Handler));
                element.Handler = handler;
            }
            foreach (var child in element.LogicalChildren.ToList()) Realize(child, element);
        }

        internal static void Unrealize(Element element)
        {
            foreach (var child in element.LogicalChildren.ToList()) Unrealize(child);
            if (element.Handler is not { } handler) return;
            var outer = Outer(handler);
            handler.DisconnectHandler();
            outer?.SetParent(null);
            element.Handler = null;
        }

        internal static void InvalidateLayout(VisualElement element)
        {
            Element? root = null;
            for (Element? current = element; current is not null && current is not Page; current = current.Parent)
                root = current;
            if (root?.Parent is Page && root is VisualElement { Handler.PlatformView: GtkLayoutPanel panel })
                panel.LayoutDirty = true;
        }

        internal static void OnWindowClosed(Application application)
        {
            if (application.Windows.Count == 0) LastWindowClosed?.Invoke();
        }

        private static Gtk.Widget? Outer(IElementHandler? handler) =>
            handler is INativeContainer container ? container.Outer : handler?.PlatformView as Gtk.Widget;

        private static Gtk.Widget? ChildContainer(IElementHandler? handler) =>
            handler is INativeContainer container ? container.ChildContainer : handler?.PlatformView as Gtk.Widget;

        private static IElementHandler CreateHandler(Element element)
        {
            var registered = Registered.Keys.FirstOrDefault(type => type.IsInstanceOfType(element));
            if (registered is not null) return (IElementHandler)Activator.CreateInstance(Registered[registered])!;
            return element switch
            {
                Window => new WindowHandler(),
                Layout => new LayoutHandler(),
                Label => new GtkViewHandler<Gtk.Label>(),
                Entry => new EntryHandler(),
                Editor => new EditorHandler(),
                WebView => new WebViewHandler(),
                CollectionView => new CollectionViewHandler(),
                Button => new GtkViewHandler<Gtk.Button>(),
                ScrollView => new GtkViewHandler<Gtk.ScrolledWindow>(),
                _ => new GtkViewHandler<Gtk.Box>(),
            };
        }
    }
}
