/*
 * These are the toolbar and picker handlers of the note editor page. Formatting buttons forward
 * straight to WikiEditor. The note and image pickers collect candidates, fill an overlay, and
 * close it once a choice inserts a link or image tag. Image search and the prev/next buttons
 * change the shared filtered list and page index, and each change is followed by
 * RefreshImagePickerPage. Importing from disk saves the image through the file orchestrator and
 * also stores the plain bytes in the current package. BuildImageDataUriCache reads those package
 * bytes to build data URIs.
 */
using System.Collections.Generic;
using FoxNotes.Helpers;
using Microsoft.Maui.Controls;

namespace FoxNotes.Views;

public partial class EditorPage : ContentPage
{
    /// <summary>
    /// Holds the lookup that AddImageEntryFromPath fills for the existing-image picker. It is
    /// passed by ref so every call works on this one instance.
    /// </summary>
    private struct ImagePickerState
    {
        /// <summary>
        /// Keys are wiki image names, compared case-insensitively, so "Foto.PNG" and "foto.png" are
        /// the same key.
        /// </summary>
        public Dictionary<string, ImagePickerItem> itemsByName;
    }

    private void OnUndoClicked(object? sender, EventArgs e)
    {
        WikiEditor.Undo();
        SetToolbarStatus(Lang.EditorUndoStatus);
    }

    private void OnRedoClicked(object? sender, EventArgs e)
    {
        WikiEditor.Redo();
        SetToolbarStatus(Lang.EditorRedoStatus);
    }

    private async void OnBoldClicked(object? sender, EventArgs e) => await WikiEditor.ApplyBoldAsync();
    private async void OnItalicClicked(object? sender, EventArgs e) => await WikiEditor.ApplyItalicAsync();
    private async void OnUnderlineClicked(object? sender, EventArgs e) => await WikiEditor.ApplyUnderlineAsync();
    private async void OnCodeInlineClicked(object? sender, EventArgs e) => await WikiEditor.ApplyCodeInlineAsync();
    private async void OnCodeBlockClicked(object? sender, EventArgs e) => await WikiEditor.ApplyCodeBlockAsync();
    private void OnH1Clicked(object? sender, EventArgs e) => WikiEditor.InsertHeading(1);
    private void OnH2Clicked(object? sender, EventArgs e) => WikiEditor.InsertHeading(2);
    private void OnH3Clicked(object? sender, EventArgs e) => WikiEditor.InsertHeading(3);
    private async void OnLinkClicked(object? sender, EventArgs e) => await WikiEditor.InsertLinkAsync();
    private async void OnInsertTableClicked(object? sender, EventArgs e) =>
        await WikiEditor.InsertTableTemplateAsync(Lang.EditorTableHeaderSample, Lang.EditorTableCellSample);
    private void OnCloseImagePickerClicked(object? sender, EventArgs e) => ClearImagePickerState();
    private void OnCloseNotePickerClicked(object? sender, EventArgs e) => NotePickerOverlay.IsVisible = false;

    private void OnImagePickerPrevClicked(object? sender, EventArgs e)
    {
        // The page index is only changed here; RefreshImagePickerPage is what shows the new page.
        _imagePickerPageIndex--;
        RefreshImagePickerPage();
    }

    private void OnImagePickerNextClicked(object? sender, EventArgs e)
    {
        _imagePickerPageIndex++;
        RefreshImagePickerPage();
    }

    private void OnImagePickerSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Changes that arrive while the picker is being cleared are ignored, so they do not
        // refilter or reset the page.
        if (_isClearingImagePicker)
            return;

        // A null or blank query trims to length 0, and that keeps every item.
        var query = (e.NewTextValue ?? string.Empty).Trim();
        // An item matches if the query appears in either its display name or its wiki name,
        // ignoring case.
        _filteredImagePickerItems = _allImagePickerItems
            .Where(item => query.Length == 0 ||
                           item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                           item.WikiName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A new filter can hold fewer pages, so paging starts over at the first page.
        _imagePickerPageIndex = 0;
        RefreshImagePickerPage();
    }

    // Las otras notas de la carpeta; elegir una inserta su enlace.
    private async void OnInsertNoteLinkClicked(object? sender, EventArgs e)
    {
        if (!await EnsureWorkingFolderAvailableInEditorAsync())
            return;

        // The open note is left out by case-insensitive name. The rest are sorted by name with
        // current-culture, case-insensitive ordering.
        var notes = (await _fileOrchestrator.GetFilesWithStatusAsync())
            .Where(note => !string.Equals(note.Name, _noteName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(note => note.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // With no other notes, only the status text changes and the overlay stays hidden.
        if (notes.Count == 0)
        {
            SetToolbarStatus(Lang.EditorNoNotesAvailable);
            return;
        }

        // The buttons are rebuilt on each open, so the list matches the folder as it is now.
        NotePickerList.Children.Clear();
        foreach (var note in notes)
        {
            Button noteButton = CreateButton((Style)Resources["EditorToolButtonStyle"], async (_, _) =>
            {
                // The overlay is hidden before the link is inserted. Each button's handler uses
                // the note of its own loop pass.
                NotePickerOverlay.IsVisible = false;
                await WikiEditor.InsertWikiLinkAsync(note.Name);
                SetToolbarStatus(string.Format(Lang.EditorNoteLinkInserted, note.Name));
            });
            noteButton.Text = (note.IsEncrypted ? "🔐 " : "📝 ") + note.Name;
            NotePickerList.Children.Add(noteButton);
        }
        NotePickerOverlay.IsVisible = true;
    }

    // Las imágenes del paquete de la nota y las de la carpeta de trabajo.
    private async void OnInsertExistingImageClicked(object? sender, EventArgs e)
    {
        if (!await EnsureWorkingFolderAvailableInEditorAsync())
            return;

        // Package images are added first with a null path, then image files from the working
        // folder with their full path.
        var state = new ImagePickerState { itemsByName = new Dictionary<string, ImagePickerItem>(StringComparer.OrdinalIgnoreCase) };
        foreach (var name in _currentPackage?.Images.Keys ?? Enumerable.Empty<string>())
            AddImageEntryFromPath(name, null, ref state);
        foreach (var file in Directory.EnumerateFiles(_fileOrchestrator.GetCurrentFolderPath()))
        {
            // The extension is lowercased first, so ".JPG" also counts as an image.
            if (Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp")
                AddImageEntryFromPath(NormalizeWikiName(Path.GetFileName(file)), file, ref state);
        }

        // If neither the package nor the folder gives an image, a status is shown and the overlay
        // is not opened.
        if (state.itemsByName.Count == 0)
        {
            SetToolbarStatus(Lang.EditorNoImagesAvailable);
            return;
        }

        // The filtered list starts as a copy of the full list, so searching never changes the full
        // list.
        _allImagePickerItems = state.itemsByName.Values.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        _filteredImagePickerItems = _allImagePickerItems.ToList();
        _imagePickerPageIndex = 0;
        // The card template is built before the first page is shown.
        BuildImagePickerCards();
        RefreshImagePickerPage();
        ImagePickerOverlay.IsVisible = true;
    }

    // Copia una imagen elegida en el disco a la carpeta de trabajo (cifrada si la nota lo está) e inserta su etiqueta.
    private async void OnInsertImageClicked(object? sender, EventArgs e)
    {
        if (!await EnsureWorkingFolderAvailableInEditorAsync())
            return;

        var dialog = Gtk.FileDialog.New();
        dialog.SetTitle(Lang.MsgImportImgTitle);
        dialog.SetModal(true);
        byte[]? passwordBytes = null;
        try
        {
            // If the window's platform view is not a Gtk.Window, the cast gives null and the
            // dialog opens without a parent.
            var file = await dialog.OpenAsync(Window?.Handler?.PlatformView as Gtk.Window);
            // A cancelled dialog or an empty path ends the handler with nothing changed.
            if (file?.GetPath() is not { Length: > 0 } sourcePath)
                return;

            if (_isEncrypted)
            {
                // An encrypted note needs the password bytes to save the image. If they are
                // missing or empty, the import stops before any file is written.
                passwordBytes = _passwordHolder?.GetPasswordBytes();
                if (passwordBytes == null || passwordBytes.Length == 0)
                {
                    SetToolbarStatus(Lang.EditorImagePasswordMissing);
                    return;
                }
            }

            // The stored name is the sanitized source file name, and the inserted tag uses that
            // same name.
            string imageName = SanitizeAssetFileName(Path.GetFileName(sourcePath));
            byte[] imageBytes = await File.ReadAllBytesAsync(sourcePath);
            await _fileOrchestrator.SaveImageAsync(imageName, imageBytes, _isEncrypted, passwordBytes);
            // La vista previa la toma del paquete: en el disco puede estar cifrada.
            if (_currentPackage != null)
                _currentPackage.Images[imageName] = imageBytes;
            await WikiEditor.InsertImageTagAsync(imageName);
            SetToolbarStatus(string.Format(Lang.EditorImageImported, imageName));
        }
        catch (Exception ex)
        {
            // Any failure in reading, saving or inserting ends up here as a message dialog, not as
            // a status line.
            await ShowEditorMessageAsync(Lang.MsgImportImgError, string.Format(Lang.EditorImageInsertFailed, ex.Message), Lang.OkBtn);
        }
        finally
        {
            // The finally block clears the password copy on every path out of the try once it is
            // set, including the early returns.
            if (passwordBytes != null)
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
        }
    }

    // La plantilla de las tarjetas del selector de imágenes: cuatro por fila en el ancho que deja el editor.
    private void BuildImagePickerCards()
    {
        // The usable width is the editor width minus 92, clamped to 240..760, minus 24, split into
        // four and floored. A width of 900 gives 760, then 736/4 = 184. Any width below 332 gives
        // the minimum of 54.
        double cardWidth = Math.Floor((Math.Clamp(EditorBody.Width - 92, 240, 760) - 24) / 4);
        BindableLayout.SetItemTemplate(ImagePickerFlex, new DataTemplate(() =>
        {
            // Thumbnails are 0.6 of the card width, so a 184-wide card gets a height of 110.
            Image thumbnail = new() { HeightRequest = Math.Round(cardWidth * 0.6) };
            thumbnail.SetBinding(Image.SourceProperty, new Binding(nameof(ImagePickerItem.Thumbnail)));
            Button pickButton = CreateButton((Style)Resources["EditorToolButtonStyle"], OnImagePickerCardClicked);
            pickButton.SetBinding(Button.TextProperty, new Binding(nameof(ImagePickerItem.DisplayName)));
            return new VerticalStackLayout { WidthRequest = cardWidth, Spacing = 4, Children = { thumbnail, pickButton } };
        }));
    }

    private async void OnImagePickerCardClicked(object? sender, EventArgs e)
    {
        // The card button's binding context is its ImagePickerItem. Anything else is ignored.
        if ((sender as Button)?.BindingContext is not ImagePickerItem item)
            return;

        // The picker is cleared before the tag is inserted.
        ClearImagePickerState();
        await WikiEditor.InsertImageTagAsync(item.WikiName);
        SetToolbarStatus(string.Format(Lang.EditorImageInserted, item.WikiName));
    }

    private void UpdateFormattingState(FormattingState state)
    {
        SetToolActive(BtnBold, state.IsBold);
        SetToolActive(BtnItalic, state.IsItalic);
        SetToolActive(BtnUnderline, state.IsUnderline);
        SetToolActive(BtnCodeInline, state.IsCodeInline);
        SetToolActive(BtnCodeBlock, state.IsCodeBlock);
        // Only one heading button can be active. A level other than 1 to 3 leaves all three
        // inactive.
        SetToolActive(BtnH1, state.HeadingLevel == 1);
        SetToolActive(BtnH2, state.HeadingLevel == 2);
        SetToolActive(BtnH3, state.HeadingLevel == 3);
    }

    /// <summary>
    /// Active tools are shown only by a thicker border: 3 when active, 1 when not.
    /// </summary>
    private static void SetToolActive(Button button, bool active) => button.BorderWidth = active ? 3 : 1;

    // Las imágenes del paquete (descifradas si la nota lo está) como data URI, por nombre en la nota.
    private IReadOnlyDictionary<string, string> BuildImageDataUriCache(string content)
    {
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no current package the result is empty.
        foreach (var (name, bytes) in _currentPackage?.Images ?? new Dictionary<string, byte[]>())
        {
            // Only images whose name occurs somewhere in the content get a URI. This is a plain
            // substring test, not a search for image tags.
            if (content.Contains(name, StringComparison.OrdinalIgnoreCase))
                cache[name] = $"data:{GetMimeType(name)};base64,{Convert.ToBase64String(bytes)}";
        }
        return cache;
    }
}
