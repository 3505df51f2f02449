/*
 * UI tests for the sync panel, run against a local backup folder and against a test WebDAV server.
 * StartIn seeds a single note, Uno, so each first sync has exactly one file to push. The helpers
 * wrap the panel flows: SyncNow forces a run and waits for a successful summary, NewNote creates a
 * note that schedules an auto-sync, and Disconnect confirms removal and checks that the panel is
 * back to "no sync". Each test first feeds invalid input and checks the status stays unsynced. It
 * then configures the provider properly, syncs, creates a second note, checks it reaches the
 * remote, and disconnects.
 */
using FoxNotes.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FoxNotes.Tests;

// Sync with a backup folder and with WebDAV, from the sync panel.
public class MainPageSyncTests
{
    private static AppHarness StartIn(string folder)
    {
        // Uno is written before the app starts, so the list must show exactly one note once
        // loading is done.
        File.WriteAllText(Path.Combine(folder, "Uno.txt"), "== Uno ==\n");
        Preferences.Default.Set("LastFolderPath", folder);
        var app = AppHarness.Start();
        app.PumpUntil(() => app.ListedNotes.Count == 1 && app.ReaderHtml.Contains(Path.GetFileName(folder)));
        return app;
    }

    /// <summary>
    /// A null label text is read as empty, so the StartsWith and equality checks below never meet
    /// null.
    /// </summary>
    private static string Summary(AppHarness app) => app.Find<Label>("LblSyncSummary").Text ?? string.Empty;

    // Sync now from the panel; waits until the run has finished and its result shows.
    private static void SyncNow(AppHarness app)
    {
        var lang = LocalizationManager.Current;
        app.Click("BtnForceSync");
        // The run counts as done only when the summary reports success and the manual progress
        // overlay has closed. Checking just one of the two could let the asserts below run
        // mid-sync.
        app.PumpUntil(() => Summary(app).StartsWith($"{lang.SyncResultLabel}: {lang.SyncOk} |") && !app.Shown("SyncManualProgressOverlay"), 30);
        Assert.NotEmpty(app.Find<Layout>("SyncActionsPanel").Children);
        Assert.DoesNotContain(lang.SyncNever, app.Find<Label>("LblSyncLastRun").Text);
    }

    // A new regular note, which schedules an auto-sync.
    private static void NewNote(AppHarness app, string name)
    {
        app.Click("BtnNewNote");
        app.Choose(LocalizationManager.Current.RegularNoteType);
        app.Prompt(name);
        // Creation is complete when the list's selected item is the new note's FileDisplayItem.
        app.PumpUntil(() => app.Find<CollectionView>("NotesListView").SelectedItem is FileDisplayItem item && item.FileName == name);
    }

    private static void Disconnect(AppHarness app)
    {
        var lang = LocalizationManager.Current;
        app.Click("BtnSync");
        app.Click("BtnDisconnectSync");
        // Disconnecting asks for confirmation; Yes is chosen from the offered options.
        app.Choose(lang.Yes);
        app.PumpUntil(() => Summary(app) == lang.SyncDisconnected);
        // After disconnecting, the status button falls back to the no-sync text and manual sync is
        // disabled again.
        Assert.Equal(lang.SyncStatusNoSync, app.Find<Button>("BtnSync").Text);
        Assert.False(app.Find<Button>("BtnForceSync").IsEnabled);
    }

    [Fact]
    public void SyncsWithABackupFolder()
    {
        var folder = TestEnvironment.NewTempFolder("Trabajo");
        var backup = TestEnvironment.NewTempFolder("Copia");
        using var app = StartIn(folder);
        var lang = LocalizationManager.Current;

        app.Click("BtnSync");
        Assert.True(app.Shown("SyncModal"));
        // With no provider configured, manual sync starts disabled.
        Assert.False(app.Find<Button>("BtnForceSync").IsEnabled);
        // A backup folder inside the vault itself is offered first and must be refused.
        app.Answer(Path.Combine(folder, "dentro"));
        app.Click("BtnConfigureSync");
        app.Choose(lang.SyncProviderLocalFolderBackup);
        // This check matches a literal text instead of a localized resource, so it only passes
        // while the app runs in that language.
        app.PumpUntil(() => Summary(app).StartsWith("La carpeta de backup no puede"));
        Assert.Equal(lang.SyncStatusNoSync, app.Find<Button>("BtnSync").Text);

        app.Answer(backup);
        app.Click("BtnConfigureSync");
        app.Choose(lang.SyncProviderLocalFolderBackup);
        app.PumpUntil(() => Summary(app) == lang.SyncLocalFolderConfigured);
        Assert.Equal(lang.SyncStatusLocalFolderOk, app.Find<Button>("BtnSync").Text);
        // The provider label shows the localized local-folder prefix followed by the chosen path.
        Assert.Equal($"{lang.SyncProviderLabel}: {lang.SyncLocalFolderDisplayPrefix}: {backup}", app.Find<Label>("LblSyncProvider").Text);

        SyncNow(app);
        // The note's bytes arrive unchanged in the backup folder.
        Assert.Equal("== Uno ==\n", File.ReadAllText(Path.Combine(backup, "Uno.txt")));
        app.Click("BtnCloseSyncModal");
        Assert.False(app.Shown("SyncModal"));

        NewNote(app, "Dos");
        // No sync is started by hand here: the new note reaches the backup through the auto-sync
        // scheduled on creation.
        app.PumpUntil(() => File.Exists(Path.Combine(backup, "Dos.txt")), 30);
        app.PumpUntil(() => app.Find<Button>("BtnSync").Text == lang.SyncStatusLocalFolderOk);

        app.Click("CloseButton");
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        // The home page shows the configured target, and a last-run value other than "never" once
        // a sync has run.
        Assert.Contains($"<span class='value'>{lang.SyncLocalFolderDisplayPrefix}: {backup}</span>", app.ReaderHtml);
        Assert.DoesNotContain($"<span class='value'>{lang.SyncNever}</span>", app.ReaderHtml);

        Disconnect(app);
    }

    [Fact]
    public void SyncsWithAWebDavServer()
    {
        // The server is disposed at the end of the test, after the app's using declaration below.
        using var server = new SyncWebDavServer();
        var folder = TestEnvironment.NewTempFolder("TrabajoDav");
        using var app = StartIn(folder);
        var lang = LocalizationManager.Current;

        app.Click("BtnSync");
        app.Click("BtnConfigureSync");
        app.Choose(lang.SyncProviderWebDav);
        // The first attempt leaves off the scheme and uses a wrong password, so configuration
        // fails and the provider stays unset.
        app.Prompt(server.Url.Replace("http://", ""));
        app.Prompt(SyncWebDavServer.User);
        app.Password("incorrecta");
        app.PumpUntil(() => Summary(app).StartsWith(lang.SyncWebDavConfigError), 30);
        Assert.Equal(lang.SyncStatusNoSync, app.Find<Button>("BtnSync").Text);

        app.Click("BtnConfigureSync");
        app.Choose(lang.SyncProviderWebDav);
        app.PumpUntil(() => app.Shown("PromptModal"));
        // After a failed configuration the address prompt opens empty, without the earlier input.
        Assert.Equal("", app.Find<Entry>("PromptEntry").Text);
        app.Prompt(server.Url);
        app.Prompt(SyncWebDavServer.User);
        app.PumpUntil(() => app.Shown("PasswordModal"));
        Assert.Equal(lang.SyncWebDavPasswordPrompt, app.Find<Label>("LblPasswordMessage").Text);
        // This password dialog asks for the password once, so its confirmation entry stays hidden.
        Assert.False(app.Shown("PasswordConfirmEntry"));
        app.Password(SyncWebDavServer.Password);
        app.PumpUntil(() => Summary(app).StartsWith(lang.SyncWebDavConfigured), 30);
        // On success the summary lists the methods found on the server, PROPFIND among them.
        Assert.Contains($"{lang.SyncWebDavDetectedMethods}: ", Summary(app));
        Assert.Contains("PROPFIND", Summary(app));
        Assert.Equal(lang.SyncStatusWebDavOk, app.Find<Button>("BtnSync").Text);
        // The provider label shows only the server host, not the full URL or the user.
        Assert.Equal($"{lang.SyncProviderLabel}: WebDAV - 127.0.0.1", app.Find<Label>("LblSyncProvider").Text);

        SyncNow(app);
        Assert.Equal("== Uno ==\n", File.ReadAllText(Path.Combine(server.Root, "Uno.txt")));
        app.Click("BtnCloseSyncModal");

        NewNote(app, "Dos");
        app.PumpUntil(() => File.Exists(Path.Combine(server.Root, "Dos.txt")), 30);
        app.PumpUntil(() => app.Find<Button>("BtnSync").Text == lang.SyncStatusWebDavOk);

        app.Click("CloseButton");
        app.PumpUntil(() => app.ReaderHtml.Contains("class='container'"));
        Assert.Contains($"<span class='value'>{lang.SyncProviderWebDav}</span>", app.ReaderHtml);
        Assert.DoesNotContain($"<span class='value'>{lang.SyncNever}</span>", app.ReaderHtml);

        Disconnect(app);
        app.Click("BtnConfigureSync");
        app.Choose(lang.SyncProviderWebDav);
        app.PumpUntil(() => app.Shown("PromptModal"));
        // After disconnecting, a new configuration again starts with an empty address prompt.
        Assert.Equal("", app.Find<Entry>("PromptEntry").Text);
    }
}
