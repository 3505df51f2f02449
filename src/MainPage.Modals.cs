/*
 * Runs the main page's modal flows (changing a note's password, opening the editor and settings
 * pages) and applies the theme colors those flows refresh. Editor and settings pages are either
 * shown inline through a GTK page API found by reflection or sized as separate dialogs, first by
 * setting modal width and height before the push and then by repeated delayed matches of the
 * native GTK window. All delayed matches share one generation counter; scheduling or cancelling
 * bumps it so older pending callbacks return without acting. Each modal's Closed event clears its
 * active flag, cancels pending matches and, only when something was saved or changed, dispatches a
 * delayed refresh of the main page. Theme code reads preference colors, derives panel, border and
 * control shades, writes them to shared application resources and then onto named controls.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

using FoxNotes.Resources.Languages;
using FoxNotes.Services;

namespace FoxNotes;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Re-encrypts the open note under a new password. The old password comes from the holder, or
    /// from a prompt when the holder has none. The new password and iteration count always come
    /// from a prompt. Holder and iteration count are updated only after the orchestrator call
    /// returns, so a failed change leaves the previous password cached. Any exception becomes an
    /// error alert.
    /// </summary>
    private async void OnChangePasswordClicked(object? sender, EventArgs e)
    {
        // The awaited folder check comes last, so it only runs when the cheaper checks have
        // passed.
        if (_isBusy || !_currentNoteIsEncrypted || string.IsNullOrWhiteSpace(_currentlyOpenedNote) || !await EnsureWorkingFolderAvailableAsync()) return;

        ILanguage lang = Services.LocalizationManager.Current;

        // Declared outside the try so the finally block can wipe whichever arrays were created, on
        // success, failure or cancel.
        byte[]? oldPasswordBytes = null;
        byte[]? newPasswordBytes = null;

        try
        {
            oldPasswordBytes = _tempPasswordHolder.GetPasswordBytes();

            // A null or empty result means no cached password; a cancelled prompt (null password)
            // ends the flow, and the finally block still wipes memory and hides the busy
            // indicator.
            if (oldPasswordBytes == null || oldPasswordBytes.Length == 0)
            {
                var oldResult = await ShowPasswordDialogAsync(_currentlyOpenedNote, false);
                if (oldResult.password == null) return;
                oldPasswordBytes = System.Text.Encoding.UTF8.GetBytes(oldResult.password);
            }

            // The dialog is called with true here; its iterations value is what the note is
            // re-encrypted with and what is stored afterwards.
            var newResult = await ShowPasswordDialogAsync(_currentlyOpenedNote, true);
            if (newResult.password == null) return;

            newPasswordBytes = System.Text.Encoding.UTF8.GetBytes(newResult.password);

            // HideBusy in the finally block pairs with this call on every path, including early
            // returns before it.
            ShowBusy("Cambiando contraseña...");

            await _fileOrchestrator.ChangeNotePasswordAsync(
                _currentlyOpenedNote,
                oldPasswordBytes,
                newPasswordBytes,
                newResult.iterations);

            // Only reached when ChangeNotePasswordAsync did not throw, so the cached password and
            // iterations always match what was written.
            _tempPasswordHolder.SetPassword(newResult.password);
            _currentNoteIterations = newResult.iterations;

            // A manifest registration failure does not abort the flow; the success alert, reopen
            // and sync still happen.
            try
            {
                await _manifestService.RegistrarNotaGuardadaAsync(_vaultPath!, _currentlyOpenedNote);
            }
            catch (Exception)
            {
            }

            await DisplayAlert(lang.PasswordChangedTitle, lang.PasswordChangedSuccessfully, lang.OkBtn);
            // Reopened after the alert is dismissed so the view reloads the note following the
            // password change.
            await OpenNoteAsync(_currentlyOpenedNote);
            ScheduleAutoSync("Contraseña cambiada");
        }
        catch (Exception ex)
        {
            await DisplayAlert(lang.MsgError, ex.Message, lang.OkBtn);
        }
        finally
        {
            // ZeroMemory overwrites the byte arrays in place so the password bytes do not stay in
            // these buffers after the handler ends.
            if (oldPasswordBytes != null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(oldPasswordBytes);

            if (newPasswordBytes != null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(newPasswordBytes);

            HideBusy();
        }
    }


    /// <summary>
    /// Picks the size for full-size modals. It starts from RootLayout, replaces each dimension with
    /// the GTK window's native size when that is over 100, then applies floors. Example: native
    /// 700x900 gives width 700, which is under 800 and becomes 1024, and height 900, which is kept.
    /// </summary>
    private (double width, double height) GetParentModalSize()
    {
        double width = RootLayout.Width;
        double height = RootLayout.Height;

        // Native values of 100 or less are ignored, keeping the layout's size for that dimension.
        if (Window?.Handler?.PlatformView is Gtk.Window gtkWindow)
        {
            int nativeWidth = gtkWindow.GetWidth();
            int nativeHeight = gtkWindow.GetHeight();

            if (nativeWidth > 100)
                width = nativeWidth;

            if (nativeHeight > 100)
                height = nativeHeight;
        }

        // The fallback jumps to 1024x768 rather than to the 800x600 threshold being tested.
        if (width < 800)
            width = 1024;

        if (height < 600)
            height = 768;

        return (width, height);
    }

    /// <summary>
    /// Must run before the page is pushed, as both callers do, so the GtkPage size settings are on
    /// the page when it is presented; the result is only logged.
    /// </summary>
    private void PrepareFullSizeModal(ContentPage page, string tag)
    {
        var size = GetParentModalSize();
        bool gtkPageSet = TrySetGtkPageModalSize(page, size.width, size.height);

        Console.WriteLine(
            $"[GTK MODAL SIZE] prepare {tag} " +
            $"parent={size.width:0}x{size.height:0} GtkPage={gtkPageSet}"); 
    }

    /// <summary>
    /// Sets GtkPage modal sizing through reflection: it finds the GtkPage type under either full
    /// name, turns off size-to-content, then sets width and height. It returns false when the type
    /// is absent or an exception occurs, and true only when both the width and height setters were
    /// found.
    /// </summary>
    private static bool TrySetGtkPageModalSize(ContentPage page, double width, double height)
    {
        try
        {
            Type? gtkPageType = null;

            // Within each assembly the first name is tried before the second; the search stops at
            // the first assembly that defines either.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (string typeName in new[]
                {
                    "Microsoft.Maui.Platforms.Linux.Gtk4.Platform.GtkPage",
                    "Platform.Maui.Linux.Gtk4.Platform.GtkPage"
                })
                {
                    gtkPageType = assembly.GetType(typeName, throwOnError: false);
                    if (gtkPageType != null)
                        break;
                }

                if (gtkPageType != null)
                    break;
            }

            if (gtkPageType == null)
                return false;

            // Matched by exact public static signature (Page, bool); an absent method gives null,
            // and the call below is then skipped.
            MethodInfo? setSizesToContent = gtkPageType.GetMethod(
                "SetModalSizesToContent",
                BindingFlags.Public | BindingFlags.Static,
                null,
                [typeof(Page), typeof(bool)],
                null);

            MethodInfo? setModalWidth = gtkPageType.GetMethod(
                "SetModalWidth",
                BindingFlags.Public | BindingFlags.Static,
                null,
                [typeof(Page), typeof(double)],
                null);

            MethodInfo? setModalHeight = gtkPageType.GetMethod(
                "SetModalHeight",
                BindingFlags.Public | BindingFlags.Static,
                null,
                [typeof(Page), typeof(double)],
                null);

            // Size-to-content is disabled before width and height are applied; any missing setter
            // is silently skipped.
            setSizesToContent?.Invoke(null, [page, false]);
            setModalWidth?.Invoke(null, [page, width]);
            setModalHeight?.Invoke(null, [page, height]);

            // Example: if only SetModalWidth exists, the width is applied but false is returned.
            return setModalWidth != null && setModalHeight != null;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                "[GTK MODAL SIZE] GtkPage reflection failed: " +
                ex.GetType().Name + ": " + ex.Message);

            return false;
        }
    }

    /// <summary>
    /// Asks the GTK host to present the page inline by finding the first public static
    /// SetModalPresentationStyle with two parameters. It takes the enum type from that method's
    /// second parameter and passes its member named Inline, matched case-insensitively. Each
    /// missing piece returns false, which makes the editor fall back to dialog sizing.
    /// </summary>
    private static bool TrySetGtkPageModalInline(ContentPage page)
    {
        try
        {
            Type? gtkPageType = null;

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (string typeName in new[]
                {
                    "Microsoft.Maui.Platforms.Linux.Gtk4.Platform.GtkPage",
                    "Platform.Maui.Linux.Gtk4.Platform.GtkPage"
                })
                {
                    gtkPageType = assembly.GetType(typeName, throwOnError: false);
                    if (gtkPageType != null)
                        break;
                }

                if (gtkPageType != null)
                    break;
            }

            if (gtkPageType == null)
                return false;

            MethodInfo? presentationMethod = gtkPageType
                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                .FirstOrDefault(m =>
                    m.Name == "SetModalPresentationStyle" &&
                    m.GetParameters().Length == 2);

            if (presentationMethod is null)
                return false;

            // The enum type is read from the method itself, so this code needs no compile-time
            // reference to it.
            Type styleType = presentationMethod.GetParameters()[1].ParameterType;
            if (!styleType.IsEnum)
                return false;

            string? inlineName = Enum.GetNames(styleType)
                .FirstOrDefault(name => name.Equals("Inline", StringComparison.OrdinalIgnoreCase));

            if (inlineName is null)
                return false;

            object inline = Enum.Parse(styleType, inlineName, ignoreCase: true);
            presentationMethod.Invoke(null, [page, inline]);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                "[EDITOR MODAL] inline presentation failed: " +
                ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Schedules four attempts to size the page's native modal window, at 0, 40, 120 and 260 ms.
    /// Attempts bail out while the page has no native widget or window ancestor, so a later attempt
    /// can still apply. Example: scheduling takes generation 5; a close at 100 ms bumps it to 6, so
    /// the 120 and 260 ms callbacks see 6 ≠ 5 and do nothing.
    /// </summary>
    private void ScheduleNativeModalWindowMatch(ContentPage page, string tag)
    {
        // Each new schedule also makes the callbacks of any earlier schedule stale, whatever its
        // tag.
        int generation = Interlocked.Increment(ref _nativeModalSizingGeneration);

        int[] delays =
        [
            0,
            40,
            120,
            260
        ];

        foreach (int delay in delays)
        {
            Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(delay),
                () =>
                {
                    // Checked when the callback runs, not when it is queued, so a cancel issued in
                    // between takes effect.
                    if (generation != Volatile.Read(ref _nativeModalSizingGeneration))
                        return;

                    TryMatchNativeModalWindow(page, tag, generation);
                });
        }
    }

    /// <summary>
    /// Cancelling only bumps the shared counter, so pending matches for every tag stop, not just
    /// this one; the tag is used only in the log line.
    /// </summary>
    private void CancelNativeModalWindowMatch(string tag)
    {
        int generation = Interlocked.Increment(ref _nativeModalSizingGeneration);
        Console.WriteLine(
            $"[GTK MODAL WINDOW] cancel tag={tag} gen={generation}");
    }

    /// <summary>
    /// Sizes the separate GTK window hosting a modal page to fill the parent window. It walks up
    /// from the page's native widget to the nearest Gtk.Window. It makes that window decorated,
    /// closable and resizable, sets a size request on its content and a default size, and maximizes
    /// it when the parent is maximized. Failures are logged, not thrown.
    /// </summary>
    private void TryMatchNativeModalWindow(
        ContentPage page,
        string tag,
        int generation)
    {
        try
        {
            // Rechecked here as well, because the dispatched callback and this method can be
            // separated by a cancel.
            if (generation != Volatile.Read(ref _nativeModalSizingGeneration))
                return;

            var parentWindow = Window?.Handler?.PlatformView as Gtk.Window;
            if (parentWindow is null)
                return;

            var pageNative = page.Handler?.PlatformView as Gtk.Widget;
            if (pageNative is null)
                return;

            Gtk.Widget? current = pageNative;
            Gtk.Window? modalWindow = null;

            // The first Gtk.Window ancestor (or the widget itself) is taken as the modal's host
            // window.
            while (current is not null)
            {
                if (current is Gtk.Window window)
                {
                    modalWindow = window;
                    break;
                }

                current = current.GetParent();
            }

            // When the page sits inside the main window, for example when presented inline, there
            // is no separate window to size.
            if (modalWindow is null || ReferenceEquals(modalWindow, parentWindow))
                return;

            // Example: a 1366x700 parent gives 1366x700; a 640x480 parent gives 800x600.
            int width = Math.Max(
                800,
                parentWindow.GetWidth());

            int height = Math.Max(
                600,
                parentWindow.GetHeight());

            bool parentMaximized = parentWindow.IsMaximized();

            modalWindow.SetDecorated(true);
            modalWindow.SetDeletable(true);
            modalWindow.SetResizable(true);

            // When the modal window has no child, the page's own widget receives the size request.
            Gtk.Widget modalContent =
                modalWindow.GetChild() ?? pageNative;

            modalContent.SetHexpand(true);
            modalContent.SetVexpand(true);
            // A GTK size request is a minimum, so the content cannot be laid out smaller than the
            // target size.
            modalContent.SetSizeRequest(width, height);

            modalWindow.SetDefaultSize(width, height);

            if (parentMaximized)
                modalWindow.Maximize();

            Console.WriteLine(
                $"[GTK MODAL WINDOW] {tag} target={width}x{height} " +
                $"actual={modalWindow.GetWidth()}x{modalWindow.GetHeight()} " +
                $"content={modalContent.GetType().FullName} " +
                $"contentAlloc={modalContent.GetAllocatedWidth()}x{modalContent.GetAllocatedHeight()} " +
                $"parentMaximized={parentMaximized} " +
                $"modalMaximized={modalWindow.IsMaximized()} " +
                $"native-content-size-request=True");
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[GTK MODAL WINDOW] {tag} failed: " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the editor for the current note. It tries inline presentation first and otherwise
    /// sizes a dialog before pushing and matches its native window after. The note content is
    /// loaded only after the push. A save triggers a delayed refresh of that same note; a cancel
    /// triggers nothing.
    /// </summary>
    private async void OnEditSaveClicked(object? sender, EventArgs e)
    {
        if (_isBusy || string.IsNullOrWhiteSpace(_currentlyOpenedNote) || !await EnsureWorkingFolderAvailableAsync()) return;

        // Captured so the close handler refreshes the note that was edited, even if
        // _currentlyOpenedNote changes while the editor is open.
        string noteAtOpen = _currentlyOpenedNote;

        var editorPage = new FoxNotes.Views.EditorPage(_previewService, _fileOrchestrator);
        editorPage.BackgroundColor = GetPreferenceColor("AppBgColor", "#121212");
        bool editorInlineModal = TrySetGtkPageModalInline(editorPage);
        Console.WriteLine("[EDITOR MODAL] presentation=" + (editorInlineModal ? "Inline" : "Dialog fallback"));

        if (!editorInlineModal)
        {
            PrepareFullSizeModal(editorPage, "editor");
        }

        // Subscribed before the push so any later close is handled; the first step cancels pending
        // native window matches.
        editorPage.Closed += (saved) =>
        {
            CancelNativeModalWindowMatch("editor");
            _editorModalActive = false;

            Console.WriteLine($"[EDITOR CLOSE] teardown complete saved={saved}");

            if (!saved)
            {
                // Al cancelar no hacemos ningún refresh del MainPage.
                Console.WriteLine("[EDITOR CLOSE] cancelado; no se recarga la nota.");
                return;
            }

            // The refresh runs 120 ms after the close and is not awaited; it receives the captured
            // note name.
            _ = Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(120),
                () =>
                {
                    _ = RefreshAfterEditorClosedAsync(noteAtOpen);
                });
        };

        // Set before the push and reset if the push throws; the exception is then rethrown out of
        // this handler.
        _editorModalActive = true;
        try
        {
            await Navigation.PushModalAsync(editorPage, animated: false);
        }
        catch
        {
            _editorModalActive = false;
            throw;
        }

        // Inline pages live in the main window, so only the dialog fallback needs native window
        // matching.
        if (!editorInlineModal)
            ScheduleNativeModalWindowMatch(editorPage, "editor");

        // Loading happens after the page is pushed, with the encryption flag, the shared password
        // holder and the current iteration count.
        await editorPage.ConfigureAndLoadAsync(
            noteAtOpen,
            _currentNoteIsEncrypted,
            _tempPasswordHolder,
            _currentNoteIterations);
    }
    /// <summary>
    /// Runs after a saved edit. It returns when the working folder is unavailable or the name is
    /// blank. The manifest update is best effort; a failure is logged and the refresh continues. A
    /// sync is scheduled whether or not the note is reopened.
    /// </summary>
    private async Task RefreshAfterEditorClosedAsync(string noteName)
    {
        Console.WriteLine("[EDITOR REFRESH] begin note=" + noteName);

        if (!IsWorkingFolderAvailable() || string.IsNullOrWhiteSpace(noteName))
            return;

        try
        {
            await _manifestService.RegistrarNotaGuardadaAsync(_vaultPath, noteName);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[EDITOR REFRESH] manifest not updated: " + ex.Message);
        }

        // Reabrimos la nota sólo si todavía se ve en la vista actual.
        bool visibleInCurrentList = _allNoteDisplayItems.Any(x =>
            string.Equals(x.FileName, noteName, StringComparison.OrdinalIgnoreCase));

        // The list match ignores case; a note not shown in the current list is left closed, but it
        // still triggers a sync.
        if (visibleInCurrentList)
        {
            _currentlyOpenedNote = noteName;
            await OpenNoteAsync(noteName);
        }

        ScheduleAutoSync("Nota editada");
    }
    /// <summary>
    /// Opens settings as a full-size dialog; unlike the editor, it never tries inline presentation
    /// and does not check the working folder. The main page is refreshed only when the page reports
    /// a change, 40 ms after the close.
    /// </summary>
    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        if (_isBusy) return;

        _settingsModalActive = true;

        var settingsPage = new FoxNotes.Views.SettingsView(_manifestService);
        settingsPage.BackgroundColor = GetPreferenceColor("AppBgColor", "#121212");
        PrepareFullSizeModal(settingsPage, "settings");

        settingsPage.Closed += (changed) =>
        {
            CancelNativeModalWindowMatch("settings");
            _settingsModalActive = false;

            if (!changed)
            {
                Console.WriteLine("[SETTINGS CLOSE] cancelado; no se refresca MainPage.");
                return;
            }

            // No invocamos nada sobre el modal. El refresh vive en MainPage.
            _ = Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(40),
                () => { _ = RefreshAfterSettingsClosedAsync(); });
        };

        await Navigation.PushModalAsync(settingsPage);
        // Matching starts only after the push, when the page can have a native widget.
        ScheduleNativeModalWindowMatch(settingsPage, "settings");
    }

    /// <summary>
    /// Reapplies everything settings can affect. It reinitializes localization, reapplies theme and
    /// translations and reloads the note list. After a short wait it rebuilds the header, then
    /// clears the parser cache and reopens the current note or shows the start screen.
    /// </summary>
    private async Task RefreshAfterSettingsClosedAsync()
    {
        Services.LocalizationManager.Initialize();
        AplicarTemaGlobal();
        AplicarTraducciones();
        await RefreshNoteListAsync();

        // Dejamos que GTK y MAUI terminen el layout del tema antes de repetir
        // el reemplazo del header.
        await Task.Delay(120);
        RefreshHeaderLayout("settings-theme");
        await Task.Delay(60);

        try
        {
            // Cleared just before the note is reopened; an exception here does not stop the
            // reopen.
            _parser.ClearCache();
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(_currentlyOpenedNote))
        {
            await OpenNoteAsync(_currentlyOpenedNote);
        }
        else
        {
            await MostrarPantallaInicioAsync();
        }
    }
    /// <summary>
    /// Returns null both when no element has the name and when it has a different type, so callers
    /// null-check the result.
    /// </summary>
    private T? FindByName<T>(string name) where T : Element
        => FindByName(name) as T;

    /// <summary>
    /// Writes the same resource keys as AplicarTemaGlobal but touches no controls, so it can run
    /// before the page exists. It returns when there are no application resources. The app theme is
    /// Dark when the background's relative luminance is under 0.5, so a luminance of 0.3 selects
    /// Dark and 0.6 selects Light.
    /// </summary>
    private static void SeedMainThemeResourcesFromPreferences()
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return;

        Color app = GetPreferenceColor("AppBgColor", "#121212");
        Color appText = GetPreferenceColor("AppTextColor", "#FFFFFF");
        Color accent = GetPreferenceColor("LinkColor", "#2B88D4");

        // Panel and border shades are derived from the background, and the control shade from the
        // header color, rather than stored as preferences.
        Color panel = CreateSubtlePanelColor(app);
        Color border = CreateSubtleBorderColor(app);

        Color header = GetPreferenceColor("TitleBgColor", "#1E1E1E");
        Color headerText = GetPreferenceColor("TitleTextColor", "#FFFFFF");
        Color controls = CreateSubtlePanelColor(header);
        Color secondaryText = BlendColors(panel, appText, 0.72);

        resources["FoxMainText"] = appText;
        resources["FoxMainBackground"] = app;
        resources["FoxMainPanelBackground"] = panel;
        resources["FoxMainPanelBorder"] = border;
        resources["FoxMainAccent"] = accent;
        resources["FoxMainAccentText"] = GetContrastTextColor(accent);

        resources["FoxMainTitleBackground"] = header;
        resources["FoxMainTitleText"] = headerText;
        resources["FoxMainSecondaryText"] = secondaryText;
        resources["FoxMainControlBackground"] = controls;

        // Danger colors are fixed and not read from preferences.
        resources["FoxMainDangerBackground"] = Color.FromArgb("#B83A3A");
        resources["FoxMainDangerText"] = Colors.White;

        Application.Current!.UserAppTheme = GetRelativeLuminance(app) < 0.5
            ? AppTheme.Dark
            : AppTheme.Light;

        Console.WriteLine($"[THEME SEED] MainPage native={Application.Current.UserAppTheme}");
    }
    /// <summary>
    /// Applies the theme to a live page. It reads five preference colors and derives panel, border
    /// and control shades. It writes the shared resource keys, which must stay in step with
    /// SeedMainThemeResourcesFromPreferences, then sets colors directly on controls. Controls
    /// looked up by name are skipped when absent; the native GTK sidebar theme is applied last.
    /// </summary>
    private void AplicarTemaGlobal()
    {
        Console.WriteLine("[THEME] MainPage apply live");

        Color app = GetPreferenceColor("AppBgColor", "#121212");
        Color appText = GetPreferenceColor("AppTextColor", "#FFFFFF");
        Color header = GetPreferenceColor("TitleBgColor", "#1E1E1E");
        Color headerText = GetPreferenceColor("TitleTextColor", "#FFFFFF");
        Color accent = GetPreferenceColor("LinkColor", "#2B88D4");

        Color panel = CreateSubtlePanelColor(app);
        Color border = CreateSubtleBorderColor(app);
        Color controls = CreateSubtlePanelColor(header);

        this.BackgroundColor = app;
        if (Application.Current is not null)
        {
            Application.Current.Resources["FoxMainText"] = appText;
            Application.Current.Resources["FoxMainBackground"] = app;
            Application.Current.Resources["FoxMainPanelBackground"] = panel;
            Application.Current.Resources["FoxMainPanelBorder"] = border;
            Application.Current.Resources["FoxMainAccent"] = accent;
            Application.Current.Resources["FoxMainAccentText"] = GetContrastTextColor(accent);
            Application.Current.Resources["FoxMainTitleBackground"] = header;
            Application.Current.Resources["FoxMainTitleText"] = headerText;
            Application.Current.Resources["FoxMainSecondaryText"] = BlendColors(panel, appText, 0.72);
            Application.Current.Resources["FoxMainControlBackground"] = controls;
            Application.Current.Resources["FoxMainDangerBackground"] = Color.FromArgb("#B83A3A");
            Application.Current.Resources["FoxMainDangerText"] = Colors.White;
            Application.Current.UserAppTheme = GetRelativeLuminance(app) < 0.5
                ? AppTheme.Dark
                : AppTheme.Light;
        }

        var mainShellGrid = FindByName<Grid>("MainShellGrid");
        if (mainShellGrid is not null) mainShellGrid.BackgroundColor = app;

        var sidebar = FindByName<Grid>("Sidebar");
        if (sidebar is not null) sidebar.BackgroundColor = app;

        var sidebarHeader = FindByName<Grid>("SidebarHeader");
        if (sidebarHeader is not null) sidebarHeader.BackgroundColor = app;

        var lblSidebarFiles = FindByName<Label>("LblSidebarFiles");
        if (lblSidebarFiles is not null) lblSidebarFiles.TextColor = appText;

        var noteListSearchPanel = FindByName<Border>("NoteListSearchPanel");
        if (noteListSearchPanel is not null)
        {
            noteListSearchPanel.BackgroundColor = panel;
            noteListSearchPanel.Stroke = new SolidColorBrush(border);
        }

        var notesListPanel = FindByName<Border>("NotesListPanel");
        if (notesListPanel is not null)
        {
            notesListPanel.BackgroundColor = panel;
            notesListPanel.Stroke = new SolidColorBrush(border);
        }

        var sidebarToolsPanel = FindByName<Border>("SidebarToolsPanel");
        if (sidebarToolsPanel is not null)
        {
            sidebarToolsPanel.BackgroundColor = panel;
            sidebarToolsPanel.Stroke = new SolidColorBrush(border);
        }

        var headerBar = FindByName<Grid>("HeaderBar");
        if (headerBar is not null) headerBar.BackgroundColor = header;

        var actionBarHost = FindByName<Grid>("ActionBarHost");
        if (actionBarHost is not null) actionBarHost.BackgroundColor = header;

        var actionBar = FindByName<HorizontalStackLayout>("ActionBar");
        if (actionBar is not null) actionBar.BackgroundColor = header;

        // CurrentNoteTitle, ProgressSpinner, ProgressLabel and the password modal controls are
        // used through their fields without null checks, unlike the name lookups.
        CurrentNoteTitle.TextColor = headerText;

        var btnToggleSidebar = FindByName<Button>("BtnToggleSidebar");
        if (btnToggleSidebar is not null)
        {
            btnToggleSidebar.BackgroundColor = header;
            btnToggleSidebar.TextColor = headerText;
        }

        if (NoteListSearchEntry is not null)
        {
            NoteListSearchEntry.BackgroundColor = panel;
            NoteListSearchEntry.TextColor = appText;
            // Placeholder colors use a lower blend factor (0.55) than the clear button's text
            // (0.78).
            NoteListSearchEntry.PlaceholderColor = BlendColors(panel, appText, 0.55);
        }

        if (BtnClearNoteListSearch is not null)
        {
            BtnClearNoteListSearch.BackgroundColor = panel;
            BtnClearNoteListSearch.TextColor = BlendColors(panel, appText, 0.78);
            BtnClearNoteListSearch.BorderWidth = 0;
        }

        // The three sidebar buttons share one helper with the panel and text colors.
        ApplySidebarButtonTheme(FindByName<Button>("BtnSelectFolder"), panel, appText);
        ApplySidebarButtonTheme(FindByName<Button>("BtnSettings"), panel, appText);
        ApplySidebarButtonTheme(FindByName<Button>("BtnSync"), panel, appText);

        var btnNewNote = FindByName<Button>("BtnNewNote");
        if (btnNewNote is not null)
        {
            btnNewNote.BackgroundColor = accent;
            btnNewNote.TextColor = GetContrastTextColor(accent);
        }

        var noteSearchBar = FindByName<Entry>("NoteSearchBar");
        if (noteSearchBar is not null)
        {
            noteSearchBar.BackgroundColor = controls;
            noteSearchBar.TextColor = appText;
            noteSearchBar.PlaceholderColor = BlendColors(controls, appText, 0.55);
        }

        ApplyActionButtonTheme(FindByName<Button>("SearchToggleButton"), controls, headerText);
        // The edit button uses the accent with its contrast text; the PDF, delete and
        // change-password buttons use fixed colors, not preferences.
        ApplyActionButtonTheme(FindByName<Button>("EditSaveButton"), accent, GetContrastTextColor(accent));
        ApplyActionButtonTheme(FindByName<Button>("RenameButton"), controls, headerText);
        ApplyActionButtonTheme(FindByName<Button>("CloseButton"), header, headerText);
        ApplyActionButtonTheme(FindByName<Button>("PdfExportButton"), Color.FromArgb("#B83A3A"), Colors.White);
        ApplyActionButtonTheme(FindByName<Button>("DeleteButton"), Color.FromArgb("#B83A3A"), Colors.White);
        ApplyActionButtonTheme(FindByName<Button>("ChangePasswordButton"), Color.FromArgb("#6C3483"), Colors.White);

        var progressModal = FindByName<Border>("ProgressModalPanel");
        if (progressModal is not null)
        {
            progressModal.BackgroundColor = panel;
            progressModal.Stroke = new SolidColorBrush(border);
        }

        ProgressSpinner.Color = accent;
        ProgressLabel.TextColor = appText;


        var syncModal = FindByName<Border>("SyncModalPanel");
        if (syncModal is not null)
        {
            syncModal.BackgroundColor = panel;
            syncModal.Stroke = new SolidColorBrush(border);
        }

        ApplyLabelTheme(FindByName<Label>("LblSyncTitle"), appText);

        PasswordModalPanel.BackgroundColor = panel;
        PasswordModalPanel.Stroke = new SolidColorBrush(border);
        LblPasswordTitle.TextColor = headerText;
        // The password message uses a 0.84 blend of panel and text, unlike the 0.72 used for
        // secondary text.
        LblPasswordMessage.TextColor = BlendColors(panel, appText, 0.84);
        PasswordEntry.BackgroundColor = panel;
        PasswordEntry.TextColor = appText;
        PasswordEntry.PlaceholderColor = BlendColors(panel, appText, 0.55);
        PasswordConfirmEntry.BackgroundColor = panel;
        PasswordConfirmEntry.TextColor = appText;
        PasswordConfirmEntry.PlaceholderColor = BlendColors(panel, appText, 0.55);

        ApplyLabelTheme(FindByName<Label>("LblSyncProvider"), appText);
        ApplyLabelTheme(FindByName<Label>("LblSyncFolder"), BlendColors(panel, appText, 0.72));
        ApplyLabelTheme(FindByName<Label>("LblSyncLastRun"), BlendColors(panel, appText, 0.72));
        ApplyLabelTheme(FindByName<Label>("LblSyncSummary"), appText);

        // Sync modal buttons use the panel colors, except force sync, which uses the accent, and
        // disconnect, which uses a fixed color.
        ApplyActionButtonTheme(FindByName<Button>("BtnConfigureSync"), panel, appText);
        ApplyActionButtonTheme(FindByName<Button>("BtnDownloadRemoteVault"), panel, appText);
        ApplyActionButtonTheme(FindByName<Button>("BtnResolveConflicts"), panel, appText);
        ApplyActionButtonTheme(FindByName<Button>("BtnCloseSyncModal"), panel, appText);
        ApplyActionButtonTheme(FindByName<Button>("BtnForceSync"), accent, GetContrastTextColor(accent));
        ApplyActionButtonTheme(FindByName<Button>("BtnDisconnectSync"), Color.FromArgb("#5A2525"), Colors.White);

        // Called after every MAUI color above has been set.
        ApplyGtkSidebarNativeTheme();
    }
}
