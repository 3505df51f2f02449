/*
 * Builds a modal settings page that edits color and font-size preferences, shows a 256-color
 * palette, and themes its own chrome from stored app colors. The constructor sets theme resources,
 * builds the markup, applies translated texts, fills the palette and loads saved values, in that
 * order. OnAppearing recomputes the chrome palette each time the page is shown. The theme preset
 * buttons only rewrite the entry texts and show a hint that fades after three seconds. Two
 * generation counters and the close flag let a delayed hint callback see that the page has closed
 * or that a newer preset or hint has replaced it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FoxNotes.Resources.Languages;
using FoxNotes.Services;
using FoxNotes.Services.Sync;

namespace FoxNotes.Views;

public partial class SettingsView : ContentPage
{
    /// <summary>
    /// Holds 256 hex strings in terminal order: 16 standard colors, the 6x6x6 cube (216) and 24
    /// grays, so position n is color n of the 256-color layout.
    /// </summary>
    private List<string> AnsiColorsList { get; set; } = new List<string>();
    /// <summary>
    /// Set when closing starts and checked by presets, hints and a second close; it is cleared
    /// again only if popping the modal throws.
    /// </summary>
    private bool _closeRaised;
    /// <summary>
    /// Re-entrancy guard, so a preset click that arrives while a preset is still being applied is
    /// ignored.
    /// </summary>
    private bool _themePresetApplying;
    /// <summary>
    /// Bumped by every preset and by close; a delayed hint callback compares the value it captured
    /// against this one and does nothing when they differ.
    /// </summary>
    private int _settingsUiGeneration;
    /// <summary>
    /// Bumped for each hint shown, so only the newest pending hide timer may act.
    /// </summary>
    private int _presetHintGeneration;
    private Entry? _targetColorEntry;

    /// <summary>
    /// Raised with the caller's changed flag after the modal is popped and 120 ms have passed, at
    /// most once per successful close.
    /// </summary>
    public event Action<bool>? Closed;

    private readonly IFoxManifestService _manifestService;

    public SettingsView(IFoxManifestService manifestService)
    {
        // Runs before InitializeComponent, so the FoxSettings resource keys already hold colors
        // when the markup is built.
        ApplySettingsThemeResourcesFromPreferences();
        InitializeComponent();

        // Initialize must come before AplicarTraducciones, which reads
        // LocalizationManager.Current.
        LocalizationManager.Initialize();
        AplicarTraducciones();

        // Assigned before LoadSettings runs at the end of the constructor, because LoadSettings
        // reads the device identity and alias through it.
        _manifestService = manifestService;
        GtkTitleTypography.Install(LblSettingsGlobalTitle, 22, "settings-title");

        #region lleno paleta
        AnsiColorsList = new List<string>
{
        // ==========================================
        // BLOQUE 0: LOS 16 COLORES ESTÁNDAR
        // ==========================================
        "#000000", "#800000", "#008000", "#808000", "#000080", "#800080", "#008080", "#c0c0c0",
        "#808080", "#ff0000", "#00ff00", "#ffff00", "#0000ff", "#ff00ff", "#00ffff", "#ffffff",

        // ==========================================
        // BLOQUE 1 y 2: LA MATRIZ 6x6x6 (216 Colores)
        // ==========================================
        "#000000", "#00005f", "#000087", "#0000af", "#0000d7", "#0000ff",
        "#005f00", "#005f5f", "#005f87", "#005faf", "#005fd7", "#005fff",
        "#008700", "#00875f", "#008787", "#0087af", "#0087d7", "#0087ff",
        "#00af00", "#00af5f", "#00af87", "#00afaf", "#00afd7", "#00afff",
        "#00d700", "#00d75f", "#00d787", "#00d7af", "#00d7d7", "#00d7ff",
        "#00ff00", "#00ff5f", "#00ff87", "#00ffaf", "#00ffd7", "#00ffff",

        "#5f0000", "#5f005f", "#5f0087", "#5f00af", "#5f00d7", "#5f00ff",
        "#5f5f00", "#5f5f5f", "#5f5f87", "#5f5faf", "#5f5fd7", "#5f5fff",
        "#5f8700", "#5f875f", "#5f8787", "#5f87af", "#5f87d7", "#5f87ff",
        "#5faf00", "#5faf5f", "#5faf87", "#5fafaf", "#5fafd7", "#5fafff",
        "#5fd700", "#5fd75f", "#5fd787", "#5fd7af", "#5fd7d7", "#5fd7ff",
        "#5fff00", "#5fff5f", "#5fff87", "#5fffaf", "#5fffd7", "#5fffff",

        "#870000", "#87005f", "#870087", "#8700af", "#8700d7", "#8700ff",
        "#875f00", "#875f5f", "#875f87", "#875faf", "#875fd7", "#875fff",
        "#878700", "#87875f", "#878787", "#8787af", "#8787d7", "#8787ff",
        "#87af00", "#87af5f", "#87af87", "#87afaf", "#87afd7", "#87afff",
        "#87d700", "#87d75f", "#87d787", "#87d7af", "#87d7d7", "#87d7ff",
        "#87ff00", "#87ff5f", "#87ff87", "#87ffaf", "#87ffd7", "#87ffff",

        "#af0000", "#af005f", "#af0087", "#af00af", "#af00d7", "#af00ff",
        "#af5f00", "#af5f5f", "#af5f87", "#af5faf", "#af5fd7", "#af5fff",
        "#af8700", "#af875f", "#af8787", "#af87af", "#af87d7", "#af87ff",
        "#afaf00", "#afaf5f", "#afaf87", "#afafaf", "#afafd7", "#afafff",
        "#afd700", "#afd75f", "#afd787", "#afd7af", "#afd7d7", "#afd7ff",
        "#afff00", "#afff5f", "#afff87", "#afffaf", "#afffd7", "#afffff",

        "#d70000", "#d7005f", "#d70087", "#d700af", "#d700d7", "#d700ff",
        "#d75f00", "#d75f5f", "#d75f87", "#d75faf", "#d75fd7", "#d75fff",
        "#d78700", "#d7875f", "#d78787", "#d787af", "#d787d7", "#d787ff",
        "#d7af00", "#d7af5f", "#d7af87", "#d7afaf", "#d7afd7", "#d7afff",
        "#d7d700", "#d7d75f", "#d7d787", "#d7d7af", "#d7d7d7", "#d7d7ff",
        "#d7ff00", "#d7ff5f", "#d7ff87", "#d7ffaf", "#d7ffd7", "#d7ffff",

        "#ff0000", "#ff005f", "#ff0087", "#ff00af", "#ff00d7", "#ff00ff",
        "#ff5f00", "#ff5f5f", "#ff5f87", "#ff5faf", "#ff5fd7", "#ff5fff",
        "#ff8700", "#ff875f", "#ff8787", "#ff87af", "#ff87d7", "#ff87ff",
        "#ffaf00", "#ffaf5f", "#ffaf87", "#ffafaf", "#ffafd7", "#ffafff",
        "#ffd700", "#ffd75f", "#ffd787", "#ffd7af", "#ffd7d7", "#ffd7ff",
        "#ffff00", "#ffff5f", "#ffff87", "#ffffaf", "#ffffd7", "#ffffff",

        // ==========================================
        // BLOQUE 3: LA ESCALA DE GRISES (24 Colores)
        // ==========================================
        "#080808", "#121212", "#1c1c1c", "#262626", "#303030", "#3a3a3a",
        "#444444", "#4e4e4e", "#585858", "#626262", "#6c6c6c", "#767676",
        "#808080", "#8a8a8a", "#949494", "#9e9e9e", "#a8a8a8", "#b2b2b2",
        "#bcbcbc", "#c6c6c6", "#d0d0d0", "#dadada", "#e4e4e4", "#eeeeee"
};
        #endregion

        // The drawable is given the list itself, and the list's order decides where each color is
        // drawn.
        AnsiColorCanvas.Drawable = new AnsiPaletteDrawable(AnsiColorsList);
        LoadSettings();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Console.WriteLine("[THEME] SettingsView apply live");
        // Recomputes the page colors from preferences on every appearance, so colors saved while
        // the page was hidden take effect.
        ApplySettingsThemeResourcesFromPreferences();
    }

    private void ApplySettingsThemeResourcesFromPreferences()
    {
        // These defaults match the AppBgColor, AppTextColor and LinkColor defaults used by
        // LoadSettings.
        ApplySettingsThemeResources(
            Preferences.Default.Get("AppBgColor", "#121212"),
            Preferences.Default.Get("AppTextColor", "#FFFFFF"),
            Preferences.Default.Get("LinkColor", "#2B88D4"));
    }

    /// <summary>
    /// Derives the page palette from three base colors. Example with background #121212 and text
    /// #FFFFFF: the background is dark, so the panel is 7% toward white (18+237*0.07=34.6, giving
    /// #232323), the border is 22% toward white (#464646), and the secondary text is 72% of the way
    /// from background to text (18+237*0.72=188.6, giving #BDBDBD).
    /// </summary>
    private void ApplySettingsThemeResources(string appBackground, string appTextColor, string accentColor)
    {
        var resources = Application.Current?.Resources;
        // Without an application resource dictionary nothing is applied, and that includes the
        // page's own BackgroundColor.
        if (resources is null) return;

        // Invalid stored values fall back to the dark defaults, so every later parse gets a string
        // that has already parsed once.
        var background = NormalizeColorHex(appBackground, "#121212");
        var text = NormalizeColorHex(appTextColor, "#FFFFFF");
        var accent = NormalizeColorHex(accentColor, "#2B88D4");

        bool isDark = IsDarkColor(background);
        string panel = CreateSubtlePanelColor(background);
        string border = CreateSubtleBorderColor(background);
        string secondaryText = BlendColors(background, text, 0.72);
        // Light backgrounds use smaller blend amounts than dark ones for the read-only and picker
        // fills.
        string readOnly = BlendColors(background, text, isDark ? 0.10 : 0.07);
        string picker = BlendColors(background, text, isDark ? 0.16 : 0.11);

        SetThemeResource(resources, "FoxSettingsPageBackground", background);
        SetThemeResource(resources, "FoxSettingsPrimaryText", text);
        SetThemeResource(resources, "FoxSettingsSecondaryText", secondaryText);
        SetThemeResource(resources, "FoxSettingsAccent", accent);
        // The accent text is white or #111111, chosen by the accent's luminance. For #2B88D4 the
        // luminance is about 0.48, so the text is white.
        SetThemeResource(resources, "FoxSettingsAccentText", ReadableTextFor(accent));
        SetThemeResource(resources, "FoxSettingsControlBackground", panel);
        SetThemeResource(resources, "FoxSettingsReadOnlyBackground", readOnly);
        SetThemeResource(resources, "FoxSettingsSectionBackground", panel);
        SetThemeResource(resources, "FoxSettingsBorder", border);
        SetThemeResource(resources, "FoxSettingsPickerButtonBackground", picker);

        BackgroundColor = Color.FromArgb(background);
        Console.WriteLine($"[THEME] SettingsView palette dark={isDark} appBg={background} accent={accent}");
    }

    private static void SetThemeResource(ResourceDictionary resources, string key, string value)
    {
        // Overwrites any existing value for the key with a Color object.
        resources[key] = Color.FromArgb(value);
    }

    /// <summary>
    /// Trims the value, adds a missing '#', and expands three-digit shorthand ("abc" becomes
    /// "#aabbcc"). It then keeps the string only if parsing it does not throw. Null, blank or
    /// throwing input returns the fallback. A valid value is returned as written, so case and any
    /// other digit count are kept.
    /// </summary>
    private static string NormalizeColorHex(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = value.Trim();
        if (!normalized.StartsWith("#", StringComparison.Ordinal))
        {
            normalized = "#" + normalized;
        }

        if (normalized.Length == 4)
        {
            normalized = $"#{normalized[1]}{normalized[1]}{normalized[2]}{normalized[2]}{normalized[3]}{normalized[3]}";
        }

        try
        {
            Color.FromArgb(normalized);
            return normalized;
        }
        catch
        {
            return fallback;
        }
    }

    private static bool IsDarkColor(string value)
    {
        var color = Color.FromArgb(value);
        // Weights the 0..1 channel values with the Rec. 709 luminance coefficients, without
        // linearizing them first; #121212 gives about 0.07, so it counts as dark.
        var luminance = 0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
        return luminance < 0.5;
    }

    private static string ReadableTextFor(string background)
    {
        return IsDarkColor(background) ? "#FFFFFF" : "#111111";
    }

    /// <summary>
    /// Dark bases are lightened 7% toward white and light bases darkened 4.5% toward black, which
    /// keeps panels close to the page color.
    /// </summary>
    private static string CreateSubtlePanelColor(string baseHex)
    {
        return IsDarkColor(baseHex)
            ? BlendColors(baseHex, "#FFFFFF", 0.07)
            : BlendColors(baseHex, "#000000", 0.045);
    }

    /// <summary>
    /// Uses the same direction rule as the panel color with stronger amounts (22% and 20%), so
    /// borders stand out more than panels.
    /// </summary>
    private static string CreateSubtleBorderColor(string baseHex)
    {
        return IsDarkColor(baseHex)
            ? BlendColors(baseHex, "#FFFFFF", 0.22)
            : BlendColors(baseHex, "#000000", 0.20);
    }

    /// <summary>
    /// Interpolates each channel linearly from the base toward the overlay by the amount, which is
    /// clamped to 0..1, and rounds to 0..255. Alpha is dropped and the result is always #RRGGBB in
    /// uppercase. Unparseable inputs become black (base) or white (overlay).
    /// </summary>
    private static string BlendColors(string baseHex, string overlayHex, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        var b = Color.FromArgb(NormalizeColorHex(baseHex, "#000000"));
        var o = Color.FromArgb(NormalizeColorHex(overlayHex, "#FFFFFF"));

        int r = (int)Math.Round((b.Red + (o.Red - b.Red) * amount) * 255);
        int g = (int)Math.Round((b.Green + (o.Green - b.Green) * amount) * 255);
        int bb = (int)Math.Round((b.Blue + (o.Blue - b.Blue) * amount) * 255);

        r = Math.Clamp(r, 0, 255);
        g = Math.Clamp(g, 0, 255);
        bb = Math.Clamp(bb, 0, 255);
        return $"#{r:X2}{g:X2}{bb:X2}";
    }

    // =========================================================
    // LÓGICA PARA ACTUALIZAR LA VENTANA Y CERRAR
    // =========================================================

    private async Task CloseSettingsAsync(bool changed)
    {
        // A close that is already in progress returns at once, so Closed cannot fire twice.
        if (_closeRaised)
        {
            return;
        }

        // Mark the lightweight modal as inert before it leaves the window tree.
        _closeRaised = true;
        // Bumping both generations makes any pending hint hide callback do nothing once the page
        // is gone.
        _settingsUiGeneration++;
        _presetHintGeneration++;
        _targetColorEntry = null;

        try
        {
            // The modal is popped first, and Closed is raised only after the pop and the delay
            // have finished.
            await Navigation.PopModalAsync();

            // Give GTK one render cycle to complete modal tear-down before
            // restoring the editor view.
            await Task.Delay(120);
            Closed?.Invoke(changed);
        }
        catch (Exception ex)
        {
            // Clearing the flag allows another close attempt after a failed pop; the generation
            // bumps and the cleared entry are not undone.
            _closeRaised = false;
            Console.WriteLine($"[SETTINGS CLOSE] ERROR {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Fills every entry from preferences. The defaults equal the dark preset's values, so a fresh
    /// install shows the dark theme. The device fields are filled only when a manifest service was
    /// supplied.
    /// </summary>
    private void LoadSettings()
    {
        AppBgEntry.Text = Preferences.Default.Get("AppBgColor", "#121212");
        AppTextEntry.Text = Preferences.Default.Get("AppTextColor", "#FFFFFF");
        TitleBgEntry.Text = Preferences.Default.Get("TitleBgColor", "#1E1E1E");
        TitleTextEntry.Text = Preferences.Default.Get("TitleTextColor", "#FFFFFF");
        FontSizeEntry.Text = Preferences.Default.Get("FontSize", "16px");
        FontColorEntry.Text = Preferences.Default.Get("FontColor", "#D4D4D4");
        BgColorEntry.Text = Preferences.Default.Get("BgColor", "#1E1E1E");
        LinkColorEntry.Text = Preferences.Default.Get("LinkColor", "#2B88D4");
        TableHeaderBgEntry.Text = Preferences.Default.Get("TableHeaderBgColor", "#252525");
        TableHeaderTextEntry.Text = Preferences.Default.Get("TableHeaderTextColor", "#D4D4D4");
        CodeBlockBgEntry.Text = Preferences.Default.Get("CodeBlockBgColor", "#1E1E1E");
        CodeBlockTextEntry.Text = Preferences.Default.Get("CodeBlockTextColor", "#D4D4D4");
        TableBorderEntry.Text = Preferences.Default.Get("TableBorderColor", "#333333");
        if (_manifestService is not null)
        {
            DeviceIdEntry.Text = _manifestService.GetDeviceIdentity().DeviceId;
            DeviceAliasEntry.Text = _manifestService.GetDeviceAlias();
        }
    }

    /// <summary>
    /// Each control is null-checked before its text is set from the current language, so a missing
    /// control is skipped instead of throwing.
    /// </summary>
    private void AplicarTraducciones()
    {
        var l = LocalizationManager.Current;

        if (LblSettingsGlobalTitle != null) LblSettingsGlobalTitle.Text = l.SettingsGlobalTitle;
        if (LblAboutWeb != null) LblAboutWeb.Text = l.AboutWeb;
        if (LblAboutKofi != null) LblAboutKofi.Text = l.AboutKofi;

        if (LblSectionInterface != null) LblSectionInterface.Text = l.SectionInterface;
        if (LblAppBg != null) LblAppBg.Text = l.LabelAppBg;
        if (LblAppText != null) LblAppText.Text = l.LabelAppText;

        if (LblSectionTitleBar != null) LblSectionTitleBar.Text = l.SectionTitleBar;
        if (LblTitleBg != null) LblTitleBg.Text = l.LabelTitleBg;
        if (LblTitleText != null) LblTitleText.Text = l.LabelTitleText;

        if (LblSectionRendering != null) LblSectionRendering.Text = l.SectionRendering;
        if (LblNoteBg != null) LblNoteBg.Text = l.LabelNoteBg;
        if (LblNoteFontColor != null) LblNoteFontColor.Text = l.LabelNoteFontColor;
        if (LblNoteLinkColor != null) LblNoteLinkColor.Text = l.LabelNoteLinkColor;
        if (LblFontSize != null) LblFontSize.Text = l.LabelFontSize;

        if (BtnCancelConfig != null) BtnCancelConfig.Text = l.CancelBtn;
        if (BtnSaveConfig != null) BtnSaveConfig.Text = l.BtnSaveConfig;

        if (LblSectionTables != null) LblSectionTables.Text = l.SectionTables;
        if (LblTableHeaderBg != null) LblTableHeaderBg.Text = l.LabelTableHeaderBg;
        if (LblTableHeaderText != null) LblTableHeaderText.Text = l.LabelTableHeaderText;
        if (LblTableBorder != null) LblTableBorder.Text = l.LabelTableBorder;

        if (LblSectionCode != null) LblSectionCode.Text = l.SectionCode;
        if (LblCodeBlockBg != null) LblCodeBlockBg.Text = l.LabelCodeBlockBg;
        if (LblCodeBlockText != null) LblCodeBlockText.Text = l.LabelCodeBlockText;

        if (BtnPresetDark != null) BtnPresetDark.Text = l.BtnAutoDarkTheme;
        if (BtnPresetLight != null) BtnPresetLight.Text = l.BtnAutoLightTheme;
    }

    /// <summary>
    /// Replaces the thirteen entry texts with a fixed dark or light set; the font size is 16px in
    /// both. Nothing here writes Preferences, so the values stay in the entries until they are
    /// saved elsewhere. A preset is ignored while another preset is running or after closing has
    /// begun.
    /// </summary>
    private void ApplyThemePreset(bool isDark)
    {
        if (_themePresetApplying || _closeRaised)
        {
            return;
        }

        _themePresetApplying = true;
        // The generation captured here goes to the hint, so a later preset or a close cancels this
        // preset's fade-out.
        int settingsGeneration = ++_settingsUiGeneration;

        try
        {
            Console.WriteLine($"[THEME PRESET] begin dark={isDark}");

            if (isDark)
            {
                SetEntryTextStable(AppBgEntry, "#121212", "AppBg");
                SetEntryTextStable(AppTextEntry, "#FFFFFF", "AppText");

                SetEntryTextStable(TitleBgEntry, "#1E1E1E", "TitleBg");
                SetEntryTextStable(TitleTextEntry, "#FFFFFF", "TitleText");

                SetEntryTextStable(FontColorEntry, "#D4D4D4", "FontColor");
                SetEntryTextStable(BgColorEntry, "#1E1E1E", "BgColor");
                SetEntryTextStable(LinkColorEntry, "#2B88D4", "LinkColor");
                SetEntryTextStable(FontSizeEntry, "16px", "FontSize");

                SetEntryTextStable(TableHeaderBgEntry, "#252525", "TableHeaderBg");
                SetEntryTextStable(TableHeaderTextEntry, "#D4D4D4", "TableHeaderText");
                SetEntryTextStable(TableBorderEntry, "#333333", "TableBorder");

                SetEntryTextStable(CodeBlockBgEntry, "#1E1E1E", "CodeBlockBg");
                SetEntryTextStable(CodeBlockTextEntry, "#D4D4D4", "CodeBlockText");
            }
            else
            {
                SetEntryTextStable(AppBgEntry, "#FFFFFF", "AppBg");
                SetEntryTextStable(AppTextEntry, "#1A1A1A", "AppText");

                SetEntryTextStable(TitleBgEntry, "#F5F5F5", "TitleBg");
                SetEntryTextStable(TitleTextEntry, "#1A1A1A", "TitleText");

                SetEntryTextStable(FontColorEntry, "#333333", "FontColor");
                SetEntryTextStable(BgColorEntry, "#FFFFFF", "BgColor");
                SetEntryTextStable(LinkColorEntry, "#0066CC", "LinkColor");
                SetEntryTextStable(FontSizeEntry, "16px", "FontSize");

                SetEntryTextStable(TableHeaderBgEntry, "#E8E8E8", "TableHeaderBg");
                SetEntryTextStable(TableHeaderTextEntry, "#333333", "TableHeaderText");
                SetEntryTextStable(TableBorderEntry, "#CCCCCC", "TableBorder");

                SetEntryTextStable(CodeBlockBgEntry, "#F8F8F8", "CodeBlockBg");
                SetEntryTextStable(CodeBlockTextEntry, "#333333", "CodeBlockText");
            }

            // Shows the applied message and schedules its fade with the generation captured above.
            ShowPresetHintStable(
                LocalizationManager.Current.ThemePresetApplied,
                settingsGeneration);

            Console.WriteLine($"[THEME PRESET] complete dark={isDark}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[THEME PRESET] ERROR {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Cleared in finally, so a thrown error does not leave later preset clicks blocked.
            _themePresetApplying = false;
        }
    }

    /// <summary>
    /// Writes the text straight into the native GTK entry when the handler exposes one. When there
    /// is no native view, or the native call throws, it sets the MAUI Text property instead, and it
    /// logs which path was used.
    /// </summary>
    private void SetEntryTextStable(Entry? entry, string value, string tag)
    {
        if (entry is null) return;

        bool ok = false;
        try
        {
            if (entry.Handler?.PlatformView is Gtk.Entry native)
            {
                native.SetText(value);
                ok = true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[THEME PRESET] native {tag} failed: {ex.GetType().Name}: {ex.Message}");
        }

        if (!ok)
        {
            entry.Text = value;
        }

        Console.WriteLine($"[THEME PRESET] {(ok ? "native" : "MAUI")} {tag}={value}");
    }

    /// <summary>
    /// Makes the hint visible and hides it after three seconds unless the page has closed, another
    /// preset has run, a newer hint was shown or the label has lost its handler. Example: presets
    /// at t=0 and t=1 make the first callback (t=3) return early, and the second one hides the hint
    /// at t=4.
    /// </summary>
    private void ShowPresetHintStable(string text, int settingsGeneration)
    {
        if (_closeRaised)
        {
            return;
        }

        LblPresetHint.Text = text;
        LblPresetHint.Opacity = 1;

        int hintGeneration = ++_presetHintGeneration;
        Dispatcher.DispatchDelayed(
            TimeSpan.FromSeconds(3),
            () =>
            {
                // Checked again inside the callback because the page may have changed state during
                // the three-second wait.
                if (_closeRaised
                    || settingsGeneration != _settingsUiGeneration
                    || hintGeneration != _presetHintGeneration
                    || LblPresetHint.Handler is null)
                {
                    return;
                }

                try
                {
                    LblPresetHint.Opacity = 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[THEME PRESET] hint hide failed: {ex.GetType().Name}: {ex.Message}");
                }
            });
    }

    /// <summary>
    /// The dark preset button handler; all of its work is in ApplyThemePreset(true).
    /// </summary>
    private void OnPresetDarkClicked(object sender, EventArgs e)
    {
        ApplyThemePreset(true);
    }

    /// <summary>
    /// The light preset button handler; all of its work is in ApplyThemePreset(false).
    /// </summary>
    private void OnPresetLightClicked(object sender, EventArgs e)
    {
        ApplyThemePreset(false);
    }
}
