/*
 * UI tests for the settings page opened from the main page's settings button. They cover presets,
 * the colour picker, the about links and Cancel; Save with colours and device alias reaching the
 * window, reader and editor; and the language switch, which must be kept for the next start. The
 * constructor and Dispose both clear the listed preference keys, so each test starts with none of
 * them set and leaves none behind. Helpers find controls on the page currently on top of the
 * navigation stack.
 */
using FoxNotes.Resources.Languages;
using FoxNotes.Services.Sync;
using FoxNotes.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FoxNotes.Tests;

// The settings page as MainPage's ⚙ button opens it; each test leaves the preferences as it found them.
public class SettingsTests : IDisposable
{
    /// <summary>
    /// The first 13 keys are the appearance settings checked after Cancel. The last three hold the
    /// language, the device alias and the last folder.
    /// </summary>
    private static readonly string[] Keys =
    {
        "AppBgColor", "AppTextColor", "TitleBgColor", "TitleTextColor", "FontSize", "FontColor", "BgColor", "LinkColor",
        "TableHeaderBgColor", "TableHeaderTextColor", "CodeBlockBgColor", "CodeBlockTextColor", "TableBorderColor",
        "AppLanguage", "FoxNotesDeviceAlias", "LastFolderPath"
    };

    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so the keys are
    /// cleared both before and after every test.
    /// </summary>
    public SettingsTests() => Dispose();

    public void Dispose()
    {
        foreach (var key in Keys) Preferences.Default.Remove(key);
    }

    private static AppHarness StartAndOpenSettings()
    {
        var app = AppHarness.Start();
        // Any reader content at all means the main page has loaded, so the settings button can be
        // clicked.
        app.PumpUntil(() => app.ReaderHtml.Length > 0);
        OpenSettings(app);
        return app;
    }

    private static void OpenSettings(AppHarness app)
    {
        app.Click("BtnSettings");
        app.PumpUntil(() => app.TopPage is SettingsView);
    }

    private static Entry Entry(AppHarness app, string name) => app.TopPage.FindByName<Entry>(name);

    private static void ClickOnTop(AppHarness app, Func<Button, bool> which) =>
        AppHarness.Descendants(app.TopPage).OfType<Button>().First(which).SendClicked();

    [Fact]
    public void PresetPaletteAndAboutLinksFillTheEntriesAndCancelKeepsEverything()
    {
        using var app = StartAndOpenSettings();
        // The current background resource is kept so Cancel can be shown to leave it unchanged.
        var background = app.App.Resources["FoxMainBackground"];

        app.OnTop<Button>("BtnPresetLight").SendClicked();
        // The light preset only fills the entries; nothing is stored until Save.
        Assert.Equal("#FFFFFF", Entry(app, "AppBgEntry").Text);
        Assert.Equal("#0066CC", Entry(app, "LinkColorEntry").Text);
        Assert.Equal(new Es().ThemePresetApplied, app.OnTop<Label>("LblPresetHint").Text);

        // 🎨 of the link colour, then a click on the tenth cell of the palette's first row (#ff0000).
        ClickOnTop(app, button => (string?)button.CommandParameter == "LinkColorEntry");
        var picker = app.OnTop<Grid>("ColorPickerModal");
        Assert.True(picker.IsVisible);
        // 9 * 23 + 11 gives x = 218 and y = 11, the point the test uses for the cell named in the
        // comment above.
        app.OnTop<GraphicsView>("AnsiColorCanvas").SendEndInteraction(new[] { new PointF(9 * 23 + 11, 11) });
        app.PumpUntil(() => !picker.IsVisible);
        Assert.Equal("#ff0000", Entry(app, "LinkColorEntry").Text);
        // Choosing from the picker changes only the entry it was opened for.
        Assert.Equal("#FFFFFF", Entry(app, "AppBgEntry").Text);

        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            app.OnTop<Button>("LblAboutWeb").SendClicked();
            app.OnTop<Button>("LblAboutKofi").SendClicked();
            // Both links go through the launcher. The wait is for the second one, so the first is
            // already in the output when checked below.
            app.PumpUntil(() => output.ToString().Contains("[LAUNCHER] open https://ko-fi.com/"));
            Assert.Contains("[LAUNCHER] open https://foxnotes.example/", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }

        app.OnTop<Button>("BtnCancelConfig").SendClicked();
        app.PumpUntil(() => app.TopPage is MainPage);
        // Extra pumping gives any late write to preferences a chance to appear before the keys are
        // checked.
        app.Pump(0.3);
        // Cancel stores none of the 13 appearance keys, even though the preset and picker changed
        // the entries.
        Assert.All(Keys[..13], key => Assert.False(Preferences.Default.ContainsKey(key), key));
        Assert.Equal(background, app.App.Resources["FoxMainBackground"]);
    }

    [Fact]
    public void SaveStoresColoursAndAliasAndTheWindowReaderAndEditorTakeTheTheme()
    {
        var folder = TestEnvironment.NewTempFolder("Ajustes");
        File.WriteAllText(Path.Combine(folder, "Nota.txt"), "== Nota ==\ntexto\n");
        Preferences.Default.Set("LastFolderPath", folder);
        using var app = StartAndOpenSettings();

        Entry(app, "AppBgEntry").Text = "#F0F0F0";
        Entry(app, "BgColorEntry").Text = "#FAFAFA";
        app.OnTop<Entry>("DeviceAliasEntry").Text = "Portátil de prueba";
        app.OnTop<Button>("BtnSaveConfig").SendClicked();

        // Save applies the app background to the window's resource right away.
        app.PumpUntil(() => Equals(app.App.Resources["FoxMainBackground"], Color.FromArgb("#F0F0F0")));
        Assert.Equal("#FAFAFA", Preferences.Default.Get("BgColor", ""));
        Assert.Equal("Portátil de prueba", Preferences.Default.Get("FoxNotesDeviceAlias", ""));
        // The reader is rendered again with the new note background.
        app.PumpUntil(() => app.ReaderHtml.Contains("#FAFAFA"));

        OpenSettings(app);
        Assert.Equal("Portátil de prueba", app.OnTop<Entry>("DeviceAliasEntry").Text);
        // The device id field shows the identity that a fresh FoxManifestService reports.
        Assert.Equal(new FoxManifestService().GetDeviceIdentity().DeviceId, app.OnTop<Entry>("DeviceIdEntry").Text);
        Assert.Equal("#F0F0F0", Entry(app, "AppBgEntry").Text);
        app.OnTop<Button>("BtnCancelConfig").SendClicked();
        app.PumpUntil(() => app.TopPage is MainPage);

        app.Pick("Nota");
        app.PumpUntil(() => app.ReaderHtml.Contains("texto"));
        app.Click("EditSaveButton");
        app.PumpUntil(() => app.TopPage is EditorPage);
        // The editor picks up the same saved app background through its own resource.
        Assert.Equal(Color.FromArgb("#F0F0F0"), app.App.Resources["FoxEditorPageBackground"]);
    }
    [Fact]
    public void LanguageSwitchesTheTextsEverywhereAndIsKeptForTheNextStart()
    {
        var folder = TestEnvironment.NewTempFolder("Idioma");
        // Nota has no heading, so the list item shows only its name and the type label.
        File.WriteAllText(Path.Combine(folder, "Nota.txt"), "texto\n");
        Preferences.Default.Set("LastFolderPath", folder);
        var english = new En();

        using (var app = StartAndOpenSettings())
        {
            // Language buttons carry the language code as their command parameter. Choosing one
            // returns to the main page rendered in that language.
            ClickOnTop(app, button => (string?)button.CommandParameter == "en");
            app.PumpUntil(() => app.TopPage is MainPage && app.ReaderHtml.Contains(english.HomeTipText));
            Assert.Equal(english.NewNote, app.Find<Button>("BtnNewNote").Text);
            Assert.Equal(english.SyncStatusNoSync, app.Find<Button>("BtnSync").Text);
            Assert.Equal(english.SyncNowBtn, app.Find<Button>("BtnForceSync").Text);
            // The second child of the first list row is the file-type label, which is translated
            // too.
            Assert.Equal(english.RegularFile, ((Label)((Layout)app.Find<CollectionView>("NotesListView").ItemViews[0]).Children[1]).Text);

            OpenSettings(app);
            Assert.Equal(english.SettingsGlobalTitle, app.OnTop<Label>("LblSettingsGlobalTitle").Text);
            Assert.Equal(english.BtnSaveConfig, app.OnTop<Button>("BtnSaveConfig").Text);
            app.OnTop<Button>("BtnCancelConfig").SendClicked();
            app.PumpUntil(() => app.TopPage is MainPage);

            app.Pick("Nota");
            app.PumpUntil(() => app.ReaderHtml.Contains("texto"));
            app.Click("EditSaveButton");
            app.PumpUntil(() => app.TopPage is EditorPage);
            Assert.Equal(english.SaveBtn, app.OnTop<Button>("BtnSaveEditor").Text);
        }

        // A second start of the app, without clearing preferences in between, must come up in
        // English straight away.
        using (var app = StartAndOpenSettings())
        {
            Assert.Equal(english.NewNote, app.Find<Button>("BtnNewNote").Text);
            Assert.Equal(english.SettingsGlobalTitle, app.OnTop<Label>("LblSettingsGlobalTitle").Text);
            ClickOnTop(app, button => (string?)button.CommandParameter == "es");
            app.PumpUntil(() => app.TopPage is MainPage && app.Find<Button>("BtnNewNote").Text == new Es().NewNote);
            // Switching back stores the code "es".
            Assert.Equal("es", Preferences.Default.Get("AppLanguage", ""));
        }
    }
}
