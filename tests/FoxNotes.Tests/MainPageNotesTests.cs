/*
 * Each test writes notes into a fresh temp folder, starts the app through AppHarness and drives
 * MainPage with clicks, picks, prompt answers and password answers. It then checks the note list,
 * the reader HTML, labels, alerts and the files left on disk. Plain notes get a known heading and
 * body line that the tests wait for in the reader. Encrypted notes are written with
 * FoxFileOrchestratorService before the app starts. WaitForReader sits between steps that open
 * notes, so each step begins after the previous open has released its latch.
 */
using System.Text;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FoxNotes.Tests;

// Folder, filter, new/open/rename/delete/close notes and password change, through MainPage's own controls from the program's start.
public class MainPageNotesTests
{
    /// <summary>
    /// Each name becomes name.txt, holding a == name == heading and the line Texto de name., which
    /// the tests look for in the reader.
    /// </summary>
    private static string NewFolder(params string[] notes)
    {
        var folder = TestEnvironment.NewTempFolder("Boveda");
        foreach (var note in notes) File.WriteAllText(Path.Combine(folder, note + ".txt"), $"== {note} ==\n\nTexto de {note}.\n");
        return folder;
    }

    private static void WriteEncrypted(string folder, string note, string password)
    {
        // The service is disposed after its single save; these notes use 100000 iterations.
        using var files = new FoxFileOrchestratorService(new CryptoService());
        files.SetFolderPath(folder);
        files.SaveNoteAsync(note, new FoxNotePackage { Content = $"== {note} ==\n\nTexto secreto de {note}.\n", IsEncrypted = true },
            Encoding.UTF8.GetBytes(password), 100000).GetAwaiter().GetResult();
    }

    // Waits until the reader shows the text, then past the latch that OpenNoteAsync keeps after a note opens.
    internal static void WaitForReader(AppHarness app, string text)
    {
        app.PumpUntil(() => app.ReaderHtml.Contains(text) && app.NoteOpenLatchReleased);
    }

    /// <summary>
    /// Null when nothing is selected, or when the selection is not a FileDisplayItem.
    /// </summary>
    private static FileDisplayItem? Selected(AppHarness app) => app.Find<CollectionView>("NotesListView").SelectedItem as FileDisplayItem;

    private static AppHarness StartWithoutFolder()
    {
        // With no LastFolderPath the app starts without a folder, and the container class marks
        // the reader's start page.
        Preferences.Default.Remove("LastFolderPath");
        var app = AppHarness.Start();
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        return app;
    }

    [Fact]
    public void ChoosesAFolderAndFiltersItsNoteList()
    {
        var folder = NewFolder("Receta de pan", "Recibos", "Viaje");
        // A note inside a subfolder must not be listed.
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "Oculta.txt"), "no es de arriba");
        using var app = StartWithoutFolder();

        app.Answer(folder);
        app.Click("BtnSelectFolder");
        // Only the three top-level notes appear, sorted and prefixed with 📝.
        app.PumpUntil(() => app.ListedNotes.Count == 3);
        Assert.Equal(new[] { "📝 Receta de pan", "📝 Recibos", "📝 Viaje" }, app.ListedNotes);
        app.PumpUntil(() => app.ReaderHtml.Contains(Path.GetFileName(folder)));
        Assert.Equal(folder, Preferences.Default.Get("LastFolderPath", ""));

        // Each word of the filter must match: rec de keeps Receta de pan, while Recibos has rec
        // but no de, and Viaje has neither.
        app.Type("NoteListSearchEntry", "rec de");
        Assert.Equal(new[] { "📝 Receta de pan" }, app.ListedNotes);
        // Clearing empties the entry and brings back the full list.
        app.Click("BtnClearNoteListSearch");
        Assert.Equal("", app.Find<Entry>("NoteListSearchEntry").Text);
        Assert.Equal(3, app.ListedNotes.Count);
    }

    [Fact]
    public void CreatesRegularAndEncryptedNotesAndRefusesUsedOrEmptyNames()
    {
        var folder = NewFolder("Existente");
        Preferences.Default.Set("LastFolderPath", folder);
        using var app = AppHarness.Start();
        var lang = LocalizationManager.Current;
        app.PumpUntil(() => app.ListedNotes.Count == 1);

        app.Click("BtnNewNote");
        app.Choose(lang.RegularNoteType);
        app.Prompt("Diario");
        app.PumpUntil(() => app.Find<CollectionView>("NotesListView").SelectedItem is FileDisplayItem { FileName: "Diario" });
        // A new plain note holds only its heading and a blank line.
        Assert.Equal("== Diario ==\n\n", File.ReadAllText(Path.Combine(folder, "Diario.txt")));
        // The reader gives the heading an id equal to its text.
        Assert.Contains("id=\"Diario\"", app.ReaderHtml);
        Assert.Equal("Diario", app.Find<Label>("CurrentNoteTitle").Text);
        Assert.Contains("\"Diario.txt\"", File.ReadAllText(Path.Combine(folder, ".foxnotes", "manifest.json")));

        app.Click("BtnNewNote");
        app.Choose(lang.EncryptedNoteType);
        app.Prompt("Secreto");
        app.Password("clave1", "otra");
        // Mismatched entries keep the dialog open with PasswordsDoNotMatch; the matching pair
        // after it proceeds.
        app.PumpUntil(() => app.Find<Label>("LblPasswordMessage").Text == lang.PasswordsDoNotMatch);
        app.Password("clave1", "clave1");
        app.Choose("150000");
        app.PumpUntil(() => app.Find<CollectionView>("NotesListView").SelectedItem is FileDisplayItem { FileName: "Secreto" });
        // The chosen iteration count is the fourth ::-separated field of the .fox file.
        Assert.Equal("150000", File.ReadAllText(Path.Combine(folder, "Secreto.fox")).Split("::")[3]);
        Assert.Equal("🔐 Secreto", app.Find<Label>("CurrentNoteTitle").Text);
        Assert.True(app.Find<Button>("ChangePasswordButton").IsVisible);
        Assert.Contains("\"Secreto.fox\"", File.ReadAllText(Path.Combine(folder, ".foxnotes", "manifest.json")));
        // New notes join the sorted list, and the encrypted one carries 🔐.
        Assert.Equal(new[] { "📝 Diario", "📝 Existente", "🔐 Secreto" }, app.ListedNotes);

        app.Click("BtnNewNote");
        app.Choose(lang.RegularNoteType);
        // A name that differs from Existente only in case is refused, with an alert quoting it.
        app.Prompt("existente");
        app.PumpUntil(() => AppHarness.Alerts.Any(alert => alert.Contains("'existente'")));
        app.Click("BtnNewNote");
        app.Choose(lang.RegularNoteType);
        app.Prompt("   ");
        // A blank name is dropped without an alert; half a second of pumping shows that nothing
        // new appears.
        app.Pump(0.5);
        Assert.Equal(3, app.ListedNotes.Count);
        // GetFiles counts only files: Existente.txt, Diario.txt and Secreto.fox, not the .foxnotes
        // folder.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void OpensPlainAndEncryptedNotesInTheReader()
    {
        var folder = NewFolder("Plano");
        File.AppendAllText(Path.Combine(folder, "Plano.txt"), "[[Archivo:foto.png]]\n");
        File.WriteAllBytes(Path.Combine(folder, "foto.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        WriteEncrypted(folder, "Cifrada", "correcta");
        Preferences.Default.Set("LastFolderPath", folder);
        using var app = AppHarness.Start();
        var lang = LocalizationManager.Current;
        app.PumpUntil(() => app.ListedNotes.Count == 2);

        app.Pick("Plano");
        WaitForReader(app, "Texto de Plano.");
        Assert.Equal("Plano", app.Find<Label>("CurrentNoteTitle").Text);
        Assert.False(app.Find<Button>("ChangePasswordButton").IsVisible);
        var image = System.Text.RegularExpressions.Regex.Match(app.ReaderHtml, "<img src=\"(file:///[^\"]+)\"").Groups[1].Value;
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(new Uri(image).LocalPath));

        app.Pick("Cifrada");
        app.Password("mala");
        // A wrong password gives an alert of MsgError and InvalidPassword joined by a colon, and
        // the reader keeps showing Plano.
        app.PumpUntil(() => AppHarness.Alerts.Contains($"{lang.MsgError}: {lang.InvalidPassword}"));
        WaitForReader(app, "Texto de Plano.");

        app.Pick("Plano");
        app.Pick("Cifrada");
        app.Password("correcta");
        WaitForReader(app, "Texto secreto de Cifrada.");
        Assert.Equal("🔐 Cifrada", app.Find<Label>("CurrentNoteTitle").Text);
        Assert.True(app.Find<Button>("ChangePasswordButton").IsVisible);
    }

    [Fact]
    public void RenamesDeletesAndClosesTheOpenNote()
    {
        var folder = NewFolder("Borrador", "Otra");
        Preferences.Default.Set("LastFolderPath", folder);
        using var app = AppHarness.Start();
        var lang = LocalizationManager.Current;
        app.PumpUntil(() => app.ListedNotes.Count == 2);

        app.Pick("Borrador");
        WaitForReader(app, "Texto de Borrador.");
        app.Click("RenameButton");
        app.PumpUntil(() => app.Shown("PromptModal"));
        // The rename prompt opens prefilled with the current name.
        Assert.Equal("Borrador", app.Find<Entry>("PromptEntry").Text);
        // otra clashes with Otra regardless of case, so it is refused with an alert.
        app.Prompt("otra");
        app.PumpUntil(() => AppHarness.Alerts.Any(alert => alert.Contains("'otra'")));
        app.Click("RenameButton");
        app.Prompt("Final");
        app.PumpUntil(() => app.Find<Label>("CurrentNoteTitle").Text == "Final");
        Assert.True(File.Exists(Path.Combine(folder, "Final.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "Borrador.txt")));
        Assert.Equal(new[] { "📝 Final", "📝 Otra" }, app.ListedNotes);

        app.Click("DeleteButton");
        // Declining the confirmation leaves the file in place.
        app.Choose(lang.No);
        app.Pump(0.3);
        Assert.True(File.Exists(Path.Combine(folder, "Final.txt")));
        app.Click("DeleteButton");
        app.Choose(lang.Yes);
        app.PumpUntil(() => app.ListedNotes.Count == 1);
        Assert.False(File.Exists(Path.Combine(folder, "Final.txt")));
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        // With no note open after the deletion, the reader is back on the folder page and the
        // delete button is hidden.
        Assert.False(app.Find<Button>("DeleteButton").IsVisible);

        app.Pick("Otra");
        WaitForReader(app, "Texto de Otra.");
        app.Click("CloseButton");
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        // Closing shows the folder page, titled with NotebookTitlePrefix and the folder name, and
        // clears the selection.
        Assert.Equal(lang.NotebookTitlePrefix + Path.GetFileName(folder), app.Find<Label>("CurrentNoteTitle").Text);
        Assert.Null(Selected(app));
        Assert.False(app.Find<Button>("CloseButton").IsVisible);
    }

    [Fact]
    public void ChangesThePasswordOfAnEncryptedNote()
    {
        // An empty folder, so the encrypted note is its only note.
        var folder = NewFolder();
        WriteEncrypted(folder, "Caja", "vieja");
        Preferences.Default.Set("LastFolderPath", folder);
        using var app = AppHarness.Start();
        var lang = LocalizationManager.Current;
        app.PumpUntil(() => app.ListedNotes.Count == 1);

        app.Pick("Caja");
        app.Password("vieja");
        WaitForReader(app, "Texto secreto de Caja.");
        var shownBefore = app.ReaderHtml;
        app.Click("ChangePasswordButton");
        app.Password("nueva", "nueva");
        app.Choose("200000");
        // Success shows PasswordChangedTitle and PasswordChangedSuccessfully joined by a colon.
        app.PumpUntil(() => AppHarness.Alerts.Contains($"{lang.PasswordChangedTitle}: {lang.PasswordChangedSuccessfully}"));
        Assert.Equal("200000", File.ReadAllText(Path.Combine(folder, "Caja.fox")).Split("::")[3]);

        // The note opens again with the new password before the flow ends.
        app.PumpUntil(() => !ReferenceEquals(app.ReaderHtml, shownBefore));
        WaitForReader(app, "Texto secreto de Caja.");
        // Closing and reopening shows that the file now opens with the new password.
        app.Click("CloseButton");
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        app.Pick("Caja");
        app.Password("nueva");
        WaitForReader(app, "Texto secreto de Caja.");
    }
}
