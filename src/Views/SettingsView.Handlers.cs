/*
 * Handles the settings page's events. Saving writes each entry's text, or a fixed default when the
 * text is null, into app preferences and then closes the page; cancelling reloads the stored
 * values and closes. The colour picker remembers which entry it fills, maps a release on a
 * 16-by-16 canvas grid to one palette colour, and commits it through a delayed dispatcher callback
 * tagged with the current UI generation. Each async void handler catches and logs its own
 * exceptions.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using FoxNotes.Services;
using FoxNotes.Services.Sync;

namespace FoxNotes.Views;

public partial class SettingsView : ContentPage
{
    private async void OnSaveSettingsClicked(object sender, EventArgs e)
    {
        try
        {
            // A default applies only when Text is null; an empty string is stored unchanged.
            Preferences.Default.Set("AppBgColor", AppBgEntry.Text ?? "#121212");
            Preferences.Default.Set("AppTextColor", AppTextEntry.Text ?? "#FFFFFF");
            Preferences.Default.Set("TitleBgColor", TitleBgEntry.Text ?? "#1E1E1E");
            Preferences.Default.Set("TitleTextColor", TitleTextEntry.Text ?? "#FFFFFF");
            Preferences.Default.Set("FontSize", FontSizeEntry.Text ?? "16px");
            Preferences.Default.Set("FontColor", FontColorEntry.Text ?? "#D4D4D4");
            Preferences.Default.Set("BgColor", BgColorEntry.Text ?? "#1E1E1E");
            Preferences.Default.Set("LinkColor", LinkColorEntry.Text ?? "#2B88D4");
            Preferences.Default.Set("TableHeaderBgColor", TableHeaderBgEntry.Text ?? "#252525");
            Preferences.Default.Set("TableHeaderTextColor", TableHeaderTextEntry.Text ?? "#D4D4D4");
            Preferences.Default.Set("CodeBlockBgColor", CodeBlockBgEntry.Text ?? "#1E1E1E");
            Preferences.Default.Set("CodeBlockTextColor", CodeBlockTextEntry.Text ?? "#D4D4D4");
            Preferences.Default.Set("TableBorderColor", TableBorderEntry.Text ?? "#333333");
            // The alias is saved only when a manifest service exists, and a null alias becomes an
            // empty string.
            if (_manifestService != null) _manifestService.SetDeviceAlias(DeviceAliasEntry.Text ?? string.Empty);
            System.Console.WriteLine("[THEME SAVE] preferences committed; native GTK theme deferred until settings teardown");
            await CloseSettingsAsync(true);
        }
        catch (Exception ex) { Console.WriteLine("[SETTINGS SAVE] ERROR " + ex.GetType().Name + ": " + ex.Message); }
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        try
        {
            // Reloading the stored values discards unsaved edits before the page closes, and false
            // marks the close as not saving.
            LoadSettings();
            await CloseSettingsAsync(false);
        }
        catch (Exception ex) { Console.WriteLine("[SETTINGS CANCEL] ERROR " + ex.GetType().Name + ": " + ex.Message); }
    }

    private void OnOpenColorPickerClicked(object sender, EventArgs e)
    {
        // The button's CommandParameter names the entry to fill, and the modal opens only if that
        // name resolves to an Entry.
        if (!(sender is Button button && button.CommandParameter is string entryName)) return;
        _targetColorEntry = FindByName(entryName) as Entry;
        if (_targetColorEntry == null) return;
        ColorPickerModal.IsVisible = true;
    }

    private void OnAnsiColorCanvasReleased(object sender, TouchEventArgs e)
    {
        if (_targetColorEntry == null || e.Touches == null || e.Touches.Length == 0) return;

        PointF touch = e.Touches[0];
        // Falls back to 368 when layout has not yet given the canvas a size.
        double width = AnsiColorCanvas.Width > 0 ? AnsiColorCanvas.Width : 368;
        double height = AnsiColorCanvas.Height > 0 ? AnsiColorCanvas.Height : 368;

        // Each cell is width/16 wide; for example, X=100 on a 368-wide canvas gives 100/23 ≈ 4.35,
        // which is column 4. Clamping keeps edge touches within 0–15.
        int colIndex = Math.Clamp((int)Math.Floor(touch.X / (width / 16)), 0, 15);
        int rowIndex = Math.Clamp((int)Math.Floor(touch.Y / (height / 16)), 0, 15);
        int i = rowIndex * 16 + colIndex;

        // The index runs from 0 to 255, but the palette may hold fewer colours, so cells past its
        // end are ignored.
        if (i < 0 || i >= AnsiColorsList.Count) return;

        string hexColor = AnsiColorsList[i];
        Console.WriteLine($"[ANSI PICKER] canvas click={hexColor} xy={touch.X:0.0},{touch.Y:0.0} index={i}");
        // The commit captures the target and the generation at release time, then runs about 10 ms
        // later on the dispatcher.
        var commit = new NativeColorCommit { View = this, generation = _settingsUiGeneration, hexColor = hexColor, target = _targetColorEntry };
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(10), commit.Commit);
    }

    private void OnCloseColorPickerClicked(object sender, EventArgs e)
    {
        ColorPickerModal.IsVisible = false;
        // Clearing the target makes later canvas releases do nothing until a picker button is
        // pressed again.
        _targetColorEntry = null;
    }

    private async void OnLanguageClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is string code)
            {
                LocalizationManager.SetLanguage(code);
                AplicarTraducciones();
                // Passes true, as saving does, after the page texts are reapplied in the new
                // language.
                await CloseSettingsAsync(true);
            }
        }
        catch (Exception ex) { Console.WriteLine("[SETTINGS LANGUAGE] ERROR " + ex.GetType().Name + ": " + ex.Message); }
    }

    private async void OnWebClicked(object sender, EventArgs e)
    {
        try { await Launcher.Default.OpenAsync("https://foxnotes.example/"); }
        catch (Exception ex) { Console.WriteLine("[SETTINGS LINK] web ERROR " + ex.GetType().Name + ": " + ex.Message); }
    }

    private async void OnKofiClicked(object sender, EventArgs e)
    {
        try { await Launcher.Default.OpenAsync("https://ko-fi.com/exampleauthor"); }
        catch (Exception ex) { Console.WriteLine("[SETTINGS LINK] kofi ERROR " + ex.GetType().Name + ": " + ex.Message); }
    }
}
