/*
 * Implements the note page's local overlays and note commands: in-page choice, prompt and password
 * panels, plus create, rename, delete and close. Each overlay is a reusable view in the page. It
 * is shown by setting Opacity to 1 and InputTransparent to false, and a field holds a
 * TaskCompletionSource that its buttons complete through short Dispatcher delays. The new, rename
 * and delete handlers chain these overlays, call _fileOrchestrator and _manifestService, then
 * update _allNoteDisplayItems and _visibleNoteDisplayItems directly. They share _isBusy,
 * _currentlyOpenedNote, the password holders and the selection-suppression flag with the rest of
 * MainPage.
 */
namespace FoxNotes;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

using FoxNotes.Resources.Languages;
using FoxNotes.Services;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

public partial class MainPage : ContentPage
{
    // =========================================================================
    // WORKSPACE-SCOPED SYNC SETTINGS HELPERS
    // =========================================================================
    private string GetWorkspaceSyncKey(string suffix)
    {
        // A missing orchestrator and a blank folder both fall back to the shared "Sync.Global."
        // prefix. Any real folder path gets its own key namespace, such as "Sync.<12 hex
        // chars>.<suffix>".
        var folder = _fileOrchestrator?.GetCurrentFolderPath() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(folder)) return "Sync.Global." + suffix;
        return "Sync." + ComputeShortHash(folder) + "." + suffix;
    }

    private static string ComputeShortHash(string text)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // Takes the SHA-256 of the UTF-8 path as uppercase hex, keeps the first 12 characters (48
        // bits) and lowercases them. The same folder path therefore always maps to the same key.
        return Convert.ToHexString(sha.ComputeHash(bytes)).Substring(0, 12).ToLowerInvariant();
    }

    private static string HtmlEncode(string? value)
    {
        // A null value is encoded as an empty string, so callers can pass nullable text straight
        // into HTML.
        return WebUtility.HtmlEncode(value ?? string.Empty);
    }

    private async void OnCloseNoteClicked(object? sender, EventArgs e)
    {
        // Forgets the open note and drops the in-memory password and the orchestrator's password
        // cache before the selection is cleared. A later open of an encrypted note then has to ask
        // for the password again.
        _currentlyOpenedNote = string.Empty;
        _currentNoteIsEncrypted = false;
        _tempPasswordHolder.Clear();
        _fileOrchestrator.ClearPasswordCache();
        NotesListView.SelectedItem = null;

        await MostrarPantallaInicioAsync();
    }

    private void ActualizarTituloPrincipal()
    {
        // Priority order: the open note's name, then the notebook prefix plus the vault folder's
        // last path segment, then the app's default title.
        if (!string.IsNullOrWhiteSpace(_currentlyOpenedNote))
        {
            CurrentNoteTitle.Text = _currentlyOpenedNote;
            return;
        }

        if (IsWorkingFolderAvailable())
        {
            CurrentNoteTitle.Text = LocalizationManager.Current.NotebookTitlePrefix + Path.GetFileName(_vaultPath);
            return;
        }

        CurrentNoteTitle.Text = LocalizationManager.Current.AppDefaultTitle;
    }

    // =========================================================================
    // LOCAL CHOICE OVERLAY - replaces Gtk.AlertDialog. No Activate/IsActive.
    // =========================================================================
    private async Task<string?> ShowLocalChoiceAsync(string title, IEnumerable<string?> choices)
    {
        // Only one choice overlay can be pending at a time. A second call while one is open
        // resolves to null at once, which callers treat as cancellation.
        if (_choiceTcs != null) return null;

        // At most five buttons are built. Any further choices are silently dropped, so callers
        // must order their choices with that cap in mind.
        var safeChoices = choices
            .Take(5)
            .ToList();

        if (safeChoices.Count == 0) return null;
        _choiceTcs = new TaskCompletionSource<string?>();

        // Reset the reusable local modal before building the new choice list.
        // The parent modal/view may have kept a focused Button alive from the prior use.
        ChoiceModal.Opacity = 0;
        ChoiceModal.InputTransparent = true;
        BtnChoiceCancel.Unfocus();
        await WaitForGtkUiSettledAsync(70);

        // Old buttons are unfocused before Clear so no removed view keeps focus.
        foreach (var visual in ChoiceButtonsHost.Children.OfType<View>().ToArray())
        {
            visual.Unfocus();
        }
        ChoiceButtonsHost.Children.Clear();

        LblChoiceTitle.Text = title;
        BtnChoiceCancel.Text = LocalizationManager.Current.CancelBtn;

        // Buttons take their colours from the saved theme preferences, with dark defaults, and use
        // a subtle panel shade derived from the app background.
        var appBg = GetPreferenceColor("AppBgColor", "#121212");
        var appText = GetPreferenceColor("AppTextColor", "#FFFFFF");
        var safeSecondaryBg = CreateSubtlePanelColor(appBg);

        foreach (var choice in safeChoices)
        {
            var button = new Button
            {
                Text = choice,
                BackgroundColor = safeSecondaryBg,
                TextColor = appText,
                FontFamily = "OpenSansSemibold",
                FontSize = 15,
                HeightRequest = 44,
                CornerRadius = 8,
                HorizontalOptions = LayoutOptions.Fill
            };

            // Each button captures its own choice string. A click only schedules completion, and a
            // null choice resolves the same way as Cancel.
            button.Clicked += (_, _) =>
            {
                ScheduleChoiceCompletion(choice, button);
            };
            ChoiceButtonsHost.Children.Add(button);
        }

        // Let GTK finish creating/removing GtkButton instances before making the group visible.
        await WaitForGtkUiSettledAsync(45);
        // Resetting the pending flag just before showing means a stale flag from a previous use
        // cannot block clicks on the new buttons.
        _choiceCompletionPending = false;
        ChoiceModal.InputTransparent = false;
        ChoiceModal.Opacity = 1;

        // The caller resumes only after ScheduleChoiceCompletion's 45 ms plus CompleteChoice's 100
        // ms, which is about 145 ms after the click.
        return await _choiceTcs.Task;
    }

    private void ScheduleChoiceCompletion(string? value, Button? clickedButton = null)
    {
        // The pending flag turns a double click, or a click plus Cancel, into a single completion.
        // The first value scheduled wins.
        if (_choiceTcs == null || _choiceCompletionPending) return;
        _choiceCompletionPending = true;

        clickedButton?.Unfocus();
        BtnChoiceCancel.Unfocus();

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(45), () =>
        {
            _choiceCompletionPending = false;
            CompleteChoice(value);
        });
    }

    private void CompleteChoice(string? value)
    {
        // _choiceTcs is cleared before the result is delivered. A caller that immediately opens
        // another choice after awaiting therefore passes the re-entry guard in
        // ShowLocalChoiceAsync.
        var tcs = _choiceTcs;
        if (tcs == null) return;

        // Make the reusable choice group invisible and inert first, then deliver
        // the result after a short settle delay, so no Activate/IsActive call is needed.
        _choiceTcs = null;
        ChoiceModal.Opacity = 0;
        ChoiceModal.InputTransparent = true;

        // The overlay is already hidden when the awaiting code resumes, so follow-up dialogs never
        // stack on a visible choice panel.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () =>
        {
            tcs.TrySetResult(value);
        });
    }

    private void OnChoiceCancelClicked(object? sender, EventArgs e)
    {
        ScheduleChoiceCompletion(null);
    }

    private Task<string?> ShowLocalPromptAsync(string title, string placeholder, string? initialText = null)
    {
        // Like the choice overlay, only one prompt can be open. An overlapping request gets an
        // already-completed null task instead of waiting.
        if (_promptTcs != null) return Task.FromResult<string?>(null);

        LblPromptTitle.Text = title;
        PromptEntry.Placeholder = placeholder;
        // initialText pre-fills the entry, which the rename handler uses to show the old name. A
        // null initialText gives an empty field.
        PromptEntry.Text = initialText ?? string.Empty;
        _promptTcs = new TaskCompletionSource<string?>();
        _promptCompletionPending = false;
        PromptModal.InputTransparent = false;
        PromptModal.Opacity = 1;
        PromptEntry.Focus();
        return _promptTcs.Task;
    }

    private void SchedulePromptCompletion(string? value)
    {
        if (_promptTcs == null || _promptCompletionPending) return;
        _promptCompletionPending = true;
        // The value was read from PromptEntry before this delay, so clearing the entry later does
        // not change the returned text.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(25), () =>
        {
            _promptCompletionPending = false;
            CompletePrompt(value);
        });
    }

    private void CompletePrompt(string? value)
    {
        var tcs = _promptTcs;
        if (tcs == null) return;
        // Clearing the field first makes any further OK or Cancel events after this point no-ops.
        _promptTcs = null;
        PromptEntry.Unfocus();
        PromptModal.Opacity = 0;
        PromptModal.InputTransparent = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(45), () =>
        {
            // The entry is emptied only after the panel is hidden, and just before the result is
            // released. The next prompt therefore starts from blank text unless it passes
            // initialText.
            PromptEntry.Text = string.Empty;
            tcs.TrySetResult(value);
        });
    }

    private void OnPromptOkClicked(object? sender, EventArgs e)
    {
        // Passes the raw entry text; trimming and empty-name checks happen in the callers.
        SchedulePromptCompletion(PromptEntry.Text);
    }

    private void OnPromptCancelClicked(object? sender, EventArgs e)
    {
        SchedulePromptCompletion(null);
    }

    // =========================================================================
    // GTK SETTLE HELPERS
    // =========================================================================
    private Task WaitForGtkUiSettledAsync(int milliseconds = 45)
    {
        // The returned task completes from a Dispatcher callback after the delay, so the awaiting
        // code resumes only once the UI loop has run that queued callback.
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(milliseconds), () => tcs.TrySetResult(true));
        return tcs.Task;
    }

    // =========================================================================
    // LOCAL PASSWORD OVERLAY - no GTK modal, no Entry.Focus from GTK handlers
    // =========================================================================
    private async Task<(string? password, int iterations)> ShowPasswordDialogAsync(string noteName, bool forCreation = false)
    {
        var lang = LocalizationManager.Current;

        // forCreation switches the title and message texts and decides whether the confirmation
        // field is visible, enabled and hit-testable.
        LblPasswordTitle.Text = forCreation ? lang.PasswordDialogTitle : lang.PasswordRequiredTitle;
        LblPasswordMessage.Text = forCreation ? lang.PasswordPrompt : lang.PasswordRequiredMessage;
        PasswordEntry.Text = string.Empty;
        PasswordConfirmEntry.Text = string.Empty;
        PasswordEntry.Placeholder = lang.PasswordPlaceholder;
        PasswordConfirmEntry.Placeholder = lang.PasswordConfirmPlaceholder;

        // OnPasswordOkClicked reads this flag to decide whether a matching confirmation is
        // required.
        _passwordDialogForCreation = forCreation;
        PasswordConfirmEntry.Opacity = forCreation ? 1 : 0;
        PasswordConfirmEntry.InputTransparent = !forCreation;
        PasswordConfirmEntry.IsEnabled = forCreation;
        _passwordTcs = new TaskCompletionSource<(string? Password, bool Cancelled)>();
        _passwordCompletionPending = false;
        PasswordModal.InputTransparent = false;
        PasswordModal.Opacity = 1;
        PasswordEntry.Focus();

        // Cleanup after the await runs for both OK and Cancel. It hides the panel, waits 45 ms,
        // then wipes both entries and disables the confirmation field again.
        var result = await _passwordTcs.Task;
        PasswordEntry.Unfocus();
        PasswordConfirmEntry.Unfocus();
        PasswordModal.Opacity = 0;
        PasswordModal.InputTransparent = true;
        await WaitForGtkUiSettledAsync(45);
        PasswordEntry.Text = string.Empty;
        PasswordConfirmEntry.Text = string.Empty;
        PasswordConfirmEntry.Opacity = 0;
        PasswordConfirmEntry.InputTransparent = true;
        PasswordConfirmEntry.IsEnabled = false;
        _passwordDialogForCreation = false;
        _passwordTcs = null;

        // An empty password counts as cancellation here, whatever the OK handler let through.
        if (result.Cancelled || string.IsNullOrEmpty(result.Password)) return (null, 0);

        // Opening an existing note returns the stored default iteration count, 100000 when none is
        // saved. Only creation asks the user.
        int iterations = Preferences.Default.Get(lang.DefaultIterationsSetting, 100000);
        if (forCreation)
        {
            // Exactly five options, which fits the choice overlay's five-button cap. For example,
            // picking "300000" returns 300000 and saves it as the new default.
            var iterationOptions = new[] { 100000, 150000, 200000, 300000, 500000 };
            var iterationChoice = await ShowLocalChoiceAsync(lang.IterationsLabel,
                iterationOptions.Select(x => x.ToString()));
            // Cancelling the iteration choice discards the password already entered and returns
            // (null, 0).
            if (string.IsNullOrWhiteSpace(iterationChoice))
            {
                Console.WriteLine("[NEW NOTE] selección de iteraciones cancelada");
                return (null, 0);
            }
            // If the text does not parse, the stored default is kept.
            if (int.TryParse(iterationChoice, out var parsedIterations)) iterations = parsedIterations;
            Console.WriteLine($"[NEW NOTE] iterations={iterations}");
            Preferences.Default.Set(lang.DefaultIterationsSetting, iterations);
        }

        return (result.Password, iterations);
    }

    private void OnPasswordOkClicked(object? sender, EventArgs e)
    {
        if (_passwordTcs == null) return;

        var password = PasswordEntry.Text ?? string.Empty;
        // An empty password is ignored and the overlay stays open, unless
        // _webDavPasswordPromptActive is set, in which case it is submitted.
        if (string.IsNullOrEmpty(password) && !_webDavPasswordPromptActive) return; // Local overlay stays open.

        if (_passwordDialogForCreation)
        {
            // In creation mode an OK event raised by the first entry only moves focus to the
            // confirmation field. Completion needs an event from another sender.
            if (sender == PasswordEntry)
            {
                PasswordEntry.Unfocus();
                PasswordConfirmEntry.Focus();
                Console.WriteLine("[PASSWORD] moved focus to confirmation");
                return; // Stay inside local modal; never return to GTK.
            }

            var confirm = PasswordConfirmEntry.Text ?? string.Empty;
            // The comparison is ordinal and case-sensitive, so "Secret" and "secret" do not match.
            // On mismatch the message label is replaced and the dialog stays open.
            if (!string.Equals(password, confirm, StringComparison.Ordinal))
            {
                LblPasswordMessage.Text = LocalizationManager.Current.PasswordsDoNotMatch;
                PasswordConfirmEntry.Focus();
                Console.WriteLine("[PASSWORD] mismatch; kept inside local overlay");
                return;
            }
        }

        SchedulePasswordCompletion((password, false));
    }

    private void OnPasswordCancelClicked(object? sender, EventArgs e)
    {
        SchedulePasswordCompletion((null, true));
    }

    private void SchedulePasswordCompletion((string? Password, bool Cancelled) value)
    {
        // Same double-submit guard as the other overlays. The first OK or Cancel within the 25 ms
        // window decides the result.
        if (_passwordTcs == null || _passwordCompletionPending) return;
        _passwordCompletionPending = true;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(25), () =>
        {
            _passwordCompletionPending = false;
            // _passwordTcs is cleared by ShowPasswordDialogAsync after it resumes, hence the
            // null-conditional call.
            _passwordTcs?.TrySetResult(value);
        });
    }

    // =========================================================================
    // NOTE-LIST BASELINE HELPERS
    // Application code never calls GTK Activate. ListView is mutated only through
    // Clear/Add/Insert/Remove, with SelectedItem cleared before each removal.
    // =========================================================================
    private bool NoteMatchesCurrentFilter(FileDisplayItem item)
    {
        // An empty or whitespace filter matches every note.
        var filter = (NoteListSearchEntry?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(filter)) return true;

        // Every space-separated term must appear somewhere in the file name, ignoring case. For
        // example, "shop list" matches "Shopping List 2" but not "Shopping".
        return filter
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(term => item.FileName.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private void InsertVisibleNoteItem(FileDisplayItem item)
    {
        // Items hidden by the filter are not inserted. The Contains check uses the collection's
        // equality, so the same instance is never added twice.
        if (!NoteMatchesCurrentFilter(item) || _visibleNoteDisplayItems.Contains(item)) return;
        int insertAt = 0;
        // A linear scan finds the first visible name that does not sort before the new one, which
        // keeps the visible list in case-insensitive name order. For example, inserting "Beta"
        // into ["alpha", "delta"] stops at index 1.
        while (insertAt < _visibleNoteDisplayItems.Count &&
               StringComparer.OrdinalIgnoreCase.Compare(_visibleNoteDisplayItems[insertAt].FileName, item.FileName) < 0)
            insertAt++;

        // _suppressNoteSelection is raised only for the duration of the Insert and reset in
        // finally even if the Insert throws.
        _suppressNoteSelection = true;
        try { _visibleNoteDisplayItems.Insert(insertAt, item); }
        finally { _suppressNoteSelection = false; }
    }

    private void RemoveVisibleNoteItem(FileDisplayItem item)
    {
        _suppressNoteSelection = true;
        try
        {
            // Selection is cleared before the item leaves the collection, matching the section
            // rule that SelectedItem is cleared before each removal.
            if (NotesListView.SelectedItem == item) NotesListView.SelectedItem = null;
            _visibleNoteDisplayItems.Remove(item);
        }
        finally { _suppressNoteSelection = false; }
    }

    // =========================================================================
    // NEW NOTE: NO OVERLAY - EXTERNAL OPERATION WITH LOCAL LOGICAL BUSY GUARD
    // Optimistic local list mutation stays on the GTK4 UI thread, is delayed/spaced,
    // and uses only Insert/Remove on the visible ObservableCollection.
    // =========================================================================
    private async void OnNewNoteClicked(object? sender, EventArgs e)
    {
        // Ignored while another note operation holds _isBusy, or when no working folder can be
        // ensured.
        if (_isBusy || !await EnsureWorkingFolderAvailableAsync()) return;

        var lang = LocalizationManager.Current;
        Console.WriteLine("[NEW NOTE] click");

        var noteType = await ShowLocalChoiceAsync(
            lang.AskNoteTypeTitle,
            new[] { lang.RegularNoteType, lang.EncryptedNoteType });

        if (string.IsNullOrWhiteSpace(noteType))
        {
            Console.WriteLine("[NEW NOTE] tipo cancelado");
            return;
        }

        Console.WriteLine("[NEW NOTE] type=" + noteType);
        await WaitForGtkUiSettledAsync(100);
        string? name = await ShowLocalPromptAsync(lang.PromptNewNoteTitle, lang.PromptNewNotePlaceholder);
        name = name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Console.WriteLine("[NEW NOTE] nombre cancelado/vacío");
            return;
        }

        Console.WriteLine("[NEW NOTE] name=" + name);
        if (_allNoteDisplayItems.Any(x => string.Equals(x.FileName, name, StringComparison.OrdinalIgnoreCase)))
        {
            await DisplayAlert(lang.MsgError, $"Ya existe una nota llamada '{name}'.", lang.OkBtn);
            return;
        }

        // The type is decided by comparing the chosen text with the localized encrypted label, so
        // both must come from the same LocalizationManager.Current.
        bool isEncrypted = noteType == lang.EncryptedNoteType;
        string initialContent = $"== {name} ==\n\n";

        byte[]? passwordBytes = null;
        string? passwordString = null;
        // This default is overwritten by the password dialog's choice for encrypted notes. Plain
        // notes are saved with a fixed 100000 below.
        int iterations = Preferences.Default.Get(lang.DefaultIterationsSetting, 100000);

        if (isEncrypted)
        {
            await WaitForGtkUiSettledAsync(100);
            var passwordResult = await ShowPasswordDialogAsync(name, true);
            if (passwordResult.password == null)
            {
                Console.WriteLine("[NEW NOTE] cifrada cancelada");
                return;
            }
            passwordString = passwordResult.password;
            iterations = passwordResult.iterations;
            // The password is also kept as bytes for SaveNoteAsync. These bytes are zeroed in the
            // finally block.
            passwordBytes = System.Text.Encoding.UTF8.GetBytes(passwordString);
        }

        var package = new FoxNotePackage
        {
            Content = initialContent,
            IsEncrypted = isEncrypted
        };

        try
        {
            // _isBusy is set only after the dialogs have closed and the UI has settled, so
            // cancelling any dialog earlier never leaves the page busy.
            await WaitForGtkUiSettledAsync(120);
            _isBusy = true;
            Console.WriteLine("[NEW NOTE] logical busy begin (no overlay)");
            Console.WriteLine($"[NEW NOTE] save begin encrypted={isEncrypted}");

            if (isEncrypted)
            {
                await _fileOrchestrator.SaveNoteAsync(name, package, passwordBytes, iterations);
            }
            else
            {
                await _fileOrchestrator.SaveNoteAsync(name, package, null, 100000);
            }

            Console.WriteLine("[NEW NOTE] save complete");
            await WaitForGtkUiSettledAsync(100);

            Console.WriteLine("[NEW NOTE] manifest begin");
            // A manifest failure is only logged. The note file is already saved, so creation
            // continues.
            try
            {
                await _manifestService.RegistrarNotaCreadaAsync(_vaultPath, name, isEncrypted);
                Console.WriteLine("[NEW NOTE] manifest complete");
            }
            catch (Exception manifestError)
            {
                Console.WriteLine("[NEW NOTE] manifest warning " + manifestError.GetType().Name + ": " + manifestError.Message);
            }
            await WaitForGtkUiSettledAsync(120);

            var createdItem = new FileDisplayItem
            {
                FileName = name,
                Emoji = isEncrypted ? "🔐" : "📝",
                IsEncrypted = isEncrypted
            };

            _currentlyOpenedNote = name;
            _currentNoteIsEncrypted = isEncrypted;

            _allNoteDisplayItems.Add(createdItem);
            // The full list is rebuilt as a new list sorted by case-insensitive name, which keeps
            // it in the same order that InsertVisibleNoteItem assumes for the visible list.
            _allNoteDisplayItems = _allNoteDisplayItems
                .OrderBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            Console.WriteLine("[NEW NOTE] list insert begin");
            InsertVisibleNoteItem(createdItem);
            Console.WriteLine("[NEW NOTE] list insert complete");
            await WaitForGtkUiSettledAsync(100);

            // The new encrypted note's password and iteration count are kept so later saves of the
            // open note can reuse them. A plain note clears any password left from a previous
            // note.
            if (isEncrypted && !string.IsNullOrEmpty(passwordString))
            {
                _tempPasswordHolder.SetPassword(passwordString);
                _currentNoteIterations = iterations;
            }
            else
            {
                _tempPasswordHolder.Clear();
                _fileOrchestrator.ClearPasswordCache();
            }

            Console.WriteLine("[NEW NOTE] render begin");
            // The package is rendered from memory rather than reloaded from disk.
            RenderPackage(createdItem, package);
            Console.WriteLine("[NEW NOTE] render complete");
            await WaitForGtkUiSettledAsync(90);

            SeleccionarNotaSinRecargar(name);

            // On success busy is released here. The finally block only acts if an exception
            // skipped this line.
            _isBusy = false;
            ActualizarVisibilidadBotones();
            Console.WriteLine($"[NEW NOTE] created name={name} encrypted={isEncrypted}");
            ScheduleAutoSync("Nueva nota");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[NEW NOTE] ERROR " + ex.GetType().Name + ": " + ex.Message);
            // This alert is shown while _isBusy is still true. The finally block releases busy
            // after the alert is dismissed.
            await DisplayAlert(lang.MsgError, ex.Message, lang.OkBtn);
        }
        finally
        {
            if (passwordBytes != null)
            {
                // Zeroes the byte copy of the password on every exit path, success or failure.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
            }

            // Safety net if an exception happened before Success path disabled it.
            if (_isBusy)
            {
                _isBusy = false;
                ActualizarVisibilidadBotones();
            }
        }
    }

    // =========================================================================
    // RENAME NOTE: NO OVERLAY - EXTERNAL OPERATION WITH LOCAL LOGICAL BUSY GUARD
    // Rename must never depend on a selected opened note. We use its visible note item.
    // The visible item is updated in-place; no Remove/Insert is done after rename.
    // =========================================================================
    private async void OnRenameNoteClicked(object? sender, EventArgs e)
    {
        // Rename acts on _currentlyOpenedNote, so it does nothing when no note is open.
        if (_isBusy || string.IsNullOrWhiteSpace(_currentlyOpenedNote) || !await EnsureWorkingFolderAvailableAsync()) return;

        var lang = LocalizationManager.Current;
        var oldName = _currentlyOpenedNote;

        Console.WriteLine("[RENAME NOTE] click old=" + oldName);
        string? newName = await ShowLocalPromptAsync(lang.MsgRenameTitle, lang.MsgRenamePlaceholder, oldName);
        newName = newName?.Trim();
        // The case-insensitive equality treats a change in letter case only ("note" to "Note") as
        // no change, so the handler returns without renaming.
        if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("[RENAME NOTE] cancelado/sin cambios");
            return;
        }

        if (_allNoteDisplayItems.Any(x => string.Equals(x.FileName, newName, StringComparison.OrdinalIgnoreCase)))
        {
            await DisplayAlert(lang.MsgError, $"Ya existe una nota llamada '{newName}'.", lang.OkBtn);
            return;
        }

        Console.WriteLine("[RENAME NOTE] target=" + newName);

        try
        {
            await WaitForGtkUiSettledAsync(80);
            _isBusy = true;
            Console.WriteLine("[RENAME NOTE] logical busy begin (no overlay)");

            Console.WriteLine("[RENAME NOTE] filesystem begin");
            // Only after the filesystem rename succeeds does any in-memory state change. If it
            // throws, the old name stays current and the catch reports the error.
            await _fileOrchestrator.RenameNoteAsync(oldName, newName);
            Console.WriteLine("[RENAME NOTE] filesystem complete");

            // State first, no list mutation yet.
            _currentlyOpenedNote = newName;

            try
            {
                // Manifest errors are caught and ignored, so the rename still completes.
                await _manifestService.RegistrarNotaRenombradaAsync(_vaultPath, oldName, newName);
                Console.WriteLine("[RENAME NOTE] manifest complete");
            }
            catch (Exception)
            {
            }

            // No Remove/Insert, no collection replacement, and no SelectedItem change.
            // The visible ListView item keeps the same object/selection; only this wrapper's name changes.
            var visibleItem = _allNoteDisplayItems.FirstOrDefault(x =>
                string.Equals(x.FileName, oldName, StringComparison.OrdinalIgnoreCase));

            if (visibleItem != null)
            {
                visibleItem.FileName = newName;
                Console.WriteLine("[RENAME NOTE] list item updated in place (no structural delta)");
            }
            else
            {
                Console.WriteLine("[RENAME NOTE] WARNING list item not found; deferred refresh");
            }

            // Encrypted notes get the lock emoji prefix in the title here, unlike
            // ActualizarTituloPrincipal, which shows the bare name.
            CurrentNoteTitle.Text = _currentNoteIsEncrypted ? "🔐 " + newName : newName;

            _isBusy = false;
            ActualizarVisibilidadBotones();
            Console.WriteLine("[RENAME NOTE] completed old=" + oldName + " new=" + newName);
            ScheduleAutoSync("Nota renombrada");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[RENAME NOTE] ERROR " + ex.GetType().Name + ": " + ex.Message);
            // Unlike the new-note handler, busy is released before the error alert, so the buttons
            // are usable while the alert is shown.
            _isBusy = false;
            ActualizarVisibilidadBotones();
            await DisplayAlert(lang.MsgError, ex.Message, lang.OkBtn);
        }
        finally
        {
            if (_isBusy)
            {
                _isBusy = false;
                ActualizarVisibilidadBotones();
            }
        }
    }

    // =========================================================================
    // DELETE NOTE: NO OVERLAY - EXTERNAL OPERATION WITH LOCAL LOGICAL BUSY GUARD
    // Mutate the visible list only after selection is cleared, delayed, single-step Remove.
    // =========================================================================
    private async void OnDeleteNoteClicked(object? sender, EventArgs e)
    {
        // Like rename, delete only targets the open note.
        if (_isBusy || string.IsNullOrWhiteSpace(_currentlyOpenedNote) || !await EnsureWorkingFolderAvailableAsync()) return;

        var lang = LocalizationManager.Current;
        var noteName = _currentlyOpenedNote;

        Console.WriteLine("[DELETE NOTE] click name=" + noteName);
        // The confirmation title and body share the choice overlay's title label, separated by a
        // blank line, and the body is formatted with the note name.
        var confirmation = await ShowLocalChoiceAsync(
            $"{lang.MsgDeleteConfirmTitle}\n\n{string.Format(lang.MsgDeleteConfirmBody, noteName)}",
            new[] { lang.Yes, lang.No });

        // Only an exact ordinal match with the localized Yes proceeds. No, Cancel and an
        // already-open choice overlay (null) all abort.
        if (!string.Equals(confirmation, lang.Yes, StringComparison.Ordinal))
        {
            Console.WriteLine("[DELETE NOTE] cancelado");
            return;
        }

        Console.WriteLine("[DELETE NOTE] confirmado");

        try
        {
            await WaitForGtkUiSettledAsync(100);
            _isBusy = true;
            Console.WriteLine("[DELETE NOTE] logical busy begin (no overlay)");

            Console.WriteLine("[DELETE NOTE] delete begin");
            // If the file deletion throws, no list or state changes happen and the error is shown
            // by the catch.
            await _fileOrchestrator.DeleteNoteAsync(noteName);
            Console.WriteLine("[DELETE NOTE] delete complete");

            try
            {
                await _manifestService.RegistrarNotaBorradaAsync(_vaultPath, noteName);
                Console.WriteLine("[DELETE NOTE] manifest complete");
            }
            catch (Exception)
            {
            }

            var deletedItem = _allNoteDisplayItems.FirstOrDefault(x =>
                string.Equals(x.FileName, noteName, StringComparison.OrdinalIgnoreCase));

            // The open-note state and cached passwords are cleared before the list changes, so
            // nothing still points at the deleted note.
            _currentlyOpenedNote = string.Empty;
            _currentNoteIsEncrypted = false;
            _tempPasswordHolder.Clear();
            _fileOrchestrator.ClearPasswordCache();

            if (deletedItem != null)
            {
                // Clear selection before list structural mutation, but do not force a
                // layout refresh afterwards; GTK4 segfaults in gtk_window_measure during
                // Remove-driven invalidation.
                _suppressNoteSelection = true;
                try
                {
                    if (NotesListView.SelectedItem == deletedItem)
                    {
                        NotesListView.SelectedItem = null;
                    }
                }
                finally
                {
                    _suppressNoteSelection = false;
                }

                Console.WriteLine("[DELETE NOTE] selection cleared");
                // The 100 ms settle separates clearing the selection from the structural Remove,
                // as the comment above requires.
                await WaitForGtkUiSettledAsync(100);

                // The item is removed from both lists. Removing it from the visible list is
                // harmless if the filter had already hidden it.
                _allNoteDisplayItems.Remove(deletedItem);
                Console.WriteLine("[DELETE NOTE] list remove begin");
                _visibleNoteDisplayItems.Remove(deletedItem);
                Console.WriteLine("[DELETE NOTE] list remove complete");
                await WaitForGtkUiSettledAsync(100);
            }
            // After removal the page returns to the start screen, the same as closing a note.
            await MostrarPantallaInicioAsync();

            _isBusy = false;
            ActualizarVisibilidadBotones();
            Console.WriteLine("[DELETE NOTE] completed");
            ScheduleAutoSync("Nota eliminada");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[DELETE NOTE] ERROR " + ex.GetType().Name + ": " + ex.Message);
            _isBusy = false;
            ActualizarVisibilidadBotones();
            await DisplayAlert(lang.MsgError, ex.Message, lang.OkBtn);
        }
        finally
        {
            if (_isBusy)
            {
                _isBusy = false;
                ActualizarVisibilidadBotones();
            }
        }
    }
}
