/*
 * Builds the main note page: the constructor wires up the note services, restores the last working
 * folder from preferences, and then queues a first load of the sidebar, sync state and home screen
 * on the dispatcher. RefreshNoteListAsync rebuilds the full sorted note list from the file
 * orchestrator and copies the entries that match the current search filter into the collection
 * shown by the list view. The working folder is held both in the orchestrator and in _vaultPath,
 * and the folder checks use _vaultPath.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using FoxNotes.Services.Graph;
using FoxNotes.Services.Sync;

namespace FoxNotes;

public partial class MainPage : ContentPage
{
    private const string SyncProviderNone = "None";
    private const string SyncProviderLocalFolder = "LocalFolder";
    private const string SyncProviderWebDav = "WebDAV";
    private const string SyncProviderGoogleDrive = "GoogleDrive";
    private const string SyncProviderDropbox = "Dropbox";
    private const int AutoSyncDebounceMs = 3000;

    private readonly IFoxFileOrchestratorService _fileOrchestrator;
    private readonly IFoxManifestService _manifestService;
    private readonly IWikiParserService _parser;
    private readonly IPreviewHTMLService _previewService;
    private readonly ILinuxPdfService _pdfService;
    private readonly FoxGraphCacheBuilder _graphCacheBuilder;
    private readonly IFoxSyncService _syncService;
    private readonly SecurePasswordHolder _tempPasswordHolder = new();

    private string _vaultPath = string.Empty;
    private string _currentlyOpenedNote = string.Empty;
    private bool _currentNoteIsEncrypted;
    private int _currentNoteIterations = 100000;
    private bool _isBusy;
    /// <summary>
    /// Unfiltered list of every note, sorted by name; each refresh replaces it with a new list.
    /// </summary>
    private List<FileDisplayItem> _allNoteDisplayItems = new();
    /// <summary>
    /// Readonly, so the list view keeps the instance assigned in the constructor and filtered
    /// results have to be synced into it rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<FileDisplayItem> _visibleNoteDisplayItems = new();
    private bool _suppressNoteSelection;
    private int _noteOpenInProgress;

    private TaskCompletionSource<string?>? _choiceTcs;
    private bool _choiceCompletionPending;
    private TaskCompletionSource<string?>? _promptTcs;
    private bool _promptCompletionPending;
    private TaskCompletionSource<(string? Password, bool Cancelled)>? _passwordTcs;
    private bool _passwordCompletionPending;
    private bool _passwordDialogForCreation;
    private bool _webDavPasswordPromptActive;

    private int _busyVisualGeneration;
    private bool _busyVisualShown;
    private int _nativeModalSizingGeneration;
    private bool _editorModalActive;
    private bool _settingsModalActive;

    private int _noteFindGeneration;
    private WebKit.FindController? _nativeGtkFindController;
    private string _nativeGtkFindQuery = string.Empty;
    private WebKit.WebView? _nativeGtkWebView;
    private Gtk.EventControllerKey? _gtkReaderKeyController;
    private Gtk.CssProvider? _gtkSidebarThemeProvider;
    private bool _gtkSidebarThemeProviderAttached;

    private string? _pendingReaderHtml;
    private string? _pendingReaderReason;
    private string? _pendingReaderBaseUri;
    private string? _readerImageTempDirectory;
    private string? _homeFoxImageDataUri;

    private CancellationTokenSource? _autoSyncCts;
    /// <summary>
    /// Initial and maximum count of 1, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private bool _syncQueued;
    private bool _manualSyncProgressActive;

    public MainPage()
    {
        // Localization and theme resources are prepared before InitializeComponent so they exist
        // when the XAML is loaded.
        LocalizationManager.Initialize();
        SeedMainThemeResourcesFromPreferences();
        InitializeComponent();

        // The orchestrator is created first because the PDF service takes it, and the graph
        // builder and sync service share the single manifest service instance.
        _fileOrchestrator = new FoxFileOrchestratorService(new CryptoService());
        _manifestService = new FoxManifestService();
        _parser = new WikiParserService();
        _previewService = new PreviewHTMLService();
        _pdfService = new LinuxPdfService(_fileOrchestrator);
        _graphCacheBuilder = new FoxGraphCacheBuilder(_manifestService);
        _syncService = new FoxSyncService(_manifestService);

        NotesListView.ItemsSource = _visibleNoteDisplayItems;
        WikiWebView.HandlerChanged += OnWikiWebViewHandlerChanged;
        WikiWebView.SizeChanged += OnWikiWebViewSizeChanged;
        NoteSearchBar.TextChanged += OnNoteSearchTextChanged;

        // La carpeta de trabajo vive en el orquestador y en _vaultPath; SetFolderPath la recuerda.
        string lastFolder = Preferences.Default.Get("LastFolderPath", string.Empty);
        // A saved path is used only if the directory still exists; otherwise _vaultPath stays
        // empty and IsWorkingFolderAvailable returns false.
        if (!string.IsNullOrWhiteSpace(lastFolder) && Directory.Exists(lastFolder))
        {
            _fileOrchestrator.SetFolderPath(lastFolder);
            _vaultPath = lastFolder;
        }

        AplicarTemaGlobal();
        AplicarTraducciones();

        // Primera pasada cuando la ventana ya tiene sus handlers.
        Dispatcher.Dispatch(async () =>
        {
            ApplyGtkSidebarNativeTheme();
            await RefreshNoteListAsync();
            UpdateSyncVisualState();
            await MostrarPantallaInicioAsync();
        });
    }

    /// <summary>
    /// Checks the disk on each call, so a folder deleted after startup makes this return false even
    /// though _vaultPath is still set.
    /// </summary>
    private bool IsWorkingFolderAvailable()
    {
        return !string.IsNullOrWhiteSpace(_vaultPath) && Directory.Exists(_vaultPath);
    }

    /// <summary>
    /// On false the user has already been alerted and sent to the home screen, so callers should
    /// just stop.
    /// </summary>
    private async Task<bool> EnsureWorkingFolderAvailableAsync()
    {
        if (IsWorkingFolderAvailable())
            return true;

        var lang = LocalizationManager.Current;
        await DisplayAlert(lang.MsgError, lang.MsgNoFolderWarning, lang.OkBtn);
        await MostrarPantallaInicioAsync();
        return false;
    }

    private async Task RefreshNoteListAsync()
    {
        var files = await _fileOrchestrator.GetFilesWithStatusAsync();

        // Sorting uses ordinal ignore-case comparison, so "apple.md" comes before "Banana.md"
        // regardless of letter case.
        _allNoteDisplayItems = files
            .Select(file => new FileDisplayItem
            {
                FileName = file.Name,
                IsEncrypted = file.IsEncrypted,
                Emoji = file.IsEncrypted ? "🔐" : "📝"
            })
            .OrderBy(item => item.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The current search filter is reapplied to the new list, so a refresh keeps the visible
        // results consistent with the search text.
        SincronizarListaVisible(_allNoteDisplayItems.Where(NoteMatchesCurrentFilter).ToList());
        ActualizarTituloPrincipal();
        ActualizarVisibilidadBotones();
    }

    /// <summary>
    /// Depth-first pre-order search below root, which is itself never tested; returns the first
    /// widget of type T, or null if none exists.
    /// </summary>
    private static T? FindGtkDescendant<T>(Gtk.Widget root) where T : Gtk.Widget
    {
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            if (child is T match)
                return match;

            // A child's whole subtree is searched before its next sibling, so a nested match can
            // win over a later sibling.
            var nested = FindGtkDescendant<T>(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }
}
