/*
 * Applies the Linux GTK look and the interactive plumbing of the main page. Colors read from
 * preferences become a palette that is written as GTK CSS for the sidebar's native widgets, and
 * localized strings are pushed onto the page's controls. Action-button visibility, the busy
 * overlay and header relayouts are driven by the shared `_isBusy` flag and the
 * `_busyVisualGeneration` counter. In-note find runs JavaScript in the reader WebView and uses
 * `_noteFindGeneration` to drop stale searches. Reader HTML is held in the `_pendingReader*`
 * fields until the native WebKit view exists and has a usable size, and a capture-phase key
 * controller on that view turns Ctrl+F into the find bar.
 */
using FoxNotes.Linux;
using FoxNotes.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;


namespace FoxNotes
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Builds a palette from preferences, tags the native widgets with CSS classes and loads
        /// the rules into one shared CssProvider. It can run repeatedly: the provider is reused and
        /// attached to the display once. Any exception is logged and swallowed, so a theming
        /// failure never stops the page.
        /// </summary>
        private void ApplyGtkSidebarNativeTheme()
        {
            try
            {
                Color appBg = GetPreferenceColor("AppBgColor", "#121212");
                Color appText = GetPreferenceColor("AppTextColor", "#FFFFFF");
                Color accent = GetPreferenceColor("LinkColor", "#2B88D4");
                Color panelColor = CreateSubtlePanelColor(appBg);
                Color borderColor = CreateSubtleBorderColor(appBg);
                // A light panel (luminance above 0.5) is darkened 7.5% toward black; otherwise it
                // is lightened 10.5% toward white. With the default `#121212` the panel is
                // `#232323`: each channel is 0.0706 + 0.9294 × 0.07 ≈ 0.1357, which is 35. Hover
                // then comes out at `#3A3A3A`: 0.1357 + 0.8643 × 0.105 ≈ 0.2265, which is 58.
                Color panelHover = GetRelativeLuminance(panelColor) > 0.50
                    ? BlendColors(panelColor, Colors.Black, 0.075)
                    : BlendColors(panelColor, Colors.White, 0.105);
                // Disabled buttons sit 35% of the way from the panel back toward the app
                // background. Disabled text goes 62% toward the normal text color, so it stays
                // readable but muted.
                Color buttonDisabled = BlendColors(panelColor, appBg, 0.35);
                Color textDisabled = BlendColors(panelColor, appText, 0.62);
                // `anchor` ends up as the first native widget found. It is used only to reach the
                // GdkDisplay the provider is registered on.
                Gtk.Widget? anchor = null;

                // ListView exposes both GtkListView and its internal GtkScrolledWindow as
                // platform views. Marking and coloring the scrolled window turns the
                // native scroller into a second surface that can peek past the custom
                // row backgrounds. Keep the scroller transparent and color its parent.
                Gtk.Widget? notesListHost = NotesListView.Handler?.PlatformView as Gtk.Widget;
                if (notesListHost is not null)
                {
                    notesListHost.AddCssClass("foxnotes-notes-host");
                    anchor ??= notesListHost;

                    // The class goes on the inner GtkListView so the
                    // `listview.foxnotes-notes-list` selectors match it. The host class on the
                    // outer view covers its viewport.
                    Gtk.ListView? notesList = FindGtkDescendant<Gtk.ListView>(notesListHost);
                    notesList?.AddCssClass("foxnotes-notes-list");
                }

                AddGtkCssClass(NoteListSearchEntry, "foxnotes-sidebar-search", ref anchor);
                AddGtkCssClass(BtnClearNoteListSearch, "foxnotes-sidebar-flat", ref anchor);
                AddGtkCssClass(BtnSelectFolder, "foxnotes-sidebar-tool", ref anchor);
                AddGtkCssClass(BtnSettings, "foxnotes-sidebar-tool", ref anchor);
                AddGtkCssClass(BtnSync, "foxnotes-sidebar-tool", ref anchor);

                // If no control has a GTK platform view yet, nothing is styled or registered. A
                // later call, made after the handlers exist, completes the work.
                if (anchor is null) return;

                string panelRgb = ToGtkCssRgb(panelColor);
                string borderRgb = ToGtkCssRgb(borderColor);
                string textRgb = ToGtkCssRgb(appText);
                string hoverRgb = ToGtkCssRgb(panelHover);
                string disabledRgb = ToGtkCssRgb(buttonDisabled);
                string disabledTextRgb = ToGtkCssRgb(textDisabled);
                string selectedRgb = ToGtkCssRgb(accent);
                string selectedTextRgb = ToGtkCssRgb(GetContrastTextColor(accent));

                // With `$$` the single braces stay literal CSS braces and `{{...}}` interpolates.
                // `background-image: none` removes any theme image so the plain background color
                // applies.
                string css = $$"""

.foxnotes-notes-host {
    background-color: {{panelRgb}};
}
.foxnotes-notes-host viewport {
    background-color: {{panelRgb}};
}
listview.foxnotes-notes-list {
    background-image: none;
    background-color: {{panelRgb}};
    color: {{textRgb}};
}
listview.foxnotes-notes-list > row {
    background-image: none;
    background-color: {{panelRgb}};
    color: {{textRgb}};
}
listview.foxnotes-notes-list > row:hover {
    background-image: none;
    background-color: {{hoverRgb}};
}
listview.foxnotes-notes-list > row:selected {
    background-image: none;
    background-color: {{selectedRgb}};
    color: {{selectedTextRgb}};
}
entry.foxnotes-sidebar-search {
    background-image: none;
    background-color: {{panelRgb}};
    color: {{textRgb}};
    border-color: {{borderRgb}};
    box-shadow: none;
}
button.foxnotes-sidebar-flat,
button.foxnotes-sidebar-tool {
    background-image: none;
    background-color: {{panelRgb}};
    color: {{textRgb}};
    border-color: transparent;
    box-shadow: none;
}
button.foxnotes-sidebar-flat:hover,
button.foxnotes-sidebar-tool:hover {
    background-image: none;
    background-color: {{hoverRgb}};
}
button.foxnotes-sidebar-flat:disabled,
button.foxnotes-sidebar-tool:disabled {
    background-image: none;
    background-color: {{disabledRgb}};
    color: {{disabledTextRgb}};
}
""";

                // The provider is created once. Calling `LoadFromString` again replaces its rules,
                // so a palette change takes effect without stacking a second provider.
                _gtkSidebarThemeProvider ??= Gtk.CssProvider.New();
                _gtkSidebarThemeProvider.LoadFromString(css);

                // The flag keeps the provider from being added to the display more than once. It
                // is registered on the display of whichever anchor was found first, with priority
                // 800 as given.
                if (!_gtkSidebarThemeProviderAttached)
                {
                    Gtk.StyleContext.AddProviderForDisplay(
                        anchor.GetDisplay(),
                        _gtkSidebarThemeProvider,
                        800);
                    _gtkSidebarThemeProviderAttached = true;
                }

                Console.WriteLine($"[GTK SIDEBAR THEME] panel={panelRgb} selected={selectedRgb}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GTK SIDEBAR THEME] {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the element has no handler yet or its platform view is not a
        /// Gtk.Widget. Because of `??=`, only the first widget that succeeds becomes the anchor, so
        /// the order of calls decides which widget supplies the display.
        /// </summary>
        private static void AddGtkCssClass(VisualElement element, string cssClass, ref Gtk.Widget? anchor)
        {
            if (element.Handler?.PlatformView is not Gtk.Widget widget) return;
            widget.AddCssClass(cssClass);
            anchor ??= widget;
        }

        /// <summary>
        /// Each channel is clamped to 0..1, scaled to 0..255 and rounded with the default banker's
        /// rounding, so 0.5 → 127.5 → 128. Alpha is dropped, and the result is always `#RRGGBB`.
        /// </summary>
        private static string ToGtkCssRgb(Color color)
        {
            int red = (int)Math.Round(Math.Clamp(color.Red, 0f, 1f) * 255d);
            int green = (int)Math.Round(Math.Clamp(color.Green, 0f, 1f) * 255d);
            int blue = (int)Math.Round(Math.Clamp(color.Blue, 0f, 1f) * 255d);
            return $"#{red:X2}{green:X2}{blue:X2}";
        }

        /// <summary>
        /// Pushes `LocalizationManager.Current` strings onto the page. Controls fetched with
        /// FindByName are skipped when they are missing. `LblSyncTitle`, `PasswordEntry` and
        /// `PasswordConfirmEntry` are used directly and must exist. It finishes by refreshing the
        /// main title and the sync visual state.
        /// </summary>
        private void AplicarTraducciones()
        {
            var t = LocalizationManager.Current;

            // Etiquetas del Sidebar
            var lblFiles = this.FindByName<Label>("LblSidebarFiles"); if (lblFiles != null) lblFiles.Text = t.SidebarFiles;
            
            var btnNewNote = this.FindByName<Button>("BtnNewNote"); if (btnNewNote != null) btnNewNote.Text = t.NewNote;

            var btnSettings = this.FindByName<Button>("BtnSettings"); if (btnSettings != null) btnSettings.Text = t.SettingsBtn;

            var btnSelect = this.FindByName<Button>("BtnSelectFolder"); if (btnSelect != null) btnSelect.Text = t.ChangeFolder;
            
            var searchBar = this.FindByName<Entry>("NoteSearchBar"); if (searchBar != null) searchBar.Placeholder = t.SearchPlaceholder;

            // Etiquetas y placeholders de notas
            string language = Preferences.Default.Get("AppLanguage", "es");
            // This placeholder comes from the `AppLanguage` preference, not from `t`. The value
            // "en" gives English; any other value, including the "es" default, gives Spanish.
            if (NoteListSearchEntry != null)
                NoteListSearchEntry.Placeholder = language == "en" ? "Search note..." : "Buscar nota...";

            SetButtonText("SearchToggleButton", t.SearchBtn);
            SetButtonText("PdfExportButton", t.PdfBtn);
            SetButtonText("EditSaveButton", t.EditBtn);
            SetButtonText("RenameButton", t.RenameBtn);
            SetButtonText("DeleteButton", t.DeleteBtn);
            SetButtonText("CloseButton", t.CloseBtn);
            SetButtonText("ChangePasswordButton", t.ChangePasswordButton);
            SetButtonText("BtnConfigureSync", t.SyncConfigureBtn);
            SetButtonText("BtnForceSync", t.SyncNowBtn);
            SetButtonText("BtnDisconnectSync", t.SyncDisconnectBtn);
            SetButtonText("BtnCloseSyncModal", t.SyncCloseBtn);
            LblSyncTitle.Text = t.SyncHubTitle;

            PasswordEntry.Placeholder = t.PasswordPlaceholder;
            PasswordConfirmEntry.Placeholder = t.PasswordConfirmPlaceholder;

            ActualizarTituloPrincipal();
            UpdateSyncVisualState();
        }

        /// <summary>
        /// Quietly does nothing when no Button with that name exists on the page.
        /// </summary>
        private void SetButtonText(string name, string text)
        {
            var button = this.FindByName<Button>(name);
            if (button is not null) button.Text = text;
        }

        /// <summary>
        /// Tolerates a null button, so callers can pass optional controls. A zero border width
        /// leaves only the background color to mark the button.
        /// </summary>
        private static void ApplySidebarButtonTheme(Button? button, Color backgroundColor, Color textColor)
        {
            if (button is null) return;

            button.BackgroundColor = backgroundColor;
            button.TextColor = textColor;
            button.BorderWidth = 0;
        }

        private static void ApplyActionButtonTheme(Button? button, Color background, Color text)
        {
            if (button is null) return;

            button.BackgroundColor = background;
            button.TextColor = text;
        }

        private static void ApplyLabelTheme(Label? label, Color color)
        {
            if (label is null) return;
            label.TextColor = color;
        }

        /// <summary>
        /// Returns the parsed preference color. If the stored string fails to parse, it parses
        /// `fallback` instead, so the fallback itself must be a valid hex color or the exception
        /// escapes.
        /// </summary>
        private static Color GetPreferenceColor(string key, string fallback)
        {
            var value = Preferences.Default.Get(key, fallback);

            try
            {
                return Color.FromArgb(value);
            }
            catch
            {
                return Color.FromArgb(fallback);
            }
        }

        /// <summary>
        /// Shifts the base color slightly toward the opposite end: light bases are darkened 4.5%,
        /// dark ones lightened 7%. The default `#121212` becomes `#232323`.
        /// </summary>
        private static Color CreateSubtlePanelColor(Color baseColor)
        {
            return GetRelativeLuminance(baseColor) > 0.5
                ? BlendColors(baseColor, Colors.Black, 0.045)
                : BlendColors(baseColor, Colors.White, 0.07);
        }

        /// <summary>
        /// Works like the panel helper with stronger shifts of 20% and 22%. With `#121212`: 0.0706
        /// + 0.9294 × 0.22 ≈ 0.2751, which is 70, giving `#464646`.
        /// </summary>
        private static Color CreateSubtleBorderColor(Color baseColor)
        {
            return GetRelativeLuminance(baseColor) > 0.5
                ? BlendColors(baseColor, Colors.Black, 0.20)
                : BlendColors(baseColor, Colors.White, 0.22);
        }

        /// <summary>
        /// Linear interpolation per channel. `amount` is clamped, so 0 returns the base color and 1
        /// returns the overlay. The result is always opaque, whatever the inputs' alpha.
        /// </summary>
        private static Color BlendColors(Color baseColor, Color overlayColor, double amount)
        {
            amount = Math.Clamp(amount, 0, 1);

            var red = baseColor.Red + ((overlayColor.Red - baseColor.Red) * amount);
            var green = baseColor.Green + ((overlayColor.Green - baseColor.Green) * amount);
            var blue = baseColor.Blue + ((overlayColor.Blue - baseColor.Blue) * amount);

            return new Color((float)red, (float)green, (float)blue, 1f);
        }

        /// <summary>
        /// Weighted sum using the Rec. 709 luma weights, applied directly to the stored channel
        /// values. For in-range colors the result lies between 0 and 1.
        /// </summary>
        private static double GetRelativeLuminance(Color color)
        {
            return (0.2126 * color.Red) + (0.7152 * color.Green) + (0.0722 * color.Blue);
        }

        /// <summary>
        /// Example with the default accent `#2B88D4`: 0.2126 × 0.169 + 0.7152 × 0.533 + 0.0722 ×
        /// 0.831 ≈ 0.477. That is at or below 0.58, so the selected row text is white.
        /// </summary>
        private static Color GetContrastTextColor(Color background)
        {
            return GetRelativeLuminance(background) > 0.58 ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Shows the note actions only while `_currentlyOpenedNote` is non-blank, and shows
        /// ChangePassword only when that note is also encrypted. Every action button's enabled
        /// state follows `_isBusy`. A header relayout is requested only when some visibility
        /// actually changed.
        /// </summary>
        private void ActualizarVisibilidadBotones()
        {
            bool hayNotaAbierta = !string.IsNullOrWhiteSpace(_currentlyOpenedNote);
            bool buttonsLayoutChanged = false;

            // `|=` does not short-circuit, so every button is updated, and any single change flags
            // the relayout.
            buttonsLayoutChanged |= SetButtonVisibility("SearchToggleButton", hayNotaAbierta);
            buttonsLayoutChanged |= SetButtonVisibility("PdfExportButton", hayNotaAbierta);
            buttonsLayoutChanged |= SetButtonVisibility("EditSaveButton", hayNotaAbierta);
            buttonsLayoutChanged |= SetButtonVisibility("RenameButton", hayNotaAbierta);
            buttonsLayoutChanged |= SetButtonVisibility("DeleteButton", hayNotaAbierta);
            buttonsLayoutChanged |= SetButtonVisibility("CloseButton", hayNotaAbierta);
            buttonsLayoutChanged |= SetButtonVisibility("ChangePasswordButton", hayNotaAbierta && _currentNoteIsEncrypted);

            // The in-note search bar is always hidden here. Refreshing the buttons, for example
            // from HideBusy, therefore closes an open find bar.
            var searchBar = this.FindByName<Entry>("NoteSearchBar");
            if (searchBar is not null && searchBar.IsVisible)
            {
                searchBar.IsVisible = false;
                buttonsLayoutChanged = true;
            }

            var newNoteButton = this.FindByName<Button>("BtnNewNote");
            if (newNoteButton is not null)
            {
                // A new note can be created only when the page is idle and a working folder is
                // available. The property is assigned only when it differs.
                bool canCreate = !_isBusy && IsWorkingFolderAvailable();
                if (newNoteButton.IsEnabled != canCreate)
                    newNoteButton.IsEnabled = canCreate;
            }

            if (buttonsLayoutChanged)
                RefreshHeaderLayout("buttons-visibility");
        }

        /// <summary>
        /// Returns true only when IsVisible changed. Enabled-state changes are not reported because
        /// they do not affect layout. A missing button returns false.
        /// </summary>
        private bool SetButtonVisibility(string name, bool visible)
        {
            var button = this.FindByName<Button>(name);
            if (button is null) return false;

            bool visibleChanged = false;
            if (button.IsVisible != visible)
            {
                button.IsVisible = visible;
                visibleChanged = true;
            }

            bool enabled = !_isBusy;
            if (button.IsEnabled != enabled)
            {
                button.IsEnabled = enabled;
            }

            return visibleChanged;
        }

        /// <summary>
        /// Marks the page busy at once, but the overlay stays invisible and click-through for 180
        /// ms. Each call takes a new generation, so only the latest ShowBusy can reveal the
        /// overlay, and only if HideBusy has not run since. Each ShowBusy must be followed by a
        /// HideBusy, or `_isBusy` stays true and the buttons stay disabled.
        /// </summary>
        private void ShowBusy(string message)
        {
            _isBusy = true;
            int generation = Interlocked.Increment(ref _busyVisualGeneration);
            Console.WriteLine($"[BUSY] begin gen={generation}: {message}");

            ProgressLabel.Text = string.IsNullOrWhiteSpace(message)
                ? LocalizationManager.Current.LoadingGeneric
                : message;

            // Resetear los estados visuales previos
            MainShellGrid.InputTransparent = false;
            ProgressModal.InputTransparent = true;  // El modal queda invisible hasta que pase el tiempo
            ProgressModal.Opacity = 0;
            ProgressSpinner.IsRunning = false;

            // `_busyVisualShown` records whether the overlay actually appeared. HideBusy reports
            // it in its log.
            _busyVisualShown = false;

            // Indicador diferido a 180ms.
            // Si HideBusy llega antes, la generación cambia y el indicador no parpadea.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(180), () =>
            {
                // Example: ShowBusy takes gen 5 and HideBusy at 100 ms bumps the counter to 6. The
                // callback sees 6 ≠ 5 and returns, so nothing flashes. A second ShowBusy at 150 ms
                // likewise cancels the first callback, and its own callback fires at 330 ms.
                if (!_isBusy || generation != Volatile.Read(ref _busyVisualGeneration))
                    return;

                // Al pasar el tiempo sin haber terminado, sí lo mostramos
                MainShellGrid.InputTransparent = true; // Ignoramos clics para que no hagan nada detrás
                // The main grid stops taking input before the modal starts catching clicks, so
                // while the overlay is up no click reaches the controls behind it.
                ProgressSpinner.IsRunning = true;
                ProgressModal.InputTransparent = false; // Capturamos clics mientras carga
                ProgressModal.Opacity = 1;

                _busyVisualShown = true;
                Console.WriteLine($"[BUSY] visual shown gen={generation}");
            });
        }

        /// <summary>
        /// Bumping the generation cancels any delayed show that is still pending. `_isBusy` is
        /// cleared before ActualizarVisibilidadBotones runs, so the buttons come back enabled.
        /// Input to the main grid is released last.
        /// </summary>
        private void HideBusy()
        {
            int generation = Interlocked.Increment(ref _busyVisualGeneration);
            Console.WriteLine($"[BUSY] hide gen={generation} shown={_busyVisualShown}");

            // Desactivación instantánea
            ProgressSpinner.IsRunning = false;
            ProgressModal.Opacity = 0;
            ProgressModal.InputTransparent = true; // El modal deja de recibir clics
            _busyVisualShown = false;
            _isBusy = false;

            ActualizarVisibilidadBotones();
            
            // La aplicación vuelve a recibir clics
            MainShellGrid.InputTransparent = false; 

            Console.WriteLine($"[BUSY] input released gen={generation}");
        }

        /// <summary>
        /// Invalidates the measure of the header, the action host, the action bar and each of the
        /// bar's children. Root relayout is then requested twice: immediately, and again 35 ms
        /// later under a "-late" reason, once the dispatcher has run other queued work.
        /// </summary>
        private void RefreshHeaderLayout(string reason)
        {
            var header = this.FindByName<Grid>("HeaderBar");
            if (header is not null)
                ((IView)header).InvalidateMeasure();

            var actionHost = this.FindByName<Grid>("ActionBarHost");
            if (actionHost is not null)
                ((IView)actionHost).InvalidateMeasure();

            var actionBar = this.FindByName<HorizontalStackLayout>("ActionBar");
            if (actionBar is not null)
            {
                ((IView)actionBar).InvalidateMeasure();
                foreach (var child in actionBar.Children)
                {
                    if (child is VisualElement element)
                        ((IView)element).InvalidateMeasure();
                }
            }

            RequestMainRelayout("header-" + reason);
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(35), () =>
                RequestMainRelayout("header-" + reason + "-late"));
        }

        /// <summary>
        /// Prefers the custom FoxGtkLayoutHandler's window relayout. Otherwise it queues a resize
        /// on the root GTK widget. With no handler at all it does nothing. Errors are logged, never
        /// thrown.
        /// </summary>
        private void RequestMainRelayout(string reason)
        {
            try
            {
                // Capturamos el manejador del diseño raíz
                if (RootLayout.Handler is FoxGtkLayoutHandler gtkHandler)
                {
                    gtkHandler.QueueWindowRelayout(reason);
                }
                else if (RootLayout.Handler?.PlatformView is Gtk.Widget rootPlatformWidget)
                {
                    rootPlatformWidget.QueueResize();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FOX RELAYOUT] {reason}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets IsEnabled on the note list, the list search, its clear button and a fixed set of
        /// buttons looked up by name; missing names are skipped. ActualizarVisibilidadBotones later
        /// sets the action buttons' enabled state from `_isBusy`, which can override what is set
        /// here.
        /// </summary>
        private void SetInteractiveControlsEnabled(bool enabled)
        {
            NotesListView.IsEnabled = enabled;
            if (NoteListSearchEntry is not null) NoteListSearchEntry.IsEnabled = enabled;
            if (BtnClearNoteListSearch is not null) BtnClearNoteListSearch.IsEnabled = enabled;

            var buttonNames = new[]
            {
                "BtnNewNote", "BtnSelectFolder", "BtnSettings", "BtnSync",
                "SearchToggleButton", "PdfExportButton", "EditSaveButton", "RenameButton",
                "DeleteButton", "CloseButton", "ChangePasswordButton",
                "BtnConfigureSync", "BtnForceSync", "BtnDisconnectSync"
            };

            foreach (var name in buttonNames)
            {
                var button = this.FindByName<Button>(name);
                if (button is not null) button.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// The sidebar is opened or closed by setting both the first grid column and the sidebar to
        /// 280 or 0 wide. The column is left alone if the grid defines no columns.
        /// </summary>
        private void OnToggleSidebarClicked(object? sender, EventArgs e)
        {
            bool isCurrentlyVisible = Sidebar.IsVisible;
            bool show = !isCurrentlyVisible;

            if (MainShellGrid.ColumnDefinitions.Count > 0)
            {
                MainShellGrid.ColumnDefinitions[0].Width =
                    new GridLength(show ? 280 : 0);
            }

            Sidebar.WidthRequest = show ? 280 : 0;
            Sidebar.IsVisible = show;

            RequestMainRelayout(show ? "sidebar-open" : "sidebar-close");
        }

    /// <summary>
    /// Showing the bar empties its text and focuses it after the header is remeasured. Hiding it
    /// calls ResetNativeNoteFind, which drops any pending debounced search and clears the page
    /// selection.
    /// </summary>
    private void OnToggleSearchClicked(object? sender, EventArgs e)
        {
            var bar = this.FindByName<Entry>("NoteSearchBar");

            if (bar is null)
                return;

            bar.IsVisible = !bar.IsVisible;

            if (bar.IsVisible)
            {
                bar.Text = string.Empty;
                RefreshHeaderLayout("search-show");
                FocusNoteSearchEntry(bar, "button");
            }
            else
            {
                ResetNativeNoteFind();
                RefreshHeaderLayout("search-hide");
            }
        }

        /// <summary>
        /// Focus is applied after 65 ms. The whole current text is selected, so typing replaces the
        /// previous query. Failures are only logged.
        /// </summary>
        private void FocusNoteSearchEntry(Entry search, string reason)
        {
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(65), () =>
            {
                try
                {
                    search.Focus();
                    string text = search.Text ?? string.Empty;
                    // Some Entry handlers are not ready on their initial native frame,
                    // especially when the row has just become visible.
                    search.CursorPosition = 0;
                    search.SelectionLength = text.Length;

                    Console.WriteLine(
                        $"[NOTE FIND] focus reason={reason} visible={search.IsVisible} " +
                        $"text-len={text.Length}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[NOTE FIND] focus failed {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Does nothing without an open note or a NoteSearchBar. The header is remeasured only when
        /// the bar was actually hidden before, but focus is always requested again.
        /// </summary>
        private void ShowNoteSearchFromShortcut()
        {
            if (string.IsNullOrWhiteSpace(_currentlyOpenedNote) ||
                this.FindByName<Entry>("NoteSearchBar") is not { } search)
            {
                Console.WriteLine("[NOTE FIND] shortcut ignored: no note/search entry");
                return;
            }

            // The shortcut only ever shows the search entry; it never toggles it off.
            bool shouldShow = !search.IsVisible;

            search.IsVisible = true;
            if (shouldShow)
                RefreshHeaderLayout("search-shortcut");

            Console.WriteLine($"[NOTE FIND] shortcut show changed={shouldShow}");

            FocusNoteSearchEntry(search, "ctrl-f");
        }

        /// <summary>
        /// Incrementing the generation makes any OnNoteSearchTextChanged still waiting in its delay
        /// give up. The native WebKit find is finished if a controller exists, with errors ignored.
        /// The DOM clear is fire-and-forget.
        /// </summary>
        private void ResetNativeNoteFind()
        {
            Interlocked.Increment(ref _noteFindGeneration);

            try { _nativeGtkFindController?.SearchFinish(); }
            catch { }

            _nativeGtkFindQuery = string.Empty;
            _ = ClearDomNoteFindAsync();
        }

        /// <summary>
        /// Removes the page selection and deletes `window.__foxNotesFindState`, so the next search
        /// starts again at the first match. Script errors come back as a string that is not read,
        /// and host exceptions are swallowed.
        /// </summary>
        private async Task ClearDomNoteFindAsync()
        {
            try
            {
                await WikiWebView.EvaluateJavaScriptAsync(
                        """

(() => {
    try {
        const sel = window.getSelection ? window.getSelection() : null;
        if (sel) sel.removeAllRanges();
        delete window.__foxNotesFindState;
        return 'cleared';
    } catch (e) {
        return 'clear-error:' + String(e);
    }
})();
""");
            }
            catch { }
        }

        /// <summary>
        /// Debounces typing. Each change takes a new generation, and after 110 ms only the newest
        /// one runs. Example: typing "a" (gen 7) then "b" (gen 8) within 110 ms makes the first
        /// handler see 8 ≠ 7 and stop, so only "ab" is searched. An empty query clears at once,
        /// with no delay.
        /// </summary>
        private async void OnNoteSearchTextChanged(object? sender, TextChangedEventArgs e)
        {
            int generation = Interlocked.Increment(ref _noteFindGeneration);
            string query = e.NewTextValue ?? string.Empty;

            if (string.IsNullOrWhiteSpace(query))
            {
                Console.WriteLine("[NOTE FIND] query cleared");
                await ClearDomNoteFindAsync();
                return;
            }

            await Task.Delay(110);
            if (generation != _noteFindGeneration) return;

            // `advance: false` always selects the first match, so editing the query restarts from
            // the top.
            await RunDomNoteFindAsync(query, advance: false);
        }

        /// <summary>
        /// Runs the current query with `advance: true`, moving to the next match when the query is
        /// unchanged. A missing or blank entry resets the find instead.
        /// </summary>
        private async void OnSearchInNote(object? sender, EventArgs e)
        {
            if (this.FindByName<Entry>("NoteSearchBar") is not { } search ||
                string.IsNullOrWhiteSpace(search.Text))
            {
                ResetNativeNoteFind();
                return;
            }

            await RunDomNoteFindAsync(search.Text, advance: true);
        }

        /// <summary>
        /// Searches the reader page for `query` and selects one match. The script walks text nodes,
        /// skipping script, style, noscript, textarea, input and empty nodes, and compares
        /// locale-lowercased text. Matches are non-overlapping and must lie within a single text
        /// node, so text split across elements is not found.
        /// </summary>
        private async Task RunDomNoteFindAsync(string query, bool advance)
        {
            if (string.IsNullOrWhiteSpace(query))
                return;

            // The query is embedded as a JSON string literal so it cannot break out of the script.
            string jsQuery = JsonSerializer.Serialize(query);

            // Advance example: with 3 matches and a stored index of 2 for the same query, (2 + 1)
            // % 3 = 0, which wraps to the first match. The returned index is 1-based, so it
            // reports 1. With no matches the stored index is -1, so the next advance starts at 0.
            string javascript =
                $$"""

(() => {
    const q = {{jsQuery}};
    const advance = {{(advance ? "true" : "false")}};
    const root = document.body;

    if (!root || !q) {
        return JSON.stringify({ ok:false, reason:'no-root-or-query' });
    }

    const needle = q.toLocaleLowerCase();
    const walker = document.createTreeWalker(
        root,
        NodeFilter.SHOW_TEXT,
        {
            acceptNode(node) {
                const p = node.parentElement;
                if (!p) return NodeFilter.FILTER_REJECT;

                const tag = p.tagName;
                if (tag === 'SCRIPT' || tag === 'STYLE' ||
                    tag === 'NOSCRIPT' || tag === 'TEXTAREA' ||
                    tag === 'INPUT')
                    return NodeFilter.FILTER_REJECT;

                return node.nodeValue && node.nodeValue.length
                    ? NodeFilter.FILTER_ACCEPT
                    : NodeFilter.FILTER_REJECT;
            }
        }
    );

    const matches = [];
    let node;

    while ((node = walker.nextNode())) {
        const raw = node.nodeValue || '';
        const hay = raw.toLocaleLowerCase();
        let pos = 0;

        while ((pos = hay.indexOf(needle, pos)) !== -1) {
            matches.push({
                node: node,
                start: pos,
                end: pos + q.length
            });
            pos += Math.max(1, q.length);
        }
    }

    if (matches.length === 0) {
        const sel = window.getSelection ? window.getSelection() : null;
        if (sel) sel.removeAllRanges();
        window.__foxNotesFindState = { q:q, index:-1 };
        return JSON.stringify({ ok:true, count:0, index:0 });
    }

    const previous = window.__foxNotesFindState;
    let index = 0;

    if (advance && previous && previous.q === q &&
        Number.isInteger(previous.index) && previous.index >= 0) {
        index = (previous.index + 1) % matches.length;
    }

    const hit = matches[index];
    const range = document.createRange();
    range.setStart(hit.node, hit.start);
    range.setEnd(hit.node, hit.end);

    const sel = window.getSelection();
    sel.removeAllRanges();
    sel.addRange(range);

    window.__foxNotesFindState = { q:q, index:index };

    const element = hit.node.parentElement;
    if (element && element.scrollIntoView) {
        element.scrollIntoView({
            behavior: 'smooth',
            block: 'center',
            inline: 'nearest'
        });
    } else {
        const rect = range.getBoundingClientRect();
        const y = Math.max(
            0,
            window.scrollY + rect.top - (window.innerHeight * 0.35));
        window.scrollTo({ top:y, behavior:'smooth' });
    }

    return JSON.stringify({
        ok:true,
        count:matches.length,
        index:index + 1
    });
})();
""";

            try
            {
                Console.WriteLine($"[NOTE FIND] run advance={advance} query='{query}'");
                // The JSON result, with count and 1-based index, is only logged. Failures are
                // caught, so the async void callers never throw.
                string? result = await WikiWebView.EvaluateJavaScriptAsync(javascript);
                Console.WriteLine("[NOTE FIND] result=" + (result ?? "<null>"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NOTE FIND] JS failed " + ex.GetType().Name + ": " + ex.Message);
            }
        }

/// <summary>
/// A new handler means a new native view. Hooks are moved to it first, and any reader HTML waiting
/// for a view is flushed if the size allows.
/// </summary>
private void OnWikiWebViewHandlerChanged(object? sender, EventArgs e)
{
    AttachGtkWebViewPolicyHandler();
    FlushPendingReaderIfReady("handler-ready");
}

private void OnWikiWebViewSizeChanged(object? sender, EventArgs e)
{
    FlushPendingReaderIfReady("size-changed");
}

/// <summary>
/// Reader HTML is held in `_pendingReaderHtml` until a native WebKit.WebView exists and is
/// allocated at least 64 pixels in both directions. For example, 800×0 stays pending. On flush, the
/// stored reason and the trigger are joined as "reason:trigger" for LoadReaderHtml.
/// </summary>
private void FlushPendingReaderIfReady(string trigger)
{
    if (string.IsNullOrEmpty(_pendingReaderHtml))
        return;

    if (WikiWebView.Handler?.PlatformView is not WebKit.WebView webView)
        return;

    int width = webView.GetAllocatedWidth();
    int height = webView.GetAllocatedHeight();

    if (width < 64 || height < 64)
    {
        Console.WriteLine($"[READER LOAD] pending trigger={trigger} allocation={width}x{height}");
        return;
    }

    string html = _pendingReaderHtml!;
    // A missing or blank stored reason is reported as "pending".
    string reason = string.IsNullOrWhiteSpace(_pendingReaderReason)
        ? "pending"
        : _pendingReaderReason!;
    string? baseUri = _pendingReaderBaseUri;

    // Clear before loading so signals triggered by WebKit cannot recurse.
    _pendingReaderHtml = null;
    _pendingReaderReason = null;
    _pendingReaderBaseUri = null;

    Console.WriteLine(
        $"[READER LOAD] allocation ready trigger={trigger} " +
        $"allocation={width}x{height}; flushing reason={reason}");
    LoadReaderHtml(html, reason + ":" + trigger, baseUri);
}

/// <summary>
/// Does nothing for the native view it already hooked. For a new view it detaches the policy
/// handler from the old one and resets the key and find controllers and the query. It then attaches
/// the policy handler and a fresh key controller to the new view.
/// </summary>
private void AttachGtkWebViewPolicyHandler()
{
    if (WikiWebView.Handler?.PlatformView is not WebKit.WebView webView)
        return;

    if (ReferenceEquals(_nativeGtkWebView, webView))
        return;

    // The MAUI handler can be replaced; move the native hooks to the new view.
    if (_nativeGtkWebView is not null)
    {
        _nativeGtkWebView.OnDecidePolicy -= OnGtkWebViewDecidePolicy;
    }

    _gtkReaderKeyController = null;
    _nativeGtkFindController = null;
    // With the find controller set to null, ResetNativeNoteFind skips SearchFinish until a
    // controller is assigned again.
    _nativeGtkFindQuery = string.Empty;

    _nativeGtkWebView = webView;
    _nativeGtkWebView.OnDecidePolicy += OnGtkWebViewDecidePolicy;

    _gtkReaderKeyController = Gtk.EventControllerKey.New();
    // In the capture phase the controller sees key presses before the WebView handles them, so
    // Ctrl+F reaches this page even while the web content has focus.
    _gtkReaderKeyController.SetPropagationPhase(
        Gtk.PropagationPhase.Capture);
    _gtkReaderKeyController.OnKeyPressed +=
        OnGtkReaderKeyPressed;

    _nativeGtkWebView.AddController(_gtkReaderKeyController);
}


/// <summary>
/// Only the Control bit is tested, so Ctrl+Shift+F (keyval F) also opens find. Returning true stops
/// the key from propagating. Returning false lets every other key reach the WebView.
/// </summary>
private bool OnGtkReaderKeyPressed(
    Gtk.EventControllerKey sender,
    Gtk.EventControllerKey.KeyPressedSignalArgs args)
{
    bool control = (args.State & Gdk.ModifierType.ControlMask) != 0;

    // GTK_KEY_f and GTK_KEY_F.
    bool findKey = args.Keyval == 0x66 || args.Keyval == 0x46;

    if (!control || !findKey)
        return false;

    ShowNoteSearchFromShortcut();
    return true;
}

    }
}
