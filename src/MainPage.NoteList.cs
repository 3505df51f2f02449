/*
 * Drives the main page's side list of notes: a selection opens that note, the search text filters
 * the list, and a GTK folder dialog switches the working folder. Selection events are dropped
 * while the page is busy or selection is suppressed. After a folder change, the orchestrator,
 * vault path, held passwords and selection are reset before the list is reloaded and the start
 * screen is shown.
 */
using System.ComponentModel;
using FoxNotes.Services;
using FoxNotes.Views;
using Microsoft.Maui.Controls;

namespace FoxNotes;

[XamlFilePath("MainPage.xaml")]
public partial class MainPage : ContentPage
{
    private async void OnNoteSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressNoteSelection || _isBusy)
            return;

        // An empty selection returns here. So does the note already open, compared ignoring case,
        // so it is not opened again.
        if (e.CurrentSelection.FirstOrDefault() is not FileDisplayItem item ||
            string.Equals(item.FileName, _currentlyOpenedNote, StringComparison.OrdinalIgnoreCase))
            return;

        await OpenNoteAsync(item.FileName);
    }

    private void OnNoteListSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The filter always runs over the full item list, not the visible one, so clearing the
        // text brings every note back.
        SincronizarListaVisible(_allNoteDisplayItems.Where(NoteMatchesCurrentFilter).ToList());
    }

    private void OnClearNoteListSearchClicked(object? sender, EventArgs e)
    {
        NoteListSearchEntry.Text = string.Empty;
    }

    private async void OnSelectFolderClicked(object? sender, EventArgs e)
    {
        if (_isBusy)
            return;

        var lang = LocalizationManager.Current;
        string path;
        try
        {
            var dialog = Gtk.FileDialog.New();
            dialog.SetTitle(lang.ChangeFolder);
            dialog.SetModal(true);
            // If no MAUI window or GTK handle is found, the dialog gets no parent. A null folder
            // becomes an empty path, which is treated as a cancel below.
            var folder = await dialog.SelectFolderAsync(Window?.Handler?.PlatformView as Gtk.Window);
            path = folder?.GetPath() ?? string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FOLDER] picker ERROR {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            Console.WriteLine("[FOLDER] selección cancelada");
            return;
        }

        if (!Directory.Exists(path))
        {
            await DisplayAlert(lang.MsgError, lang.MsgFolderAccessError + path, lang.OkBtn);
            return;
        }

        // The new folder is set on every holder before the list is refreshed.
        _fileOrchestrator.SetFolderPath(path);
        _vaultPath = path;
        _tempPasswordHolder.Clear();
        NotesListView.SelectedItem = null;
        Console.WriteLine("[FOLDER] carpeta de trabajo=" + path);

        await RefreshNoteListAsync();
        UpdateSyncVisualState();
        await MostrarPantallaInicioAsync();
    }
}

// Una nota de la lista lateral; se renombra en su sitio, así que avisa del cambio de nombre.
public sealed class FileDisplayItem : INotifyPropertyChanged
{
    private string _fileName = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FileName
    {
        get => _fileName;
        set
        {
            // Setting the same name raises no events.
            if (_fileName == value)
                return;

            _fileName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
            // Title is built from FileName, so it is announced as changed too, for example "📝
            // a.md".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        }
    }

    public string Emoji { get; set; } = "📝";
    public bool IsEncrypted { get; set; }
    public string Title => Emoji + " " + FileName;
    public string Subtitle => IsEncrypted ? LocalizationManager.Current.EncryptedFile : LocalizationManager.Current.RegularFile;
}

// Una acción del último plan de sincronización, tal como se lista en el panel de sync.
public sealed class SyncActionDisplayItem
{
    public string Type { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// With Type "upload" and File "a.md", an empty Message gives "upload: a.md", and Message "x"
    /// gives "upload: a.md — x".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Message) ? $"{Type}: {File}" : $"{Type}: {File} — {Message}";
}
