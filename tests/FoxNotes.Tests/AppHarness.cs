using FoxNotes.Linux;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;

namespace FoxNotes.Tests;

// Starts FoxNotes as `dotnet run` does (MauiProgram.CreateMauiApp() in the GTK4 runner) with the test's
// thread as the main loop's thread, drives MainPage through its own controls, and pumps the loop until
// what a test waits for holds. Tests using it are synchronous.
internal sealed class AppHarness : IDisposable
{
    /// <summary>
    /// Captured before the constructor body runs Launch, because field initializers run first.
    /// Dispose puts this context back on the thread afterwards.
    /// </summary>
    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly Program _program = new();

    private AppHarness()
    {
        // UserAnswers is shared by all tests, so answers left over from an earlier test would
        // otherwise be taken by this test's first dialogs.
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
        // Only these container kinds are walked. Views held by any other kind, such as a
        // CollectionView's rows, are not reached.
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
        // The condition is checked before the deadline, so a condition that already holds returns
        // without pumping at all.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Not reached within {seconds} s.");
            // With may-block true, GLib waits for the next event. A single iteration can therefore
            // run past the deadline, and the loop only stops once the condition is checked again.
            GLib.MainContext.Default.Iteration(true);
        }
    }

    public void Pump(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The timeout is one second longer than the wait, so the clock check ends the pump rather
        // than a TimeoutException.
        PumpUntil(() => DateTime.UtcNow >= until, seconds + 1);
    }

    // Whether a person sees the element and can reach it: it and every parent visible, opaque, not input-transparent.
    public bool Shown(string name) => Shown(Find<Element>(name));

    public static bool Shown(Element? element)
    {
        // Walks up to the root: a hidden, fully transparent or input-transparent ancestor hides
        // everything under it.
        for (; element is not null; element = element.Parent)
            if (element is VisualElement { IsVisible: false } or VisualElement { Opacity: <= 0 } or VisualElement { InputTransparent: true })
                return false;
        return true;
    }

    // The note list as shown: the title line of each row.
    public IReadOnlyList<string> ListedNotes => Find<CollectionView>("NotesListView").ItemViews
        .Select(row => ((Label)((Layout)row).Children[0]).Text ?? string.Empty).ToList();

    // Picks a note in the list by the name its row shows, once the row is there.
    public void Pick(string noteName)
    {
        View? row = null;
        // Matching on " " + name skips the row's icon prefix and ignores names that only end with
        // noteName. SingleOrDefault throws if two rows match, and a row whose label text is null
        // throws too.
        PumpUntil(() => (row = Find<CollectionView>("NotesListView").ItemViews
            .SingleOrDefault(view => ((Label)((Layout)view).Children[0]).Text!.EndsWith(" " + noteName))) is not null);
        // Selects through SelectedItem, which is what the list's selection handler reacts to.
        Find<CollectionView>("NotesListView").SelectedItem = row!.BindingContext;
    }

    // OpenNoteAsync ignores a second open for a moment after a note opens.
    public bool NoteOpenLatchReleased =>
        (int)typeof(MainPage).GetField("_noteOpenInProgress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(Page)! == 0;

    // Answers the page's own overlays once they show (a choice by its button's text, a prompt, a password)
    // and waits until the overlay has taken the answer.
    public void Choose(string text)
    {
        Button? button = null;
        // The assignment inside the condition keeps the button found when the overlay first shows
        // with that choice.
        PumpUntil(() => Shown("ChoiceModal") &&
            (button = Find<Layout>("ChoiceButtonsHost").Children.OfType<Button>().FirstOrDefault(b => b.Text == text)) is not null);
        button!.SendClicked();
        // Waiting for the overlay to close stops the next Choose or Prompt from acting on this
        // same overlay.
        PumpUntil(() => !Shown("ChoiceModal"));
    }

    public void Prompt(string text)
    {
        PumpUntil(() => Shown("PromptModal"));
        Type("PromptEntry", text);
        Find<Entry>("PromptEntry").SendCompleted();
        PumpUntil(() => !Shown("PromptModal"));
    }

    public void Password(string password, string? confirmation = null)
    {
        // With a confirmation, the wait also covers the confirm entry, which may show after the
        // overlay itself.
        PumpUntil(() => Shown("PasswordModal") && (confirmation is null || Shown("PasswordConfirmEntry")));
        Type("PasswordEntry", password);
        if (confirmation is not null) Type("PasswordConfirmEntry", confirmation);
        // The message is read before the click. The wait then ends either when the overlay closes
        // or when the message changes, for example on a mismatch, so a rejected password does not
        // time out.
        var message = Find<Label>("LblPasswordMessage").Text;
        Click("BtnPasswordOk");
        PumpUntil(() => !Shown("PasswordModal") || Find<Label>("LblPasswordMessage").Text != message);
    }

    // A click on a link that the reader shows.
    public void FollowLink(string href)
    {
        // Loading only a link the reader actually shows keeps the test from following links the
        // page does not offer.
        Assert.Contains(href, ReaderHtml);
        Reader.LoadUri(href);
    }

    public static IReadOnlyList<string> Alerts => UserAnswers.Messages;

    public void Dispose()
    {
        if (App.Windows.Count > 0) App.CloseWindow(Window);
        // Drains pending events after closing the window, without blocking. Iteration(false)
        // returns false once nothing was dispatched.
        while (GLib.MainContext.Default.Iteration(false)) { }
        SynchronizationContext.SetSynchronizationContext(_previousContext);
    }
}
