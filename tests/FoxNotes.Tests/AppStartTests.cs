/*
 * Starts the app through AppHarness with prepared Preferences, then checks what it shows and what
 * it writes back. The first test points LastFolderPath at a folder holding two .txt notes and one
 * .png. It expects the home screen and the note list to count only the notes, and then waits for
 * the window size to be stored. The second test seeds a saved size and expects the native window
 * to open at it. It then resizes the window and maximizes it, and checks that the stored width
 * stays at the last normal size.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FoxNotes.Tests;

public class AppStartTests
{
    [Fact]
    public void StartsOnTheHomeScreenOfTheLastFolderAndSavesTheWindowSize()
    {
        var folder = TestEnvironment.NewTempFolder("Cuaderno");
        File.WriteAllText(Path.Combine(folder, "Uno.txt"), "== Uno ==\n");
        File.WriteAllText(Path.Combine(folder, "Dos.txt"), "== Dos ==\n");
        File.WriteAllText(Path.Combine(folder, "imagen.png"), "no es una nota");
        Preferences.Default.Set("LastFolderPath", folder);
        Preferences.Default.Remove("LinuxMainWindowWidth");
        Preferences.Default.Remove("LinuxMainWindowHeight");
        Preferences.Default.Set("LinuxMainWindowMaximized", false);

        using var app = AppHarness.Start();

        app.PumpUntil(() => app.ReaderHtml.Contains(Path.GetFileName(folder)));
        // The home summary shows 2, so imagen.png is not counted as a note.
        Assert.Contains("<span class='value'>2</span>", app.ReaderHtml);
        Assert.Equal(2, app.Find<CollectionView>("NotesListView").ItemViews.Count);
        // The width was removed from Preferences above, so this matches only once the app writes
        // the current window size back.
        app.PumpUntil(() => Preferences.Default.Get("LinuxMainWindowWidth", -1) == app.NativeWindow.GetWidth());
        Assert.Equal(app.NativeWindow.GetHeight(), Preferences.Default.Get("LinuxMainWindowHeight", -1));
    }

    [Fact]
    public void RestoresTheSavedWindowSizeAndKeepsTheNewOne()
    {
        Preferences.Default.Set("LinuxMainWindowWidth", 1100);
        Preferences.Default.Set("LinuxMainWindowHeight", 850);
        Preferences.Default.Set("LinuxMainWindowMaximized", false);
        Preferences.Default.Remove("LastFolderPath");

        using var app = AppHarness.Start();
        app.PumpUntil(() => app.NativeWindow.GetWidth() == 1100 && app.NativeWindow.GetHeight() == 850);

        app.NativeWindow.SetDefaultSize(1300, 900);
        app.PumpUntil(() => Preferences.Default.Get("LinuxMainWindowWidth", -1) == 1300);
        Assert.Equal(900, Preferences.Default.Get("LinuxMainWindowHeight", -1));

        app.NativeWindow.Maximize();
        // Maximizing sets only the maximized flag: the stored width keeps the 1300 set before.
        app.PumpUntil(() => Preferences.Default.Get("LinuxMainWindowMaximized", false));
        Assert.Equal(1300, Preferences.Default.Get("LinuxMainWindowWidth", -1));
    }
}
