/*
 * Opens notes in the reader and builds the home screen. Opening a note runs behind a latch, finds
 * or builds the list item, gets a password when the note is encrypted, and reads the package
 * through the file orchestrator. Its images are written as files into a fresh per-render temp
 * directory, the parser turns the content into HTML that points at those files, and the HTML goes
 * to the native WebKit view. Loads wait in pending fields until the view has a handler and a
 * usable size. Each new temp directory replaces the previous one, which is deleted after a delay.
 * The visible list collection is kept in step with a desired order by editing it in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Text;
using System.Text.RegularExpressions;
using FoxNotes.Controls;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;

namespace FoxNotes;

public partial class MainPage
{
    /// <summary>
    /// Edits _visibleNoteDisplayItems in place to match desired, without clearing and refilling it.
    /// Example: visible [A,B,C] and desired [C,A]; the removal pass leaves [A,C], at i=0
    /// IndexOf(C)=1 so Move(1,0) gives [C,A], and at i=1 A is already in place.
    /// </summary>
    private void SincronizarListaVisible(IReadOnlyList<FileDisplayItem> desired)
    {
        // Makes selection-change handlers ignore the edits below; the finally block resets the
        // flag even if an edit throws.
        _suppressNoteSelection = true;
        try
        {
            FileDisplayItem? expectedSelected = null;
            if (!string.IsNullOrWhiteSpace(_currentlyOpenedNote))
            {
                // Finds the open note's item in desired, ignoring case, so the selection can be
                // put back once the items have moved.
                expectedSelected = desired.FirstOrDefault(x =>
                    string.Equals(x.FileName, _currentlyOpenedNote, StringComparison.OrdinalIgnoreCase));
            }

            // Clears a selection whose item is about to be removed, so it never points at an item
            // that is no longer in the list.
            if (NotesListView.SelectedItem is FileDisplayItem selected &&
                !desired.Contains(selected))
            {
                NotesListView.SelectedItem = null;
            }

            // Runs backwards so that RemoveAt never shifts an index the loop has not reached yet.
            for (int i = _visibleNoteDisplayItems.Count - 1; i >= 0; i--)
            {
                if (!desired.Contains(_visibleNoteDisplayItems[i]))
                    _visibleNoteDisplayItems.RemoveAt(i);
            }

            // Puts desired[i] at position i. Items already in place are skipped, and items already
            // present are moved instead of removed and inserted again.
            for (int i = 0; i < desired.Count; i++)
            {
                FileDisplayItem item = desired[i];
                if (i < _visibleNoteDisplayItems.Count &&
                    ReferenceEquals(_visibleNoteDisplayItems[i], item))
                {
                    continue;
                }

                int current = _visibleNoteDisplayItems.IndexOf(item);
                if (current >= 0)
                    _visibleNoteDisplayItems.Move(current, i);
                else
                    _visibleNoteDisplayItems.Insert(i, item);
            }

            // Trims any leftover tail so the collection ends with exactly desired.Count items.
            while (_visibleNoteDisplayItems.Count > desired.Count)
                _visibleNoteDisplayItems.RemoveAt(_visibleNoteDisplayItems.Count - 1);

            // Sets the selection only when it differs from the open note's item. When the open
            // note is not in desired, any selection is cleared instead.
            if (expectedSelected is not null &&
                !ReferenceEquals(NotesListView.SelectedItem, expectedSelected))
            {
                NotesListView.SelectedItem = expectedSelected;
            }
            else if (expectedSelected is null && NotesListView.SelectedItem is not null)
            {
                NotesListView.SelectedItem = null;
            }
        }
        finally
        {
            _suppressNoteSelection = false;
        }
    }

    /// <summary>
    /// Lets only one open run at a time. An overlapping call returns at once and is dropped, not
    /// queued. The latch is held for the whole core open plus 120 ms more.
    /// </summary>
    private async Task OpenNoteAsync(string noteName)
    {
        if (string.IsNullOrWhiteSpace(noteName)) return;

        // Sets the flag to 1 only if it was 0 and returns the old value, so a non-zero result
        // means another open already holds the latch.
        if (Interlocked.CompareExchange(ref _noteOpenInProgress, 1, 0) != 0)
        {
            Console.WriteLine($"[NOTE OPEN] Ignorada apertura solapada: {noteName}");
            return;
        }

        try
        {
            await OpenNoteCoreAsync(noteName);

            // WebKitGTK puede terminar de pintar/restaurar scroll después de la
            // notificación de carga. Mantener el latch un poco más evita aperturas
            // escalonadas encadenadas desde gestos tardíos.
            await Task.Delay(120);
        }
        finally
        {
            // Released in finally, so a failed open cannot leave the latch set and block every
            // later open.
            Volatile.Write(ref _noteOpenInProgress, 0);
        }
    }

    /// <summary>
    /// Gets the package (prompting for a password when needed), renders it, and only then records
    /// the note as open. When an open fails or is cancelled, the previous note stays current. The
    /// finally block always zeroes the password bytes and hides the busy indicator.
    /// </summary>
    private async Task OpenNoteCoreAsync(string noteName)
    {
        if (string.IsNullOrWhiteSpace(noteName)) return;

        // Stops here when the working folder cannot be made available.
        if (!await EnsureWorkingFolderAvailableAsync()) return;

        FileDisplayItem? item = _allNoteDisplayItems.FirstOrDefault(x =>
            string.Equals(x.FileName, noteName, StringComparison.OrdinalIgnoreCase));

        // Handles a name that is not in the cached list by building a temporary item. A plain note
        // must exist as "<normalized name>.txt" under the vault. An encrypted note is recognised
        // only by the orchestrator.
        if (item is null)
        {
            bool encrypted = _fileOrchestrator.IsEncryptedFile(noteName);
            string plainPath = Path.Combine(_vaultPath, FoxFileOrchestratorService.NormalizePageName(noteName) + ".txt");

            if (!encrypted && !File.Exists(plainPath))
            {
                // Reports the missing note in the title and returns without changing the open-note
                // state.
                CurrentNoteTitle.Text = "Nota no encontrada: " + noteName;
                return;
            }

            item = new FileDisplayItem
            {
                FileName = noteName,
                Emoji = encrypted ? "🔐" : "📝",
                IsEncrypted = encrypted
            };
        }

        // Si abrimos una nota distinta, se descarta la contraseña de la anterior.
        if (!string.Equals(_currentlyOpenedNote, noteName, StringComparison.OrdinalIgnoreCase))
        {
            // Switching notes drops the held password and the orchestrator's cache. Opening the
            // same note again keeps them, so the user is not asked again.
            _tempPasswordHolder.Clear();
            _fileOrchestrator.ClearPasswordCache();
        }

        // Declared outside the inner try so the outer finally can zero it on every path, including
        // cancel and exceptions.
        byte[]? passwordBytes = null;
        try
        {
            string? passwordString = null;

            try
            {
                ShowBusy(item.IsEncrypted
                    ? "Descifrando " + item.FileName + "..."
                    : "Abriendo " + item.FileName + "...");

                FoxNotePackage package;

                if (item.IsEncrypted)
                {
                    passwordBytes = _tempPasswordHolder.GetPasswordBytes();

                    if (passwordBytes is null || passwordBytes.Length == 0)
                    {
                        // Hides the busy overlay before the modal password dialog is shown.
                        HideBusy();

                        (var enteredPassword, int _) = await ShowPasswordDialogAsync(item.FileName);

                        // A null password means the dialog was cancelled. The title goes back to
                        // the open note and the finally block still hides the busy indicator.
                        if (enteredPassword is null)
                        {
                            if (!string.IsNullOrWhiteSpace(_currentlyOpenedNote))
                                CurrentNoteTitle.Text = _currentlyOpenedNote;

                            return;
                        }

                        passwordString = enteredPassword;
                        // The string is kept so it can be stored after a successful read, and the
                        // UTF-8 bytes are what the read uses.
                        passwordBytes = Encoding.UTF8.GetBytes(passwordString);

                        ShowBusy("Descifrando " + item.FileName + "...");
                    }

                    package = await _fileOrchestrator.ReadNoteAsync(
                        item.FileName,
                        passwordBytes
                    );

                    // Reached only when ReadNoteAsync did not throw. A wrong password therefore
                    // never gets stored, and a password that was reused is not stored again.
                    if (!string.IsNullOrEmpty(passwordString))
                        _tempPasswordHolder.SetPassword(passwordString);

                    _currentNoteIsEncrypted = true;
                    // Takes the iteration count from the orchestrator's active context, or else
                    // from the preference setting with 100000 as its default.
                    _currentNoteIterations =
                        _fileOrchestrator.GetActiveContext()?.Iterations
                        ?? Microsoft.Maui.Storage.Preferences.Default.Get(LocalizationManager.Current.DefaultIterationsSetting, 100000);
                    Console.WriteLine($"[NOTE OPEN] encrypted context iterations={_currentNoteIterations}");
                }
                else
                {
                    package = await _fileOrchestrator.ReadNoteAsync(item.FileName);

                    // A plain note leaves no password held from an earlier encrypted note.
                    _tempPasswordHolder.Clear();
                    _currentNoteIsEncrypted = false;
                }

                // Updated only after a successful read, so every catch path below leaves the
                // previous note as the current one.
                _currentlyOpenedNote = item.FileName;
                RenderPackage(item, package);
                SeleccionarNotaSinRecargar(item.FileName);
                ActualizarVisibilidadBotones();
            }
            catch (CryptographicException)
            {
                // After a wrong password both stores are cleared, so the next attempt prompts
                // again instead of reusing a bad value.
                _tempPasswordHolder.Clear();
                _fileOrchestrator.ClearPasswordCache();

                await DisplayAlert(
                    LocalizationManager.Current.MsgError,
                    LocalizationManager.Current.InvalidPassword,
                    LocalizationManager.Current.OkBtn
                );
            }
            catch (InvalidDataException idEx)
            {
                // A data error clears only the held password. The orchestrator's password cache is
                // left as it is.
                _tempPasswordHolder.Clear();

                await DisplayAlert(
                    LocalizationManager.Current.MsgError,
                    "No se pudo leer '" + item.FileName + "': " + idEx.Message,
                    LocalizationManager.Current.OkBtn
                );
            }
            catch (Exception ex)
            {
                await DisplayAlert(
                    LocalizationManager.Current.MsgError,
                    "Error abriendo '" + item.FileName + "': " + ex.Message,
                    LocalizationManager.Current.OkBtn
                );
            }
        }
        finally
        {
            if (passwordBytes is not null)
            {
                // Zeroes the buffer here whether it came from the holder or from the dialog.
                CryptographicOperations.ZeroMemory(passwordBytes);
            }

            HideBusy();
        }
    }

    /// <summary>
    /// The image cache must be built before parsing so the parser can map image names to file URIs.
    /// Its base URI then goes to the loader so relative references resolve inside the temp
    /// directory.
    /// </summary>
    private void RenderPackage(FileDisplayItem item, FoxNotePackage package)
    {
        var imageCache = BuildImageFileUriCache(package, item.FileName);
        Dictionary<string, string> imageUriCache = imageCache.CacheUris;

        try
        {
            // A failure to clear the parser cache is ignored and rendering continues.
            _parser.ClearCache();
        }
        catch
        {
        }

        string safeContent = _parser.ProcessWikiSyntax(package.Content, item.FileName, _vaultPath, imageUriCache);
        safeContent = InjectReaderWrapCss(safeContent);

        // The "note:" reason string only labels the log lines in LoadReaderHtml.
        LoadReaderHtml(safeContent, "note:" + item.FileName, imageCache.BaseUri);
        CurrentNoteTitle.Text = item.IsEncrypted
            ? "🔐 " + item.FileName
            : item.FileName;
    }

    /// <summary>
    /// Adds the wrap stylesheet once. Example: "&lt;html&gt;&lt;head&gt;&lt;/head&gt;" gets the
    /// style inserted just before "&lt;/head&gt;", and HTML with no head gets it prepended.
    /// </summary>
    private static string InjectReaderWrapCss(string html)
    {
        const string css = """
<style id='fox-reader-wrap-v2'>
html, body {
    width: 100% !important;
    max-width: 100% !important;
    min-width: 0 !important;
    overflow-x: hidden !important;
    box-sizing: border-box !important;
}

*, *::before, *::after {
    box-sizing: border-box;
}

body {
    overflow-wrap: anywhere !important;
    word-wrap: break-word !important;
}

body > *,
p, li, blockquote, a,
h1, h2, h3, h4, h5, h6,
div, section, article {
    max-width: 100% !important;
    min-width: 0 !important;
}

/* Los bloques de código del parser traen white-space:pre y overflow-x:auto
   inline. !important es deliberado para vencer esos estilos. */
pre {
    width: 100% !important;
    max-width: 100% !important;
    min-width: 0 !important;
    white-space: pre-wrap !important;
    overflow-x: hidden !important;
    overflow-wrap: anywhere !important;
    word-break: break-word !important;
}

pre code {
    display: block !important;
    width: 100% !important;
    max-width: 100% !important;
    min-width: 0 !important;
    white-space: inherit !important;
    overflow-wrap: anywhere !important;
    word-break: break-word !important;
}

code {
    max-width: 100% !important;
    overflow-wrap: anywhere !important;
    word-break: break-word !important;
}

/* El parser también envuelve tablas/code blocks en divs con overflow-x:auto. */
div[style*='overflow-x:auto'],
div[style*='overflow-x: auto'] {
    max-width: 100% !important;
    min-width: 0 !important;
    overflow-x: hidden !important;
}

table {
    width: 100% !important;
    max-width: 100% !important;
    min-width: 0 !important;
    table-layout: fixed !important;
}

th, td {
    max-width: 100% !important;
    min-width: 0 !important;
    white-space: normal !important;
    overflow-wrap: anywhere !important;
    word-break: break-word !important;
}

img, video, canvas, svg, iframe {
    max-width: 100% !important;
}

img, video {
    height: auto !important;
}
</style>
""";

        // The id inside the style block works as a marker, so HTML that already has it is returned
        // unchanged. Empty input is also returned unchanged.
        if (string.IsNullOrEmpty(html) ||
            html.Contains("fox-reader-wrap-v2", StringComparison.Ordinal))
        {
            return html;
        }

        // Looks for the first "</head>", ignoring case.
        int headEnd = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);

        if (headEnd >= 0)
        {
            return html.Insert(headEnd, "\n" + css);
        }

        return "\n" + css + html;
    }

    /// <summary>
    /// Resets native find, then loads right away only when the handler's platform view is a
    /// WebKit.WebView with at least 64 pixels in each dimension. Otherwise the HTML, reason and
    /// base URI are stored as pending, and each later deferred call overwrites them, so only the
    /// latest load survives.
    /// </summary>
    private void LoadReaderHtml(string html, string reason, string? baseUri = null)
    {
        ResetNativeNoteFind();

        // Se difiere la carga mientras GTK no haya asignado tamaño al WebView.
        var native = WikiWebView.Handler?.PlatformView as WebKit.WebView;

        if (native is not null)
        {
            int width = native.GetAllocatedWidth();
            int height = native.GetAllocatedHeight();

            Console.WriteLine(
                $"[READER LOAD] probe reason={reason} " +
                $"allocation={width}x{height} len={html.Length}");

            // Example: a 1x1 allocation before layout fails this check and the load is deferred.
            if (width >= 64 && height >= 64)
            {
                Console.WriteLine("[READER LOAD] native begin reason=" + reason);
                native.LoadHtml(html, baseUri);
                Console.WriteLine(
                    $"[READER LOAD] native done reason={reason} len={html.Length}");
                return;
            }

            // A native view exists but has no usable size yet. Besides storing the pending load, a
            // flush probe is scheduled 75 ms later.
            _pendingReaderHtml = html;
            _pendingReaderReason = reason;
            _pendingReaderBaseUri = baseUri;
            Console.WriteLine(
                $"[READER LOAD] deferred until allocation reason={reason} len={html.Length}");

            // Sondeo diferido por si la asignación llega más tarde.
            Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(75),
                () => FlushPendingReaderIfReady("delayed-probe"));
            return;
        }

        // No native view exists yet, so only the pending fields are set and no probe is scheduled
        // here.
        _pendingReaderHtml = html;
        _pendingReaderReason = reason;
        _pendingReaderBaseUri = baseUri;
        Console.WriteLine(
            $"[READER LOAD] deferred until handler reason={reason} len={html.Length}");
    }

    /// <summary>
    /// Returns a case-insensitive map from image name to file URI, plus the temp directory's base
    /// URI. The regex takes text after "[[Archivo:" or "[[File:" up to "|" or "]". Example:
    /// "[[File: img/a.png|200px]]" gives "img/a.png" after trimming.
    /// </summary>
    private (Dictionary<string, string> CacheUris, string? BaseUri) BuildImageFileUriCache(
        FoxNotePackage package,
        string noteName)
    {
        Dictionary<string, string> cache = new(StringComparer.OrdinalIgnoreCase);
        MatchCollection embeds = Regex.Matches(
            package.Content,
            @"(?i)\[\[\s*(?:Archivo|File):\s*([^|\]]+)");

        // A temp directory is created only when the package has images or the content has embeds.
        // Otherwise the null directory gets swapped in and no base URI is returned.
        string? directory = package.Images.Count > 0 || embeds.Count > 0
            ? CreateSecureFoxTempDirectory("reader-images")
            : null;
        long materializedBytes = 0;
        int temporaryImages = 0;
        int vaultCopies = 0;

        try
        {
            // 1. Imágenes embebidas: se escriben a temporales y se borran sus
            // bytes en memoria.
            if (package.Images.Count > 0 && directory is not null)
            {
                // Each embedded image is written, restricted and mapped. A failure is logged and
                // skipped. Its bytes are zeroed in finally either way, and the dictionary is then
                // cleared.
                foreach (KeyValuePair<string, byte[]> image in package.Images)
                {
                    try
                    {
                        string tempPath = BuildTempImagePath(directory, image.Key);
                        File.WriteAllBytes(tempPath, image.Value);
                        TryRestrictFileToCurrentUser(tempPath);
                        // The map key is the package's image name. The vault pass skips names
                        // already in the map, so embedded images win over vault files of the same
                        // name.
                        cache[image.Key] = new Uri(tempPath).AbsoluteUri;
                        materializedBytes += image.Value.Length;
                        temporaryImages++;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(
                            $"[READER IMAGE] temp materialize failed file={image.Key}: " +
                            $"{ex.GetType().Name}: {ex.Message}");
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(image.Value);
                    }
                }

                package.Images.Clear();
            }

            // 2. Imágenes locales del vault: se copian al directorio temporal.
            if (IsWorkingFolderAvailable() && directory is not null)
            {
                // The trailing separator on the prefix keeps a sibling such as "/notes-old" from
                // passing as inside "/notes".
                string fullVault = Path.GetFullPath(_vaultPath).TrimEnd(Path.DirectorySeparatorChar);
                string vaultPrefix = fullVault + Path.DirectorySeparatorChar;

                foreach (Match m in embeds)
                {
                    string fileName = m.Groups[1].Value.Trim();

                    // Skips blank names and names already mapped, which includes repeated embeds
                    // of the same file.
                    if (string.IsNullOrWhiteSpace(fileName) || cache.ContainsKey(fileName))
                        continue;

                    string sourcePath;

                    try
                    {
                        // GetFullPath resolves ".." segments before the containment check, and a
                        // path it rejects is skipped.
                        sourcePath = Path.GetFullPath(Path.Combine(_vaultPath, fileName));
                    }
                    catch
                    {
                        continue;
                    }

                    // Drops targets outside the vault, such as "../x.png", using an ordinal prefix
                    // comparison.
                    if (!sourcePath.StartsWith(vaultPrefix, StringComparison.Ordinal))
                        continue;

                    if (!File.Exists(sourcePath))
                        continue;

                    string tempPath = BuildTempImagePath(directory, fileName);
                    try
                    {
                        // A copy that fails leaves no map entry for that name.
                        File.Copy(sourcePath, tempPath, overwrite: true);
                    }
                    catch
                    {
                        continue;
                    }
                    TryRestrictFileToCurrentUser(tempPath);
                    vaultCopies++;
                    cache[fileName] = new Uri(tempPath).AbsoluteUri;
                }
            }

            // The base URI points at the temp directory only when one was created.
            string? baseUri = string.IsNullOrWhiteSpace(directory)
                ? null
                : BuildDirectoryFileUri(directory);

            Console.WriteLine(
                $"[READER IMAGE] note={noteName} file-backed " +
                $"temp={temporaryImages} copies={vaultCopies} " +
                $"temp-bytes={materializedBytes}");

            return (cache, baseUri);
        }
        finally
        {
            // Runs even when an exception escapes, making this directory current and scheduling
            // the previous one for deletion.
            SwapReaderImageTempDirectory(directory);
        }
    }

    private static string BuildDirectoryFileUri(string directory)
    {
        string full = Path.GetFullPath(directory);
        if (!full.EndsWith(Path.DirectorySeparatorChar))
            full += Path.DirectorySeparatorChar;
        return new Uri(full).AbsoluteUri;
    }

    // Crea un directorio temporal propio del proceso, accesible solo por el usuario actual.
    private static string CreateSecureFoxTempDirectory(string category)
    {
        // The root is shared and created with default permissions. Each call gets its own
        // subfolder named from the process id and a GUID in "N" format (32 hex digits).
        string root = Path.Combine(Path.GetTempPath(), "foxnotes", category);
        Directory.CreateDirectory(root);

        string path = Path.Combine(
            root,
            $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);

        try
        {
            // Platforms without Unix file modes throw here, and the error is ignored.
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch
        {
        }

        return path;
    }

    /// <summary>
    /// Names the file with the lowercase hex SHA-256 of the UTF-8 name (64 characters), so user
    /// names and separators never reach the path and the same name always maps to the same file.
    /// Example: "photo.PNG" gives "&lt;hash&gt;.png".
    /// </summary>
    private static string BuildTempImagePath(string directory, string logicalFileName)
    {
        string stable = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(logicalFileName ?? string.Empty)))
            .ToLowerInvariant();
        string ext = Path.GetExtension(logicalFileName ?? string.Empty).ToLowerInvariant();

        // An extension that is empty, longer than 10 characters, or contains anything other than
        // letters, digits and dots becomes ".img". Example: "a.tar$gz" gives ".img".
        if (string.IsNullOrWhiteSpace(ext) ||
            ext.Length > 10 ||
            ext.Any(ch => ch != '.' && !char.IsLetterOrDigit(ch)))
        {
            ext = ".img";
        }

        return Path.Combine(directory, stable + ext);
    }

    private static void TryRestrictFileToCurrentUser(string path)
    {
        try
        {
            // Owner read and write only. Failures are ignored, as with the directory mode.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records the new directory as current and deletes the previous one later on a background
    /// task. Passing null, as the home screen does, schedules deletion of the last note's
    /// directory. Passing the same path or having no previous one does nothing.
    /// </summary>
    private void SwapReaderImageTempDirectory(string? newDirectory)
    {
        string? previous = _readerImageTempDirectory;
        _readerImageTempDirectory = newDirectory;

        if (string.IsNullOrWhiteSpace(previous) ||
            string.Equals(previous, newDirectory, StringComparison.Ordinal))
        {
            return;
        }

        // Borrado diferido: da tiempo a WebKitGTK a terminar de leer las URIs
        // ya cargadas.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(2));
            try
            {
                if (Directory.Exists(previous))
                    Directory.Delete(previous, recursive: true);
            }
            catch
            {
                // No afecta al editor; en el peor caso queda un directorio temporal.
            }
        });
    }

    private static string GetImageMimeType(string fileName)
    {
        // Lowercasing makes the match case-insensitive. Unknown extensions map to
        // "application/octet-stream".
        string ext = Path.GetExtension(fileName).ToLowerInvariant();

        return ext switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Clears the open-note state and releases the reader image directory before building the home
    /// page. Color preferences go into the CSS exactly as stored, while text values go through
    /// HtmlEncode.
    /// </summary>
    private async Task MostrarPantallaInicioAsync()
    {
        _currentlyOpenedNote = string.Empty;
        _currentNoteIsEncrypted = false;
        SwapReaderImageTempDirectory(null);
        ActualizarTituloPrincipal();
        ActualizarVisibilidadBotones();

        var lang = LocalizationManager.Current;

        // The raw preference strings set the body colors. The parsed Color is used only to derive
        // the panel and border shades.
        string noteBg = Preferences.Default.Get("BgColor", "#1E1E1E");
        string fontColor = Preferences.Default.Get("FontColor", "#D4D4D4");
        string linkColor = Preferences.Default.Get("LinkColor", "#2B88D4");

        Color backgroundColor = GetPreferenceColor("BgColor", "#1E1E1E");
        Color panelColor = CreateSubtlePanelColor(backgroundColor);
        Color borderColor = CreateSubtleBorderColor(backgroundColor);

        string panelBg = ToGtkCssRgb(panelColor);
        string panelBorder = ToGtkCssRgb(borderColor);

        string folderPath = _fileOrchestrator?.GetCurrentFolderPath() ?? string.Empty;
        // The folder counts as available only when its path is set and exists. Otherwise the
        // localized no-folder label is shown.
        bool folderAvailable = !string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath);

        string folderName = folderAvailable
            ? Path.GetFileName(folderPath)
            : lang.HomeNoFolder;

        string provider = GetHomeSyncDisplayText();
        string lastSync = GetHomeLastSyncText();
        int totalNotes = _allNoteDisplayItems.Count;
        int encryptedNotes = _allNoteDisplayItems.Count(i => i.IsEncrypted);

        string foxImageDataUri = await GetHomeFoxImageDataUriAsync();
        // An empty data URI falls back to the emoji block.
        string foxHtml = !string.IsNullOrWhiteSpace(foxImageDataUri)
            ? "<img class='fox-logo' src='" + foxImageDataUri + "' alt='FoxNotes' />"
            : "<div class='fox-fallback'>🦊</div>";

        // The $$ raw string lets single braces stay literal CSS, while {{...}} inserts values.
        string homeHtml = $$"""
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<meta name='viewport' content='width=device-width, initial-scale=1'>
<style>
* {
    box-sizing: border-box;
}

html, body {
    width: 100%;
    max-width: 100%;
    overflow-x: hidden;
}

body {
    margin: 0;
    padding: 48px;
    background: {{noteBg}};
    color: {{fontColor}};
    font-family: 'Segoe UI', Arial, sans-serif;
    overflow-wrap: anywhere;
}

.container {
    max-width: 900px;
    margin: 0 auto;
}

.header {
    display: flex;
    align-items: center;
    gap: 20px;
    margin-bottom: 28px;
}

.fox-logo {
    width: 112px;
    height: auto;
    object-fit: contain;
    filter: drop-shadow(0 8px 18px rgba(0,0,0,0.25));
}

.fox-fallback {
    font-size: 56px;
    line-height: 1;
}

.title-block {
    min-width: 0;
}

.title {
    font-size: 36px;
    font-weight: 700;
    margin-bottom: 8px;
    letter-spacing: -0.5px;
}

.subtitle {
    opacity: 0.72;
    font-size: 15px;
}

.card {
    border: 1px solid {{panelBorder}};
    border-radius: 14px;
    padding: 20px 22px;
    margin-bottom: 16px;
    background: {{panelBg}};
}

.row {
    display: flex;
    justify-content: space-between;
    gap: 24px;
    padding: 7px 0;
    border-bottom: 1px solid {{panelBorder}};
}

.row:last-child {
    border-bottom: none;
}

.label {
    opacity: 0.72;
    white-space: nowrap;
}

.value {
    font-weight: 600;
    text-align: right;
    overflow-wrap: anywhere;
}

.action-card {
    cursor: pointer;
}

.action-card:hover {
    filter: brightness(1.06);
}

.footer {
    margin-top: 36px;
    opacity: 0.72;
    font-size: 13px;
    line-height: 1.7;
}

.footer a {
    color: {{linkColor}};
    text-decoration: none;
    font-weight: 600;
}

.footer a:hover {
    text-decoration: underline;
}

.accent {
    color: {{linkColor}};
}
</style>
</head>
<body>
<div class='container'>

    <div class='header'>
        {{foxHtml}}
        <div class='title-block'>
            <div class='title'>{{HtmlEncode(lang.AppDefaultTitle)}}</div>
            <div class='subtitle'>{{HtmlEncode(lang.HomeSelectNote)}}</div>
        </div>
    </div>

    <div class='card'>
        <div class='row'>
            <span class='label'>{{HtmlEncode(lang.HomeNotebook)}}</span>
            <span class='value'>{{HtmlEncode(folderName)}}</span>
        </div>

        <div class='row'>
            <span class='label'>📄 {{HtmlEncode(lang.HomeNotesCount)}}</span>
            <span class='value'>{{totalNotes}}</span>
        </div>

        <div class='row'>
            <span class='label'>🔒 {{HtmlEncode(lang.HomeEncryptedCount)}}</span>
            <span class='value'>{{encryptedNotes}}</span>
        </div>

        <div class='row'>
            <span class='label'>{{HtmlEncode(lang.HomeSync)}}</span>
            <span class='value'>{{HtmlEncode(provider)}}</span>
        </div>

        <div class='row'>
            <span class='label'>{{HtmlEncode(lang.HomeLastSync)}}</span>
            <span class='value'>{{HtmlEncode(lastSync)}}</span>
        </div>
    </div>

    <div class='card action-card'
         onclick='window.location.href=&quot;foxnotes://open-graph-map&quot;'>
        <div class='row'>
            <span class='label'>{{HtmlEncode(lang.HomeGraphMapTitle)}}</span>
            <span class='value'>{{HtmlEncode(lang.HomeGraphMapAction)}}</span>
        </div>
    </div>

    <div class='card'>
        <div class='row'>
            <span class='label'>{{HtmlEncode(lang.HomeTip)}}</span>
            <span class='value'>{{HtmlEncode(lang.HomeTipText)}}</span>
        </div>
    </div>

    <div class='footer'>
        {{HtmlEncode(lang.HomeFooter)}}
        <br />
        <a href='{{HtmlEncode(lang.HomePrivacyPolicyUrl)}}'>{{HtmlEncode(lang.HomePrivacyPolicy)}}</a>
    </div>

</div>
</body>
</html>
""";

        // Loaded with no base URI, since the page refers to no local files.
        LoadReaderHtml(homeHtml, "home");
    }

    /// <summary>
    /// Caches the data URI after the first success. A failure stores an empty string, which fails
    /// the whitespace check above, so the next call tries again.
    /// </summary>
    private async Task<string> GetHomeFoxImageDataUriAsync()
    {
        if (!string.IsNullOrWhiteSpace(_homeFoxImageDataUri))
            return _homeFoxImageDataUri;

        try
        {
            const string resourceName = "FoxNotes.Home.foxnotes_home_fox.png";

            // A missing resource throws here and is caught below like any other failure.
            await using Stream stream = typeof(MainPage).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException("No se encontró el recurso embebido " + resourceName + ".");

            using MemoryStream ms = new MemoryStream();
            await stream.CopyToAsync(ms);

            byte[] bytes = ms.ToArray();
            string base64 = Convert.ToBase64String(bytes);

            _homeFoxImageDataUri = "data:image/png;base64," + base64;
            return _homeFoxImageDataUri;
        }
        catch (Exception)
        {
            _homeFoxImageDataUri = string.Empty;
            return string.Empty;
        }
    }

    private string GetHomeSyncDisplayText()
    {
        var lang = LocalizationManager.Current;
        string provider = GetConfiguredSyncProvider();

        // Maps the provider id to a localized label. A local folder shows its configured display
        // name, and any unknown id shows the default name.
        return provider switch
        {
            SyncProviderGoogleDrive => lang.SyncProviderGoogleDrive,
            SyncProviderLocalFolder => GetConfiguredSyncDisplayName(),
            SyncProviderDropbox => lang.SyncProviderDropbox,
            SyncProviderWebDav => lang.SyncProviderWebDav,
            _ => lang.SyncDefaultDisplayName
        };
    }

    private string GetHomeLastSyncText()
    {
        // Reads a key scoped to the current workspace.
        string raw = Preferences.Default.Get(
            GetWorkspaceSyncKey("LastSyncUtc"),
            string.Empty);

        // Uses the current culture. ToLocalTime treats an unspecified kind as UTC. Empty or
        // unparseable text shows the "never" label.
        if (DateTime.TryParse(raw, out DateTime parsed))
            return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

        return LocalizationManager.Current.SyncNever;
    }
}
