/*
 * Converts one stored note into an A4 PDF with MigraDoc and PDFsharp. ExportToPdfAsync checks the
 * paths, reads the note package through the file orchestrator and passes its text to
 * BuildDocumentAsync. That method walks the lines and hands each block to a helper that appends
 * paragraphs, code boxes, tables or images to a single section. Images become files in a
 * per-export temp directory, with GIFs reduced to a PNG first frame. Rendering runs behind a
 * process-wide gate once the global font resolver and image source are installed, and once the
 * temp directory exists it is deleted and the password cache cleared on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FoxNotes.Services.Graph;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Color = MigraDocCore.DocumentObjectModel.Color;
using Colors = MigraDocCore.DocumentObjectModel.Colors;
using VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment;
using Image = SixLabors.ImageSharp.Image;
using ImageSource = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;
using Style = MigraDocCore.DocumentObjectModel.Style;

namespace FoxNotes.Services;

/// <summary>
/// Linux PDF export backend based on MigraDoc + PDFsharp.
/// MigraDoc controls real text layout, keeping titles/body/emoji/images aligned and continuous.
/// The export pipeline remains streaming/local-first: package images are written into a private temp directory only
/// while MigraDoc/PDFsharp needs filesystem paths; sensitive temp plaintext is zeroed/deleted afterwards.
/// </summary>
public sealed partial class LinuxPdfService : ILinuxPdfService
{
    // Bundled offline fonts. Do not replace these with system-font resolution: FoxNotes PDF export must stay portable
    // and must not depend on fontconfig, Flatpak runtime fonts, or host-installed typefaces.
    private const string BodyFontFamily = "FoxNotes Open Sans";
    private const string MonoFontFamily = "FoxNotes Space Mono";
    private const string EmojiFontFamily = "FoxNotes Noto Emoji";

    // A4 page profile used by MigraDoc's internal PDF canvas. Images are sized in millimetres because MigraDoc's
    // public API expects metric units for page layout, while our WikiText parser works in pixels/percent values.
    private const double PageWidthMm = 210d;
    private const double PageHeightMm = 297d;
    private const double PageMarginMm = 8d;
    private const double BodyWidthMm = 194d;
    private const double MaxImageHeightMm = 238.85;
    private const double DefaultBlockImageWidthMm = 158.75;

    /// <summary>
    /// Process-wide gate with one slot, so at most one export at a time runs RenderDocument and
    /// Save; the global font setup is re-checked inside it.
    /// </summary>
    private static readonly SemaphoreSlim PdfRenderGate = new(1, 1);
    private static readonly object FontConfigurationLock = new();
    /// <summary>
    /// Set under FontConfigurationLock only after the resolver and image source are installed;
    /// later calls to EnsurePdfSharpFontConfiguration then return at once.
    /// </summary>
    private static bool _fontConfigurationDone;
    private readonly IFoxFileOrchestratorService _fileOrchestrator;

    /// <summary>
    /// Installs the global font and image configuration at construction, so a conflicting resolver
    /// surfaces here as an InvalidOperationException rather than during the first export.
    /// </summary>
    public LinuxPdfService(IFoxFileOrchestratorService fileOrchestrator)
    {
        _fileOrchestrator = fileOrchestrator ?? throw new ArgumentNullException(nameof(fileOrchestrator));
        EnsurePdfSharpFontConfiguration();
    }

    /// <summary>
    /// Order matters here: the note is read and the whole MigraDoc document built, including its
    /// temp image files, before the render gate is taken. The packaged image bytes are zeroed right
    /// after building, and rendering then runs off the calling thread. passwordBytes is passed on
    /// to the orchestrator and to encrypted image lookups; this method clears only the
    /// orchestrator's password cache, not the array itself.
    /// </summary>
    public async Task ExportToPdfAsync(string noteName, string basePath, string outputPath, byte[]? passwordBytes = null)
    {
        if (string.IsNullOrWhiteSpace(noteName))
            throw new ArgumentException("La nota no puede estar vacía.", nameof(noteName));

        if (string.IsNullOrWhiteSpace(basePath) || !Directory.Exists(basePath))
            throw new DirectoryNotFoundException("La bóveda de FoxNotes ya no está disponible.");

        if (string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("La ruta PDF no puede estar vacía.", nameof(outputPath));

        // The path is made absolute before the extension check, and .pdf is appended when missing:
        // "report" becomes an absolute path ending in "report.pdf", while "report.PDF" is kept as
        // is.
        outputPath = Path.GetFullPath(outputPath);
        if (!outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            outputPath += ".pdf";

        var outputDirectory = Path.GetDirectoryName(outputPath);
        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new InvalidOperationException("No se pudo determinar la carpeta de destino del PDF.");

        // The destination folder is created if absent; this happens before the temp directory
        // exists, so a failure here leaves nothing to clean up.
        Directory.CreateDirectory(outputDirectory);

        // Private per-export directory for image files that MigraDoc must read by path; the outer
        // finally deletes it whatever happens later.
        string pdfImageTempDirectory = CreateSecureFoxTempDirectory("pdf-images");
        FoxNotePackage? package = null;

        try
        {
            Console.WriteLine($"[PDF LINUX] backend=MigraDoc/PDFsharp note={noteName}");
            long memoryBefore = GC.GetTotalMemory(false);

            // A progress sink that discards every report, passed because ReadNoteAsync takes one.
            var progress = new Progress<string>(_ => { });
            package = await _fileOrchestrator.ReadNoteAsync(noteName, passwordBytes, progress);

            // Empty content aborts the export before any document or output file is touched.
            if (string.IsNullOrEmpty(package.Content))
                throw new InvalidDataException("La nota no contiene datos exportables.");

            Console.WriteLine($"[PDF LINUX] source chars={package.Content.Length} " +
                              $"package-images={package.Images.Count} " +
                              $"managed-mb={memoryBefore / 1024d / 1024d:0.0}");

            // Building resolves every image, so after this call each image the PDF needs already
            // sits as a file in pdfImageTempDirectory.
            Document document = await BuildDocumentAsync(package, basePath, noteName, passwordBytes, pdfImageTempDirectory);

            // The image bytes are no longer needed after the MigraDoc document has been built. The temp image files
            // still must exist while PdfDocumentRenderer executes, but the source byte arrays can be cleared now.
            ZeroAndClearPackagedImages(package.Images);

            // The wait is outside the try, so the Release in the finally below only runs for a
            // gate that was actually acquired.
            await PdfRenderGate.WaitAsync();
            try
            {
                // Re-run under the gate; after the first success it returns immediately because of
                // the _fontConfigurationDone flag.
                EnsurePdfSharpFontConfiguration();

                // An existing file at the target is removed first, so the later IsCompletePdf
                // check reads only what this render wrote.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                // unicode: true selects Unicode text encoding in the output, which the accented
                // text and emoji of notes are written with.
                var renderer = new PdfDocumentRenderer(unicode: true)
                {
                    Document = document,
                    WorkingDirectory = basePath
                };

                int renderedPages = 0;
                // RenderDocument and Save are synchronous calls, so they run on the thread pool;
                // PageCount is read between render and save for the log line.
                await Task.Run(() =>
                {
                    renderer.RenderDocument();
                    renderedPages = renderer.PageCount;
                    renderer.Save(outputPath);
                });

                Console.WriteLine($"[PDF LINUX] rendered pages={renderedPages} " +
                                  $"managed-mb={GC.GetTotalMemory(false) / 1024d / 1024d:0.0}");
            }
            finally
            {
                PdfRenderGate.Release();
            }

            // A file lacking the PDF header or end marker turns into an InvalidDataException; the
            // file itself is not deleted here.
            if (!IsCompletePdf(outputPath))
                throw new InvalidDataException("PDFsharp terminó sin producir un archivo PDF válido.");

            var info = new FileInfo(outputPath);
            Console.WriteLine($"[PDF LINUX] done backend=MigraDoc bytes={info.Length}");
        }
        finally
        {
            // Covers failures before the zeroing that follows BuildDocumentAsync; on the success
            // path the dictionary is already empty, so this second call does nothing.
            if (package != null)
                ZeroAndClearPackagedImages(package.Images);

            // Temp cleanup only logs its failures, so it cannot replace an exception thrown above.
            TryDeleteDirectory(pdfImageTempDirectory);
            // Runs on success and failure alike, after the temp files are gone.
            _fileOrchestrator.ClearPasswordCache();
        }
    }

    /// <summary>
    /// Converts the note's wiki-style text into one A4 section. Lines are read one at a time with
    /// two modes: inside a ``` fence every raw line is kept verbatim until a closing fence, and
    /// inside a {| ... |} table lines are gathered into row strings and emitted as one table at |}.
    /// Outside both modes the first matching rule wins, in this order: graph directive (dropped),
    /// blank line, block image, heading, list item, horizontal rule, body paragraph.
    /// </summary>
    private async Task<Document> BuildDocumentAsync(FoxNotePackage package, string basePath, string noteName, byte[]? passwordBytes, string imageTempDirectory)
    {
        // The vault can carry legacy wiki-style graph directives in note files. They are not visible UI and must not
        // leak into exported documents.
        string source = FoxGraphDirectiveStripper.StripGraphStyleDirectives(package.Content);
        // Title metadata drops only a .txt or .fox extension, while the visible title added below
        // keeps the note name exactly as given.
        var document = new Document();
        document.Info.Title = StripNoteExtension(noteName);
        document.Info.Subject = "FoxNotes PDF export";
        document.Info.Author = "FoxNotes";

        ConfigureDocumentStyles(document);

        Section section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Portrait;
        section.PageSetup.TopMargin = Unit.FromMillimeter(PageMarginMm);
        section.PageSetup.BottomMargin = Unit.FromMillimeter(PageMarginMm);
        section.PageSetup.LeftMargin = Unit.FromMillimeter(PageMarginMm);
        section.PageSetup.RightMargin = Unit.FromMillimeter(PageMarginMm);

        AddDocumentTitle(section, noteName);

        // Splitting on all three newline styles keeps \r\n files from leaving a stray \r at line
        // ends; empty entries are kept because they become spacer paragraphs.
        string[] lines = source.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        bool inCodeBlock = false;
        string codeLanguage = string.Empty;
        var codeLines = new List<string>();
        bool inTable = false;
        var tableRows = new List<string>();

        foreach (string rawLine in lines)
        {
            string trimmed = rawLine.Trim();

            // The fence check comes before every other rule, so table markers, headings and graph
            // directives inside a code block are printed as code.
            if (inCodeBlock)
            {
                if (IsCodeFenceClose(trimmed))
                {
                    AddCodeBlock(section, codeLines, codeLanguage);
                    codeLines.Clear();
                    codeLanguage = string.Empty;
                    inCodeBlock = false;
                    continue;
                }

                codeLines.Add(rawLine);
                continue;
            }

            // An opening fence, ``` with an optional language word, switches to code mode; the
            // fence line itself produces no output.
            if (TryParseCodeFence(trimmed, out string parsedCodeLanguage))
            {
                inCodeBlock = true;
                codeLanguage = parsedCodeLanguage;
                codeLines.Clear();
                continue;
            }

            // Graph directive lines are dropped here as well as being stripped from the whole text
            // above, but only outside code blocks.
            if (FoxGraphDirectiveStripper.IsGraphStyleDirectiveLine(trimmed))
                continue;

            // In table mode every line up to |} goes to AccumulateTableLine, blank ones included,
            // so blank lines inside a table never become spacer paragraphs.
            if (inTable)
            {
                if (trimmed.StartsWith("|}", StringComparison.Ordinal))
                {
                    await AddTableAsync(section, tableRows, basePath, passwordBytes, package.Images, imageTempDirectory);
                    tableRows.Clear();
                    inTable = false;
                    continue;
                }

                AccumulateTableLine(tableRows, trimmed);
                continue;
            }

            // {| must start the trimmed line; anything after it on that line is ignored.
            if (trimmed.StartsWith("{|", StringComparison.Ordinal))
            {
                inTable = true;
                tableRows.Clear();
                continue;
            }

            // An empty or whitespace-only line becomes a small spacer paragraph rather than being
            // skipped.
            if (string.IsNullOrEmpty(trimmed))
            {
                AddBlankParagraph(section);
                continue;
            }

            // Obsidian-like block image syntax used by FoxNotes.
            Match imageMatch = FullImageRegex.Match(trimmed);
            // Only a line that is nothing but one image tag counts as a block image; an image tag
            // mixed with text falls through to inline handling in a body paragraph.
            if (imageMatch.Success)
            {
                await AddBlockImageAsync(section, imageMatch, basePath, passwordBytes, package.Images, imageTempDirectory);
                continue;
            }

            // Headings need at least two leading '='. Example: "=== Setup ===" gives level 3 (14
            // pt) and the text "Setup"; seven or more '=' are capped at level 6, and Trim('=')
            // strips the markers from both ends.
            if (trimmed.StartsWith("==", StringComparison.Ordinal))
            {
                int level = Math.Min(6, trimmed.TakeWhile(c => c == '=').Count());
                string heading = trimmed.Trim('=').Trim();
                await AddHeadingAsync(section, heading, level, basePath, passwordBytes, package.Images, imageTempDirectory);
                continue;
            }

            // The count of leading '*' sets the list depth, capped at 5: "** item" becomes a
            // depth-2 item with the text "item". Any line starting with '*' takes this path once
            // it is not a heading.
            int bullets = trimmed.TakeWhile(c => c == '*').Count();
            if (bullets > 0)
            {
                string item = trimmed.Substring(bullets).Trim();
                await AddListItemAsync(section, item, Math.Min(bullets, 5), basePath, passwordBytes, package.Images, imageTempDirectory);
                continue;
            }

            // Only the exact trimmed text "---" is a rule; "----" becomes a body paragraph.
            if (trimmed == "---")
            {
                AddHorizontalRule(section);
                continue;
            }

            // Body paragraphs use the untrimmed line, so leading spaces reach the inline parser,
            // after literal escaped br tags are turned back into real ones.
            await AddBodyParagraphAsync(section, NormalizeLegacyHtmlLine(rawLine), basePath, passwordBytes, package.Images, imageTempDirectory);
        }

        // Text that ends without a closing fence still emits the collected code; an open table is
        // emitted only if it gathered at least one line.
        if (inCodeBlock)
            AddCodeBlock(section, codeLines, codeLanguage);

        if (inTable && tableRows.Count > 0)
            await AddTableAsync(section, tableRows, basePath, passwordBytes, package.Images, imageTempDirectory);

        return document;
    }

    /// <summary>
    /// Sets the Normal style, which MigraDoc paragraphs inherit unless they override it: 11 pt body
    /// font, black, justified, 1.6 line spacing and 8 pt after. It throws if the style is missing,
    /// as every later paragraph builds on it.
    /// </summary>
    private static void ConfigureDocumentStyles(Document document)
    {
        Style? normal = document.Styles["Normal"];
        if (normal == null)
            throw new InvalidOperationException("MigraDoc no creó el estilo Normal.");

        normal.Font.Name = BodyFontFamily;
        normal.Font.Size = Unit.FromPoint(11d);
        normal.Font.Color = Colors.Black;
        normal.ParagraphFormat.Alignment = ParagraphAlignment.Justify;
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
        normal.ParagraphFormat.LineSpacing = 1.6;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(8d);
        normal.ParagraphFormat.WidowControl = true;
    }

    /// <summary>
    /// Centered 18 pt bold title with a bottom border; KeepWithNext keeps it on the same page as
    /// the first content paragraph.
    /// </summary>
    private static void AddDocumentTitle(Section section, string noteName)
    {
        Paragraph title = section.AddParagraph();
        title.Format.Alignment = ParagraphAlignment.Center;
        title.Format.Font.Name = BodyFontFamily;
        title.Format.Font.Size = Unit.FromPoint(18d);
        title.Format.Font.Bold = true;
        title.Format.SpaceAfter = Unit.FromPoint(12d);
        title.Format.KeepWithNext = true;
        title.Format.Borders.Bottom.Width = Unit.FromPoint(1.25);
        title.Format.Borders.Bottom.Color = Colors.Black;
        title.Format.Borders.DistanceFromBottom = Unit.FromPoint(5d);
        title.AddText(SanitizeText(noteName));
    }

    /// <summary>
    /// Heading size by level: 2 or less gives 16 pt, 3 gives 14, 4 gives 12.5, 5 gives 11.5 and 6
    /// gives 11. Images are disabled, so an image tag inside a heading is printed as its literal
    /// text, and KeepWithNext stops a heading from ending a page alone.
    /// </summary>
    private async Task AddHeadingAsync(Section section, string text, int level, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory)
    {
        Paragraph heading = section.AddParagraph();
        heading.Format.Font.Name = BodyFontFamily;
        heading.Format.Font.Size = Unit.FromPoint(level switch
        {
            <= 2 => 16d,
            3 => 14d,
            4 => 12.5,
            5 => 11.5,
            _ => 11d
        });
        heading.Format.Font.Bold = true;
        heading.Format.Alignment = ParagraphAlignment.Left;
        heading.Format.SpaceBefore = Unit.FromPoint(14d);
        heading.Format.SpaceAfter = Unit.FromPoint(6d);
        heading.Format.KeepWithNext = true;
        heading.Format.Borders.Bottom.Width = Unit.FromPoint(0.5);
        heading.Format.Borders.Bottom.Color = Colors.LightGray;
        heading.Format.Borders.DistanceFromBottom = Unit.FromPoint(3d);
        await AddInlineContentAsync(heading, text, basePath, passwordBytes, packagedImages, imageTempDirectory, allowImages: false);
    }

    private async Task AddBodyParagraphAsync(Section section, string text, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory)
    {
        Paragraph paragraph = section.AddParagraph();
        paragraph.Format.Alignment = ParagraphAlignment.Justify;
        paragraph.Format.SpaceAfter = Unit.FromPoint(8d);
        paragraph.Format.WidowControl = true;
        await AddInlineContentAsync(paragraph, text, basePath, passwordBytes, packagedImages, imageTempDirectory, allowImages: true);
    }

    /// <summary>
    /// Hanging indent: the paragraph is indented 14 pt per depth level and its first line pulled
    /// back 9 pt for the bullet. Example: depth 2 gives a 28 pt left indent with the bullet
    /// starting at 19 pt.
    /// </summary>
    private async Task AddListItemAsync(Section section, string text, int depth, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory)
    {
        Paragraph item = section.AddParagraph();
        item.Format.Alignment = ParagraphAlignment.Justify;
        item.Format.LeftIndent = Unit.FromPoint(14 * depth);
        item.Format.FirstLineIndent = Unit.FromPoint(-9d);
        item.Format.SpaceAfter = Unit.FromPoint(2d);
        item.Format.WidowControl = true;
        // The bullet is bold in the body font, whatever font the item text then uses.
        item.AddFormattedText("• ", TextFormat.Bold).Font.Name = BodyFontFamily;
        await AddInlineContentAsync(item, text, basePath, passwordBytes, packagedImages, imageTempDirectory, allowImages: true);
    }

    private static void AddBlankParagraph(Section section)
    {
        // Preserve intentional spacing from the original text editor.
        Paragraph paragraph = section.AddParagraph();
        paragraph.Format.SpaceAfter = Unit.FromPoint(4d);
        paragraph.AddText(" ");
    }

    private static void AddHorizontalRule(Section section)
    {
        Paragraph rule = section.AddParagraph();
        rule.Format.SpaceBefore = Unit.FromPoint(6d);
        rule.Format.SpaceAfter = Unit.FromPoint(10d);
        rule.Format.Borders.Bottom.Width = Unit.FromPoint(0.75);
        rule.Format.Borders.Bottom.Color = Colors.Black;
        // The visible line is the bottom border of this paragraph, which holds a single space.
        rule.AddText(" ");
    }

    /// <summary>
    /// Writes a code block as one shaded, bordered paragraph with line breaks between source lines,
    /// so the box stays continuous; an optional language label sits in its own smaller box directly
    /// above. Lines pass only through SanitizeText, not DecodeText, so entities and tags inside
    /// code are printed literally.
    /// </summary>
    private static void AddCodeBlock(Section section, IReadOnlyList<string> lines, string language)
    {
        if (!string.IsNullOrWhiteSpace(language))
        {
            Paragraph languageLabel = section.AddParagraph();
            languageLabel.Format.Font.Name = MonoFontFamily;
            languageLabel.Format.Font.Size = Unit.FromPoint(8.5);
            languageLabel.Format.Font.Color = new Color(51, 51, 51);
            languageLabel.Format.Shading.Color = new Color(238, 238, 238);
            languageLabel.Format.Borders.Width = Unit.FromPoint(0.5);
            languageLabel.Format.Borders.Color = Colors.LightGray;
            languageLabel.Format.Borders.Distance = Unit.FromPoint(4d);
            languageLabel.Format.SpaceAfter = Unit.FromPoint(0d);
            // KeepWithNext ties the label to the code box so a page break does not separate them.
            languageLabel.Format.KeepWithNext = true;
            languageLabel.AddText(SanitizeText(language));
        }

        Paragraph code = section.AddParagraph();
        code.Format.Font.Name = MonoFontFamily;
        code.Format.Font.Size = Unit.FromPoint(9d);
        code.Format.Font.Color = new Color(51, 51, 51);
        code.Format.Shading.Color = new Color(244, 244, 244);
        code.Format.Borders.Width = Unit.FromPoint(0.5);
        code.Format.Borders.Color = Colors.LightGray;
        code.Format.Borders.Distance = Unit.FromPoint(7d);
        code.Format.SpaceAfter = Unit.FromPoint(9d);
        code.Format.Alignment = ParagraphAlignment.Left;
        // Widow control is off so a long block may break across pages at any line.
        code.Format.WidowControl = false;

        // A block with no lines still gets a box, holding a single space.
        if (lines.Count == 0)
        {
            code.AddText(" ");
            return;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            code.AddText(SanitizeText(lines[i]));
            if (i + 1 < lines.Count)
                code.AddLineBreak();
        }
    }

    /// <summary>
    /// Renders a whole-line image tag. Alignment defaults to "centro"; the Spanish and English
    /// words for left and right map to those sides and anything else centers. An image that cannot
    /// be resolved becomes a grey placeholder paragraph, while one that resolves but fails to load
    /// becomes placeholder text inside the aligned container.
    /// </summary>
    private async Task AddBlockImageAsync(Section section, Match match, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory)
    {
        string fileName = match.Groups["file"].Value.Trim();
        string alignment = match.Groups["align"].Success ? match.Groups["align"].Value.ToLowerInvariant() : "centro";
        string size = match.Groups["size"].Success ? match.Groups["size"].Value.ToLowerInvariant() : string.Empty;

        string? imagePath = await ResolveImagePathAsync(fileName, basePath, passwordBytes, packagedImages, imageTempDirectory);
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            AddMissingImageParagraph(section, fileName);
            return;
        }

        Paragraph container = section.AddParagraph();
        container.Format.Alignment = alignment switch
        {
            "izquierda" or "left" => ParagraphAlignment.Left,
            "derecha" or "right" => ParagraphAlignment.Right,
            _ => ParagraphAlignment.Center
        };
        container.Format.LineSpacingRule = LineSpacingRule.Single;
        container.Format.SpaceBefore = Unit.FromPoint(1d);
        container.Format.SpaceAfter = Unit.FromPoint(1d);
        // KeepTogether and single line spacing stop the image paragraph from splitting or taking
        // the 1.6 spacing of Normal.
        container.Format.KeepTogether = true;
        container.Format.WidowControl = false;

        // Exceptions from loading or sizing are caught here, so one bad image does not stop the
        // export.
        try
        {
            MigraDocCore.DocumentObjectModel.Shapes.Image image = container.AddImage(ImageSource.FromFile(imagePath));
            image.LockAspectRatio = true;
            ApplyImageSize(image, imagePath, size);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PDF LINUX] image skipped file={fileName}: {ex.GetType().Name}: {ex.Message}");
            AddMissingImageText(container, fileName);
        }
    }

    /// <summary>
    /// Walks the InlineTokenRegex matches from left to right; text between matches goes out as
    /// plain decoded text, and each match is emitted by the first group that succeeded. The order
    /// of alternatives in the regex sets precedence, so an image tag is never read as a link and
    /// ''' is tried before ''. Example: "a '''b''' `c`" yields plain "a ", bold "b", plain " " and
    /// monospace "c".
    /// </summary>
    private async Task AddInlineContentAsync(Paragraph paragraph, string text, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory, bool allowImages)
    {
        if (string.IsNullOrEmpty(text))
            return;

        int cursor = 0;
        foreach (Match match in InlineTokenRegex.Matches(text))
        {
            if (match.Index > cursor)
                AddDecodedText(paragraph, text.Substring(cursor, match.Index - cursor));

            if (match.Groups["image"].Success)
            {
                // Where images are not allowed, as in headings, the whole tag is printed as
                // written.
                if (allowImages)
                {
                    string fileName = match.Groups["imageFile"].Value.Trim();
                    string size = match.Groups["imageSize"].Success ? match.Groups["imageSize"].Value.ToLowerInvariant() : string.Empty;
                    // A failed resolution and a failed load both print "[Imagen: name]", a shorter
                    // placeholder than the block form.
                    string? imagePath = await ResolveImagePathAsync(fileName, basePath, passwordBytes, packagedImages, imageTempDirectory);
                    if (!string.IsNullOrWhiteSpace(imagePath))
                    {
                        try
                        {
                            MigraDocCore.DocumentObjectModel.Shapes.Image image = paragraph.AddImage(ImageSource.FromFile(imagePath));
                            image.LockAspectRatio = true;
                            ApplyInlineImageSize(image, imagePath, size);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[PDF LINUX] inline image skipped file={fileName}: {ex.GetType().Name}: {ex.Message}");
                            paragraph.AddText("[Imagen: " + SanitizeText(fileName) + "]");
                        }
                    }
                    else
                    {
                        paragraph.AddText("[Imagen: " + SanitizeText(fileName) + "]");
                    }
                }
                else
                {
                    paragraph.AddText(SanitizeText(match.Value));
                }
            }
            else if (match.Groups["codeHtml"].Success)
            {
                AddInlineCode(paragraph, match.Groups["codeHtmlText"].Value);
            }
            else if (match.Groups["codeEsc"].Success)
            {
                AddInlineCode(paragraph, match.Groups["codeEscText"].Value);
            }
            else if (match.Groups["codeTick"].Success)
            {
                AddInlineCode(paragraph, match.Groups["codeTickText"].Value);
            }
            else if (match.Groups["bold"].Success)
            {
                AddDecodedFormattedText(paragraph, match.Groups["boldText"].Value, TextFormat.Bold);
            }
            else if (match.Groups["italic"].Success)
            {
                AddDecodedFormattedText(paragraph, match.Groups["italicText"].Value, TextFormat.Italic);
            }
            else if (match.Groups["underline"].Success)
            {
                AddDecodedFormattedText(paragraph, match.Groups["underlineText"].Value, TextFormat.Underline);
            }
            else if (match.Groups["linkLabel"].Success)
            {
                // For [[target|label]] only the label is printed, in bold, and the target is not
                // rendered; a bare [[name]] below prints the name in bold.
                AddDecodedFormattedText(paragraph, match.Groups["linkText"].Value, TextFormat.Bold);
            }
            else if (match.Groups["linkSimple"].Success)
            {
                AddDecodedFormattedText(paragraph, match.Groups["linkSimpleText"].Value, TextFormat.Bold);
            }
            else if (match.Groups["br"].Success)
            {
                paragraph.AddLineBreak();
            }

            // The cursor moves past each match, so the text after the last one is flushed below.
            cursor = match.Index + match.Length;
        }

        if (cursor < text.Length)
            AddDecodedText(paragraph, text.Substring(cursor));
    }

    /// <summary>
    /// Inline code is decoded like other text, so entities inside it become characters, and it is
    /// drawn in 9.5 pt grey monospace.
    /// </summary>
    private static void AddInlineCode(Paragraph paragraph, string text)
    {
        FormattedText code = paragraph.AddFormattedText(DecodeText(text));
        code.Font.Name = MonoFontFamily;
        code.Font.Size = Unit.FromPoint(9.5d);
        code.Font.Color = new Color(51, 51, 51);
    }

    private static void AddDecodedText(Paragraph paragraph, string text)
    {
        AddDecodedTextCore(paragraph, text, null);
    }

    private static void AddDecodedFormattedText(Paragraph paragraph, string text, TextFormat format)
    {
        AddDecodedTextCore(paragraph, text, format);
    }

    /// <summary>
    /// Decodes first and then splits on '\n', so a br tag that DecodeText turned into a newline
    /// becomes a MigraDoc line break; no break follows the last piece.
    /// </summary>
    private static void AddDecodedTextCore(Paragraph paragraph, string text, TextFormat? format)
    {
        string[] lines = DecodeText(text).Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            AddEmojiAwareRuns(paragraph, lines[i], format);
            if (i + 1 < lines.Length)
                paragraph.AddLineBreak();
        }
    }

    /// <summary>
    /// Splits text into runs of emoji and non-emoji text elements and gives each run its own font,
    /// the emoji font or the body font. Example: "Hi X!" where X is a code point in U+1F000–U+1FAFF
    /// gives three runs, "Hi ", X and "!", each carrying the same optional format.
    /// </summary>
    private static void AddEmojiAwareRuns(Paragraph paragraph, string text, TextFormat? format)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // Null means no element has been seen yet, so the first element never triggers a flush.
        bool? currentIsEmoji = null;
        var run = new StringBuilder();

        void FlushRun()
        {
            if (run.Length == 0 || currentIsEmoji == null)
                return;

            FormattedText formatted = format.HasValue
                ? paragraph.AddFormattedText(run.ToString(), format.Value)
                : paragraph.AddFormattedText(run.ToString());
            formatted.Font.Name = currentIsEmoji.Value ? EmojiFontFamily : BodyFontFamily;
            run.Clear();
        }

        // Text elements are whole grapheme clusters, so a multi-code-point sequence is classified
        // as one unit and never split across two fonts.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            string element = enumerator.GetTextElement();
            bool emojiElement = IsEmojiTextElement(element);
            if (currentIsEmoji.HasValue && currentIsEmoji.Value != emojiElement)
                FlushRun();

            currentIsEmoji = emojiElement;
            run.Append(element);
        }

        FlushRun();
    }

    /// <summary>
    /// A text element counts as emoji when any one of its runes falls in the listed ranges or
    /// values, so a single match anywhere in a cluster moves the whole cluster to the emoji font.
    /// </summary>
    private static bool IsEmojiTextElement(string textElement)
    {
        foreach (Rune rune in textElement.EnumerateRunes())
        {
            int value = rune.Value;
            bool emojiRune =
                value is >= 0x1F000 and <= 0x1FAFF or
                         >= 0x2600 and <= 0x27BF or
                         >= 0x1F1E6 and <= 0x1F1FF or
                         169 or 174 or 8252 or 8265 or 8419 or 8482 or 8505 or
                         8986 or 8987 or 9000 or 9167 or 9410 or 9642 or 9643 or 9654 or 9664 or 10548 or 10549 or
                         11013 or 11014 or 11015 or 11035 or 11036 or 11088 or 11093 or 12336 or 12349 or 12951 or 12953 or
                         0xFE0F;

            if (emojiRune)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Order matters: entities are decoded first so escaped div and br tags are handled like real
    /// ones; div tags are then removed, br tags become '\n', and control characters other than
    /// newline, carriage return and tab are dropped last.
    /// </summary>
    private static string DecodeText(string text)
    {
        string decoded = WebUtility.HtmlDecode(text ?? string.Empty);
        decoded = Regex.Replace(decoded, @"(?i)</?div\b[^>]*>", string.Empty);
        decoded = Regex.Replace(decoded, @"(?i)<br\s*/?>", "\n");
        return SanitizeText(decoded);
    }

    /// <summary>
    /// Only the two exact escaped forms of br are restored, case-insensitively; other escaped tags
    /// and real angle brackets are left as they are.
    /// </summary>
    private static string NormalizeLegacyHtmlLine(string line)
    {
        // Some old/legacy notes encoded literal HTML tags. Re-convert explicit tag text only; do not convert real HTML signs.
        if (string.IsNullOrEmpty(line))
            return string.Empty;

        return line
            .Replace("&lt;br/&gt;", "<br/>", StringComparison.OrdinalIgnoreCase)
            .Replace("&lt;br&gt;", "<br>", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a MigraDoc table from the gathered row strings. Separator rows are dropped, the row
    /// with the most cells sets the column count, and rows with fewer cells are padded with empty
    /// cells. Nothing at all is added when no content rows remain.
    /// </summary>
    private async Task AddTableAsync(Section section, IReadOnlyList<string> rows, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory)
    {
        var cleanRows = rows.Where(row => !string.IsNullOrWhiteSpace(row) && !row.StartsWith("|-", StringComparison.Ordinal)).ToList();
        int maxColumns = cleanRows.Count == 0 ? 0 : cleanRows.Max(CountTableCells);
        if (maxColumns <= 0)
            return;

        Table table = section.AddTable();
        table.Borders.Width = Unit.FromPoint(0.5d);
        table.Borders.Color = Colors.Black;
        table.Rows.VerticalAlignment = VerticalAlignment.Top;
        table.Format.Font.Name = BodyFontFamily;
        table.Format.Font.Size = Unit.FromPoint(9.5d);

        // The body width is split evenly: 3 columns give 194 / 3 ≈ 64.67 mm each.
        double columnWidth = BodyWidthMm / maxColumns;
        for (int c = 0; c < maxColumns; c++)
            table.AddColumn(Unit.FromMillimeter(columnWidth));

        foreach (string rowLine in cleanRows)
        {
            // A row starting with '!' is a header row and splits on "!!"; any other row splits on
            // "||". The first character is dropped and one trailing separator removed, so "| a ||
            // b ||" gives the cells "a" and "b".
            bool header = rowLine.StartsWith("!", StringComparison.Ordinal);
            string separator = header ? "!!" : "||";
            string content = rowLine.Substring(1);
            if (content.EndsWith(separator, StringComparison.Ordinal))
                content = content.Substring(0, content.Length - separator.Length);

            string[] cells = content.Split(new[] { separator }, StringSplitOptions.None);
            Row row = table.AddRow();
            // Header rows become MigraDoc heading rows and also get grey shading and bold text
            // below.
            row.HeadingFormat = header;

            for (int c = 0; c < maxColumns; c++)
            {
                Cell cell = row.Cells[c];
                cell.VerticalAlignment = VerticalAlignment.Top;
                cell.Format.SpaceBefore = Unit.FromPoint(2d);
                cell.Format.SpaceAfter = Unit.FromPoint(2d);
                cell.Format.LeftIndent = Unit.FromPoint(2d);
                cell.Format.RightIndent = Unit.FromPoint(2d);

                if (header)
                {
                    cell.Shading.Color = new Color(239, 239, 239);
                    cell.Format.Font.Bold = true;
                }

                string visible = c < cells.Length ? cells[c].Trim() : string.Empty;
                // One extra leading '|' or '!' is stripped from a cell, as happens with a triple
                // marker: "| a ||| b" splits into "a " and "| b", shown as "a" and "b".
                if (visible.Length > 0 && (visible[0] == '|' || visible[0] == '!'))
                    visible = visible.Substring(1).Trim();

                Paragraph p = cell.AddParagraph();
                p.Format.Alignment = ParagraphAlignment.Left;
                p.Format.SpaceAfter = Unit.FromPoint(0d);
                await AddInlineContentAsync(p, visible, basePath, passwordBytes, packagedImages, imageTempDirectory, allowImages: true);
            }
        }

        // Spacer paragraph after the table so the following content does not touch its bottom
        // border.
        Paragraph spacer = section.AddParagraph();
        spacer.Format.SpaceAfter = Unit.FromPoint(6d);
        spacer.AddText(" ");
    }

    /// <summary>
    /// Folds table source lines into row strings. "|-" lines are kept as separators; a line
    /// starting "||" continues the previous row unless that row is a separator; other lines
    /// starting '|' or '!' open a new row; any other line is appended to the last row, or dropped
    /// when there is none. Example: "| a" then "|| b" gives the row "| a || b".
    /// </summary>
    private static void AccumulateTableLine(List<string> rows, string trimmed)
    {
        if (trimmed.StartsWith("|-", StringComparison.Ordinal))
        {
            rows.Add(trimmed);
            return;
        }

        if (trimmed.StartsWith("||", StringComparison.Ordinal))
        {
            if (rows.Count > 0 && !rows[^1].StartsWith("|-", StringComparison.Ordinal))
                rows[^1] += " " + trimmed;
            else
                rows.Add(trimmed);
            return;
        }

        if (trimmed.StartsWith("|", StringComparison.Ordinal) || trimmed.StartsWith("!", StringComparison.Ordinal))
        {
            rows.Add(trimmed);
            return;
        }

        if (rows.Count > 0)
            rows[^1] += " " + trimmed;
    }

    /// <summary>
    /// Uses the same separator and trimming rules as AddTableAsync, so the column count matches how
    /// rows are later split; blank and separator rows count as zero.
    /// </summary>
    private static int CountTableCells(string row)
    {
        if (string.IsNullOrWhiteSpace(row) || row.StartsWith("|-", StringComparison.Ordinal))
            return 0;

        string separator = row.StartsWith("!", StringComparison.Ordinal) ? "!!" : "||";
        string content = row.Substring(1);
        if (content.EndsWith(separator, StringComparison.Ordinal))
            content = content.Substring(0, content.Length - separator.Length);

        return content.Split(new[] { separator }, StringSplitOptions.None).Length;
    }

    /// <summary>
    /// Finds a file path for an image name, trying three sources in order: bytes from the note
    /// package, written to the temp directory; a plain file inside the vault; and a decrypted
    /// stream from the orchestrator when a password was given. Each found path goes through GIF
    /// flattening. Returns null when every source fails; decryption errors are logged, not thrown.
    /// </summary>
    private async Task<string?> ResolveImagePathAsync(string fileName, string basePath, byte[]? passwordBytes, IReadOnlyDictionary<string, byte[]> packagedImages, string imageTempDirectory)
    {
        // Preferred source: image loaded through FoxFile package reader.
        byte[]? packaged = TryGetPackagedImage(packagedImages, fileName);
        if (packaged != null && packaged.Length > 0)
            return await EnsureStaticPdfCompatibleImageAsync(await MaterializeImageBytesAsync(fileName, packaged, imageTempDirectory), imageTempDirectory);

        // Safe secondary source: plain image already in the vault. Keep access read-only and reject traversal outside base path.
        string? vaultPath = TryResolveSafeVaultImagePath(basePath, fileName);
        if (!string.IsNullOrWhiteSpace(vaultPath) && File.Exists(vaultPath))
            return await EnsureStaticPdfCompatibleImageAsync(vaultPath, imageTempDirectory);

        // Last compatibility path: encrypted package image. Decrypt via orchestrator and materialize under the private temp dir.
        if (passwordBytes != null && passwordBytes.Length > 0)
        {
            try
            {
                Stream? stream = await _fileOrchestrator.GetDecryptedImageStreamAsync(fileName, passwordBytes);
                if (stream != null)
                {
                    // A seekable stream is rewound so the copy starts at its first byte.
                    if (stream.CanSeek)
                        stream.Position = 0;
                    return await EnsureStaticPdfCompatibleImageAsync(await MaterializeImageStreamAsync(fileName, stream, imageTempDirectory), imageTempDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PDF LINUX] decrypted image lookup failed file={fileName}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Exact key first, then a linear case-insensitive scan; when several keys differ only by case,
    /// the first one in enumeration order wins.
    /// </summary>
    private static byte[]? TryGetPackagedImage(IReadOnlyDictionary<string, byte[]> packagedImages, string fileName)
    {
        if (packagedImages.TryGetValue(fileName, out byte[]? bytes))
            return bytes;

        // Also tolerate case-insensitive lookup.
        foreach (var pair in packagedImages)
        {
            if (string.Equals(pair.Key, fileName, StringComparison.OrdinalIgnoreCase))
                return pair.Value;
        }

        return null;
    }

    /// <summary>
    /// Accepts a name only if its full path lies inside the vault. The base gets exactly one
    /// trailing separator, so a sibling folder whose name merely starts with the base name is
    /// rejected, and an absolute or ../ name that leaves the base returns null. Invalid path
    /// characters make GetFullPath throw, which also yields null.
    /// </summary>
    private static string? TryResolveSafeVaultImagePath(string basePath, string fileName)
    {
        try
        {
            string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullImage = Path.GetFullPath(Path.Combine(basePath, fileName));
            return fullImage.StartsWith(fullBase, StringComparison.Ordinal) ? fullImage : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes package bytes to a hashed temp path once; a later reference to the same name reuses
    /// the existing file instead of writing it again.
    /// </summary>
    private static async Task<string> MaterializeImageBytesAsync(string logicalFileName, byte[] bytes, string imageTempDirectory)
    {
        string target = BuildTempImagePath(imageTempDirectory, logicalFileName);
        if (!File.Exists(target))
        {
            await File.WriteAllBytesAsync(target, bytes);
            TryRestrictFileToCurrentUser(target);
        }
        return target;
    }

    private static async Task<string> MaterializeImageStreamAsync(string logicalFileName, Stream source, string imageTempDirectory)
    {
        string target = BuildTempImagePath(imageTempDirectory, logicalFileName);
        if (!File.Exists(target))
        {
            // Permissions are narrowed after the copy and flush, once the file is complete.
            await using FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read);
            await source.CopyToAsync(output);
            await output.FlushAsync();
            TryRestrictFileToCurrentUser(target);
        }
        return target;
    }

    /// <summary>
    /// Only files with a .gif extension are changed: their first frame is saved as a PNG in the
    /// temp directory and reused if it is already there. Any other extension, or a GIF that fails
    /// to decode, comes back unchanged, the failure being logged as a warning.
    /// </summary>
    private static async Task<string> EnsureStaticPdfCompatibleImageAsync(string imagePath, string imageTempDirectory)
    {
        if (!string.Equals(Path.GetExtension(imagePath), ".gif", StringComparison.OrdinalIgnoreCase))
            return imagePath;

        string target = BuildStaticPdfImagePath(imageTempDirectory, imagePath);
        if (File.Exists(target))
            return target;

        try
        {
            using Image image = await Image.LoadAsync(imagePath);
            using Image firstFrame = image.Frames.CloneFrame(0);
            await firstFrame.SaveAsPngAsync(target);
            TryRestrictFileToCurrentUser(target);
            Console.WriteLine($"[PDF LINUX] gif-first-frame source={Path.GetFileName(imagePath)} target={Path.GetFileName(target)}");
            return target;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PDF LINUX] gif-first-frame warning file={Path.GetFileName(imagePath)}: {ex.GetType().Name}: {ex.Message}");
            return imagePath;
        }
    }

    /// <summary>
    /// The target is derived from the full source path plus a fixed suffix, hashed by
    /// BuildTempImagePath, so it ends in .png and two GIFs with the same file name in different
    /// folders get different files.
    /// </summary>
    private static string BuildStaticPdfImagePath(string imageTempDirectory, string sourcePath)
    {
        string logicalName = sourcePath + ".frame0.png";
        return BuildTempImagePath(imageTempDirectory, logicalName);
    }

    /// <summary>
    /// Block sizing starts from the requested or natural width, caps an unsized image at 158.75 mm,
    /// shrinks it to keep the height within 238.85 mm and clamps to 5–194 mm. Example: an unsized
    /// 100 × 300 mm image stays 100 mm wide, projects to 300 mm tall and is scaled by 238.85 / 300
    /// to about 79.6 mm. Only the width is set; LockAspectRatio derives the height.
    /// </summary>
    private static void ApplyImageSize(MigraDocCore.DocumentObjectModel.Shapes.Image image, string imagePath, string requestedSize)
    {
        var natural = GetNaturalImageSizeMm(imagePath);
        double naturalW = natural.Width;
        double naturalH = natural.Height;
        double widthMm = ResolveRequestedWidthMm(requestedSize, naturalW);

        // Obsidian/FoxNotes behavior: block images without explicit size stay readable, but do not become poster-sized.
        if (string.IsNullOrWhiteSpace(requestedSize))
            widthMm = Math.Min(widthMm, Math.Min(DefaultBlockImageWidthMm, BodyWidthMm));

        // The height check needs both natural dimensions; when the size could not be read they are
        // 0 and only the width limits apply.
        if (naturalW > 0 && naturalH > 0)
        {
            double projectedHeight = widthMm * naturalH / naturalW;
            if (projectedHeight > MaxImageHeightMm)
                widthMm *= MaxImageHeightMm / projectedHeight;
        }

        widthMm = Math.Clamp(widthMm, 5d, BodyWidthMm);
        image.Width = Unit.FromMillimeter(widthMm);
    }

    /// <summary>
    /// Inline images stay small: width at most 55 mm, projected height at most 45 mm, and width at
    /// least 4 mm. Example: an 80 × 40 mm image is cut to 55 mm wide, giving 27.5 mm high, under
    /// the height limit.
    /// </summary>
    private static void ApplyInlineImageSize(MigraDocCore.DocumentObjectModel.Shapes.Image image, string imagePath, string requestedSize)
    {
        var natural = GetNaturalImageSizeMm(imagePath);
        double naturalW = natural.Width;
        double naturalH = natural.Height;
        double widthMm = ResolveRequestedWidthMm(requestedSize, naturalW);
        widthMm = Math.Min(widthMm, 55d);

        if (naturalW > 0 && naturalH > 0)
        {
            double projectedHeight = widthMm * naturalH / naturalW;
            if (projectedHeight > 45d)
                widthMm *= 45d / projectedHeight;
        }

        image.Width = Unit.FromMillimeter(Math.Max(4d, widthMm));
    }

    /// <summary>
    /// Turns a size string into millimetres. "50%" gives half the 194 mm body width, 97 mm, with
    /// percents clamped to 1–100. Pixels, with or without "px", use 96 per inch: "300px" gives 300
    /// × 25.4 / 96 = 79.375 mm, clamped to 4–194 mm. Without a usable size the natural width capped
    /// at 194 mm is used, or 120 mm when the natural width is unknown.
    /// </summary>
    private static double ResolveRequestedWidthMm(string requestedSize, double naturalWidthMm)
    {
        if (!string.IsNullOrWhiteSpace(requestedSize))
        {
            string normalized = requestedSize.Trim().ToLowerInvariant();
            if (normalized.EndsWith("%", StringComparison.Ordinal))
            {
                if (double.TryParse(normalized[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                    return BodyWidthMm * Math.Clamp(percent, 1d, 100d) / 100d;
            }

            string pixelValue = normalized.EndsWith("px", StringComparison.Ordinal)
                ? normalized[..^2]
                : normalized;
            if (double.TryParse(pixelValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double px))
                return Math.Clamp(px * 25.4d / 96d, 4d, BodyWidthMm);
        }

        // Do not pass raw natural image width to MigraDoc width. Some renderers can interpret ImageSharp/PNG natural
        // dimensions as points, producing enormous boxes that visually break pagination.
        // Keep default rendering conservative and bounded to the A4 printable width.
        if (naturalWidthMm > 0)
            return Math.Min(naturalWidthMm, BodyWidthMm);

        return Math.Min(120d, BodyWidthMm);
    }

    /// <summary>
    /// Reads the image through PDFsharp and converts its point size to millimetres at 72 points per
    /// 25.4 mm; any failure returns (0, 0), which the callers treat as unknown.
    /// </summary>
    private static (double Width, double Height) GetNaturalImageSizeMm(string imagePath)
    {
        try
        {
            using XImage image = XImage.FromFile(imagePath);
            return (image.PointWidth * 25.4d / 72d, image.PointHeight * 25.4d / 72d);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Grey 9 pt centered placeholder used when a block image cannot be resolved.
    /// </summary>
    private static void AddMissingImageParagraph(Section section, string fileName)
    {
        Paragraph paragraph = section.AddParagraph();
        paragraph.Format.Alignment = ParagraphAlignment.Center;
        paragraph.Format.Font.Name = BodyFontFamily;
        paragraph.Format.Font.Size = Unit.FromPoint(9d);
        paragraph.Format.Font.Color = Colors.Gray;
        paragraph.Format.SpaceAfter = Unit.FromPoint(6d);
        AddMissingImageText(paragraph, fileName);
    }

    private static void AddMissingImageText(Paragraph paragraph, string fileName)
    {
        paragraph.AddText("[Imagen no disponible: " + SanitizeText(fileName) + "]");
    }

    /// <summary>
    /// Matches three backticks with an optional single language word of letters, digits and _.+#-
    /// and nothing else. "```c#" returns true with "c#", "```" returns true with an empty language,
    /// and "``` two words" is not a fence.
    /// </summary>
    private static bool TryParseCodeFence(string trimmed, out string language)
    {
        Match m = Regex.Match(trimmed, "^```\\s*([A-Za-z0-9_.+#-]+)?\\s*$", RegexOptions.CultureInvariant);
        language = m.Success && m.Groups[1].Success ? m.Groups[1].Value.Trim() : string.Empty;
        return m.Success;
    }

    /// <summary>
    /// Closing needs a bare fence, so "```js" inside a block is kept as a code line.
    /// </summary>
    private static bool IsCodeFenceClose(string trimmed)
    {
        return Regex.IsMatch(trimmed, "^```\\s*$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Only .txt and .fox are removed, case-insensitively: "Plan.FOX" gives "Plan", while "Plan.md"
    /// is unchanged.
    /// </summary>
    private static string StripNoteExtension(string noteName)
    {
        string title = noteName;
        if (title.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
            title.EndsWith(".fox", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFileNameWithoutExtension(title);
        }
        return title;
    }

    /// <summary>
    /// Removes control characters except newline, carriage return and tab; text taken from the note
    /// reaches MigraDoc through here, directly or via DecodeText.
    /// </summary>
    private static string SanitizeText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (c == '\n' || c == '\r' || c == '\t' || !char.IsControl(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Creates a fresh directory under the system temp path, named from the process id and a new
    /// GUID so two exports get separate directories, and limits it to the owner (mode 700) where
    /// Unix file modes are supported. The shared parent folders keep their default permissions.
    /// </summary>
    private static string CreateSecureFoxTempDirectory(string category)
    {
        string baseDir = Path.Combine(Path.GetTempPath(), "foxnotes", category);
        Directory.CreateDirectory(baseDir);

        string dir = Path.Combine(baseDir, Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);

        try
        {
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch
        {
            // Best-effort on non-Linux platforms; the export remains functional.
        }

        return dir;
    }

    private static string BuildTempImagePath(string directory, string logicalFileName)
    {
        // The file name is the lowercase SHA-256 hex of the logical name, so the same name always
        // maps to the same path, which the materialize methods use to skip rewrites, and no
        // characters of the original name reach the file system.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(logicalFileName ?? string.Empty))).ToLowerInvariant();
        string ext = Path.GetExtension(logicalFileName ?? string.Empty).ToLowerInvariant();
        // The original extension is kept, lowercased, only if it has at most 10 characters, all
        // letters, digits or the dot; otherwise ".img" is used. "photo.JPG" keeps ".jpg", and a
        // name without an extension gets ".img".
        if (string.IsNullOrWhiteSpace(ext) || ext.Length > 10 || ext.Any(ch => ch != '.' && !char.IsLetterOrDigit(ch)))
            ext = ".img";

        return Path.Combine(directory, hash + ext);
    }

    /// <summary>
    /// Sets owner-only read and write (mode 600); errors where Unix modes are unsupported are
    /// swallowed.
    /// </summary>
    private static void TryRestrictFileToCurrentUser(string path)
    {
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best-effort on non-Linux platforms; the export remains functional.
        }
    }

    private static bool IsCompletePdf(string path)
    {
        // A finished PDF starts with the %PDF- header and ends with the %%EOF marker after its trailer.
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Files under 64 bytes are rejected outright; otherwise the first five bytes must be
            // the header.
            if (bytes.Length < 64 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
                return false;

            // The end marker is searched in the last 1024 bytes, or in the whole file when it is
            // shorter.
            int tailLength = Math.Min(1024, bytes.Length);
            return bytes.AsSpan(bytes.Length - tailLength).IndexOf("%%EOF"u8) >= 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recursive delete of the export's temp directory; failures are logged and never thrown.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return;

        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PDF LINUX] temp cleanup warning: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Overwrites each image buffer with zeros, then empties the dictionary so no later lookup
    /// returns the wiped arrays; a second call on the emptied dictionary does nothing.
    /// </summary>
    private static void ZeroAndClearPackagedImages(IDictionary<string, byte[]> images)
    {
        foreach (byte[] bytes in images.Values)
        {
            if (bytes != null && bytes.Length > 0)
                CryptographicOperations.ZeroMemory(bytes);
        }

        images.Clear();
    }

    /// <summary>
    /// Installs the bundled font resolver and the ImageSharp image source once per process. A
    /// missing resolver or PdfSharpCore's own default resolver is replaced, and the bundled
    /// resolver from an earlier call is accepted. Any other resolver throws, leaving the flag unset
    /// so the next call checks again.
    /// </summary>
    private static void EnsurePdfSharpFontConfiguration()
    {
        lock (FontConfigurationLock)
        {
            if (_fontConfigurationDone)
                return;

            // PdfSharpCore's getter installs its own system-font resolver when none is set: that one is replaced too.
            if (GlobalFontSettings.FontResolver is null or PdfSharpCore.Utils.FontResolver)
            {
                GlobalFontSettings.FontResolver = new FoxNotesFontResolver();
            }
            else if (GlobalFontSettings.FontResolver is not FoxNotesFontResolver)
            {
                throw new InvalidOperationException(
                    "PDFsharp ya tiene un FontResolver ajeno a FoxNotes configurado. No se puede sustituir de forma segura después de inicializar las fuentes.");
            }

            // PdfSharpCore decodes images (MigraDoc images and XImage sizes) through this ImageSharp source.
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();

            _fontConfigurationDone = true;
            Console.WriteLine("[PDF LINUX] PDFsharp fonts=embedded OpenSans/SpaceMono/NotoEmoji");
        }
    }

    /// <summary>
    /// Offline-only font resolver. PDFsharp asks this resolver for every font face; we intentionally do not ask
    /// fontconfig or the host OS. This keeps Flatpak/Linux/Windows exports deterministic and network-free.
    /// </summary>
    private sealed class FoxNotesFontResolver : IFontResolver
    {
        /// <summary>
        /// Family name returned when PDFsharp asks for a default font.
        /// </summary>
        public string DefaultFontName => BodyFontFamily;

        /// <summary>
        /// Internal face names passed from ResolveTypeface to GetFont; they must match the cases in
        /// GetFont exactly.
        /// </summary>
        private const string FaceOpenSansRegular = "FoxNotes.OpenSans.Regular";
        private const string FaceOpenSansSemibold = "FoxNotes.OpenSans.Semibold";
        private const string FaceSpaceMonoRegular = "FoxNotes.SpaceMono.Regular";
        private const string FaceNotoEmoji = "FoxNotes.NotoEmoji.Regular";

        /// <summary>
        /// Manifest resource names of the embedded font files; LoadResource throws if one is absent
        /// from the assembly.
        /// </summary>
        private const string ResourceOpenSansRegular = "FoxNotes.PdfFonts.OpenSans-Regular.ttf";
        private const string ResourceOpenSansSemibold = "FoxNotes.PdfFonts.OpenSans-Semibold.ttf";
        private const string ResourceSpaceMonoRegular = "FoxNotes.PdfFonts.SpaceMono-Regular.ttf";
        private const string ResourceNotoEmoji = "FoxNotes.PdfFonts.NotoEmoji-Regular.ttf";

        /// <summary>
        /// Chooses a face by substring of the family name, checking emoji before mono before the
        /// default. The last two FontResolverInfo arguments ask PDFsharp to simulate bold and
        /// italic: bold is never simulated, italic is simulated for the mono and body faces, and
        /// never for emoji. Example: bold italic body text maps to the semibold file with simulated
        /// italic.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // MigraDoc/PDFsharp decides a requested face by family name. Keep this deliberately strict: unknown
            // families (Arial/Helvetica/whatever document asks from MigraDoc) fall back to bundled Open Sans, so export
            // never leaks into the host font stack. Emoji are separated into Noto Emoji to align with the editor behavior.
            if (familyName.Contains("Emoji", StringComparison.OrdinalIgnoreCase))
                return new FontResolverInfo(FaceNotoEmoji, false, false);

            if (familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase))
                return new FontResolverInfo(FaceSpaceMonoRegular, false, isItalic);

            // Open Sans only has regular/semibold/italic master files. Do not let PDFsharp synthesize bold/italic from
            // another TrueType font: the result can look off, and semibold should be the official OS bold substitute.
            return new FontResolverInfo(isBold ? FaceOpenSansSemibold : FaceOpenSansRegular, false, isItalic);
        }

        /// <summary>
        /// Returns the font bytes for a face name produced by ResolveTypeface, or null for any
        /// other name.
        /// </summary>
        public byte[]? GetFont(string faceName)
        {
            return faceName switch
            {
                FaceOpenSansRegular => OpenSansRegular.Value,
                FaceOpenSansSemibold => OpenSansSemibold.Value,
                FaceSpaceMonoRegular => SpaceMonoRegular.Value,
                FaceNotoEmoji => NotoEmoji.Value,
                _ => null
            };
        }

        /// <summary>
        /// Each font file is read from the assembly on first use and then kept for the lifetime of
        /// the process.
        /// </summary>
        private static readonly Lazy<byte[]> OpenSansRegular = new(() => LoadResource(ResourceOpenSansRegular));
        private static readonly Lazy<byte[]> OpenSansSemibold = new(() => LoadResource(ResourceOpenSansSemibold));
        private static readonly Lazy<byte[]> SpaceMonoRegular = new(() => LoadResource(ResourceSpaceMonoRegular));
        private static readonly Lazy<byte[]> NotoEmoji = new(() => LoadResource(ResourceNotoEmoji));

        private static byte[] LoadResource(string resourceName)
        {
            Assembly asm = typeof(LinuxPdfService).Assembly;
            using Stream? stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new InvalidOperationException($"No se encontró la fuente embebida '{resourceName}'. Recursos disponibles: {string.Join(", ", asm.GetManifestResourceNames())}");
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Whole-line image tag: optional spaces, [[, then File: or Archivo: in any case, a file name
    /// without | or ], then an optional alignment word and an optional size of digits with % or px,
    /// each after a |. Example: "[[File: a.png | right | 50%]]" gives file "a.png", align "right"
    /// and size "50%". A size without an alignment is also accepted.
    /// </summary>
    private static readonly Regex FullImageRegex = new(
        @"^\s*\[\[\s*(?:Archivo|File):\s*(?<file>[^|\]]+?)(?:\s*\|\s*(?<align>izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*(?<size>\d+(?:%|px)?))?\s*\]\]\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Inline tokens are tried in order at each position, so earlier alternatives win: image tags,
    /// three code forms, bold, italic, underline, labelled link, bare link, then line break.
    /// Singleline lets .*? span newlines, and the lazy quantifiers end each token at its first
    /// closing marker.
    /// </summary>
    private static readonly Regex InlineTokenRegex = new(
        @"(?<image>\[\[\s*(?:Archivo|File):\s*(?<imageFile>[^|\]]+?)(?:\s*\|\s*(?<imageAlign>izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*(?<imageSize>\d+(?:%|px)?))?\s*\]\])" +
        @"|(?<codeHtml><code>(?<codeHtmlText>.*?)</code>)" +
        @"|(?<codeEsc>&lt;code&gt;(?<codeEscText>.*?)&lt;/code&gt;)" +
        @"|(?<codeTick>`(?<codeTickText>[^`]+)`)" +
        @"|(?<bold>'''(?<boldText>.*?)''')" +
        @"|(?<italic>''(?<italicText>.*?)'')" +
        @"|(?<underline>__(?<underlineText>[^_]+)__)" +
        @"|(?<linkLabel>\[\[(?<linkTarget>[^|\]]+)\|(?<linkText>[^\]]+)\]\])" +
        @"|(?<linkSimple>\[\[(?<linkSimpleText>[^\]]+)\]\])" +
        @"|(?<br>(?:<br\s*/?>|&lt;br\s*/?&gt;))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
}
