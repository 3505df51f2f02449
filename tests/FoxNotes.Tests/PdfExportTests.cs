/*
 * Exports a note to PDF and reads the file back with PdfPig. A single note exercises bold,
 * italics, headings, a list, a table, a code block and an image. The theory runs once with a plain
 * note and image and once with both encrypted. It checks the extracted text, that exactly one
 * image is embedded, the document title, and which font face each kind of text uses. A second test
 * checks that invalid input throws and writes no file.
 */
using System.Text;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using UglyToad.PdfPig;

namespace FoxNotes.Tests;

public class PdfExportTests
{
    // A valid 2x2 red PNG (the PDF renderer decodes it, so its checksums must hold).
    private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D4948445200000002000000020802000000FDD49A730000001049444154789C63F8CFC000440C100A001FEE03FD8B5F14D40000000049454E44AE426082");

    /// <summary>
    /// The raw string strips the common indentation, so each line starts with its wiki markup at
    /// column 0.
    /// </summary>
    private const string Note = """
        == Receta ==
        Una '''tarta''' de ''manzana'' rápida.
        === Ingredientes ===
        * harina
        * azúcar
        {|
        ! Paso !! Minutos
        |-
        | hornear || 40
        |}
        ```csharp
        var horno = 180;
        ```
        [[Archivo:foto.png|center|50%]]
        """;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task NoteIsExportedToPdfWithItsTextFontsAndImage(bool encrypted)
    {
        var folder = TestEnvironment.NewTempFolder("pdf");
        var orchestrator = new FoxFileOrchestratorService(new CryptoService());
        orchestrator.SetFolderPath(folder);
        // Without encryption the password is null, and the same null is passed to every call
        // below.
        byte[]? password = encrypted ? Encoding.UTF8.GetBytes("zorro") : null;
        await orchestrator.SaveImageAsync("foto.png", Png, encrypted, password);
        await orchestrator.SaveNoteAsync("Receta", new FoxNotePackage { Content = Note, IsEncrypted = encrypted }, password);

        var output = Path.Combine(folder, "export", "Receta");
        // ExportToPdfAsync receives the orchestrator's current folder, and the output path without
        // extension; the tests open it with ".pdf" added.
        await new LinuxPdfService(orchestrator).ExportToPdfAsync("Receta", orchestrator.GetCurrentFolderPath(), output, password);

        using var pdf = PdfDocument.Open(output + ".pdf");
        var page = pdf.GetPage(1);
        // Letters are joined with spaces removed, so adjacent cells read as "PasoMinutos" and the
        // bullet comes out as "•harina".
        var text = string.Concat(page.Letters.Select(letter => letter.Value)).Replace(" ", "");
        foreach (var word in new[] { "Receta", "Una", "tarta", "manzana", "rápida.", "Ingredientes", "•harina", "azúcar", "PasoMinutos", "hornear40", "varhorno=180;" })
            Assert.Contains(word, text);
        // The image must be embedded as a picture, not replaced by text containing the word
        // "Imagen".
        Assert.DoesNotContain("Imagen", text);
        Assert.Single(page.GetImages());
        Assert.Equal("Receta", pdf.Information.Title);

        // Embedded font names carry a subset prefix ending in '+', so only the ending is compared.
        string FontOf(string word) => page.GetWords().First(w => w.Text.StartsWith(word)).Letters[0].FontName!;
        Assert.EndsWith("+Open Sans", FontOf("manzana"));
        // Bold text is expected in the Semi face, italics in the regular face and code in the
        // monospace face.
        Assert.EndsWith("+Open Sans Semi", FontOf("tarta"));
        Assert.EndsWith("+Space Mono Regular", FontOf("horno"));
    }

    [Fact]
    public async Task ExportRefusesAnEmptyNoteNameAndAMissingFolder()
    {
        var folder = TestEnvironment.NewTempFolder("pdf");
        var orchestrator = new FoxFileOrchestratorService(new CryptoService());
        orchestrator.SetFolderPath(folder);
        var service = new LinuxPdfService(orchestrator);
        var output = Path.Combine(folder, "out.pdf");

        // A blank note name throws ArgumentException, and a folder that does not exist throws
        // DirectoryNotFoundException; neither creates the output file.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ExportToPdfAsync(" ", folder, output));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => service.ExportToPdfAsync("Receta", Path.Combine(folder, "borrada"), output));
        Assert.False(File.Exists(output));
    }
}
