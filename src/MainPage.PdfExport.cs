/*
 * Exports the open note to a PDF on Linux. A GTK4 save dialog picks the destination, and for
 * encrypted notes the password comes from the temporary holder or a prompt. The export service
 * then runs behind a busy overlay, and success or error is reported only after cleanup. Helpers
 * build a sanitized default file name and a collision-free automatic export path from an
 * environment variable, a preference or standard user folders. Another helper selects a note in
 * the list while _suppressNoteSelection is raised.
 */
using Microsoft.Maui.Controls;
using System.Security.Cryptography;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using FoxNotes.Resources.Languages;
using System.IO;
using System.Text;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;

// 👇 IGNORAR ADVERTENCIAS DE DEPRECACIÓN (APIs marcadas como obsoletas por Microsoft pero las únicas que funcionan)
#pragma warning disable CS0618

namespace FoxNotes;

public partial class MainPage : ContentPage
{
    // --- MENÚ PDF (Linux) ---
    private async void OnExportPdfClicked(object sender, EventArgs e)
    {
        // Nothing happens while another operation is busy or when no note is open. The working
        // folder must also be reachable before any dialog opens.
        if (_isBusy || string.IsNullOrWhiteSpace(_currentlyOpenedNote))
            return;

        if (!await EnsureWorkingFolderAvailableAsync())
            return;

        var lang = LocalizationManager.Current;
        // Results and error texts are gathered here so the final alerts run only after the finally
        // block has zeroed the password buffer and removed the overlay.
        byte[]? passwordBytes = null;
        bool busyShown = false;
        bool exported = false;
        string? exportedPath = null;
        string? errorTitle = null;
        string? errorBody = null;

        Console.WriteLine(
            $"[PDF LINUX] click note={_currentlyOpenedNote} " +
            $"encrypted={_currentNoteIsEncrypted}"
        );

        try
        {
            // ------------------------------------------------------------
            // FASE 0: estabilización + selector nativo GTK4
            // ------------------------------------------------------------
            // El FileDialog de GTK debe abrirse desde un GtkWindow real.
            // No mostramos overlay encima del selector para evitar
            // dos estados de carga compitiendo a la vez.
            await WaitForGtkUiSettledAsync(80);

            var saveDialog = Gtk.FileDialog.New();
            saveDialog.SetTitle("Guardar PDF");
            saveDialog.SetModal(true);
            saveDialog.SetInitialName(BuildDefaultPdfFileName(_currentlyOpenedNote));

            // If the window handler is not a GTK window, parentWindow is null and the dialog opens
            // without a parent.
            var parentWindow = Window?.Handler?.PlatformView as Gtk.Window;

            Console.WriteLine(
                "[PDF LINUX] save dialog begin parent=" +
                (parentWindow == null ? "none" : "gtk-window")
            );

            // A null file means the user cancelled. Returning inside the try still runs finally,
            // but nothing needs undoing because no overlay or password exists yet.
            var saveFile = await saveDialog.SaveAsync(parentWindow);

            if (saveFile == null)
            {
                Console.WriteLine("[PDF LINUX] save dialog cancelled");
                return;
            }

            string outputPath = saveFile.GetPath();

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                errorTitle = lang.MsgPdfErrorTitle;
                errorBody = "No se pudo obtener la ruta seleccionada para el PDF.";
                await DisplayAlert(errorTitle, errorBody, lang.OkBtn);
                return;
            }

            // The check ignores case, so "Notes.PDF" is kept as is, while "Notes.txt" becomes
            // "Notes.txt.pdf".
            if (!string.Equals(Path.GetExtension(outputPath), ".pdf", StringComparison.OrdinalIgnoreCase))
                outputPath += ".pdf";

            exportedPath = outputPath;

            Console.WriteLine($"[PDF LINUX] selected destination={outputPath}");

            // ------------------------------------------------------------
            // FASE 1: contraseña si corresponde
            // ------------------------------------------------------------
            if (_currentNoteIsEncrypted)
            {
                // An empty array from the holder counts as no cached password, so the prompt is
                // shown.
                passwordBytes = _tempPasswordHolder.GetPasswordBytes();

                if (passwordBytes == null || passwordBytes.Length == 0)
                {
                    Console.WriteLine("[PDF LINUX] password prompt begin");

                    var passResult = await ShowPasswordDialogAsync(_currentlyOpenedNote, forCreation: false);

                    // A null password from the dialog means the prompt was cancelled, and the
                    // export is abandoned silently.
                    if (passResult.password == null)
                    {
                        Console.WriteLine("[PDF LINUX] password prompt cancelled");
                        return;
                    }

                    // The password is stored for later reuse, while passwordBytes gets its own
                    // UTF-8 array that the finally block zeroes.
                    _tempPasswordHolder.SetPassword(passResult.password);
                    passwordBytes = Encoding.UTF8.GetBytes(passResult.password);

                    Console.WriteLine("[PDF LINUX] password prompt complete");
                }
                else
                {
                    Console.WriteLine("[PDF LINUX] password cache hit");
                }
            }

            // ------------------------------------------------------------
            // FASE 2: estabilizar selector/teclado antes del overlay
            // ------------------------------------------------------------
            await WaitForGtkUiSettledAsync(100);

            // The overlay appears only after both dialogs have closed, and busyShown lets finally
            // hide it only when it was actually shown.
            ShowBusy(lang.MsgExportingPdf);
            busyShown = true;
            Console.WriteLine("[PDF LINUX] busy shown");

            // Frame extra para que el overlay aparezca antes de empezar trabajo pesado.
            await WaitForGtkUiSettledAsync(35);

            // ------------------------------------------------------------
            // FASE 3: exportar usando la ruta exacta
            // ------------------------------------------------------------
            Console.WriteLine("[PDF LINUX] export service begin");

            // The service receives the exact chosen path and the current folder. passwordBytes
            // stays null for unencrypted notes.
            await _pdfService.ExportToPdfAsync(
                _currentlyOpenedNote,
                _fileOrchestrator.GetCurrentFolderPath(),
                outputPath,
                passwordBytes
            );

            Console.WriteLine("[PDF LINUX] export service complete");
            exported = true;
        }
        catch (CryptographicException)
        {
            // A CryptographicException is reported as a wrong password, and both password caches
            // are cleared so the next attempt prompts again.
            _tempPasswordHolder.Clear();
            _fileOrchestrator.ClearPasswordCache();

            errorTitle = lang.MsgError;
            errorBody = lang.InvalidPassword;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PDF LINUX] ERROR {ex.GetType().Name}: {ex.Message}");

            errorTitle = lang.MsgPdfErrorTitle;
            // Any other failure appends the exception message to the localized error body.
            errorBody = $"{lang.MsgPdfErrorBody}\n\n{ex.Message}";
        }
        finally
        {
            if (passwordBytes != null)
            {
                // Zeroing runs on success, error and cancellation alike, so password bytes do not
                // stay in memory after the handler.
                CryptographicOperations.ZeroMemory(passwordBytes);
            }

            if (busyShown)
            {
                HideBusy();
                // A short settle after hiding the overlay comes before any alert is displayed.
                await WaitForGtkUiSettledAsync(80);
            }
        }

        if (exported)
        {
            Console.WriteLine($"[PDF LINUX] exported={exportedPath}");
            await DisplayAlert(
                lang.MsgPdfSuccessTitle,
                $"{lang.MsgPdfSuccess}\n\n{exportedPath}",
                lang.OkBtn);
            return;
        }

        // Cancellations leave errorBody null and end silently. The unreadable-path case already
        // showed its alert and returned before this point.
        if (!string.IsNullOrWhiteSpace(errorBody))
        {
            await DisplayAlert(errorTitle ?? lang.MsgError, errorBody, lang.OkBtn);
        }
    }

    private static string BuildDefaultPdfFileName(string? noteName)
    {
        string baseName = Path.GetFileNameWithoutExtension(noteName ?? "");

        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "FoxNotes";

        // Reemplaza todo lo que no se puede usar en un nombre de archivo.
        baseName = System.Text.RegularExpressions.Regex.Replace(baseName, "[\\/:*?\"<>|]", "_");

        return $"{baseName}.pdf";
    }

    private static string BuildAutomaticPdfExportPath(string? noteName)
    {
        // Si quieres forzar otra carpeta de pruebas, exporta esta variable en Linux:
        // export FOXNOTES_PDF_EXPORT_DIR="$HOME/Documentos"
        string? envDir = Environment.GetEnvironmentVariable("FOXNOTES_PDF_EXPORT_DIR");

        if (string.IsNullOrWhiteSpace(envDir))
        {
            try
            {
                envDir = Preferences.Default.Get("PdfExportFolder", string.Empty);
            }
            catch
            {
                envDir = string.Empty;
            }
        }
        string targetDir = FirstUsableDirectory(
            envDir,
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Directory.GetCurrentDirectory());

        // FirstUsableDirectory returns only an existing directory or the temp path, so this call
        // normally has nothing to create.
        Directory.CreateDirectory(targetDir);

        return BuildUniqueFilePath(Path.Combine(targetDir, BuildDefaultPdfFileName(noteName)));
    }

    private static string FirstUsableDirectory(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            // Blank candidates are skipped. Relative paths resolve against the current directory,
            // and paths that make GetFullPath throw are passed over.
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            try
            {
                var full = Path.GetFullPath(candidate);
                if (Directory.Exists(full))
                    return full;
            }
            catch
            {
                // ignorar rutas raras o inválidas y probar la siguiente
            }
        }

        // The temp folder is the fallback when no candidate exists.
        return Path.GetTempPath();
    }

    private static string BuildUniqueFilePath(string desiredPath)
    {
        string fullPath = Path.GetFullPath(desiredPath);

        // A free path is returned unchanged, in its full form.
        if (!File.Exists(fullPath))
            return fullPath;

        string directory = Path.GetDirectoryName(fullPath) ?? Directory.GetCurrentDirectory();
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
        string extension = Path.GetExtension(fullPath);

        // Numbered names are tried from " (2)" up to " (9999)", and the first free one wins. For
        // example, if report.pdf and report (2).pdf exist, the result is report (3).pdf.
        for (int i = 2; i < 10000; i++)
        {
            string candidate = Path.Combine(directory, $"{nameWithoutExtension} ({i}){extension}");
            if (!File.Exists(candidate))
                return candidate;
        }

        // If every numbered name is taken, a timestamp to the second is appended, and this name is
        // not checked for existence.
        return Path.Combine(directory, $"{nameWithoutExtension}-{DateTime.Now:yyyyMMdd-HHmmss}{extension}");
    }

    private void SeleccionarNotaSinRecargar(string noteName)
    {
        // The match compares FileName ignoring case and takes the first hit. No match leaves the
        // selection untouched.
        var match = _allNoteDisplayItems.FirstOrDefault(x =>
            string.Equals(x.FileName, noteName, StringComparison.OrdinalIgnoreCase));

        if (match != null && NotesListView.SelectedItem != match)
        {
            // The flag is raised only for this assignment and reset in finally even if setting
            // SelectedItem throws. The assignment is skipped when the item is already selected.
            _suppressNoteSelection = true;
            try
            {
                NotesListView.SelectedItem = match;
            }
            finally
            {
                _suppressNoteSelection = false;
            }
        }
    }
}
#pragma warning restore CS0618
