/*
 * Tests the note services directly, with no UI. The first test follows one encrypted note through
 * its life: its image is saved encrypted, bundled into the note's container, read back, and kept
 * after the password cache is cleared and the note password is changed. The second test feeds one
 * note text to both the wiki parser and the preview service. It checks headings, links,
 * formatting, images, tables with cells spread over lines, and code blocks.
 */
using System.Text;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;

namespace FoxNotes.Tests;

public class NoteServicesTests
{
    /// <summary>
    /// Image bytes shared by the tests in this class.
    /// </summary>
    private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D4944415478DA63F8CFC0F01F0005000201A2DD5C6A0000000049454E44AE426082");

    private static FoxFileOrchestratorService NewOrchestrator(out string folder)
    {
        folder = TestEnvironment.NewTempFolder("vault");
        var orchestrator = new FoxFileOrchestratorService(new CryptoService());
        // Every orchestrator call below resolves names against this folder, so it has to be set
        // first.
        orchestrator.SetFolderPath(folder);
        return orchestrator;
    }

    /// <summary>
    /// Passwords are passed as UTF-8 bytes.
    /// </summary>
    private static byte[] Pw(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task EncryptedNoteWithImagesKeepsThemAcrossCacheClearsAndPasswordChange()
    {
        var orchestrator = NewOrchestrator(out var folder);
        await orchestrator.SaveImageAsync("foto.png", Png, isEncrypted: true, Pw("viejo"));
        // An encrypted image is stored as text starting with its marker instead of raw image
        // bytes.
        Assert.StartsWith("FoxNotesCYPIMG::", File.ReadAllText(Path.Combine(folder, "foto.png")));
        // An image that cannot be encrypted (empty) leaves the stored one as it was.
        var stored = File.ReadAllBytes(Path.Combine(folder, "foto.png"));
        // Saving an empty image under encryption throws ArgumentException and leaves the earlier
        // file bytes untouched.
        await Assert.ThrowsAsync<ArgumentException>(() => orchestrator.SaveImageAsync("foto.png", Array.Empty<byte>(), isEncrypted: true, Pw("viejo")));
        Assert.Equal(stored, File.ReadAllBytes(Path.Combine(folder, "foto.png")));

        // File: and an alignment are image references too, so the image goes into the container.
        var content = "Mira\n[[File:foto.png|left]]";
        await orchestrator.SaveNoteAsync("Album", new FoxNotePackage { Content = content, IsEncrypted = true }, Pw("viejo"));
        // The encrypted note is saved as .fox, starting with the container header, and the plain
        // text "Mira" does not appear in the file.
        Assert.StartsWith("FoxNotesCON\n", File.ReadAllText(Path.Combine(folder, "Album.fox")));
        Assert.DoesNotContain("Mira", File.ReadAllText(Path.Combine(folder, "Album.fox")));

        var package = await orchestrator.ReadNoteAsync("Album", Pw("viejo"));
        Assert.Equal(Png, package.Images["foto.png"]);
        orchestrator.ClearPasswordCache();
        // The package already read still holds the decoded image after the cache is cleared.
        Assert.Equal(Png, package.Images["foto.png"]);

        // The new password is used with 120_000 iterations, which the active context must then
        // report.
        await orchestrator.ChangeNotePasswordAsync("Album", Pw("viejo"), Pw("nuevo"), 120_000);

        // Once re-keyed, the old password no longer opens the note.
        await Assert.ThrowsAsync<System.Security.Cryptography.CryptographicException>(() => orchestrator.ReadNoteAsync("Album", Pw("viejo")));
        var reopened = await orchestrator.ReadNoteAsync("Album", Pw("nuevo"));
        Assert.Equal(content, reopened.Content);
        Assert.Equal(Png, reopened.Images["foto.png"]);
        Assert.Equal(120_000, orchestrator.GetActiveContext()!.Iterations);
        // The image itself was re-keyed as well: it decrypts with the new password to the original
        // bytes.
        var stream = await orchestrator.GetDecryptedImageStreamAsync("foto.png", Pw("nuevo"));
        Assert.Equal(Png, stream!.ToArray());
    }

    [Fact]
    public void ReaderRendersHeadingsLinksImagesTablesAndCode()
    {
        var parser = new WikiParserService();
        var note = string.Join('\n',
            "== Título uno ==",
            "Ver [[Otra nota]] y [[Otra nota|la otra]]; '''negrita''' e ''cursiva''.",
            "[[graph-style|color: red]]",
            "[[Archivo:foto.png|center|50%]]",
            "{|",
            "! Col A !! Col B",
            "|-",
            "| uno || dos",
            "|}",
            // A row may put each cell on its own line; a line that starts no cell continues the last one.
            "{|",
            "! Nombre !! Edad !! Ciudad",
            "|-",
            "| Ana",
            "| 30",
            "| Lima",
            "|-",
            "| Eva",
            "* primera",
            "== aparte ==",
            "",
            "| Quito",
            "|}",
            "```csharp",
            "var x = 1 < 2;",
            "```");

        // The dictionary maps the image name to a ready data URL, and the parser puts that URL
        // into the img src.
        var html = parser.ProcessWikiSyntax(note, "Nota", "/tmp/boveda", new Dictionary<string, string> { ["foto.png"] = "data:image/png;base64,AAAA" });

        // Heading ids replace spaces with '_', and "Otra nota" is percent-encoded in the wiki
        // link.
        Assert.Contains("<h2 id=\"Título_uno\"", html);
        Assert.Contains("href=\"wiki:///Otra%20nota\"", html);
        Assert.Contains(">la otra</a>", html);
        Assert.Contains("<b>negrita</b>", html);
        Assert.Contains("src=\"data:image/png;base64,AAAA\"", html);
        Assert.Contains("<th", html);
        Assert.Contains(">dos<", html);
        Assert.Contains("var x = 1 &lt; 2;", html);
        // The graph-style directive only styles the map, so neither renderer shows it.
        Assert.DoesNotContain("graph-style", html);

        var preview = new PreviewHTMLService().GeneratePreviewHtml(note, "Nota", "/tmp/boveda");
        Assert.Contains("Título uno</h2>", preview);
        Assert.Contains("wiki:///Otra%20nota", preview);
        Assert.DoesNotContain("graph-style", preview);

        // Both renderers: the first table's two cells, then two rows of three, the second padded once.
        foreach (var rendered in new[] { html, preview })
        {
            // In the second table the Eva row has only Eva and Quito, one cell short of three,
            // which gives 2 + 3 + 3 = 8 td elements.
            Assert.Equal(2 + 6, System.Text.RegularExpressions.Regex.Matches(rendered, "<td").Count);
            // The lines after "| Eva" are joined to that cell with spaces and the blank line adds
            // nothing, so neither a list item nor a heading is produced.
            Assert.Contains(">Eva * primera == aparte ==<", rendered);
            Assert.DoesNotContain("<li", rendered);
        }
    }
}
