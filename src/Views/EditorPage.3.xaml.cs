using System.Collections.Generic;
using System.Runtime.InteropServices;
using FoxNotes.Helpers;
using Microsoft.Maui.Controls;

namespace FoxNotes.Views;

public partial class EditorPage : ContentPage
{
    [StructLayout(LayoutKind.Auto)]
    private struct ImagePickerState
    {
        public Dictionary<string, ImagePickerItem> itemsByName;
    }

    private void OnUndoClicked(object? sender, EventArgs e) => WikiEditor.Undo();
    private void OnRedoClicked(object? sender, EventArgs e) => WikiEditor.Redo();
    private async void OnBoldClicked(object? sender, EventArgs e) => await WikiEditor.ApplyBoldAsync();
    private async void OnItalicClicked(object? sender, EventArgs e) => await WikiEditor.ApplyItalicAsync();
    private async void OnUnderlineClicked(object? sender, EventArgs e) => await WikiEditor.ApplyUnderlineAsync();
    private async void OnCodeInlineClicked(object? sender, EventArgs e) => await WikiEditor.ApplyCodeInlineAsync();
    private async void OnCodeBlockClicked(object? sender, EventArgs e) => await WikiEditor.ApplyCodeBlockAsync();
    private void OnH1Clicked(object? sender, EventArgs e) => WikiEditor.InsertHeading(1);
    private void OnH2Clicked(object? sender, EventArgs e) => WikiEditor.InsertHeading(2);
    private void OnH3Clicked(object? sender, EventArgs e) => WikiEditor.InsertHeading(3);
    private async void OnLinkClicked(object? sender, EventArgs e) => await WikiEditor.InsertLinkAsync();
    private async void OnInsertTableClicked(object? sender, EventArgs e) => await WikiEditor.InsertTableTemplateAsync();
    private void OnCloseImagePickerClicked(object? sender, EventArgs e) => ClearImagePickerState();
    private void OnCloseNotePickerClicked(object? sender, EventArgs e) => NotePickerOverlay.IsVisible = false;

    private void OnImagePickerPrevClicked(object? sender, EventArgs e)
    {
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
        if (_isClearingImagePicker)
            return;

        var query = (e.NewTextValue ?? string.Empty).Trim();
        _filteredImagePickerItems = _allImagePickerItems
            .Where(item => query.Length == 0 ||
                           item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                           item.WikiName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _imagePickerPageIndex = 0;
        RefreshImagePickerPage();
    }

    // The note picker, the image pickers and their cards are the editor's own issue.
    private void OnInsertNoteLinkClicked(object? sender, EventArgs e) { }
    private void OnInsertExistingImageClicked(object? sender, EventArgs e) { }
    private void OnInsertImageClicked(object? sender, EventArgs e) { }
    private void BuildImagePickerCards() { }

    private void UpdateFormattingState(FormattingState state)
    {
        SetToolActive(BtnBold, state.IsBold);
        SetToolActive(BtnItalic, state.IsItalic);
        SetToolActive(BtnUnderline, state.IsUnderline);
        SetToolActive(BtnCodeInline, state.IsCodeInline);
        SetToolActive(BtnCodeBlock, state.IsCodeBlock);
        SetToolActive(BtnH1, state.HeadingLevel == 1);
        SetToolActive(BtnH2, state.HeadingLevel == 2);
        SetToolActive(BtnH3, state.HeadingLevel == 3);
    }

    private static void SetToolActive(Button button, bool active) => button.BorderWidth = active ? 3 : 1;

    // Las imágenes del paquete (descifradas si la nota lo está) como data URI, por nombre en la nota.
    private IReadOnlyDictionary<string, string> BuildImageDataUriCache(string content)
    {
        var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, bytes) in _currentPackage?.Images ?? new Dictionary<string, byte[]>())
        {
            if (content.Contains(name, StringComparison.OrdinalIgnoreCase))
                cache[name] = $"data:{GetMimeType(name)};base64,{Convert.ToBase64String(bytes)}";
        }
        return cache;
    }
}
