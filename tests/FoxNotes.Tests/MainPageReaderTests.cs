/*
 * UI tests that drive the running app through AppHarness against a temporary notes folder. They
 * check how the reader follows links, exports a note to PDF, searches inside it, toggles the
 * sidebar and opens the vault map. Each test first points the stored LastFolderPath preference at
 * its folder and starts the app through StartIn. Open then selects a note and waits until its text
 * is in the reader. Dialog replies are queued with Answer before the action that raises the
 * dialog. Progress is awaited by pumping the UI loop until a condition holds, never by fixed
 * sleeps alone.
 */
using FoxNotes.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FoxNotes.Tests;

// Links in the reader, PDF export, find in the note, the sidebar, the vault map.
public class MainPageReaderTests
{
    private static AppHarness StartIn(string folder)
    {
        // The preference must be set before Start, because the app reads it at launch to decide
        // which folder to open.
        Preferences.Default.Set("LastFolderPath", folder);
        var app = AppHarness.Start();
        // The home page shows the folder name, so this wait ends only once that folder has been
        // loaded.
        app.PumpUntil(() => app.ReaderHtml.Contains(Path.GetFileName(folder)));
        return app;
    }

    private static void Open(AppHarness app, string note, string text)
    {
        app.Pick(note);
        // Waits until the given text is in the reader, so callers can follow links from a fully
        // rendered note.
        MainPageNotesTests.WaitForReader(app, text);
    }

    [Fact]
    public void FollowsWikiLinksSectionsMissingNotesAndExternalLinks()
    {
        var folder = TestEnvironment.NewTempFolder("Enlaces");
        // Inicio holds one link of each kind: a plain note, a section of another note, a section
        // of the same note (@self) and a note that does not exist.
        File.WriteAllText(Path.Combine(folder, "Inicio.txt"),
            "== Inicio ==\n\n[[Otra]] [[Otra#Parte dos]] [[@self:Abajo]] [[Falta]]\n\n== Abajo ==\nfin de inicio\n");
        File.WriteAllText(Path.Combine(folder, "Otra.txt"), "== Otra ==\n\n[[Nota: dos]]\n== Parte dos ==\ntexto de otra\n");
        // The file name uses '_' where the link text has ':', so the link in Otra must resolve to
        // this existing file.
        File.WriteAllText(Path.Combine(folder, "Nota_ dos.txt"), "texto guardado como Nota_ dos");
        using var app = StartIn(folder);
        var lang = LocalizationManager.Current;

        Open(app, "Inicio", "fin de inicio");
        app.FollowLink("wiki:///Otra");
        MainPageNotesTests.WaitForReader(app, "texto de otra");
        Assert.Equal("Otra", app.Find<Label>("CurrentNoteTitle").Text);

        // A name the orchestrator stores with '_' for ':' is found, not created again over the existing file.
        app.FollowLink("wiki:///Nota%3A%20dos");
        MainPageNotesTests.WaitForReader(app, "texto guardado como Nota_ dos");
        // The file content is unchanged, so following the link did not overwrite it with a fresh
        // note.
        Assert.Equal("texto guardado como Nota_ dos", File.ReadAllText(Path.Combine(folder, "Nota_ dos.txt")));

        Open(app, "Inicio", "fin de inicio");
        // %23 is the encoded '#'. The part after it names a section, and the note before it is
        // opened first.
        app.FollowLink("wiki:///Otra%23Parte%20dos");
        MainPageNotesTests.WaitForReader(app, "texto de otra");
        // The section title "Parte dos" becomes the element id Parte_dos, with the space turned
        // into '_', and the reader scrolls to it by script.
        app.PumpUntil(() => app.Reader.Scripts.Any(script => script.Contains("getElementById('Parte_dos')")));

        Open(app, "Inicio", "fin de inicio");
        // A @self link scrolls within the open note: the script targets Abajo and the title label
        // below still reads Inicio.
        app.FollowLink("wiki:///%40self%3AAbajo");
        app.PumpUntil(() => app.Reader.Scripts.Any(script => script.Contains("getElementById('Abajo')") && script.Contains("scrollIntoView")));
        Assert.Equal("Inicio", app.Find<Label>("CurrentNoteTitle").Text);

        // The No reply is queued before the link, because following a missing note raises a
        // create-or-not dialog.
        app.Answer(lang.No);
        app.FollowLink("wiki:///Falta");
        app.PumpUntil(() => AppHarness.Alerts.Contains($"{lang.MsgNoteNotFoundTitle}: {string.Format(lang.MsgNoteNotFoundBody, "Falta")}"));
        // The short extra pump gives a declined creation time to show up as a file before the
        // absence is checked.
        app.Pump(0.3);
        Assert.False(File.Exists(Path.Combine(folder, "Falta.txt")));
        app.Answer(lang.Yes);
        app.FollowLink("wiki:///Falta");
        MainPageNotesTests.WaitForReader(app, "id=\"Falta\"");
        // A note created from a link gets only a level-2 heading with its name followed by a blank
        // line, and it appears in the list with the note icon.
        Assert.Equal("== Falta ==\n\n", File.ReadAllText(Path.Combine(folder, "Falta.txt")));
        Assert.Contains("📝 Falta", app.ListedNotes);

        app.Click("CloseButton");
        // Closing the note returns to the home page, whose markup contains the container class;
        // external links are then tried from there.
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is captured because the harness reports URL launches as "[LAUNCHER] open"
        // lines. It is restored in finally so a failed wait does not leave later tests writing
        // into this StringWriter.
        Console.SetOut(output);
        try
        {
            app.FollowLink(lang.HomePrivacyPolicyUrl);
            app.PumpUntil(() => output.ToString().Contains("[LAUNCHER] open " + lang.HomePrivacyPolicyUrl));
        }
        finally
        {
            Console.SetOut(console);
        }
        // An external link is handed to the launcher and the reader stays on the home page.
        Assert.Contains("class='container'", app.ReaderHtml);
    }

    [Fact]
    public void ExportsToPdfFindsInTheNoteAndTogglesTheSidebar()
    {
        var folder = TestEnvironment.NewTempFolder("Lectura");
        File.WriteAllText(Path.Combine(folder, "Nota.txt"), "== Nota ==\n\nUna palabra rara.\n");
        using var app = StartIn(folder);
        var lang = LocalizationManager.Current;
        Open(app, "Nota", "Una palabra rara.");

        // The path is given without an extension; the export adds ".pdf", which is the file opened
        // below.
        var output = Path.Combine(TestEnvironment.NewTempFolder("pdf"), "Exportada");
        // The queued answer fills the save-location request raised by the export button.
        app.Answer(output);
        app.Click("PdfExportButton");
        // The export can be slow, so the wait is extended to 30 seconds and ends when a success
        // alert appears.
        app.PumpUntil(() => AppHarness.Alerts.Any(alert => alert.StartsWith(lang.MsgPdfSuccessTitle + ":")), 30);
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(output + ".pdf"))
            Assert.Contains("palabra", pdf.GetPage(1).Text);

        Assert.False(app.Find<Entry>("NoteSearchBar").IsVisible);
        app.Click("SearchToggleButton");
        Assert.True(app.Shown("NoteSearchBar"));
        app.Type("NoteSearchBar", "palabra");
        // Typing runs the search script with advance false, which highlights matches without
        // moving. Pressing Enter (Completed) below runs it again with advance true.
        app.PumpUntil(() => app.Reader.Scripts.Any(script => script.Contains("const q = \"palabra\"") && script.Contains("const advance = false")));
        app.Find<Entry>("NoteSearchBar").SendCompleted();
        app.PumpUntil(() => app.Reader.Scripts.Any(script => script.Contains("const q = \"palabra\"") && script.Contains("const advance = true")));
        app.Click("SearchToggleButton");
        Assert.False(app.Find<Entry>("NoteSearchBar").IsVisible);
        // The reader has exactly one key controller; Single fails if there are none or several.
        var keys = app.Reader.Controllers.OfType<Gtk.EventControllerKey>().Single();
        // A key press with Control held must be handled (return true) and must reopen the search
        // bar hidden by the toggle just above.
        Assert.True(keys.EmitKeyPressed(0x66, Gdk.ModifierType.ControlMask));
        Assert.True(app.Shown("NoteSearchBar"));

        app.Click("BtnToggleSidebar");
        Assert.False(app.Shown("Sidebar"));
        // Hiding the sidebar collapses the first column of the shell grid to 0, and showing it
        // again restores the width to 280.
        Assert.Equal(0, app.Find<Grid>("MainShellGrid").ColumnDefinitions[0].Width.Value);
        app.Click("BtnToggleSidebar");
        Assert.True(app.Shown("Sidebar"));
        Assert.Equal(280, app.Find<Grid>("MainShellGrid").ColumnDefinitions[0].Width.Value);
    }

    [Fact]
    public void OpensTheVaultMapAndANoteOrAnImageFromIt()
    {
        // Bytes written as foto.png so the map has an image node and the preview can send its data
        // URL.
        var png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D4944415478DA63F8CFC0F01F0005000201A2DD5C6A0000000049454E44AE426082");
        var folder = TestEnvironment.NewTempFolder("Mapa");
        File.WriteAllText(Path.Combine(folder, "Inicio.txt"), "== Inicio ==\nVer [[Ideas]].\n[[Archivo:foto.png]]\n");
        File.WriteAllText(Path.Combine(folder, "Ideas.txt"), "== Ideas ==\ntexto de ideas\n");
        File.WriteAllBytes(Path.Combine(folder, "foto.png"), png);
        using var app = StartIn(folder);
        var lang = LocalizationManager.Current;

        // This internal link opens the map; the map page is ready once its script defines the
        // image-preview function.
        app.FollowLink("foxnotes://open-graph-map");
        app.PumpUntil(() => app.ReaderHtml.Contains("window.foxNotesShowImagePreview"), 30);
        // The map page embeds node data as JSON. A note carries the open-note action and the image
        // below carries preview-image.
        Assert.Contains("\"fileName\":\"Ideas.txt\",\"displayName\":\"Ideas\",\"kind\":\"Note\",\"actionKind\":\"open-note\"", app.ReaderHtml);
        Assert.Contains("\"fileName\":\"foto.png\",\"displayName\":\"foto.png\",\"kind\":\"Image\",\"actionKind\":\"preview-image\"", app.ReaderHtml);
        // Loading the map's own foxnotes URI directly stands in for a click on an image node. The
        // reply must be exactly one call that passes the file as a base64 PNG data URL along with
        // its name.
        app.Reader.LoadUri("foxnotes://graph-preview-image?file=foto.png");
        app.PumpUntil(() => app.Reader.Scripts.Any(script =>
            script == $"window.foxNotesShowImagePreview(\"data:image/png;base64,{Convert.ToBase64String(png)}\", \"foto.png\");"));

        app.Reader.LoadUri("foxnotes://graph-open-note?file=Ideas.txt");
        MainPageNotesTests.WaitForReader(app, "texto de ideas");
        Assert.Equal("Ideas", app.Find<Label>("CurrentNoteTitle").Text);

        app.Click("CloseButton");
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        app.FollowLink("foxnotes://open-graph-map");
        app.PumpUntil(() => app.ReaderHtml.Contains("window.foxNotesShowImagePreview"), 30);
        app.FollowLink("foxnotes://home");
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
    }
}
