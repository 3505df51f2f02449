using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using FoxNotes.Resources.Languages;
using FoxNotes.Services;

namespace FoxNotes;

public partial class MainPage : ContentPage
{
    private bool OnGtkWebViewDecidePolicy(
        WebKit.WebView sender,
        WebKit.WebView.DecidePolicySignalArgs args)
    {
        if (args.DecisionType != WebKit.PolicyDecisionType.NavigationAction)
        {
            return false;
        }

        if (args.Decision is not WebKit.NavigationPolicyDecision decision)
        {
            return false;
        }

        var action = decision.GetNavigationAction();
        var request = action.GetRequest();
        var uri = request.GetUri();

        if (string.IsNullOrWhiteSpace(uri))
        {
            return false;
        }

        var isWikiLink = uri.StartsWith("wiki:///", StringComparison.OrdinalIgnoreCase);
        var isFoxNotesLink = uri.StartsWith("foxnotes://", StringComparison.OrdinalIgnoreCase);
        var isExternalHttpLink =
            uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        if (!isWikiLink && !isFoxNotesLink && !isExternalHttpLink)
        {
            return false;
        }

        // Ignoring the decision stops WebKit from loading the URI itself. The app then handles it
        // in HandleWebUriAsync.
        args.Decision.Ignore();

        // The signal handler must return at once, so the async work is queued on the dispatcher.
        // Any exception there becomes an error alert instead of escaping the queued lambda.
        Dispatcher.Dispatch(async () =>
        {
            try
            {
                await HandleWebUriAsync(uri);
            }
            catch (Exception ex)
            {
                await DisplayAlert(LocalizationManager.Current.MsgError, ex.Message, LocalizationManager.Current.OkBtn);
            }
        });

        return true;
    }

    private async Task HandleWebUriAsync(string uri)
    {
        if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Launcher failures, such as a malformed URI or no handler, are swallowed, so a
                // bad external link does nothing.
                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(uri));
            }
            catch (Exception)
            {
            }

            return;
        }

        if (uri.StartsWith("foxnotes://", StringComparison.OrdinalIgnoreCase))
        {
            // The graph actions are matched by prefix because they carry a ?file= query. Home is
            // matched exactly.
            if (uri.StartsWith("foxnotes://graph-open-note", StringComparison.OrdinalIgnoreCase))
            {
                await AbrirNotaDesdeGrafoAsync(uri);
                return;
            }

            if (uri.StartsWith("foxnotes://graph-preview-image", StringComparison.OrdinalIgnoreCase))
            {
                await MostrarVistaPreviaImagenDesdeGrafoAsync(uri);
                return;
            }
            
            if (uri.Equals("foxnotes://home", StringComparison.OrdinalIgnoreCase))
            {
                await MostrarPantallaInicioAsync();
                return;
            }

            if (uri.StartsWith("foxnotes://open-graph-map", StringComparison.OrdinalIgnoreCase))
            {
                await AbrirMapaDeBovedaAsync();
                return;
            }
            
            CurrentNoteTitle.Text = "Acción FoxNotes todavía no conectada: " + uri;
            return;
        }

        if (!uri.StartsWith("wiki:///", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var target = Uri.UnescapeDataString(uri.Substring("wiki:///".Length));

        var pageName = target;
        string? section = null;

        // "@self:Intro" targets a section of the note already open. Spaces become underscores,
        // matching the ids the scroll script looks up.
        if (target.StartsWith("@self:", StringComparison.OrdinalIgnoreCase))
        {
            pageName = _currentlyOpenedNote;
            section = target.Substring("@self:".Length).Replace(" ", "_");
        }
        else
        {
            // Only the first '#' splits page from section. A leading '#' gives an empty page name,
            // which is rejected below.
            var hashIndex = target.IndexOf('#');

            if (hashIndex >= 0)
            {
                pageName = target.Substring(0, hashIndex);
                section = target.Substring(hashIndex + 1).Replace(" ", "_");
            }
        }



        if (string.IsNullOrWhiteSpace(pageName))
        {
            return;
        }

        // Refuses targets like "../outside" that would resolve to a file outside the vault folder.
        if (!IsNoteNameInsideVault(pageName))
        {
            return;
        }

        // A same-note section link only scrolls the current page and does not reload the note. The
        // page name is compared case-insensitively.
        if (string.Equals(pageName, _currentlyOpenedNote, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(section))
        {
            // Backslashes are escaped before quotes, so the id can sit inside a single-quoted
            // JavaScript string literal. Escaping in the other order would double the quote's own
            // escape.
            var safeSection = section.Replace("\\", "\\\\").Replace("'", "\\'");
            var js =
                "var e=document.getElementById('" + safeSection + "');" +
                "if(e)e.scrollIntoView({behavior:'smooth',block:'start'});";

            await WikiWebView.EvaluateJavaScriptAsync(js);
            return;
        }

        // A note counts as existing if either its encrypted form or its plain .txt file is
        // present. The .txt path uses the orchestrator's normalized page name.
        var encryptedExists = _fileOrchestrator.IsEncryptedFile(pageName);
        var plainExists = File.Exists(Path.Combine(_vaultPath, FoxFileOrchestratorService.NormalizePageName(pageName) + ".txt"));

        if (!encryptedExists && !plainExists)
        {
            var lang = LocalizationManager.Current;

            // Asks before creating a missing note. Declining leaves the view unchanged.
            var shouldCreate = await DisplayAlert(
                lang.MsgNoteNotFoundTitle,
                string.Format(lang.MsgNoteNotFoundBody, pageName),
                lang.Yes,
                lang.No);

            if (!shouldCreate)
            {
                return;
            }

            // New notes start as plain text, holding only a level-two heading with the page name.
            var newPackage = new FoxNotePackage
            {
                Content = "== " + pageName + " ==\n\n",
                IsEncrypted = false
            };

            await _fileOrchestrator.SaveNoteAsync(pageName, newPackage);

            try
            {
                // A manifest registration failure is ignored, so the note file exists even if the
                // manifest was not updated.
                await _manifestService.RegistrarNotaCreadaAsync(_vaultPath, pageName, false);
            }
            catch (Exception)
            {
            }

            await RefreshNoteListAsync();
            ScheduleAutoSync("Nota creada desde enlace wiki");
        }

        // Reached both for existing notes and for notes just created above.
        await OpenNoteAsync(pageName);

        if (!string.IsNullOrWhiteSpace(section))
        {
            var safeSection = section.Replace("\\", "\\\\").Replace("'", "\\'");

            // Waits 120 ms after opening before looking up the element. If the element is not
            // present, the script does nothing, and script errors are ignored.
            await Task.Delay(120);

            var js =
                "var e=document.getElementById('" + safeSection + "');" +
                "if(e)e.scrollIntoView({behavior:'smooth',block:'start'});";

            try
            {
                await WikiWebView.EvaluateJavaScriptAsync(js);
            }
            catch
            {
            }
        }
    }

    
    /// <summary>
    /// Builds the vault's graph and shows it in the reader. It does nothing while another operation
    /// holds _isBusy or when no working folder is available.
    /// </summary>
    private async Task AbrirMapaDeBovedaAsync()
    {
        if (_isBusy)
        {
            return;
        }

        if (!await EnsureWorkingFolderAvailableAsync())
        {
            return;
        }

        var lang = LocalizationManager.Current;
        ShowBusy(lang.GraphBuildingMap);

        try
        {
            var folderPath = _fileOrchestrator.GetCurrentFolderPath();
            Services.Graph.FoxGraphCache cache = null!;

            // The graph cache is built or loaded on a thread-pool thread, keeping the UI
            // responsive. The result is assigned back to the captured local.
            await Task.Run(async () =>
            {
                cache = await _graphCacheBuilder.GetOrBuildGraphCacheAsync(folderPath);
            });

            // Raw colour strings go to the renderer, while the panel and border colours are
            // derived from the background colour and converted to GTK CSS rgb text.
            var bgColor = Preferences.Default.Get("BgColor", "#1E1E1E");
            var fontColor = Preferences.Default.Get("FontColor", "#D4D4D4");
            var linkColor = Preferences.Default.Get("LinkColor", "#2B88D4");
            var appPanelBaseColor = GetPreferenceColor("BgColor", "#1E1E1E");
            var graphPanelColor = ToGtkCssRgb(CreateSubtlePanelColor(appPanelBaseColor));
            var graphPanelBorderColor = ToGtkCssRgb(CreateSubtleBorderColor(appPanelBaseColor));

            var html = Services.Graph.FoxGraph3DHtmlRenderer.RenderGraph3DHtml(
                cache,
                bgColor,
                fontColor,
                linkColor,
                graphPanelColor,
                graphPanelBorderColor);

            // The generated page is loaded with the "graph-map" tag and no third argument.
            LoadReaderHtml(
                html,
                "graph-map",
                null);
        }
        catch (Exception ex)
        {
            await DisplayAlert(lang.MsgError, string.Format(lang.GraphBuildErrorMessage, ex.Message), lang.OkBtn);
        }
        finally
        {
            // HideBusy runs on success and on failure, so the busy state set by ShowBusy is always
            // cleared.
            HideBusy();
        }
    }

    /// <summary>
    /// Checks that a note name resolves inside the vault folder. With an empty _vaultPath the
    /// current directory is used as the base. Example: vault /v with name "../x" gives /x.txt,
    /// relative path "../x.txt", so the result is false. Any path exception also yields false.
    /// </summary>
    private bool IsNoteNameInsideVault(string noteName)
    {
        try
        {
            var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(_vaultPath) ? "." : _vaultPath);
            var fullPath = Path.GetFullPath(Path.Combine(baseFullPath, noteName + ".txt"));
            var relativePath = Path.GetRelativePath(baseFullPath, fullPath);

            return relativePath != ".." &&
                   !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                   !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) &&
                   !Path.IsPathRooted(relativePath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool TryGetGraphFileNameFromUrl(string url, out string fileName)
    {
        fileName = string.Empty;

        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        try
        {
            var queryIndex = url.IndexOf('?');

            if (queryIndex < 0)
            {
                return false;
            }

            var query = url.Substring(queryIndex + 1);
            var parts = query.Split('&', StringSplitOptions.None);

            foreach (var part in parts)
            {
                var equalIndex = part.IndexOf('=');

                if (equalIndex < 0)
                {
                    continue;
                }

                var key = part.Substring(0, equalIndex);

                if (!key.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var rawValue = part.Substring(equalIndex + 1);
                var decodedValue = Uri.UnescapeDataString(rawValue);

                // The first "file" parameter decides the result. An empty value fails even if a
                // later "file" parameter exists.
                if (string.IsNullOrWhiteSpace(decodedValue))
                {
                    return false;
                }

                if (decodedValue.Contains('/') ||
                    decodedValue.Contains('\\') ||
                    decodedValue.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }

                fileName = decodedValue;
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Resolves a bare graph file name against the vault folder. It succeeds only when the working
    /// folder is available, the resolved path stays under the vault, and the file exists.
    /// </summary>
    private bool TryResolveGraphFilePath(string fileName, out string fullPath)
    {
        fullPath = string.Empty;

        if (string.IsNullOrWhiteSpace(fileName) ||
            !IsWorkingFolderAvailable())
        {
            return false;
        }

        try
        {
            var baseFullPath = Path.GetFullPath(_vaultPath);
            fullPath = Path.GetFullPath(Path.Combine(baseFullPath, fileName));

            var relativePath = Path.GetRelativePath(baseFullPath, fullPath);

            // Any relative path starting with ".." is treated as outside the vault and rejected.
            if (relativePath.StartsWith("..", StringComparison.Ordinal) ||
                Path.IsPathRooted(relativePath))
            {
                return false;
            }

            return File.Exists(fullPath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a note picked in the graph. Encrypted .fox files and non-.txt files are refused with
    /// an alert, and so are names that do not resolve to an existing vault file.
    /// </summary>
    private async Task AbrirNotaDesdeGrafoAsync(string url)
    {
        var lang = LocalizationManager.Current;

        if (!TryGetGraphFileNameFromUrl(url, out var fileName))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphInvalidFileName,
                lang.OkBtn);
            return;
        }

        if (fileName.EndsWith(".fox", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphEncryptedNotesCannotOpen,
                lang.OkBtn);
            return;
        }

        if (!fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphFileIsNotTextNote,
                lang.OkBtn);
            return;
        }

        if (!TryResolveGraphFilePath(fileName, out _))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphFileUnavailable,
                lang.OkBtn);
            return;
        }

        // The .txt extension is already guaranteed at this point, so the title is the file name
        // without it. Example: "Diario.txt" becomes "Diario".
        var noteTitle = fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            ? fileName.Substring(0, fileName.Length - ".txt".Length)
            : fileName;

        await OpenNoteAsync(noteTitle);
    }

    /// <summary>
    /// Shows an image file chosen in the graph by sending it as a base64 data URL to the page's
    /// foxNotesShowImagePreview function. Encrypted .fox files cannot be previewed.
    /// </summary>
    private async Task MostrarVistaPreviaImagenDesdeGrafoAsync(string url)
    {
        var lang = LocalizationManager.Current;

        if (!TryGetGraphFileNameFromUrl(url, out var fileName))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphInvalidFileName,
                lang.OkBtn);
            return;
        }

        if (fileName.EndsWith(".fox", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphEncryptedImagesCannotPreview,
                lang.OkBtn);
            return;
        }

        if (!TryResolveGraphFilePath(fileName, out var fullPath))
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                lang.GraphFileUnavailable,
                lang.OkBtn);
            return;
        }

        try
        {
            // The whole file is read before the size check. Empty files and files over the limit
            // are both refused with an alert.
            var bytes = await File.ReadAllBytesAsync(fullPath);

            if (bytes.Length == 0)
            {
                await DisplayAlert(
                    lang.GraphActionNotAvailable,
                    lang.GraphFileEmpty,
                    lang.OkBtn);
                return;
            }

            // 25 * 1024 * 1024 = 26,214,400 bytes is the largest image sent to the page.
            const int maxPreviewBytes = 25 * 1024 * 1024;

            if (bytes.Length > maxPreviewBytes)
            {
                await DisplayAlert(
                    lang.GraphActionNotAvailable,
                    lang.GraphImageTooLarge,
                    lang.OkBtn);
                return;
            }

            var mimeType = GetImageMimeType(fileName);
            var dataUrl = "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);

            // JsonSerializer.Serialize wraps each value in double quotes and escapes it, which
            // yields valid JavaScript string literals for the call below.
            var dataUrlJs = JsonSerializer.Serialize(dataUrl);
            var fileNameJs = JsonSerializer.Serialize(fileName);

            var js =
    $"window.foxNotesShowImagePreview({dataUrlJs}, {fileNameJs});";

            await WikiWebView.EvaluateJavaScriptAsync(js);
        }
        catch (Exception ex)
        {
            await DisplayAlert(
                lang.GraphActionNotAvailable,
                ex.Message,
                lang.OkBtn);
        }
    }

    private void WikiWebView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url))
        {
            return;
        }

        if (e.Url.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (e.Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (e.Url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var isWikiLink = e.Url.StartsWith("wiki:///", StringComparison.OrdinalIgnoreCase);
        var isFoxNotesLink = e.Url.StartsWith("foxnotes://", StringComparison.OrdinalIgnoreCase);
        var isExternalHttpLink =
            e.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            e.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        if (!isWikiLink && !isFoxNotesLink && !isExternalHttpLink)
        {
            return;
        }

        e.Cancel = true;

        Dispatcher.Dispatch(async () =>
        {
            try
            {
                await HandleWebUriAsync(e.Url);
            }
            catch (Exception ex)
            {
                await DisplayAlert(LocalizationManager.Current.MsgError, ex.Message, LocalizationManager.Current.OkBtn);
            }
        });
    }
    
    /// <summary>
    /// Sync provider for the current workspace key. When nothing is stored it returns
    /// SyncProviderNone, and the rest of the sync UI reads that as "no sync".
    /// </summary>
    private string GetConfiguredSyncProvider()
    {
        var key = GetWorkspaceSyncKey("Provider");
        return Preferences.Default.Get(key, SyncProviderNone);
    }

    private void SetConfiguredSyncProvider(string provider)
    {
        var key = GetWorkspaceSyncKey("Provider");
        Preferences.Default.Set(key, provider);
    }

    private string GetConfiguredSyncDisplayName()
    {
        var key = GetWorkspaceSyncKey("DisplayName");
        return Preferences.Default.Get(key, LocalizationManager.Current.SyncDefaultDisplayName);
    }

    private void SetConfiguredSyncDisplayName(string displayName)
    {
        var key = GetWorkspaceSyncKey("DisplayName");
        Preferences.Default.Set(key, displayName);
    }

    private string GetConfiguredLocalBackupFolder()
    {
        var key = GetWorkspaceSyncKey("LocalBackupFolder");
        return Preferences.Default.Get(key, string.Empty);
    }

    private void SetConfiguredLocalBackupFolder(string path)
    {
        var key = GetWorkspaceSyncKey("LocalBackupFolder");
        Preferences.Default.Set(key, path);
    }

    private string GetConfiguredWebDavUrl()
    {
        var key = GetWorkspaceSyncKey("WebDav.Url");
        return Preferences.Default.Get(key, string.Empty);
    }

    private void SetConfiguredWebDavUrl(string url)
    {
        var key = GetWorkspaceSyncKey("WebDav.Url");
        Preferences.Default.Set(key, url);
    }

    private string GetConfiguredWebDavUserName()
    {
        var key = GetWorkspaceSyncKey("WebDav.UserName");
        return Preferences.Default.Get(key, string.Empty);
    }

    private void SetConfiguredWebDavUserName(string userName)
    {
        var key = GetWorkspaceSyncKey("WebDav.UserName");
        // A null user name is stored as an empty string.
        Preferences.Default.Set(key, userName ?? string.Empty);
    }

    /// <summary>
    /// A read failure from SecureStorage gives the same empty string as a missing password.
    /// </summary>
    private async Task<string> GetConfiguredWebDavPasswordAsync()
    {
        try
        {
            var key = GetWorkspaceSyncKey("WebDav.Password");
            return await SecureStorage.Default.GetAsync(key) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An empty or null password removes the stored entry, and errors from that removal are
    /// ignored. Errors from SetAsync are not caught and reach the caller.
    /// </summary>
    private async Task SetConfiguredWebDavPasswordAsync(string password)
    {
        var key = GetWorkspaceSyncKey("WebDav.Password");

        if (string.IsNullOrEmpty(password))
        {
            try
            {
                SecureStorage.Default.Remove(key);
            }
            catch
            {
            }

            return;
        }

        await SecureStorage.Default.SetAsync(key, password);
    }

    /// <summary>
    /// Clears the WebDAV URL and user name from Preferences and the password from SecureStorage. It
    /// does not change the configured provider or display name.
    /// </summary>
    private void ClearConfiguredWebDavSettings()
    {
        Preferences.Default.Remove(GetWorkspaceSyncKey("WebDav.Url"));
        Preferences.Default.Remove(GetWorkspaceSyncKey("WebDav.UserName"));

        try
        {
            SecureStorage.Default.Remove(GetWorkspaceSyncKey("WebDav.Password"));
        }
        catch
        {
        }
    }

    private static string NormalizeWebDavUrlInput(string rawUrl)
    {
        var lang = LocalizationManager.Current;

        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            throw new ArgumentException(lang.SyncWebDavInvalidUrl);
        }

        var value = rawUrl.Trim();

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "http://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException(lang.SyncWebDavInvalidUrl);
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException(lang.SyncWebDavInvalidUrl);
        }

        var normalized = uri.AbsoluteUri;

        if (!normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }

        return normalized;
    }

    private static string BuildWebDavDisplayName(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "WebDAV - " + uri.Host;
        }

        return SyncProviderWebDav;
    }

    /// <summary>
    /// Builds multi-line text: the detected methods line ("-" when none), then "- " items under a
    /// warnings heading and an errors heading. Each section appears only when its list is
    /// non-empty. The final Trim drops the trailing newline.
    /// </summary>
    private static string FormatWebDavCapabilities(Services.Sync.FoxWebDavCapabilities capabilities)
    {
        var lang = LocalizationManager.Current;

        var sb = new StringBuilder();
        var methodsText = string.IsNullOrWhiteSpace(capabilities.SupportedMethodsCsv)
            ? "-"
            : capabilities.SupportedMethodsCsv;

        sb.AppendLine($"{lang.SyncWebDavDetectedMethods}: {methodsText}");

        if (capabilities.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(lang.SyncWebDavWarnings + ":");

            foreach (var warning in capabilities.Warnings)
            {
                sb.AppendLine("- " + warning);
            }
        }

        if (capabilities.Errors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(lang.SyncWebDavErrors + ":");

            foreach (var error in capabilities.Errors)
            {
                sb.AppendLine("- " + error);
            }
        }

        return sb.ToString().Trim();
    }

    private string GetLastSyncResult()
    {
        var key = GetWorkspaceSyncKey("LastResult");
        return Preferences.Default.Get(key, LocalizationManager.Current.SyncNoRunsYet);
    }

    private void SetLastSyncResult(string text)
    {
        var key = GetWorkspaceSyncKey("LastResult");
        Preferences.Default.Set(key, text);
    }

    private void SetLastSyncUtc(DateTime utc)
    {
        var key = GetWorkspaceSyncKey("LastSyncUtc");
        // The "O" format is the ISO 8601 round-trip form, which keeps the UTC kind when parsed
        // back.
        Preferences.Default.Set(key, utc.ToString("O"));
    }

    
    
    /// <summary>
    /// Starts or restarts the debounced automatic sync. It does nothing unless the active provider
    /// has its target set: a backup folder for local-folder sync or a URL for WebDAV.
    /// </summary>
    private void ScheduleAutoSync(string reason)
    {
        var provider = GetConfiguredSyncProvider();
        var hasLocalTarget =
            provider == SyncProviderLocalFolder &&
            !string.IsNullOrWhiteSpace(GetConfiguredLocalBackupFolder());

        var hasWebDav =
            provider == SyncProviderWebDav &&
            !string.IsNullOrWhiteSpace(GetConfiguredWebDavUrl());

        if (!hasLocalTarget && !hasWebDav)
        {
            return;
        }

        // Cancelling the previous token means calls arriving within AutoSyncDebounceMs of each
        // other collapse into one run. Only the last reason is logged as firing.
        _autoSyncCts?.Cancel();
        _autoSyncCts = new CancellationTokenSource();
        var token = _autoSyncCts.Token;

        if (BtnSync != null)
        {
            BtnSync.Text = LocalizationManager.Current.SyncStatusPending;
        }

        Console.WriteLine(
            $"[SYNC AUTO] scheduled reason={reason} delay={AutoSyncDebounceMs}ms");

        // The task is not awaited. DebouncedAutoSyncAsync catches its own exceptions and reports
        // them on the sync button.
        _ = DebouncedAutoSyncAsync(token, reason);
    }

    private async Task DebouncedAutoSyncAsync(CancellationToken token, string reason)
    {
        try
        {
            // A cancelled delay throws TaskCanceledException, which the catch below swallows as a
            // replaced run.
            await Task.Delay(AutoSyncDebounceMs, token);

            if (token.IsCancellationRequested)
            {
                return;
            }

            Console.WriteLine("[SYNC AUTO] firing reason=" + reason);

            // Two completion sources track the dispatched work: one for when it starts and one for
            // when it finishes. RunContinuationsAsynchronously keeps the awaiting code off the
            // dispatcher's stack.
            var dispatchStarted = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            var dispatchCompletion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            Dispatcher.Dispatch(async () =>
            {
                dispatchStarted.TrySetResult(true);

                try
                {
                    Console.WriteLine(
                        "[SYNC AUTO] dispatch entered reason=" + reason);

                    // The provider is read again inside the dispatch, so a change made during the
                    // debounce delay picks the sync path.
                    if (GetConfiguredSyncProvider() == SyncProviderWebDav)
                    {
                        await RunConfiguredWebDavSyncAsync(silent: true);
                    }
                    else
                    {
                        await RunConfiguredLocalFolderSyncAsync(silent: true);
                    }

                    dispatchCompletion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    dispatchCompletion.TrySetException(ex);
                }
            });

            // If the dispatcher has not started the lambda within 2 seconds, the run is reported
            // as an error. The queued lambda is not withdrawn and may still run later.
            var startTimeout =
                Task.Delay(TimeSpan.FromSeconds(2));

            var firstResult =
                await Task.WhenAny(dispatchStarted.Task, startTimeout);

            if (firstResult != dispatchStarted.Task)
            {
                throw new InvalidOperationException(
                    "El Dispatcher de MainPage no inició el AutoSync.");
            }

            // Sync exceptions come back through TrySetException and are rethrown here, so the
            // error branch below sets the button text.
            await dispatchCompletion.Task;
            Console.WriteLine(
                "[SYNC AUTO] dispatch complete reason=" + reason);
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                "[SYNC AUTO] dispatch ERROR " + ex.GetType().Name + ": " + ex.Message);

            Dispatcher.Dispatch(() =>
            {
                if (BtnSync != null)
                {
                    BtnSync.Text = LocalizationManager.Current.SyncStatusError;
                }
            });
        }
    }

    /// <summary>
    /// Wraps a remote storage provider so its progress messages reach ReportManualSyncProgress.
    /// </summary>
    private Services.Sync.IFoxRemoteStorageProvider CreateManualSyncProgressProvider(
        Services.Sync.IFoxRemoteStorageProvider provider)
    {
        return new Services.Sync.FoxProgressRemoteStorageProvider(
            provider,
            ReportManualSyncProgress);
    }

    /// <summary>
    /// May be called from a non-UI thread, so the label update is dispatched. Blank messages are
    /// dropped, and so are messages that arrive once _manualSyncProgressActive is false.
    /// </summary>
    private void ReportManualSyncProgress(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        Dispatcher.Dispatch(() =>
        {
            if (!_manualSyncProgressActive)
            {
                return;
            }

            SyncManualProgressLabel.Text = message;

            Console.WriteLine(
                "[SYNC PROGRESS] " + message.Replace("\n", " | "));
        });
    }

    /// <summary>
    /// A blank message falls back to the localized "running" text. Z-index 1000 and
    /// InputTransparent false keep the overlay on top and stop touches reaching the page while it
    /// is shown.
    /// </summary>
    private void ShowManualSyncProgress(string message)
    {
        SyncManualProgressLabel.Text = string.IsNullOrWhiteSpace(message)
            ? LocalizationManager.Current.SyncRunningMessage
            : message;

        SyncManualProgressOverlay.IsVisible = true;
        SyncManualProgressOverlay.ZIndex = 1000;
        SyncManualProgressSpinner.IsRunning = true;
        SyncManualProgressOverlay.InputTransparent = false;
        SyncManualProgressOverlay.Opacity = 1;

        Console.WriteLine(
            "[SYNC PROGRESS UI] shown: " +
            SyncManualProgressLabel.Text.Replace("\n", " | "));
    }

    /// <summary>
    /// The overlay stays visible but fully transparent and input-transparent, so it no longer
    /// blocks the page. Clearing _isBusy here ends the busy state for a manual sync before the
    /// button visibility is refreshed.
    /// </summary>
    private void HideManualSyncProgress()
    {
        SyncManualProgressSpinner.IsRunning = false;
        SyncManualProgressOverlay.Opacity = 0;
        SyncManualProgressOverlay.InputTransparent = true;
        _isBusy = false;
        ActualizarVisibilidadBotones();

        Console.WriteLine("[SYNC PROGRESS UI] hidden");
    }

    /// <summary>
    /// Full path without its trailing separator, so "/a/b/" and "/a/b" compare equal. Blank input
    /// gives an empty string.
    /// </summary>
    private static string NormalizeSyncPathForCompare(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(path));
    }

    private static bool IsSameSyncPath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        var left = NormalizeSyncPathForCompare(a);
        var right = NormalizeSyncPathForCompare(b);

        // The comparison ignores case on every platform.
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: parent "/home/u/vault" and child "/home/u/vault2". Adding the separator gives
    /// "/home/u/vault/", so vault2 is not counted as a child, while "/home/u/vault/bak" is.
    /// </summary>
    private static bool IsChildSyncPathOf(string possibleChild, string possibleParent)
    {
        if (string.IsNullOrWhiteSpace(possibleChild) ||
            string.IsNullOrWhiteSpace(possibleParent))
        {
            return false;
        }

        var child = NormalizeSyncPathForCompare(possibleChild);
        var parent = NormalizeSyncPathForCompare(possibleParent);

        if (string.IsNullOrWhiteSpace(child) || string.IsNullOrWhiteSpace(parent))
        {
            return false;
        }

        var parentWithSeparator = parent.EndsWith(Path.DirectorySeparatorChar)
            ? parent
            : parent + Path.DirectorySeparatorChar;

        return child.StartsWith(parentWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A backup folder is invalid if it is the workspace itself or lies inside it. A backup folder
    /// that contains the workspace is not rejected by this check.
    /// </summary>
    private static bool IsInvalidBackupFolderForWorkspace(string workspaceFolder, string backupFolder)
    {
        return IsSameSyncPath(workspaceFolder, backupFolder) ||
               IsChildSyncPathOf(backupFolder, workspaceFolder);
    }

    private string BuildLocalFolderSyncDisplayName(string backupFolder)
    {
        var lang = LocalizationManager.Current;

        if (string.IsNullOrWhiteSpace(backupFolder))
        {
            return lang.SyncProviderLocalFolderBackup;
        }

        return lang.SyncLocalFolderDisplayPrefix + ": " + backupFolder;
    }

    /// <summary>
    /// Refreshes the sync modal from stored settings. Labels that are null are skipped, so the
    /// method can run before all controls exist.
    /// </summary>
    private void UpdateSyncVisualState()
    {
        var lang = LocalizationManager.Current;
    
        var provider = GetConfiguredSyncProvider();
    
        var displayName = GetConfiguredSyncDisplayName();
    
        if (BtnSync != null)
        {
            // The button text reflects only the configured provider, not whether its folder or URL
            // is set.
            BtnSync.Text = provider == SyncProviderLocalFolder
                ? lang.SyncStatusLocalFolderOk
                : provider == SyncProviderWebDav
                    ? lang.SyncStatusWebDavOk
                    : lang.SyncStatusNoSync;
        }
    
    
        if (LblSyncProvider != null)
        {
            LblSyncProvider.Text = lang.SyncProviderLabel + ": " + displayName;
        }
        
        if (LblSyncFolder != null)
        {
            var currentWorkspace = _fileOrchestrator.GetCurrentFolderPath();
            LblSyncFolder.Text = lang.SyncFolderLabel + ": " +
                (string.IsNullOrWhiteSpace(currentWorkspace) ? "—" : currentWorkspace);
        }
    
        if (LblSyncLastRun != null)
        {
            LblSyncLastRun.Text = lang.SyncLastSyncLabel + ": " + GetHomeLastSyncText();
        }
    
        if (LblSyncSummary != null)
        {
            LblSyncSummary.Text = GetLastSyncResult();
        }
    
        // Sync counts as configured only when the provider's target is also stored, the same test
        // ScheduleAutoSync uses.
        var hasLocalTarget = provider == SyncProviderLocalFolder && !string.IsNullOrWhiteSpace(GetConfiguredLocalBackupFolder());
        var hasWebDav = provider == SyncProviderWebDav && !string.IsNullOrWhiteSpace(GetConfiguredWebDavUrl());
        var hasSync = hasLocalTarget || hasWebDav;
    
        if (BtnConfigureSync != null)
        {
            BtnConfigureSync.IsEnabled = !_isBusy;
        }
    
        if (BtnForceSync != null)
        {
            // Forcing a sync also needs an available working folder. Disconnecting needs only a
            // configured sync.
            BtnForceSync.IsEnabled = !_isBusy && hasSync && IsWorkingFolderAvailable();
        }
    
        if (BtnDisconnectSync != null)
        {
            BtnDisconnectSync.IsEnabled = !_isBusy && hasSync;
        }
    
        if (BtnDownloadRemoteVault != null)
        {
            // The download and conflict-resolution buttons are always disabled by this method.
            BtnDownloadRemoteVault.IsEnabled = false;
        }
    
        if (BtnResolveConflicts != null)
        {
            BtnResolveConflicts.IsEnabled = false;
        }
    
        if (BtnCloseSyncModal != null)
        {
            BtnCloseSyncModal.IsEnabled = !_isBusy;
        }
    }
    
    
    /// <summary>
    /// Opens the sync modal with fresh state. It does nothing while another operation holds
    /// _isBusy, and it reapplies the global theme after showing the modal.
    /// </summary>
    private void OnSyncClicked(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        UpdateSyncVisualState();

        SyncModal.IsVisible = true;
        RequestMainRelayout("show-sync");

        AplicarTemaGlobal();
    }

}
