using FoxNotes.Linux;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;

namespace FoxNotes.Tests;

// Starts FoxNotes as `dotnet run` does (MauiProgram.CreateMauiApp() in the GTK4 runner) with the test's
// thread as the main loop's thread, drives MainPage through its own controls, and pumps the loop until
// what a test waits for holds. Tests using it are synchronous.
internal sealed class AppHarness : IDisposable
{
    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly Program _program = new();

    private AppHarness()
    {
        UserAnswers.Clear();
        _program.Launch();
    }

    public static AppHarness Start() => new();

    public Application App => _program.Application!;
    public Window Window => App.Windows[0];
    public MainPage Page => (MainPage)Window.Page!;
    public Gtk.Window NativeWindow => (Gtk.Window)Window.Handler!.PlatformView!;

    // The page on top: a modal page (editor, settings) while one is open, else MainPage.
    public Page TopPage => Window.Navigation.ModalStack.LastOrDefault() ?? Page;

    public T Find<T>(string name) => NameScopeExtensions.FindByName<T>(Page, name);

    public void Click(string buttonName) => Find<Button>(buttonName).SendClicked();

    public void Type(string entryName, string text) => Find<Entry>(entryName).Text = text;

    // Answers for the next questions and file dialogs, in order (null: cancel).
    public void Answer(params string?[] answers)
    {
        foreach (var answer in answers) UserAnswers.Enqueue(answer);
    }

    // A control of the page on top by its field (pages built in code keep their controls in fields).
    public T OnTop<T>(string fieldName) =>
        (T)TopPage.GetType().GetField(fieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(TopPage)!;

    // The views under an element, depth first (page content, layout children, scroll and border content).
    public static IEnumerable<Element> Descendants(Element root)
    {
        IEnumerable<Element?> children = root switch
        {
            ContentPage page => new Element?[] { page.Content },
            Layout layout => layout.Children.OfType<Element>(),
            ScrollView scroll => new Element?[] { scroll.Content },
            Border border => new Element?[] { border.Content },
            _ => Array.Empty<Element?>()
        };
        foreach (var child in children.OfType<Element>())
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    public WebKit.WebView Reader => (WebKit.WebView)Find<WebView>("WikiWebView").Handler!.PlatformView!;

    public string ReaderHtml => Reader.Html ?? string.Empty;

    public void PumpUntil(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Not reached within {seconds} s.");
            GLib.MainContext.Default.Iteration(true);
        }
    }

    public void Pump(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        PumpUntil(() => DateTime.UtcNow >= until, seconds + 1);
    }

    public void Dispose()
    {
        if (App.Windows.Count > 0) App.CloseWindow(Window);
        while (GLib.MainContext.Default.Iteration(false)) { }
        SynchronizationContext.SetSynchronizationContext(_previousContext);
    }
}
