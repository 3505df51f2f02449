/*
 * Drives the sync panel of the main page: it picks and checks a sync target (a local backup folder
 * or a WebDAV server), runs a sync against the saved target and disconnects it. Setting up goes
 * from the configure button through a provider choice sheet into one of two configure methods.
 * These check the input, save it through the SetConfigured helpers and refresh the panel with
 * UpdateSyncVisualState. A run builds a provider from the saved settings, passes it to
 * _syncService.SynchronizeAsync and shows the resulting plan and counts. _isBusy turns away
 * UI-started actions during a manual run or WebDAV probe, and _syncGate lets one run go at a time,
 * with _syncQueued holding a request that arrived meanwhile so it can be rescheduled.
 */
using Microsoft.Maui.Storage;
using System.Text.Json;
using FoxNotes.Services;
using FoxNotes.Services.Sync;

namespace FoxNotes;

public partial class MainPage : ContentPage
{
    private async void OnConfigureSyncClicked(object? sender, EventArgs e)
    {
        // Clicks are ignored while a manual sync or WebDAV probe holds _isBusy, so no second
        // configuration flow starts on top of a running one.
        if (_isBusy)
            return;

        if (!IsWorkingFolderAvailable())
        {
            if (LblSyncSummary != null)
                LblSyncSummary.Text = Services.LocalizationManager.Current.SyncNoValidLocalFolder;
            return;
        }

        var lang = Services.LocalizationManager.Current;

        var choice = await ShowLocalChoiceAsync(
            lang.SyncProviderSheetTitle,
            new[]
            {
                lang.SyncProviderLocalFolderBackup,
                lang.SyncProviderWebDav
            });

        // The choice is matched by ordinal equality against the same localized labels shown in the
        // sheet; any other return value, such as a dismissed sheet, matches neither branch and
        // changes nothing.
        if (string.Equals(choice, lang.SyncProviderLocalFolderBackup, StringComparison.Ordinal))
        {
            await ConfigureLocalFolderSyncAsync();
            return;
        }

        if (string.Equals(choice, lang.SyncProviderWebDav, StringComparison.Ordinal))
        {
            await ConfigureWebDavSyncAsync();
            return;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: pick a folder, make it an absolute path, reject overlap with the
    /// workspace, test a write, then save. A failure at any step returns before the save calls, so
    /// the previous configuration stays in place.
    /// </summary>
    private async Task ConfigureLocalFolderSyncAsync()
    {
        var lang = Services.LocalizationManager.Current;

        if (!IsWorkingFolderAvailable())
        {
            LblSyncSummary.Text = lang.SyncNoValidLocalFolder;
            return;
        }

        var dialog = Gtk.FileDialog.New();
        dialog.SetTitle(lang.SyncProviderLocalFolderBackup);
        dialog.SetModal(true);

        string initialPath;
        try
        {
            // The dialog is parented to the native GTK window when the MAUI handler exposes one;
            // otherwise null is passed, which the log records as "none".
            var parent = Window?.Handler?.PlatformView as Gtk.Window;
            Console.WriteLine($"[SYNC LOCAL] picker begin parent={(parent is null ? "none" : "gtk-window")}");
            var file = await dialog.SelectFolderAsync(parent);
            // A null result means the user closed the picker; the method returns without touching
            // settings or the summary label.
            if (file is null)
            {
                Console.WriteLine("[SYNC LOCAL] configuración cancelada");
                return;
            }

            // A null path becomes an empty string so the whitespace check below reports the folder
            // as missing instead of failing later.
            initialPath = file.GetPath() ?? string.Empty;
        }
        catch (Exception ex)
        {
            string err = lang.SyncFailedPending + ": " + ex.Message;
            SetLastSyncResult(err);
            LblSyncSummary.Text = err;
            Console.WriteLine($"[SYNC LOCAL] picker ERROR {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (string.IsNullOrWhiteSpace(initialPath))
        {
            LblSyncSummary.Text = lang.SyncLocalFolderMissing;
            return;
        }

        string backupFolder;
        try
        {
            // GetFullPath turns a relative path into an absolute one, so the workspace check and
            // the saved value use the same absolute form; if it throws, the error is shown the
            // same way as a picker failure.
            backupFolder = Path.GetFullPath(initialPath);
        }
        catch (Exception ex)
        {
            string err = lang.SyncFailedPending + ": " + ex.Message;
            SetLastSyncResult(err);
            LblSyncSummary.Text = err;
            return;
        }

        // When the helper flags the pair, the error text tells the user the backup folder may not
        // be the working folder itself or lie inside it.
        if (IsInvalidBackupFolderForWorkspace(_fileOrchestrator.GetCurrentFolderPath(), backupFolder))
        {
            string err = "La carpeta de backup no puede ser la misma carpeta de trabajo ni estar dentro de ella.";
            SetLastSyncResult(err);
            LblSyncSummary.Text = err;
            return;
        }

        // Comprobación de permisos de escritura antes de persistir.
        // Durante una sincronización no queremos descubrir el error a mitad del engine.
        try
        {
            // CreateDirectory leaves an existing folder alone and creates a missing one; the probe
            // name carries a GUID in "N" format (32 hex digits, no hyphens), so it cannot collide
            // with a file already there.
            Directory.CreateDirectory(backupFolder);
            string probeFile = Path.Combine(backupFolder, $".foxnotes_write_test_{Guid.NewGuid():N}.tmp");
            try
            {
                await File.WriteAllTextAsync(probeFile, "FoxNotes backup folder test.");
            }
            finally
            {
                // The cleanup runs whether the write succeeded or threw, and a write failure still
                // reaches the outer catch and blocks the configuration.
                try
                {
                    if (File.Exists(probeFile))
                        File.Delete(probeFile);
                }
                catch
                {
                    // Solo se quiere validar que se puede escribir. Si el delete falla,
                    // no se aborta la configuración por un archivo temporal residual.
                }
            }
        }
        catch (Exception ex)
        {
            string err = "No se puede usar esta carpeta como destino de backup: " + ex.Message;
            SetLastSyncResult(err);
            LblSyncSummary.Text = err;
            Console.WriteLine($"[SYNC LOCAL] write probe ERROR {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // The provider key, display name and folder are saved together, then the last-result text;
        // UpdateSyncVisualState comes last so the panel reads the new values.
        string displayName = BuildLocalFolderSyncDisplayName(backupFolder);
        SetConfiguredSyncProvider(SyncProviderLocalFolder);
        SetConfiguredSyncDisplayName(displayName);
        SetConfiguredLocalBackupFolder(backupFolder);
        SetLastSyncResult(lang.SyncLocalFolderConfigured);
        Console.WriteLine($"[SYNC LOCAL] configured remote={backupFolder}");
        UpdateSyncVisualState();
    }

    /// <summary>
    /// Asks in turn for URL, user name and password; a null from any prompt means cancel and
    /// returns with nothing saved. A temporary provider then probes the server, and settings are
    /// saved only when the probe reports CanSynchronize.
    /// </summary>
    private async Task ConfigureWebDavSyncAsync()
    {
        var lang = Services.LocalizationManager.Current;

        if (!IsWorkingFolderAvailable())
        {
            if (LblSyncSummary != null)
                LblSyncSummary.Text = lang.SyncNoValidLocalFolder;
            return;
        }

        // The third argument prefills the prompt with the URL saved earlier, so reconfiguring can
        // keep it.
        string? urlInput = await ShowLocalPromptAsync(lang.SyncWebDavUrlPrompt, "http://192.168.60.1/", GetConfiguredWebDavUrl());
        if (urlInput is null)
            return;

        // Called after each prompt closes and before the next UI step opens.
        await WaitForGtkUiSettledAsync(55);

        string url;
        try
        {
            // If normalization throws, its message is appended to the localized configuration
            // error and nothing is saved.
            url = NormalizeWebDavUrlInput(urlInput);
        }
        catch (Exception ex)
        {
            string err = lang.SyncWebDavConfigError + ": " + ex.Message;
            SetLastSyncResult(err);
            if (LblSyncSummary != null)
                LblSyncSummary.Text = err;
            Console.WriteLine($"[SYNC WEBDAV] URL ERROR {ex.GetType().Name}: {ex.Message}");
            return;
        }

        string? userNameInput = await ShowLocalPromptAsync(lang.SyncWebDavUserPrompt, string.Empty, GetConfiguredWebDavUserName());
        if (userNameInput is null)
            return;

        await WaitForGtkUiSettledAsync(55);

        // Only the user name is trimmed; the password is used exactly as typed. An empty user name
        // is logged as "anonymous".
        string userName = userNameInput.Trim();

        string? password = await ShowWebDavPasswordPromptAsync();
        if (password is null)
            return;

        await WaitForGtkUiSettledAsync(55);

        string displayName = BuildWebDavDisplayName(url);
        string finalSummary = lang.SyncWebDavTesting;

        // _isBusy is set before the probe so other busy-checked handlers return early. The finally
        // block always clears it and writes finalSummary, so each exit shows the last summary
        // assigned, including the early return for a server without the needed methods.
        _isBusy = true;
        UpdateSyncVisualState();
        if (LblSyncSummary != null)
            LblSyncSummary.Text = finalSummary;

        Console.WriteLine($"[SYNC WEBDAV] probe begin url={url} user={(string.IsNullOrWhiteSpace(userName) ? "anonymous" : userName)}");

        try
        {
            var options = new FoxWebDavOptions
            {
                ServerRootUrl = url,
                UserName = userName,
                Password = password,
                DisplayName = displayName
            };

            // The provider lives only for the probe and is disposed when the try block ends.
            using var provider = new FoxWebDavRemoteStorageProvider(options);
            FoxWebDavCapabilities caps = await provider.ProbeCapabilitiesAsync();
            string details = FormatWebDavCapabilities(caps);

            // A rejected probe leaves the previous configuration in place; the capability details
            // in the summary show the user what the server lacks.
            if (!caps.CanSynchronize)
            {
                finalSummary = lang.SyncWebDavConfigError + "\n\n" + details;
                SetLastSyncResult(finalSummary);
                Console.WriteLine("[SYNC WEBDAV] probe rejected: required methods missing");
                return;
            }

            // The password is saved first and awaited. If that throws, the catch reports it and
            // the provider key, URL and user name are not switched to WebDAV.
            await SetConfiguredWebDavPasswordAsync(password);
            SetConfiguredSyncProvider(SyncProviderWebDav);
            SetConfiguredSyncDisplayName(displayName);
            SetConfiguredWebDavUrl(url);
            SetConfiguredWebDavUserName(userName);
            // The stored last result states that no sync has run yet, while the on-screen summary
            // shows the capability details.
            SetLastSyncResult(lang.SyncWebDavConfiguredNoSync);
            finalSummary = lang.SyncWebDavConfigured + "\n\n" + details;
            Console.WriteLine($"[SYNC WEBDAV] configured peer={provider.PeerId} methods={caps.SupportedMethodsCsv}");
        }
        catch (Exception ex)
        {
            finalSummary = lang.SyncWebDavConfigError + ": " + ex.Message;
            SetLastSyncResult(finalSummary);
            Console.WriteLine($"[SYNC WEBDAV] config ERROR {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _isBusy = false;
            UpdateSyncVisualState();
            if (LblSyncSummary != null)
                LblSyncSummary.Text = finalSummary;
        }
    }

    /// <summary>
    /// Reuses the shared password modal with one entry: the confirm entry is hidden and disabled,
    /// and _webDavPasswordPromptActive marks the mode for whatever completes _passwordTcs. It
    /// returns null at once if another dialog already owns _passwordTcs. Both entries and flags are
    /// reset before _passwordTcs is released, so the next dialog starts empty. Cancel gives null,
    /// and an uncancelled null password becomes an empty string, so null only ever means cancel.
    /// </summary>
    private async Task<string?> ShowWebDavPasswordPromptAsync()
    {
        if (_passwordTcs is not null)
            return null;

        var lang = Services.LocalizationManager.Current;
        LblPasswordTitle.Text = lang.SyncProviderWebDav;
        LblPasswordMessage.Text = lang.SyncWebDavPasswordPrompt;
        PasswordEntry.Text = string.Empty;
        PasswordConfirmEntry.Text = string.Empty;
        PasswordEntry.Placeholder = lang.SyncWebDavPasswordPlaceholder;
        PasswordConfirmEntry.Placeholder = lang.PasswordConfirmPlaceholder;
        _passwordDialogForCreation = false;
        _webDavPasswordPromptActive = true;
        PasswordConfirmEntry.Opacity = 0;
        PasswordConfirmEntry.InputTransparent = true;
        PasswordConfirmEntry.IsEnabled = false;

        _passwordTcs = new TaskCompletionSource<(string? Password, bool Cancelled)>();
        _passwordCompletionPending = false;

        PasswordModal.InputTransparent = false;
        PasswordModal.Opacity = 1;
        PasswordEntry.Focus();

        // Control stays here until another handler completes _passwordTcs with a password or a
        // cancel flag.
        var result = await _passwordTcs.Task;

        PasswordEntry.Unfocus();
        PasswordConfirmEntry.Unfocus();
        PasswordModal.Opacity = 0;
        PasswordModal.InputTransparent = true;

        // The modal is hidden and the UI given time to settle before the entry text is wiped.
        await WaitForGtkUiSettledAsync(45);

        PasswordEntry.Text = string.Empty;
        PasswordConfirmEntry.Text = string.Empty;
        PasswordConfirmEntry.Opacity = 0;
        PasswordConfirmEntry.InputTransparent = true;
        PasswordConfirmEntry.IsEnabled = false;
        _passwordDialogForCreation = false;
        _webDavPasswordPromptActive = false;

        _passwordTcs = null;
        if (result.Cancelled)
            return null;

        return result.Password ?? string.Empty;
    }

    /// <summary>
    /// Builds a provider from the saved WebDAV settings. It throws InvalidOperationException when
    /// the saved provider is not WebDAV or the URL is blank. User name and password are used as
    /// stored, even when empty. The caller owns the returned provider and must dispose it, as
    /// RunConfiguredWebDavSyncAsync does with using.
    /// </summary>
    private async Task<FoxWebDavRemoteStorageProvider> CreateConfiguredWebDavProviderAsync()
    {
        var lang = Services.LocalizationManager.Current;
        string provider = GetConfiguredSyncProvider();
        if (provider != SyncProviderWebDav)
            throw new InvalidOperationException(lang.SyncNoProviderConfigured);

        string url = GetConfiguredWebDavUrl();
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException(lang.SyncWebDavMissingConfig);

        string userName = GetConfiguredWebDavUserName();
        string password = await GetConfiguredWebDavPasswordAsync();
        string displayName = GetConfiguredSyncDisplayName();

        return new FoxWebDavRemoteStorageProvider(new FoxWebDavOptions
        {
            ServerRootUrl = url,
            UserName = userName,
            Password = password,
            DisplayName = displayName
        });
    }

    /// <summary>
    /// Checks the saved folder again on every run, since it may have changed after configuration. A
    /// blank, unresolvable or missing path all raise DirectoryNotFoundException with the same
    /// message, and overlap with the workspace raises InvalidOperationException. Unlike
    /// configuration, a missing folder is not created here.
    /// </summary>
    private FoxLocalFolderStorageProvider CreateConfiguredLocalFolderProvider()
    {
        var lang = Services.LocalizationManager.Current;

        string provider = GetConfiguredSyncProvider();
        if (provider != SyncProviderLocalFolder)
            throw new InvalidOperationException(lang.SyncNoProviderConfigured);

        string path = GetConfiguredLocalBackupFolder();
        if (string.IsNullOrWhiteSpace(path))
            throw new DirectoryNotFoundException(lang.SyncLocalFolderMissing);

        try
        {
            path = Path.GetFullPath(path);
        }
        catch
        {
            throw new DirectoryNotFoundException(lang.SyncLocalFolderMissing);
        }

        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException(lang.SyncLocalFolderMissing);

        if (IsInvalidBackupFolderForWorkspace(_fileOrchestrator.GetCurrentFolderPath(), path))
            throw new InvalidOperationException("La carpeta de backup configurada ya no es segura para este workspace. No puede ser la misma carpeta de trabajo ni estar dentro de ella.");

        // The peer id is "local-folder-" followed by ComputeShortHash of the absolute path, so
        // relative segments are resolved before hashing.
        string peerId = "local-folder-" + ComputeShortHash(path);
        string displayName = BuildLocalFolderSyncDisplayName(path);
        return new FoxLocalFolderStorageProvider(path, peerId, displayName, SyncProviderLocalFolder);
    }

    /// <summary>
    /// Runs one sync against the saved local folder. With silent set (the autosync path) it skips
    /// the _isBusy check, only changes the sync button text and leaves the summary label alone. A
    /// manual run takes over the panel with a progress overlay and wraps the provider so progress
    /// is reported.
    /// </summary>
    private async Task RunConfiguredLocalFolderSyncAsync(bool silent = false)
    {
        var lang = Services.LocalizationManager.Current;

        if (!silent && _isBusy)
            return;

        if (!IsWorkingFolderAvailable())
        {
            if (!silent && LblSyncSummary != null)
                LblSyncSummary.Text = lang.SyncNoValidLocalFolder;
            return;
        }

        // WaitAsync(0) tries the gate without waiting. If a run already holds it, this request
        // only sets _syncQueued and returns, and that run's finally block schedules one autosync
        // however many requests were queued.
        if (!await _syncGate.WaitAsync(0))
        {
            _syncQueued = true;
            Console.WriteLine($"[SYNC AUTO] queued reason={(silent ? "autosync" : "manual")} gate=busy");
            return;
        }

        // manualUiBusy records whether this call showed the progress overlay, so the finally block
        // hides it only in that case.
        bool manualUiBusy = false;
        string localFolder = _fileOrchestrator.GetCurrentFolderPath();

        try
        {
            if (!silent)
            {
                _isBusy = true;
                manualUiBusy = true;
                UpdateSyncVisualState();
                Console.WriteLine("[SYNC LOCAL] ui-busy=sync-overlay");
                LblSyncSummary.Text = lang.SyncRunningMessage;
                SyncActionsPanel.Children.Clear();
                _manualSyncProgressActive = true;
                ShowManualSyncProgress("Preparando sincronización local…");
            }
            else
            {
                if (BtnSync != null)
                    BtnSync.Text = lang.SyncStatusRunning;
                Console.WriteLine("[SYNC AUTO] ui=silent");
            }

            // Provider creation errors, such as a missing folder or one inside the workspace, fall
            // into the catch and become the failed summary.
            var provider = CreateConfiguredLocalFolderProvider();
            IFoxRemoteStorageProvider effectiveProvider = silent
                ? provider
                : CreateManualSyncProgressProvider(provider);
            Console.WriteLine($"[{(silent ? "SYNC AUTO" : "SYNC LOCAL")}] begin " +
                              $"local={localFolder} peer={provider.PeerId}");

            SyncResult result = await _syncService.SynchronizeAsync(localFolder, effectiveProvider);

            // With 3 of 5 planned actions run, 1 conflict and 2 errors, the counts read "3/5 | … 1
            // | … 2", then the engine's own summary goes on a new line, and the error lines follow
            // after a blank line.
            string summary =
                $"{lang.SyncResultLabel}: {(result.IsSuccess ? lang.SyncOk : lang.SyncErrorUpper)} | " +
                $"{lang.SyncActionsLabel}: {result.ActionsExecuted}/{result.Plan.Actions.Count} | " +
                $"{lang.SyncConflictsLabel}: {result.ConflictsDetected} | " +
                $"{lang.SyncErrorsLabel}: {result.Errors.Count}" +
                "\n" +
                result.Summary;

            if (result.Errors.Count > 0)
            {
                summary += "\n\n" + string.Join("\n", result.Errors);
            }

            // Time and result are saved for silent and manual runs alike, even when errors are
            // reported; only the exception path leaves the timestamp unchanged.
            SetLastSyncUtc(DateTime.UtcNow);
            SetLastSyncResult(summary);

            if (!silent)
            {
                // Each row names its file by the first non-null of the local, remote, source and
                // target relative paths, and falls back to the item id.
                var rows = result.Plan.Actions.Select(action => new SyncActionDisplayItem
                {
                    Type = action.Type.ToString(),
                    File = action.LocalRelativePath ?? action.RemoteRelativePath ?? action.SourceRelativePath ?? action.TargetRelativePath ?? action.ItemId,
                    Message = action.Message
                }).ToList();

                SyncActionsPanel.Children.Clear();
                foreach (var row in rows)
                {
                    SyncActionsPanel.Children.Add(new Label
                    {
                        Text = row.ToString(),
                        FontSize = 12,
                        LineBreakMode = LineBreakMode.WordWrap,
                        HorizontalOptions = LayoutOptions.Fill
                    });
                }

                LblSyncSummary.Text = summary;
            }

            string prefix = silent ? "SYNC AUTO" : "SYNC LOCAL";
            Console.WriteLine($"[{prefix}] complete success={result.IsSuccess} " +
                              $"actions={result.ActionsExecuted}/{result.Plan.Actions.Count} " +
                              $"conflicts={result.ConflictsDetected} errors={result.Errors.Count}");
            foreach (string engineError in result.Errors)
                Console.WriteLine($"[{prefix}] engine ERROR: " + engineError);

            // The note list is reloaded only when at least one action ran.
            if (result.ActionsExecuted > 0)
            {
                await RefreshNoteListAsync();
            }
        }
        catch (Exception ex)
        {
            // The exception message is saved as the last result even for silent runs, so the panel
            // can show it later.
            string summary = lang.SyncFailedPending + ": " + ex.Message;
            SetLastSyncResult(summary);
            if (!silent && LblSyncSummary != null)
                LblSyncSummary.Text = summary;
            string prefix = silent ? "SYNC AUTO" : "SYNC LOCAL";
            Console.WriteLine($"[{prefix}] ERROR {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (manualUiBusy)
            {
                _manualSyncProgressActive = false;
                HideManualSyncProgress();
                Console.WriteLine("[SYNC LOCAL] ui-busy released");
            }
            // The gate is released before the queued request is rescheduled, so the scheduled
            // autosync can take it.
            _syncGate.Release();
            UpdateSyncVisualState();

            if (_syncQueued)
            {
                _syncQueued = false;
                ScheduleAutoSync("Cambios acumulados durante sync");
            }
        }
    }

    /// <summary>
    /// Same flow and gate handling as the local-folder run, but the provider is built from WebDAV
    /// settings with an awaited password lookup.
    /// </summary>
    private async Task RunConfiguredWebDavSyncAsync(bool silent = false)
    {
        var lang = Services.LocalizationManager.Current;

        if (!silent && _isBusy)
            return;

        if (!IsWorkingFolderAvailable())
        {
            if (!silent && LblSyncSummary != null)
                LblSyncSummary.Text = lang.SyncNoValidLocalFolder;
            return;
        }

        if (!await _syncGate.WaitAsync(0))
        {
            _syncQueued = true;
            Console.WriteLine($"[SYNC WEBDAV] queued reason={(silent ? "autosync" : "manual")} gate=busy");
            return;
        }

        bool manualUiBusy = false;
        string localFolder = _fileOrchestrator.GetCurrentFolderPath();

        try
        {
            if (!silent)
            {
                _isBusy = true;
                manualUiBusy = true;
                UpdateSyncVisualState();
                Console.WriteLine("[SYNC WEBDAV] ui-busy=sync-overlay");
                LblSyncSummary.Text = lang.SyncRunningMessage;
                SyncActionsPanel.Children.Clear();
                _manualSyncProgressActive = true;
                ShowManualSyncProgress("Preparando sincronización WebDAV…");
            }
            else
            {
                if (BtnSync != null)
                    BtnSync.Text = lang.SyncStatusRunning;
                Console.WriteLine("[SYNC AUTO] ui=silent provider=WebDAV");
            }

            // The using declaration disposes the provider when the try block ends, after the
            // result has been shown and the note list reloaded.
            using var provider = await CreateConfiguredWebDavProviderAsync();
            IFoxRemoteStorageProvider effectiveProvider = silent
                ? provider
                : CreateManualSyncProgressProvider(provider);
            Console.WriteLine($"[{(silent ? "SYNC AUTO" : "SYNC WEBDAV")}] begin " +
                              $"local={localFolder} peer={provider.PeerId}");

            SyncResult result = await _syncService.SynchronizeAsync(localFolder, effectiveProvider);

            string summary =
                $"{lang.SyncResultLabel}: {(result.IsSuccess ? lang.SyncOk : lang.SyncErrorUpper)} | " +
                $"{lang.SyncActionsLabel}: {result.ActionsExecuted}/{result.Plan.Actions.Count} | " +
                $"{lang.SyncConflictsLabel}: {result.ConflictsDetected} | " +
                $"{lang.SyncErrorsLabel}: {result.Errors.Count}" +
                "\n" +
                result.Summary;

            if (result.Errors.Count > 0)
            {
                summary += "\n\n" + string.Join("\n", result.Errors);
            }

            SetLastSyncUtc(DateTime.UtcNow);
            SetLastSyncResult(summary);

            if (!silent)
            {
                var rows = result.Plan.Actions.Select(action => new SyncActionDisplayItem
                {
                    Type = action.Type.ToString(),
                    File = action.LocalRelativePath ?? action.RemoteRelativePath ?? action.SourceRelativePath ?? action.TargetRelativePath ?? action.ItemId,
                    Message = action.Message
                }).ToList();

                SyncActionsPanel.Children.Clear();
                foreach (var row in rows)
                {
                    SyncActionsPanel.Children.Add(new Label
                    {
                        Text = row.ToString(),
                        FontSize = 12,
                        LineBreakMode = LineBreakMode.WordWrap,
                        HorizontalOptions = LayoutOptions.Fill
                    });
                }

                LblSyncSummary.Text = summary;
            }

            string prefix = silent ? "SYNC AUTO" : "SYNC WEBDAV";
            Console.WriteLine($"[{prefix}] complete success={result.IsSuccess} " +
                              $"actions={result.ActionsExecuted}/{result.Plan.Actions.Count} " +
                              $"conflicts={result.ConflictsDetected} errors={result.Errors.Count}");
            foreach (string engineError in result.Errors)
                Console.WriteLine($"[{prefix}] engine ERROR: " + engineError);

            if (result.ActionsExecuted > 0)
            {
                await RefreshNoteListAsync();
            }
        }
        catch (Exception ex)
        {
            string summary = lang.SyncFailedPending + ": " + ex.Message;
            SetLastSyncResult(summary);
            if (!silent && LblSyncSummary != null)
                LblSyncSummary.Text = summary;
            string prefix = silent ? "SYNC AUTO" : "SYNC WEBDAV";
            Console.WriteLine($"[{prefix}] ERROR {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (manualUiBusy)
            {
                _manualSyncProgressActive = false;
                HideManualSyncProgress();
                Console.WriteLine("[SYNC WEBDAV] ui-busy released");
            }
            _syncGate.Release();
            UpdateSyncVisualState();

            if (_syncQueued)
            {
                _syncQueued = false;
                ScheduleAutoSync("Cambios acumulados durante sync");
            }
        }
    }

    /// <summary>
    /// Anything other than WebDAV, including no provider, goes to the local-folder run, whose
    /// provider creation then throws and shows the no-provider message as a failed sync.
    /// </summary>
    private async void OnForceSyncClicked(object? sender, EventArgs e)
    {
        if (GetConfiguredSyncProvider() == SyncProviderWebDav)
        {
            await RunConfiguredWebDavSyncAsync();
            return;
        }

        await RunConfiguredLocalFolderSyncAsync();
    }

    /// <summary>
    /// Ignored while busy or when no provider is configured. After confirmation it removes the
    /// workspace sync keys, and the WebDAV settings only when WebDAV is current. It also clears the
    /// last time and result so the panel shows no history.
    /// </summary>
    private async void OnDisconnectSyncClicked(object? sender, EventArgs e)
    {
        if (_isBusy)
            return;

        var lang = Services.LocalizationManager.Current;
        string provider = GetConfiguredSyncProvider();
        if (provider == SyncProviderNone)
            return;

        string confirmation = await ShowLocalChoiceAsync(
            lang.SyncDisconnectMessage,
            new[] { lang.Yes, lang.No });

        // Any answer other than the exact Yes label, including a dismissed sheet, keeps the
        // configuration.
        if (!string.Equals(confirmation, lang.Yes, StringComparison.Ordinal))
            return;

        Preferences.Default.Remove(GetWorkspaceSyncKey("Provider"));
        Preferences.Default.Remove(GetWorkspaceSyncKey("DisplayName"));
        Preferences.Default.Remove(GetWorkspaceSyncKey("LocalBackupFolder"));
        if (provider == SyncProviderWebDav)
        {
            ClearConfiguredWebDavSettings();
        }
        Preferences.Default.Remove(GetWorkspaceSyncKey("LastSyncUtc"));
        Preferences.Default.Remove(GetWorkspaceSyncKey("LastResult"));

        SyncActionsPanel.Children.Clear();
        UpdateSyncVisualState();
        LblSyncSummary.Text = lang.SyncDisconnected;
        Console.WriteLine("[SYNC] disconnected provider=" + provider);
    }

    private async void OnDownloadRemoteVaultClicked(object? sender, EventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void OnResolveConflictsClicked(object? sender, EventArgs e)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Hides the sync modal and asks for a main relayout tagged "hide-sync".
    /// </summary>
    private void OnCloseSyncModalClicked(object? sender, EventArgs e)
    {
        SyncModal.IsVisible = false;
        RequestMainRelayout("hide-sync");
    }
}
