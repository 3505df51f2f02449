/*
 * Drives the note editor from the reader's edit button to save or cancel, and checks the files on
 * disk, the preview WebView and the toolbar state. The plain-note test formats text, uses the note
 * and image pickers, imports an outside image and saves. The encrypted-note test does the same on
 * a note whose image exists only inside its package, then reads the saved package back with the
 * same password. Another test covers empty pickers and a failed save, and the last one calls
 * FormattingStateTracker directly. EditorDriver holds the extension methods the tests share for
 * opening the editor, clicking on the top page and reading the preview.
 */
using System.Text;
using FoxNotes.Controls;
using FoxNotes.Helpers;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using FoxNotes.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platforms.Linux.Gtk4.Platform;
using Microsoft.Maui.Storage;

namespace FoxNotes.Tests;

public class EditorTests
{
    [Fact]
    public void EditsAPlainNoteWithToolbarPickersAndPreviewThenSavesAndCancels()
    {
        var folder = TestEnvironment.NewTempFolder("Editor");
        File.WriteAllText(Path.Combine(folder, "Diario.txt"), "Hola mundo");
        File.WriteAllText(Path.Combine(folder, "Recetas.txt"), "== Pan ==");
        // Writes foto01.png to foto13.png (the 00 format pads to two digits), one more than the
        // first picker page shows below.
        for (int i = 1; i <= 13; i++) File.WriteAllBytes(Path.Combine(folder, $"foto{i:00}.png"), [1, 2, 3]);
        // The import source lives in a different temp folder, so importing it must put a copy in
        // the note folder.
        var outside = Path.Combine(TestEnvironment.NewTempFolder("Descargas"), "gato.png");
        File.WriteAllBytes(outside, [137, 80, 78, 71]);
        Preferences.Default.Set("LastFolderPath", folder);

        using var app = AppHarness.Start();
        app.Pick("Diario");
        app.OpenEditor("Hola mundo");
        var text = app.OnTop<WikiRichEditor>("WikiEditor");
        app.PumpUntil(() => app.PreviewHtml().Contains("Hola mundo"));

        // Bold on a selection, shown by the preview and, with the caret inside, on the toolbar; undo and redo.
        text.CursorPosition = 5;
        // Caret 5 with length 5 selects mundo in "Hola mundo"; bold wraps the selection in triple
        // quotes.
        text.SelectionLength = 5;
        app.ClickOnTop("BtnBold");
        Assert.Equal("Hola '''mundo'''", text.Text);
        app.PumpUntil(() => app.PreviewHtml().Contains("<b>mundo</b>"));
        // Width 1 is the toolbar's look for a format that is not active at the caret.
        Assert.Equal(1, app.OnTop<Button>("BtnBold").BorderWidth);
        // Index 10 falls between the u and the n of mundo, inside the triple quotes, so the bold
        // button shows the active width 3.
        text.CursorPosition = 10;
        Assert.Equal(3, app.OnTop<Button>("BtnBold").BorderWidth);
        app.ClickOnTop("BtnUndo");
        Assert.Equal("Hola mundo", text.Text);
        app.ClickOnTop("BtnRedo");
        Assert.Equal("Hola '''mundo'''", text.Text);

        // A link to another note of the folder (the note itself is not offered).
        text.CursorPosition = text.Text!.Length;
        app.ClickOnTop("BtnNoteLink");
        // The picker holds one Button per offered note; their texts are compared.
        var notes = app.OnTop<VerticalStackLayout>("NotePickerList").Children.Cast<Button>().ToList();
        Assert.True(app.OnTop<Grid>("NotePickerOverlay").IsVisible);
        // Only Recetas is offered: Diario is the note being edited, and the png files are not
        // notes.
        Assert.Equal(["📝 Recetas"], notes.Select(b => b.Text));
        // SendClicked raises the button's Clicked event; this closes the overlay and appends the
        // link at the caret.
        notes[0].SendClicked();
        Assert.False(app.OnTop<Grid>("NotePickerOverlay").IsVisible);
        Assert.EndsWith("[[Recetas]]", text.Text);

        // An existing image: 13 in the folder make two pages; the search finds one; its card inserts it.
        app.ClickOnTop("BtnExistingImage");
        var cards = app.OnTop<FlexLayout>("ImagePickerFlex");
        // 13 images at 12 cards a page give two pages, labelled current / total.
        Assert.Equal("1 / 2", app.OnTop<Label>("ImagePickerPageLabel").Text);
        Assert.Equal(12, cards.Children.Count);
        app.ClickOnTop("BtnImagePickerNext");
        Assert.Equal("2 / 2", app.OnTop<Label>("ImagePickerPageLabel").Text);
        // The search ignores case, so FOTO07 matches foto07.png alone and paging resets to 1 / 1.
        app.OnTop<Entry>("ImagePickerSearchEntry").Text = "FOTO07";
        Assert.Equal("1 / 1", app.OnTop<Label>("ImagePickerPageLabel").Text);
        // Each card is a stack of an Image, whose file source is the full path, and a Button that
        // inserts that image.
        var card = Assert.Single(cards.Children.Cast<VerticalStackLayout>());
        Assert.Equal(Path.Combine(folder, "foto07.png"), ((FileImageSource)((Image)card.Children[0]).Source!).File);
        ((Button)card.Children[1]).SendClicked();
        Assert.False(app.OnTop<Grid>("ImagePickerOverlay").IsVisible);
        // The card inserts image markup with centro alignment and 200px width, followed by a
        // newline.
        Assert.EndsWith("[[Archivo:foto07.png | centro | 200px]]\n", text.Text);

        // An imported image is copied into the folder and inserted; the preview shows both.
        app.Answer(outside);
        app.ClickOnTop("BtnImportImage");
        // The import completes asynchronously, so the test pumps until the markup for gato.png has
        // been appended.
        app.PumpUntil(() => text.Text.EndsWith("[[Archivo:gato.png | centro | 200px]]\n"));
        // The copy in the folder keeps the source bytes unchanged.
        Assert.Equal(File.ReadAllBytes(outside), File.ReadAllBytes(Path.Combine(folder, "gato.png")));
        // The preview shows foto07.png through a reference ending in its file name, and gato.png
        // as an inline base64 data URI.
        app.PumpUntil(() => app.PreviewHtml().Contains("foto07.png\"") && app.PreviewHtml().Contains("src=\"data:image/png;base64,iVBORw==\""));

        // Save: the file and the reader have the new text, the manifest records a save.
        var edited = text.Text;
        app.ClickOnTop("BtnSaveEditor");
        // Saving closes the editor, and the reader then renders the bold markup as <b>.
        app.PumpUntil(() => app.TopPage is MainPage && app.ReaderHtml.Contains("<b>mundo</b>"));
        Assert.Equal(edited, File.ReadAllText(Path.Combine(folder, "Diario.txt")));
        // Waits until manifest.json in the .foxnotes folder contains a Save entry.
        app.PumpUntil(() => File.ReadAllText(Path.Combine(folder, ".foxnotes", "manifest.json")).Contains("\"Save\""));

        // Cancel: the file stays as saved.
        app.OpenEditor(edited);
        app.OnTop<WikiRichEditor>("WikiEditor").Text = "borrador";
        // Cancel drops the draft, so the file still holds the saved text.
        app.ClickOnTop("BtnCancelEditor");
        app.PumpUntil(() => app.TopPage is MainPage);
        Assert.Equal(edited, File.ReadAllText(Path.Combine(folder, "Diario.txt")));
    }

    [Fact]
    public void EditsAnEncryptedNoteWithItsImagesAndSavesItEncrypted()
    {
        var folder = TestEnvironment.NewTempFolder("Cifradas");
        var password = Encoding.UTF8.GetBytes("zorro");
        // Builds the encrypted note with FoxFileOrchestratorService directly, using the UTF-8
        // bytes of zorro as the password.
        var files = new FoxFileOrchestratorService(new CryptoService());
        files.SetFolderPath(folder);
        File.WriteAllBytes(Path.Combine(folder, "llave.png"), [137, 80, 1]);
        // Saved while llave.png still exists, so the image goes into the package; the 120_000
        // iteration count is checked after the app saves.
        files.SaveNoteAsync("Secreto", new FoxNotePackage { Content = "clave 42\n[[Archivo:llave.png]]", IsEncrypted = true }, password, 120_000)
            .GetAwaiter().GetResult();
        File.Delete(Path.Combine(folder, "llave.png"));
        var outside = Path.Combine(TestEnvironment.NewTempFolder("Descargas"), "gato.png");
        File.WriteAllBytes(outside, [137, 80, 2]);
        Preferences.Default.Set("LastFolderPath", folder);

        using var app = AppHarness.Start();
        app.Pick("Secreto");
        // Password answers the prompt that opening an encrypted note raises.
        app.Password("zorro");
        app.PumpUntil(() => app.ReaderHtml.Contains("clave 42"));
        app.OpenEditor("clave 42\n[[Archivo:llave.png]]");
        var text = app.OnTop<WikiRichEditor>("WikiEditor");
        // The image lives only inside the encrypted note: the preview shows it from the package.
        app.PumpUntil(() => app.PreviewHtml().Contains("src=\"data:image/png;base64,iVAB\""));

        // Caret 6 with length 2 selects 42 in "clave 42"; italic wraps the selection in double
        // quotes.
        text.CursorPosition = 6;
        text.SelectionLength = 2;
        app.ClickOnTop("BtnItalic");
        Assert.StartsWith("clave ''42''\n", text.Text);

        // An imported image is stored encrypted in the folder and shown by the preview.
        text.CursorPosition = text.Text!.Length;
        app.Answer(outside);
        app.ClickOnTop("BtnImportImage");
        app.PumpUntil(() => text.Text.EndsWith("[[Archivo:gato.png | centro | 200px]]\n"));
        // For an encrypted note the imported image is written as a file starting with the
        // FoxNotesCYPIMG marker, not as the raw bytes.
        Assert.StartsWith("FoxNotesCYPIMG", File.ReadAllText(Path.Combine(folder, "gato.png")));
        app.PumpUntil(() => app.PreviewHtml().Contains("src=\"data:image/png;base64,iVAC\""));

        var edited = text.Text;
        app.ClickOnTop("BtnSaveEditor");
        // The second argument raises the wait limit to 30 for the encrypted save and reopen.
        app.PumpUntil(() => app.TopPage is MainPage && app.ReaderHtml.Contains("<i>42</i>"), 30);
        // The note stays only in Secreto.fox, whose text starts with FoxNotesCON.
        Assert.False(File.Exists(Path.Combine(folder, "Secreto.txt")));
        Assert.StartsWith("FoxNotesCON", File.ReadAllText(Path.Combine(folder, "Secreto.fox")));
        // Task.Run moves the async read onto the thread pool and .Result blocks for it.
        var saved = Task.Run(() => files.ReadNoteAsync("Secreto", password)).Result;
        Assert.Equal(edited, saved.Content);
        // The package holds both images: gato.png from the import, and llave.png carried over
        // although its loose file was deleted.
        Assert.Equal(new byte[] { 137, 80, 2 }, saved.Images["gato.png"]);
        Assert.Equal(new byte[] { 137, 80, 1 }, saved.Images["llave.png"]);
        // The save kept the context's iteration count.
        Assert.Equal(120_000, files.GetActiveContext()!.Iterations);

        // Saved elsewhere under another password: the editor says it cannot load the note, and closes.
        Task.Run(() => files.SaveNoteAsync("Secreto", new FoxNotePackage { Content = "otra", IsEncrypted = true }, Encoding.UTF8.GetBytes("otra clave"))).Wait();
        app.PumpUntil(() => app.Find<Button>("EditSaveButton").IsVisible);
        app.Click("EditSaveButton");
        app.PumpUntil(() => AppHarness.Alerts.Any(message => message.Contains(string.Format(LocalizationManager.Current.EditorLoadFailed, ""))));
        // After the alert the app returns to MainPage instead of leaving an editor on a note it
        // cannot read.
        app.PumpUntil(() => app.TopPage is MainPage);
    }

    [Fact]
    public void SaysWhenPickersHaveNothingAndKeepsTheTextWhenSavingFails()
    {
        var folder = TestEnvironment.NewTempFolder("Sola");
        File.WriteAllText(Path.Combine(folder, "Unica.txt"), "texto");
        Preferences.Default.Set("LastFolderPath", folder);
        var lang = LocalizationManager.Current;

        using var app = AppHarness.Start();
        app.Pick("Unica");
        // OpenEditor returns the page, so the failed save can be checked to leave this same
        // instance on top.
        var editor = app.OpenEditor("texto");
        var status = app.OnTop<Label>("ToolbarStatusLabel");

        // Alone in a folder without images: the pickers say so and stay closed.
        app.ClickOnTop("BtnNoteLink");
        // The reason appears in the toolbar status label, and no overlay opens.
        app.PumpUntil(() => status.Text == lang.EditorNoNotesAvailable);
        Assert.False(app.OnTop<Grid>("NotePickerOverlay").IsVisible);
        app.ClickOnTop("BtnExistingImage");
        app.PumpUntil(() => status.Text == lang.EditorNoImagesAvailable);
        Assert.False(app.OnTop<Grid>("ImagePickerOverlay").IsVisible);

        // The folder is gone: saving fails and the editor stays open with the text.
        app.OnTop<WikiRichEditor>("WikiEditor").Text = "texto nuevo";
        // Deleting the folder together with its contents makes the save's write fail.
        Directory.Delete(folder, true);
        app.ClickOnTop("BtnSaveEditor");
        app.PumpUntil(() => AppHarness.Alerts.Any(message => message.Contains(string.Format(lang.EditorSaveFailed, ""))));
        // Assert.Same checks that the very editor page is still on top, so the typed text is kept.
        Assert.Same(editor, app.TopPage);
        Assert.Equal("texto nuevo", app.OnTop<WikiRichEditor>("WikiEditor").Text);
    }

    [Fact]
    public void FormattingStateFollowsTheMarkupAroundTheCaret()
    {
        // Sample markup: two headings, bold with nested italic, a fenced block holding `x`, and
        // inline code `y` followed by plain z.
        const string text = "== Título ==\n=== Sub ===\n'''a ''b'' c'''\n```\n`x`\n```\n`y` z";
        // At places the caret at the first ordinal match of the marker and analyzes the state
        // there.
        FormattingState At(string marker) => FormattingStateTracker.Analyze(text, text.IndexOf(marker, StringComparison.Ordinal));

        // In these cases the first two booleans follow bold and italic, the fourth inline code and
        // the fifth a code block; the number is 1 inside the == heading and 0 elsewhere.
        Assert.Equal(new FormattingState(false, false, false, false, false, 1), At("Título"));
        // Inside ''b'', which sits within '''...''', both bold and italic hold.
        Assert.Equal(new FormattingState(true, true, false, false, false, 0), At("b'' c"));
        // Once the italic closes, only the outer bold remains.
        Assert.Equal(new FormattingState(true, false, false, false, false, 0), At(" c'''"));
        // The backticks around x sit inside the fence, so x counts as block code rather than
        // inline code.
        Assert.Equal(new FormattingState(false, false, false, false, true, 0), At("x"));
        Assert.Equal(new FormattingState(false, false, false, true, false, 0), At("y"));
        // z follows the closing backtick of `y`, so no state applies.
        Assert.Equal(new FormattingState(false, false, false, false, false, 0), At("z"));
    }
}

// Drives the editor as MainPage opens it.
internal static class EditorDriver
{
    /// <summary>
    /// Waits for the reader's edit button, clicks it, and pumps until EditorPage is on top with the
    /// expected text loaded, so callers start from a ready editor.
    /// </summary>
    public static EditorPage OpenEditor(this AppHarness app, string text)
    {
        app.PumpUntil(() => app.Find<Button>("EditSaveButton").IsVisible);
        app.Click("EditSaveButton");
        app.PumpUntil(() => app.TopPage is EditorPage && app.OnTop<WikiRichEditor>("WikiEditor").Text == text);
        return (EditorPage)app.TopPage;
    }

    /// <summary>
    /// Looks the button up on the top page, where the editor's controls live, rather than through
    /// Find.
    /// </summary>
    public static void ClickOnTop(this AppHarness app, string button) => app.OnTop<Button>(button).SendClicked();

    /// <summary>
    /// Reads the HTML held by the WebKit view behind PreviewWebView; with no handler or platform
    /// view yet it yields an empty string, so PumpUntil conditions simply stay false.
    /// </summary>
    public static string PreviewHtml(this AppHarness app) =>
        (app.OnTop<WebView>("PreviewWebView").Handler?.PlatformView as WebKit.WebView)?.Html ?? string.Empty;
}
