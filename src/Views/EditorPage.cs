using FoxNotes.Controls;
using FoxNotes.Resources.Languages;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using Gtk;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace FoxNotes.Views
{
    public partial class EditorPage : ContentPage
    {
        private bool _closeRaised;
        private readonly IPreviewHTMLService _previewService;
        private readonly IFoxFileOrchestratorService _fileOrchestrator;
        /// <summary>
        /// Bumped on each scheduled refresh; a timer whose captured value no longer matches does
        /// nothing.
        /// </summary>
        private int _previewDebounceGeneration;
        private bool _editorClosing;
        private string? _pendingLinuxPreviewHtml;
        /// <summary>
        /// Same scheme for queued preview probes: only the newest load may flush.
        /// </summary>
        private int _linuxPreviewLoadGeneration;
        private bool _isEncrypted;
        private SecurePasswordHolder? _passwordHolder;
        private int _iterations = 100000;
        private FoxNotePackage? _currentPackage;
        private string? _lastTempFilePath;
        private List<ImagePickerItem> _allImagePickerItems = new();
        private List<ImagePickerItem> _filteredImagePickerItems = new();
        private int _imagePickerPageIndex;
        private bool _isClearingImagePicker;
        /// <summary>
        /// Twelve cards fill three rows of four.
        /// </summary>
        private const int ImagePickerPageSize = 12;
        private string _noteName = string.Empty;
        private double _previewScrollRatio;
        private int _lastEditPosition;
        private bool _suppressEditTracking;
        private bool _pendingPreviewAutoScroll;
        private double _pendingPreviewRatio;

        private ILanguage Lang => LocalizationManager.Current;

        public event Action<bool>? Closed;

        private async Task CloseEditorAsync(bool saved)
        {
            // The flag is set before the first await, so a second close during shutdown returns
            // here and Closed fires at most once per successful close.
            if (_closeRaised)
                return;

            _closeRaised = true;

            try
            {
                Console.WriteLine($"[EDITOR CLOSE] quiesce begin saved={saved}");
                await QuiesceLinuxPreviewBeforeCloseAsync();
                Console.WriteLine("[EDITOR CLOSE] quiesce complete");

                Console.WriteLine("[EDITOR CLOSE] pop begin animated=False");
                await Navigation.PopModalAsync(false);
                Console.WriteLine("[EDITOR CLOSE] pop complete");

                // Give GTK one frame to unwind the popped visual tree before the
                // owner starts attaching the reopened MAUI visual tree.
                await Task.Delay(120);

                Closed?.Invoke(saved);
            }
            catch (Exception ex)
            {
                // Both flags are reset so a later close runs again, including the quiesce step,
                // which returns early while _editorClosing is set.
                _closeRaised = false;
                _editorClosing = false;
                Console.WriteLine($"[EDITOR CLOSE] ERROR {ex.GetType().Name}: {ex.Message}");
            }
        }


        public EditorPage(IPreviewHTMLService previewService, IFoxFileOrchestratorService fileOrchestrator)
        {
            // Localization and theme resources are prepared before InitializeComponent builds the
            // controls. The calls that touch named controls come after it.
            LocalizationManager.Initialize();
            ApplyEditorThemeResourcesFromSettings();
            InitializeComponent();
            WireEditorEvents();

            _previewService = previewService;
            _fileOrchestrator = fileOrchestrator;

            ApplyLocalizations();
            ApplyEditorThemeToLiveControls();
            // A new handler means a new native view, so the theme is reapplied on the dispatcher
            // once that view exists.
            WikiEditor.HandlerChanged += (_, _) =>
            {
                Dispatcher.Dispatch(ApplyEditorThemeToLiveControls);
            };
            GtkTitleTypography.Install(EditorTitleLabel, 20, "editor-title");

            PreviewWebView.HandlerChanged += OnLinuxPreviewHandlerChanged;
            PreviewWebView.SizeChanged += OnLinuxPreviewSizeChanged;

            SetToolbarStatus(Lang.EditorReady);
        }

        private void OnLinuxPreviewHandlerChanged(object? sender, EventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                Console.WriteLine($"[EDITOR WEBKIT] render-policy=default");
                FlushPendingLinuxPreviewIfReady("handler-changed");
            });
        }

        private void OnLinuxPreviewSizeChanged(object? sender, EventArgs e)
        {
            FlushPendingLinuxPreviewIfReady("size-changed");
        }

        private void LoadLinuxPreviewHtml(string html)
        {
            if (_editorClosing)
                return;

            // Only the newest document is kept. An earlier one still waiting is replaced and never
            // loaded.
            _pendingLinuxPreviewHtml = html;
            var generation = ++_linuxPreviewLoadGeneration;

            if (FlushPendingLinuxPreviewIfReady("update"))
                return;

            // The page visual can be materialized before its platform Frame is ready on
            // some Linux GTK paths. A queued probe lets normal first rendering happen
            // without pressing buttons or forcing GTK draw requests.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(75), () =>
            {
                // A newer load or a close since scheduling makes this probe stale. Only one probe
                // is queued per load; later attempts rely on the size and handler events.
                if (_editorClosing || generation != _linuxPreviewLoadGeneration)
                    return;

                FlushPendingLinuxPreviewIfReady("delayed-probe");
            });
        }

        private bool FlushPendingLinuxPreviewIfReady(string trigger)
        {
            // Returns true only when the document was handed to WebKit. A false return leaves it
            // pending for a later trigger.
            if (_editorClosing || string.IsNullOrEmpty(_pendingLinuxPreviewHtml))
                return false;

            var nativeWebView = PreviewWebView?.Handler?.PlatformView as WebKit.WebView;
            if (nativeWebView is null)
            {
                Console.WriteLine($"[PREVIEW LOAD] deferred trigger={trigger} reason=no-handler len={_pendingLinuxPreviewHtml.Length}");
                return false;
            }

            var width = nativeWebView.GetAllocatedWidth();
            var height = nativeWebView.GetAllocatedHeight();
            Console.WriteLine($"[PREVIEW LOAD] probe trigger={trigger} allocation={width}x{height} len={_pendingLinuxPreviewHtml.Length}");

            // WebKitGTK can crash if the first HTML load happens before the WebView has a
            // real allocation. Keep the pending document until the GTK tree has measured.
            if (width < 64 || height < 64)
                return false;

            // Pending is cleared before loading so later size or handler events do not load the
            // same document again.
            var html = _pendingLinuxPreviewHtml;
            _pendingLinuxPreviewHtml = null;
            var loadGeneration = _linuxPreviewLoadGeneration;

            nativeWebView.LoadHtml(html, null);
            RequestLinuxPreviewRaster(nativeWebView);
            Console.WriteLine($"[PREVIEW LOAD] native done trigger={trigger} allocation={width}x{height} len={html.Length} ratio={_previewScrollRatio:F3}");

            _ = RunLinuxPreviewPostLoadAsync(loadGeneration);
            return true;
        }


        private static void RequestLinuxPreviewRaster(WebKit.WebView nativeWebView)
        {
            // A normal MAUI content update is not expected to require a manual repaint.
            // LoadHtml changes the WebKit document; the WebView widget can remain correct
            // while WebKitGTK's cached GL/OpenGL output stays at the previous or black frame.
            // This single queue-draw is safe (unlike calling WebKit JS immediately after show)
            // and makes Linux match the normal content-update path without user input.
            try
            {
                // If the method is absent, the null-conditional skips the call with no warning.
                // Only a throwing invocation is logged.
                nativeWebView.GetType().GetMethod("QueueDraw", Type.EmptyTypes)?.Invoke(nativeWebView, null);
            }
            catch (Exception ex)
            {
                // QueueDraw is not part of a stable public MAUI/WebKitGTK binding contract, so
                // keep reflection but make failure non-fatal if a future WebKitGTK binding renames it.
                Console.WriteLine($"[PREVIEW RASTER] queue-draw warning {ex.GetType().Name}: {ex.Message}");
            }
        }

        private async Task RunLinuxPreviewPostLoadAsync(int generation)
        {
            // Do not call WebKit JavaScript/evaluate here. With WebKitGTK 2.52 that path has
            // been the source of bridge/JSCore crashes and can leave the preview black until
            // the user touches the controls. Native LoadHtml already contains the correct
            // initial scroll location for the note/cursor anchor.
            Console.WriteLine($"[PREVIEW LOAD] native-post-load-complete generation={generation} ratio={_previewScrollRatio:F3} auto={_pendingPreviewAutoScroll}");
            await Task.CompletedTask;
        }

        private async Task QuiesceLinuxPreviewBeforeCloseAsync()
        {
            if (_editorClosing)
                return;

            _editorClosing = true;
            // Bumping both generations makes queued refresh timers and probes exit, and unhooking
            // the events stops new flushes. The method returns at once if OnDisappearing already
            // set _editorClosing.
            _previewDebounceGeneration++;
            _pendingPreviewAutoScroll = false;
            _pendingLinuxPreviewHtml = null;
            _linuxPreviewLoadGeneration++;

            PreviewWebView.SizeChanged -= OnLinuxPreviewSizeChanged;
            PreviewWebView.HandlerChanged -= OnLinuxPreviewHandlerChanged;

            // Focus is removed first so no typing/input notifications race the close.
            WikiEditor?.Unfocus();

            // WebKitWebViewHandler.DisconnectHandler clears the webmessage bridge. This is
            // intentionally not called directly here because that API is internal and some
            // WebKitGTK binding builds can invoke it while the moved WebView is still connecting.
            try
            {
                var nativeWebView = PreviewWebView?.Handler?.PlatformView as WebKit.WebView;
                if (nativeWebView is not null)
                {
                    try
                    {
                        nativeWebView.GetType().GetMethod("StopLoading", Type.EmptyTypes)?.Invoke(nativeWebView, null);
                        Console.WriteLine("[EDITOR CLOSE] native WebKit stop-loading requested");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[EDITOR CLOSE] stop-loading warning {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EDITOR CLOSE] native WebKit probe warning {ex.GetType().Name}: {ex.Message}");
            }
            // A couple of event-loop yields are enough for the async callbacks to go stale.
            // Avoid a fixed sleep-heavy close that makes the next editor reopen feel blank.
            await Task.Delay(140);
            // The two waits add up to 230 ms before the page is popped.
            await Task.Delay(90);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Console.WriteLine("[THEME] EditorPage apply live");
            ApplyEditorThemeResourcesFromSettings();
            ApplyLocalizations();
            ApplyEditorThemeToLiveControls();

            // The Linux WebKit preview is deliberately lazy once after the page is visible.
            // Do not preload it on Loaded and do not reload it at the normal OnAppearing
            // visibility boundary, which caused this element to be attached twice in one
            // lifecycle window and led to non-deterministic blank renders.
            if (!string.IsNullOrEmpty(WikiEditor?.Text))
                UpdatePreview(false);
        }

        private bool IsWorkingFolderAvailableInEditor()
        {
            // A null orchestrator, a blank path or a folder that no longer exists all count as
            // unavailable.
            var workingFolder = _fileOrchestrator?.GetCurrentFolderPath() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(workingFolder) && System.IO.Directory.Exists(workingFolder);
        }

        private async Task ShowEditorMessageAsync(string title, string message, string ok)
        {
            // No dialog is shown: the message goes to the console and the toolbar status, and
            // callers do not wait for the user.
            Console.WriteLine($"[EDITOR MESSAGE] {title}: {message}");
            SetToolbarStatus($"{title}: {message}");
            await Task.CompletedTask;
        }

        private async Task<bool> EnsureWorkingFolderAvailableInEditorAsync()
        {
            if (IsWorkingFolderAvailableInEditor())
                return true;

            await ShowEditorMessageAsync(
                Lang.AppDefaultTitle,
                Lang.EditorWorkingFolderUnavailable,
                Lang.OkBtn);

            return false;
        }

        public async Task ConfigureAndLoadAsync(
            string noteName,
            bool isEncrypted,
            SecurePasswordHolder? passwordHolder,
            int iterations)
        {
            // Fields are set before the folder check, so the title and status reflect the
            // requested note even when the editor closes straight away.
            _noteName = noteName;
            _isEncrypted = isEncrypted;
            _passwordHolder = passwordHolder;
            _iterations = iterations;

            EditorTitleLabel.Text = GetEditorTitleText();
            SetToolbarStatus(_isEncrypted ? Lang.EncryptedFile : Lang.RegularFile);

            if (!await EnsureWorkingFolderAvailableInEditorAsync())
            {
                await CloseEditorAsync(false);
                return;
            }

            byte[]? pwdBytes = null;
            try
            {
                FoxNotePackage pkg;
                if (_isEncrypted)
                {
                    pwdBytes = _passwordHolder?.GetPasswordBytes();
                    if (pwdBytes == null || pwdBytes.Length == 0)
                        throw new InvalidOperationException(Lang.PasswordRequiredMessage);

                    pkg = await _fileOrchestrator.ReadNoteAsync(_noteName, pwdBytes);

                    // Hydrate iterations from the file's own active context in case the
                    // caller did not already set it.
                    var fileIterations = _fileOrchestrator.GetActiveContext()?.Iterations;
                    // Only a positive count from the file replaces the one passed in.
                    if (fileIterations.HasValue && fileIterations.Value > 0)
                        _iterations = fileIterations.Value;

                    Console.WriteLine($"[EDITOR CRYPTO] decrypted note={_noteName} iterations={_iterations} password-holder={_passwordHolder is not null}");
                }
                else
                {
                    pkg = await _fileOrchestrator.ReadNoteAsync(_noteName);
                }

                _currentPackage = pkg;

                // Setting Text raises TextChanged. Suppression keeps the load from counting as an
                // edit or scheduling a refresh, and the finally restores tracking even if the
                // setter throws.
                _suppressEditTracking = true;
            try
            {
                WikiEditor.Text = pkg.Content ?? string.Empty;
                _lastEditPosition = 0;
            }
            finally
            {
                _suppressEditTracking = false;
            }
                UpdatePreview(false);
                SetToolbarStatus(_isEncrypted ? Lang.EditorEncryptedNoteLoaded : Lang.EditorNoteLoaded);
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync(Lang.MsgError, string.Format(Lang.EditorLoadFailed, ex.Message), Lang.OkBtn);
                await CloseEditorAsync(false);
            }
            finally
            {
                // Zeroes the password copy after reading, on success and failure alike.
                if (pwdBytes != null)
                    Array.Clear(pwdBytes, 0, pwdBytes.Length);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Same teardown as the quiesce step. Because _editorClosing is set here, a later
            // quiesce returns immediately.
            _previewDebounceGeneration++;
            _pendingPreviewAutoScroll = false;
            _editorClosing = true;
            _pendingLinuxPreviewHtml = null;
            _linuxPreviewLoadGeneration++;

            PreviewWebView.SizeChanged -= OnLinuxPreviewSizeChanged;
            PreviewWebView.HandlerChanged -= OnLinuxPreviewHandlerChanged;

            // Do not call native WebView Cleanup/Dispose from managed MAUI/GTK's disappearing notification.
            // WebKitGTK may still be servicing LoadHtml/JSCore scheduler work at that instant.

            // Clear controls and package buffers immediately so private content is not shown
            // or retained after exiting the editor, even if timers/tasks are still in flight.
            _allImagePickerItems.Clear();
            _filteredImagePickerItems.Clear();
            _imagePickerPageIndex = 0;

            if (_currentPackage?.Images is not null)
            {
                // Image buffers are zeroed in place before the dictionary is cleared, so the
                // arrays hold no image data afterwards.
                foreach (var value in _currentPackage.Images.Values)
                    if (value is not null) Array.Clear(value, 0, value.Length);
                _currentPackage.Images.Clear();
                _currentPackage = null;
            }

            if (!string.IsNullOrEmpty(_lastTempFilePath) && File.Exists(_lastTempFilePath))
            {
                // Delete failures are ignored during teardown.
                try { File.Delete(_lastTempFilePath); } catch { }
            }
        }
        private void OnEditorPageSizeChanged(object? sender, EventArgs e)
        {
            ForceEditorLayoutRefresh();
        }

        private void ForceEditorLayoutRefresh()
        {
            ((IView?)EditorRoot)?.InvalidateMeasure();
            ((IView?)EditorBody)?.InvalidateMeasure();
            ((IView?)WikiEditor)?.InvalidateMeasure();
            WikiEditor?.RefreshLayoutAfterHostResize();
            ((IView?)PreviewWebView)?.InvalidateMeasure();
        }

        private void OnWikiEditorTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_suppressEditTracking)
                return;

            var previousText = e.OldTextValue ?? string.Empty;
            var newText = e.NewTextValue ?? string.Empty;

            // MAUI/GTK can report CursorPosition=0 during the text-changed notification
            // even when the user edited in the middle. Prefer the native GtkTextView/GtkTextBuffer
            // caret; if unavailable, infer the edit position from the before/after text.
            var bestCaret = WikiEditor.GetBestCaretPosition();
            // A caret of 0 or less with non-empty text is treated as unreliable and replaced by
            // the position inferred from the diff.
            if (bestCaret <= 0 && newText.Length > 0)
                bestCaret = InferEditCaretPosition(previousText, newText);

            _lastEditPosition = Math.Clamp(bestCaret, 0, newText.Length);
            Console.WriteLine($"[PREVIEW EVENT] text changed edit={_lastEditPosition} maui={WikiEditor.CursorPosition} len={newText.Length}");
            SchedulePreviewRefresh(scrollToSection: true);
            SetToolbarStatus(Lang.EditorEditing);
        }

        /// <summary>
        /// Returns the offset just after the changed span. Example: "abcd" to "abXcd" gives prefix
        /// 2, suffix 2 and one inserted character, so the result is 3. The deletion "abcd" to "acd"
        /// gives prefix 1, suffix 2 and nothing inserted, so the result is 1.
        /// </summary>
        private static int InferEditCaretPosition(string oldText, string newText)
        {
            var prefix = 0;
            var maxPrefix = Math.Min(oldText.Length, newText.Length);
            while (prefix < maxPrefix && oldText[prefix] == newText[prefix])
                prefix++;

            var oldSuffix = oldText.Length - 1;
            var newSuffix = newText.Length - 1;
            var suffix = 0;
            // The suffix may not reach into the common prefix, so repeated characters are not
            // counted twice. For example, "aa" to "aaa" gives prefix 2, suffix 0 and a result of
            // 3.
            while (oldSuffix - suffix >= prefix &&
                   newSuffix - suffix >= prefix &&
                   oldText[oldSuffix - suffix] == newText[newSuffix - suffix])
            {
                suffix++;
            }

            var insertedLength = newText.Length - prefix - suffix;
            if (insertedLength < 0)
                insertedLength = 0;

            return Math.Clamp(prefix + insertedLength, 0, newText.Length);
        }

        private void SchedulePreviewRefresh(bool scrollToSection, int delayMs = 300)
        {
            if (_editorClosing)
                return;

            // Each call supersedes the previous one, so only the last call within the delay
            // reaches UpdatePreview. Returning false makes the timer run once.
            var generation = ++_previewDebounceGeneration;

            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(Math.Max(0, delayMs)), () =>
            {
                if (_editorClosing || generation != _previewDebounceGeneration)
                    return false;
                UpdatePreview(scrollToSection);
                return false;
            });
        }

        private void UpdatePreview(bool scrollToSection)
        {
            if (_editorClosing)
                return;

            try
            {
                var rawContent = WikiEditor.Text ?? string.Empty;
                var contentForPreview = rawContent;

                if (scrollToSection)
                {
                    // Native LoadHtml will anchor #cursor-anchor directly; a second
                    // post-load scroll command is deliberately avoided on Linux because
                    // this WebKitGTK build can crash during the immediate JS bridge call.
                    // Use the native GtkTextView buffer offset. MAUI CursorPosition can
                    // remain 0 during talk-to-text insertion while the visible caret moves.
                    var mauiCaret = WikiEditor.CursorPosition;
                    var nativeCaret = WikiEditor.GetBestCaretPosition();
                    // The native caret comes first, then the last edit position, then MAUI's caret
                    // if the result is still 0. Clamping keeps Insert within the text.
                    var cursor = Math.Clamp(nativeCaret > 0 ? nativeCaret : _lastEditPosition, 0, rawContent.Length);
                    if (cursor == 0 && mauiCaret > 0 && mauiCaret <= rawContent.Length)
                        cursor = mauiCaret;
                    // Example: a caret at 250 in 1,000 characters gives 0.25. Empty text gives 0
                    // rather than dividing by zero.
                    _previewScrollRatio = rawContent.Length == 0
                        ? 0
                        : Math.Clamp((double)cursor / rawContent.Length, 0, 1);
                    _pendingPreviewRatio = _previewScrollRatio;
                    _pendingPreviewAutoScroll = true;
                    Console.WriteLine($"[PREVIEW SYNC] render cursor={cursor} maui={mauiCaret} len={rawContent.Length} ratio={_previewScrollRatio:F3}");

                    // Insert marker at sanitized caret position (between characters)
                    contentForPreview = rawContent.Insert(cursor, "@@CURSOR@@");
                }
                else
                {
                    _previewScrollRatio = 0;
                    _pendingPreviewAutoScroll = false;
                }

                var workingFolder = _fileOrchestrator.GetCurrentFolderPath();
                if (string.IsNullOrWhiteSpace(workingFolder) || !Directory.Exists(workingFolder))
                    workingFolder = string.Empty;

                // Pre-decrypt image .fox files once and cache as data URIs so the preview
                // avoids repeated .fox decryption on each WebView reload.
                var imageDataUriCache = BuildImageDataUriCache(contentForPreview);
                var html = _previewService.GeneratePreviewHtml(contentForPreview, _noteName, workingFolder, imageDataUriCache);
                html = InjectEditorThemeCss(html);

                // The marker was placed in the raw text. It becomes the anchor span only if the
                // generated HTML carries it through unchanged.
                if (scrollToSection)
                    html = html.Replace("@@CURSOR@@", "<span id='cursor-anchor' style='display:inline-block;width:1px;height:1px;scroll-margin-top:42vh;'></span>");

                html = InjectLinuxPreviewController(html, _previewScrollRatio, scrollToSection);

                // Remove temporary preview copies immediately instead of relying only on
                // app-exit cleanup. Inline MAUI HTML keeps the current document loaded.
                if (!string.IsNullOrEmpty(_lastTempFilePath) && File.Exists(_lastTempFilePath))
                {
                    try { File.Delete(_lastTempFilePath); } catch { }
                }
                // Cleared whether or not the delete succeeded.
                _lastTempFilePath = null;

                // Linux WebKitGTK is more stable with inline HTML than temporary file URIs.
                // A URI flood of note:// image links also caused blank previews during talk-to-text.
                LoadLinuxPreviewHtml(html);
            }
            catch (Exception ex)
            {
                // Preview failures are only logged, and the editor keeps running.
                Console.WriteLine($"[PREVIEW ERROR] {ex.GetType().Name}: {ex.Message}");
            }
        }

        private async Task ForceLinuxPreviewScrollAsync()
        {
            await Task.CompletedTask;
        }
    }
}
