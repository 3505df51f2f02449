/*
 * Builds the editor page's image picker pages, localized labels and title, and turns stored color
 * and font preferences into theme colors for the page, the app's shared resource dictionary and
 * the HTML preview. The image picker keeps a full list and a filtered list, shows one page of the
 * filtered list at a time, and keeps the page index, page label and Prev/Next buttons in step.
 * Preview HTML gets a theme style block and, separately, a self-drawn scrollbar with a script that
 * restores the scroll position. Color values go through NormalizeColorHex and fall back to
 * defaults, so a bad preference never reaches a Color or the CSS.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FoxNotes.Resources.Languages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FoxNotes.Views;

public partial class EditorPage : ContentPage
{
    /// <summary>
    /// Returns a new item that copies the source's names and path and adds a thumbnail; the source
    /// item is left untouched. The thumbnail is only loaded when the path is non-blank and the file
    /// exists, and any exception from ImageSource.FromFile leaves it null, so a missing or
    /// unreadable file still yields a usable item without a preview.
    /// </summary>
    private ImagePickerItem CreateImagePickerPageItem(ImagePickerItem source)
    {
        ImageSource? thumbnail = null;

        if (!string.IsNullOrWhiteSpace(source.PhysicalPath) && File.Exists(source.PhysicalPath))
        {
            try
            {
                thumbnail = ImageSource.FromFile(source.PhysicalPath);
            }
            catch
            {
                thumbnail = null;
            }
        }

        return new ImagePickerItem
        {
            WikiName = source.WikiName,
            DisplayName = source.DisplayName,
            PhysicalPath = source.PhysicalPath,
            Thumbnail = thumbnail
        };
    }

    /// <summary>
    /// An empty filtered list still counts as one page, so RefreshImagePickerPage clamps the index
    /// to 0 rather than -1 and shows "1 / 1". Otherwise this is a ceiling division: with a page
    /// size of 12, 25 items give ceil(25 / 12.0) = 3 pages.
    /// </summary>
    private int GetImagePickerPageCount()
    {
        if (_filteredImagePickerItems.Count == 0)
            return 1;

        return (int)Math.Ceiling(_filteredImagePickerItems.Count / (double)ImagePickerPageSize);
    }

    /// <summary>
    /// Thumbnails are created only here, for the items on the current page, through
    /// CreateImagePickerPageItem, so each refresh builds new items for at most one page.
    /// </summary>
    private void RefreshImagePickerPage()
    {
        if (ImagePickerFlex == null)
            return;

        int pageCount = GetImagePickerPageCount();

        // The index is clamped into 0..pageCount-1, so a filter that shrinks the list, or a
        // Prev/Next step past either end, lands on the nearest valid page. For example, index 4
        // with 3 pages becomes 2.
        if (_imagePickerPageIndex < 0)
            _imagePickerPageIndex = 0;

        if (_imagePickerPageIndex > pageCount - 1)
            _imagePickerPageIndex = pageCount - 1;

        // Skip and Take select one page. With a page size of 12, page index 2 skips 24 items and
        // takes the rest, which is one item when there are 25.
        var pageItems = _filteredImagePickerItems
            .Skip(_imagePickerPageIndex * ImagePickerPageSize)
            .Take(ImagePickerPageSize)
            .Select(CreateImagePickerPageItem)
            .ToList();

        // Recrear la página en vez de mutar la colección usada directamente por el FlexLayout.
        ImagePickerFlex.BindingContext = pageItems;

        if (ImagePickerPageLabel != null)
            ImagePickerPageLabel.Text = $"{_imagePickerPageIndex + 1} / {pageCount}";

        // Prev is enabled only after the first page and Next only before the last, so a single
        // page leaves both disabled.
        if (BtnImagePickerPrev != null)
            BtnImagePickerPrev.IsEnabled = _imagePickerPageIndex > 0;

        if (BtnImagePickerNext != null)
            BtnImagePickerNext.IsEnabled = _imagePickerPageIndex < pageCount - 1;
    }

    /// <summary>
    /// Empties both item lists and resets the overlay, search text, page label and buttons to their
    /// initial state.
    /// </summary>
    private void ClearImagePickerState()
    {
        // The flag stays raised while the controls and lists are reset, and the finally block
        // lowers it even if one of these steps throws.
        _isClearingImagePicker = true;

        try
        {
            if (ImagePickerFlex != null)
                ImagePickerFlex.BindingContext = null;

            if (ImagePickerOverlay != null)
                ImagePickerOverlay.IsVisible = false;

            _allImagePickerItems.Clear();
            _filteredImagePickerItems.Clear();
            _imagePickerPageIndex = 0;

            if (ImagePickerSearchEntry != null)
                ImagePickerSearchEntry.Text = string.Empty;

            if (ImagePickerPageLabel != null)
                ImagePickerPageLabel.Text = "1 / 1";

            if (BtnImagePickerPrev != null)
                BtnImagePickerPrev.IsEnabled = false;

            if (BtnImagePickerNext != null)
                BtnImagePickerNext.IsEnabled = false;
        }
        finally
        {
            _isClearingImagePicker = false;
        }
    }

    /// <summary>
    /// Every control is null-checked, so this can run before the page's controls exist and then
    /// sets only those that do.
    /// </summary>
    private void ApplyLocalizations()
    {
        var lang = Lang;

        if (BtnSaveEditor != null)
            BtnSaveEditor.Text = lang.SaveBtn;

        if (BtnCancelEditor != null)
            BtnCancelEditor.Text = lang.CancelBtn;

        if (BtnUndo != null)
            BtnUndo.Text = lang.EditorUndo;

        if (BtnRedo != null)
            BtnRedo.Text = lang.EditorRedo;

        if (BtnBold != null)
            BtnBold.Text = lang.FormatBold;

        if (BtnItalic != null)
            BtnItalic.Text = lang.FormatItalic;

        if (BtnUnderline != null)
            BtnUnderline.Text = lang.FormatUnderline;

        if (BtnCodeInline != null)
            BtnCodeInline.Text = lang.FormatCodeInline;

        if (BtnCodeBlock != null)
            BtnCodeBlock.Text = lang.EditorCodeBlockButton;

        if (BtnH1 != null)
            BtnH1.Text = lang.FormatH1;

        if (BtnH2 != null)
            BtnH2.Text = lang.FormatH2;

        if (BtnH3 != null)
            BtnH3.Text = lang.FormatH3;

        if (BtnNoteLink != null)
            BtnNoteLink.Text = lang.FormatNoteLink;

        if (BtnManualLink != null)
            BtnManualLink.Text = lang.FormatLink;

        if (BtnExistingImage != null)
            BtnExistingImage.Text = lang.FormatImg;

        if (BtnImportImage != null)
            BtnImportImage.Text = lang.FormatUploadImg;

        if (BtnTable != null)
            BtnTable.Text = lang.FormatTable;

        if (WikiEditor != null)
            WikiEditor.Placeholder = lang.EditorPlaceholder;

        if (EditorTitleLabel != null)
            EditorTitleLabel.Text = GetEditorTitleText();

        // The status label is set to the ready text only when it is blank, so a status already
        // shown is not replaced when labels are reapplied.
        if (ToolbarStatusLabel != null && string.IsNullOrWhiteSpace(ToolbarStatusLabel.Text))
            ToolbarStatusLabel.Text = lang.EditorReady;

        if (ImagePickerTitleLabel != null)
            ImagePickerTitleLabel.Text = lang.EditorExistingImageSheetTitle;

        // The placeholder joins two localized strings with a space, giving the search word
        // followed by the image word.
        if (ImagePickerSearchEntry != null)
            ImagePickerSearchEntry.Placeholder = lang.SearchBtn + " " + lang.FormatImg;

        // The page arrows are fixed symbols and are not taken from the language resources.
        if (BtnImagePickerPrev != null)
            BtnImagePickerPrev.Text = "<<";   

        if (BtnImagePickerNext != null)
            BtnImagePickerNext.Text = ">>";   

        if (BtnCloseImagePicker != null)
            BtnCloseImagePicker.Text = lang.CancelBtn;

        if (NotePickerTitleLabel != null)
            NotePickerTitleLabel.Text = lang.EditorNoteLinkSheetTitle;

        if (BtnCloseNotePicker != null)
            BtnCloseNotePicker.Text = lang.CancelBtn;
    }

    /// <summary>
    /// Uses the new-note prompt when _noteName is blank and appends a lock when the note is
    /// encrypted. For example, "Recipes" gives "🦊 Recipes" and, if encrypted, "🦊 Recipes 🔒".
    /// </summary>
    private string GetEditorTitleText()
    {
        string baseTitle = string.IsNullOrWhiteSpace(_noteName)
            ? Lang.PromptNewNoteTitle
            : _noteName;

        if (_isEncrypted)
            return "🦊 " + baseTitle + " 🔒";

        return "🦊 " + baseTitle;
    }

    /// <summary>
    /// Does nothing when the status label is absent.
    /// </summary>
    private void SetToolbarStatus(string text)
    {
        if (ToolbarStatusLabel == null)
            return;

        ToolbarStatusLabel.Text = text;
    }

    /// <summary>
    /// Shows a password-required message with a single OK button and then returns null, so the
    /// caller never receives a password string from this method.
    /// </summary>
    private async Task<string> ShowPasswordDialog()
    {
        await ShowEditorMessageAsync(
            Lang.PasswordDialogTitle,
            Lang.PasswordRequiredMessage,      
            Lang.OkBtn);

        return null;
    }

    private void PreviewWebView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        if (e.Url.StartsWith("wiki:///", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Hides the WebView's native scrollbars, draws a custom track and thumb, and adds a script
    /// that keeps the thumb in sync, supports dragging, and can jump back to the editing position.
    /// </summary>
    private static string InjectLinuxPreviewController(string html, double ratio, bool autoScroll)
    {
        // The ratio is clamped so the script's scroll target stays between the top (0) and the
        // bottom (1) of the page.
        ratio = Math.Clamp(ratio, 0.0, 1.0);
        // Invariant formatting writes 0.5 as "0.5". A culture that uses a decimal comma would
        // write "0,5", which is not a valid number literal in the generated script.
        string ratioLiteral = ratio.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string autoLiteral = autoScroll ? "true" : "false";

        // Sets native scrollbar widths to zero and scrollbar-width to none so only the custom bar
        // shows. The 20px right padding keeps text out from under the fixed 13px track, and the
        // very high z-index keeps the track above page content.
        const string scrollStyle = @"
<style id='fox-linux-scroll-style'>
html, body {
    overflow-y: auto !important;
    overflow-x: hidden !important;
    scrollbar-width: none !important;
}
body {
    padding-right: 20px !important;
}
::-webkit-scrollbar {
    width: 0 !important;
    height: 0 !important;
}
#fox-scroll-track {
    position: fixed;
    z-index: 2147483646;
    top: 4px;
    right: 3px;
    bottom: 4px;
    width: 13px;
    border-radius: 7px;
    background: #80808033;
    box-shadow: inset 0 0 0 1px #80808044;
    user-select: none;
}
#fox-scroll-thumb {
    position: absolute;
    left: 2px;
    top: 0;
    width: 9px;
    min-height: 38px;
    border-radius: 6px;
    background: #9A9A9ACC;
    box-shadow: 0 0 0 1px #00000033;
    cursor: default;
}
#fox-scroll-thumb:hover,
#fox-scroll-thumb.fox-dragging {
    background: #B8B8B8EE;
}
</style>";

        // The thumb sits inside the track, and the script positions it with translateY. Both are
        // hidden from assistive technology because they only mirror the page scroll.
        const string customBars = @"
<div id='fox-scroll-track' aria-hidden='true'>
  <div id='fox-scroll-thumb'></div>
</div>";

        // The script finds the scroll position by taking the maximum of several sources, and
        // setTop clamps a value to 0..max and writes it to all of them. Thumb height is the
        // visible share of the track, with a minimum of 38px. For example, a 600px track and view
        // over 2400px of content give a 150px thumb. At scrollTop 900 of a maximum 1800, the thumb
        // top is 450 * 900 / 1800 = 225. autoJump centers #cursor-anchor if it exists; otherwise
        // it scrolls to targetRatio of the maximum. Drag handlers are installed only once per
        // track.
        string script = $@"
<script id='fox-linux-scroll-script'>
(function() {{
    const targetRatio = {ratioLiteral};
    const shouldAutoScroll = {autoLiteral};

    function root() {{
        return document.scrollingElement || document.documentElement || document.body;
    }}

    function getTop() {{
        const r = root();
        return Math.max(window.scrollY || 0, r ? r.scrollTop || 0 : 0,
                        document.body ? document.body.scrollTop || 0 : 0,
                        document.documentElement ? document.documentElement.scrollTop || 0 : 0);
    }}

    function setTop(value) {{
        const r = root();
        const max = r ? Math.max(0, r.scrollHeight - r.clientHeight) : 0;
        const y = Math.max(0, Math.min(max, value));
        window.scrollTo(0, y);
        if (r) r.scrollTop = y;
        if (document.documentElement) document.documentElement.scrollTop = y;
        if (document.body) document.body.scrollTop = y;
    }}

    function updateThumb() {{
        const r = root();
        const track = document.getElementById('fox-scroll-track');
        const thumb = document.getElementById('fox-scroll-thumb');
        if (!r || !track || !thumb) return;

        const trackH = Math.max(1, track.clientHeight);
        const scrollH = Math.max(r.scrollHeight, r.clientHeight);
        const viewH = Math.max(1, r.clientHeight);
        const maxScroll = Math.max(0, scrollH - viewH);

        const thumbH = Math.max(38, Math.min(trackH, trackH * viewH / scrollH));
        const maxThumbTop = Math.max(0, trackH - thumbH);
        const thumbTop = maxScroll <= 0 ? 0 : maxThumbTop * getTop() / maxScroll;

        thumb.style.height = thumbH + 'px';
        thumb.style.transform = 'translateY(' + thumbTop + 'px)';
        thumb.style.opacity = maxScroll > 0 ? '1' : '0.45';
    }}

    function autoJump() {{
        const r = root();
        if (!r) return;

        const maxScroll = Math.max(0, r.scrollHeight - r.clientHeight);
        const anchor = document.getElementById('cursor-anchor');

        if (anchor) {{
            try {{
                anchor.scrollIntoView({{ behavior: 'auto', block: 'center', inline: 'nearest' }});
            }} catch (_) {{
                const rect = anchor.getBoundingClientRect();
                const wanted = getTop() + rect.top - (r.clientHeight * 0.42);
                setTop(wanted);
            }}
        }} else {{
            setTop(maxScroll * targetRatio);
        }}

        updateThumb();
    }}

    function installDrag() {{
        const track = document.getElementById('fox-scroll-track');
        const thumb = document.getElementById('fox-scroll-thumb');
        if (!track || !thumb || track.dataset.foxInstalled === '1') return;
        track.dataset.foxInstalled = '1';

        let dragging = false;
        let dragOffset = 0;

        function moveToClientY(clientY, preserveOffset) {{
            const r = root();
            if (!r) return;

            const tr = track.getBoundingClientRect();
            const th = thumb.getBoundingClientRect().height;
            const maxThumbTop = Math.max(1, tr.height - th);
            let thumbTop = clientY - tr.top - (preserveOffset ? dragOffset : th / 2);
            thumbTop = Math.max(0, Math.min(maxThumbTop, thumbTop));

            const maxScroll = Math.max(0, r.scrollHeight - r.clientHeight);
            setTop(maxScroll * (thumbTop / maxThumbTop));
            updateThumb();
        }}

        thumb.addEventListener('mousedown', function(ev) {{
            dragging = true;
            dragOffset = ev.clientY - thumb.getBoundingClientRect().top;
            thumb.classList.add('fox-dragging');
            ev.preventDefault();
            ev.stopPropagation();
        }});

        track.addEventListener('mousedown', function(ev) {{
            if (ev.target === thumb) return;
            moveToClientY(ev.clientY, false);
            ev.preventDefault();
        }});

        window.addEventListener('mousemove', function(ev) {{
            if (!dragging) return;
            moveToClientY(ev.clientY, true);
            ev.preventDefault();
        }});

        window.addEventListener('mouseup', function() {{
            if (!dragging) return;
            dragging = false;
            thumb.classList.remove('fox-dragging');
        }});
    }}

    function scheduleAutoJump() {{
        if (!shouldAutoScroll) return;

        // El documento puede seguir creciendo después de DOMContentLoaded por
        // imágenes/GIF y fuentes. Cada documento nuevo reemplaza al anterior, así
        // que estos timers mueren naturalmente cuando WebKit carga la próxima preview.
        [0, 30, 80, 160, 320, 650, 1100].forEach(function(ms) {{
            setTimeout(autoJump, ms);
        }});
    }}

    function installLateLayoutTracking() {{
        window.addEventListener('load', function() {{
            updateThumb();
            if (shouldAutoScroll) autoJump();
        }}, {{ once: true }});

        Array.prototype.forEach.call(document.images || [], function(img) {{
            if (img.complete) return;
            img.addEventListener('load', function() {{
                updateThumb();
                if (shouldAutoScroll) autoJump();
            }}, {{ once: true }});
        }});

        if (typeof ResizeObserver !== 'undefined' && document.body) {{
            let resizePasses = 0;
            const observer = new ResizeObserver(function() {{
                updateThumb();
                if (shouldAutoScroll && resizePasses < 8) {{
                    resizePasses++;
                    autoJump();
                }}
            }});
            observer.observe(document.body);
            setTimeout(function() {{ observer.disconnect(); }}, 1600);
        }}
    }}

    function setup() {{
        installDrag();
        updateThumb();

        window.addEventListener('scroll', updateThumb, {{ passive: true }});
        window.addEventListener('resize', updateThumb);

        installLateLayoutTracking();
        scheduleAutoJump();
    }}

    if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', setup, {{ once: true }});
    else
        setup();
}})();
</script>";

        // The style is inserted before the first </head>, matched in any case. If the HTML has no
        // head, the style is prepended to the whole string.
        int headCloseIdx = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headCloseIdx >= 0)
        {
            html = html.Insert(headCloseIdx, scrollStyle);
        }
        else
        {
            html = scrollStyle + html;
        }

        // The track and script go before the last </body>, or at the very end if there is none.
        // The script waits for DOMContentLoaded when the document is still loading.
        int bodyCloseIdx = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (bodyCloseIdx >= 0)
        {
            html = html.Insert(bodyCloseIdx, customBars + script);
        }
        else
        {
            html = html + customBars + script;
        }

        return html;
    }

    /// <summary>
    /// Maps by lower-cased extension. Unknown extensions and names without an extension fall back
    /// to image/png.
    /// </summary>
    private static string GetMimeType(string fileName)
    {
        string ext = Path.GetExtension(fileName)?.ToLowerInvariant() ?? string.Empty;

        return ext switch
        {
            ".png"  => "image/png",
            ".jpg"  => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".gif"  => "image/gif",
            ".bmp"  => "image/bmp",
            ".webp" => "image/webp",
            _       => "image/png"
        };
    }

    /// <summary>
    /// Replaces the "::" pair first, so "a::b" becomes "a__b". Any remaining invalid file-name
    /// characters for the current platform then become "_", and surrounding whitespace is trimmed
    /// last.
    /// </summary>
    private static string SanitizeAssetFileName(string fileName)
    {
        string safe = fileName.Replace("::", "__");

        foreach (char invalid in Path.GetInvalidFileNameChars())
            safe = safe.Replace(invalid, '_');

        return safe.Trim();
    }

    /// <summary>
    /// Each preference is read and normalized with its own default, then exposed as a CSS variable.
    /// The !important rules override the document's own colors and font size.
    /// </summary>
    private string InjectEditorThemeCss(string html)
    {
        string previewBg = GetPreferenceColorHex("BgColor", "#1E1E1E");
        string previewText = GetPreferenceColorHex("FontColor", "#D4D4D4");
        string previewAccent = GetPreferenceColorHex("LinkColor", "#2B88D4");
        string tableBorder = GetPreferenceColorHex("TableBorderColor", "#333333");
        string tableHeaderBg = GetPreferenceColorHex("TableHeaderBgColor", "#252525");
        string tableHeaderText = GetPreferenceColorHex("TableHeaderTextColor", "#D4D4D4");
        string codeBg = GetPreferenceColorHex("CodeBlockBgColor", "#1E1E1E");
        string codeText = GetPreferenceColorHex("CodeBlockTextColor", "#D4D4D4");
        string previewFontSize = GetFontSizePreference("16px");

        string css = $@"
<style>
:root {{
  --fox-preview-bg: {previewBg};
  --fox-preview-text: {previewText};
  --fox-preview-accent: {previewAccent};
  --fox-preview-border: {tableBorder};
  --fox-table-header-bg: {tableHeaderBg};
  --fox-table-header-text: {tableHeaderText};
  --fox-code-bg: {codeBg};
  --fox-code-text: {codeText};
  --fox-font-size: {previewFontSize};
}}
html, body {{
  background: var(--fox-preview-bg) !important;
  color: var(--fox-preview-text) !important;
  font-size: var(--fox-font-size) !important;
}}
html {{
  overflow-y: scroll !important;
  overflow-x: hidden !important;
  scrollbar-gutter: stable;
}}
body {{
  padding: 18px;
  min-height: calc(100vh + 2px);
}}
::-webkit-scrollbar {{
  width: 12px;
  height: 12px;
}}
::-webkit-scrollbar-track {{
  background: var(--fox-preview-bg);
}}
::-webkit-scrollbar-thumb {{
  background: var(--fox-preview-border);
  border-radius: 8px;
  border: 2px solid var(--fox-preview-bg);
}}
::-webkit-scrollbar-thumb:hover {{
  background: var(--fox-preview-accent);
}}
a {{
  color: var(--fox-preview-accent) !important;
}}
table, th, td {{
  border-color: var(--fox-preview-border) !important;
}}
th {{
  background: var(--fox-table-header-bg) !important;
  color: var(--fox-table-header-text) !important;
}}
pre, code {{
  background: var(--fox-code-bg) !important;
  color: var(--fox-code-text) !important;
}}
img {{
  max-width: 100%;
  height: auto;
}}
</style>
";

        // The theme block goes before the first </head>, or is prepended when the HTML has no
        // head. This uses the same placement rule as the scrollbar style in
        // InjectLinuxPreviewController.
        int headCloseIdx = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headCloseIdx >= 0)
            return html.Insert(headCloseIdx, css);

        return css + html;
    }

    /// <summary>
    /// The fallback is used both when the key is missing and when the stored text fails
    /// NormalizeColorHex.
    /// </summary>
    private static string GetPreferenceColorHex(string key, string fallback)
    {
        string? value = Preferences.Default.Get<string?>(key, fallback);
        return NormalizeColorHex(value, fallback);
    }

    /// <summary>
    /// Removes every "px", in any case, and parses the rest with the invariant culture. Only a
    /// positive number is accepted, and it is written back with a "px" suffix. For example, "18"
    /// and "18PX" give "18px", "18.5px" gives "18.5px", and "0", "-3" or "abc" give the fallback.
    /// </summary>
    private static string GetFontSizePreference(string fallback)
    {
        string? value = Preferences.Default.Get<string?>("FontSize", fallback);
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        value = value.Trim();

        if (double.TryParse(value.Replace("px", string.Empty, StringComparison.OrdinalIgnoreCase),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed) && parsed > 0)
            return parsed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";

        return fallback;
    }

    /// <summary>
    /// Parses the same "FontSize" preference the same way as GetFontSizePreference, but returns a
    /// bare number for the editor control, with 16 for blank, non-numeric or non-positive values.
    /// </summary>
    private static double GetEditorFontSizeFromSettings()
    {
        string? value = Preferences.Default.Get<string?>("FontSize", "16px");
        if (string.IsNullOrWhiteSpace(value))
            return 16;

        value = value.Trim();

        if (double.TryParse(value.Replace("px", string.Empty, StringComparison.OrdinalIgnoreCase),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed) && parsed > 0)
        {
            return parsed;
        }

        return 16;
    }

    /// <summary>
    /// Applies colors directly to this page's controls. The WebView background uses the same
    /// BgColor preference and default that InjectEditorThemeCss uses for the preview background.
    /// </summary>
    private void ApplyEditorThemeToLiveControls()
    {
        string appBg = GetPreferenceColorHex("AppBgColor", "#121212");
        string editorBg = GetPreferenceColorHex("BgColor", "#1E1E1E");
        string editorText = GetPreferenceColorHex("FontColor", "#D4D4D4");

        BackgroundColor = Color.FromArgb(appBg);

        if (WikiEditor != null)
        {
            WikiEditor.FontSize = GetEditorFontSizeFromSettings();
            WikiEditor.BackgroundColor = Color.FromArgb(editorBg);
            WikiEditor.TextColor = Color.FromArgb(editorText);
        }

        if (PreviewWebView != null)
        {
            PreviewWebView.BackgroundColor = Color.FromArgb(editorBg);
        }
    }

    /// <summary>
    /// Writes into the application-wide resource dictionary, so the values are shared beyond this
    /// page. It does nothing when there is no current application.
    /// </summary>
    private static void ApplyEditorThemeResourcesFromSettings()
    {
        var resources = Application.Current?.Resources;
        if (resources == null)
            return;

        string appBg = GetPreferenceColorHex("AppBgColor", "#121212");
        string appText = GetPreferenceColorHex("AppTextColor", "#FFFFFF");
        string titleBg = GetPreferenceColorHex("TitleBgColor", "#1E1E1E");
        string titleText = GetPreferenceColorHex("TitleTextColor", "#FFFFFF");
        string editorBg = GetPreferenceColorHex("BgColor", "#1E1E1E");
        string editorText = GetPreferenceColorHex("FontColor", "#D4D4D4");
        string accent = GetPreferenceColorHex("LinkColor", "#2B88D4");
        string tableBorder = GetPreferenceColorHex("TableBorderColor", "#333333");
        string codeBg = GetPreferenceColorHex("CodeBlockBgColor", "#1E1E1E");

        // Whether the app background is dark decides how strongly each derived color leans toward
        // its first input. For example, on a dark background the toolbar button background is 55%
        // title background and 45% app background.
        bool appBgIsDark = IsDarkColor(appBg);
        string toolbarButtonBg = BlendColors(titleBg, appBg, appBgIsDark ? 0.55 : 0.75);
        string toolbarButtonBorder = BlendColors(tableBorder, titleText, appBgIsDark ? 0.22 : 0.28);
        string panelBorder = BlendColors(tableBorder, editorText, appBgIsDark ? 0.18 : 0.25);
        string secondaryText = BlendColors(appText, appBg, appBgIsDark ? 0.65 : 0.55);
        string placeholder = BlendColors(editorText, editorBg, appBgIsDark ? 0.55 : 0.45);
        // The danger colors are fixed pairs chosen only by light or dark, not derived from
        // preferences.
        string dangerBg = appBgIsDark ? "#3A2424" : "#FFF1F1";
        string dangerText = appBgIsDark ? "#FFD6D6" : "#8A1F1F";

        SetColorResource(resources, "FoxEditorPageBackground", appBg);
        SetColorResource(resources, "FoxToolbarBackground", titleBg);
        SetColorResource(resources, "FoxToolbarBorder", tableBorder);
        SetColorResource(resources, "FoxToolbarButtonBackground", toolbarButtonBg);
        SetColorResource(resources, "FoxToolbarButtonText", titleText);
        SetColorResource(resources, "FoxToolbarButtonBorder", toolbarButtonBorder);
        SetColorResource(resources, "FoxToolbarSeparator", tableBorder);
        SetColorResource(resources, "FoxEditorPanelBackground", editorBg);
        SetColorResource(resources, "FoxEditorPanelBorder", panelBorder);
        SetColorResource(resources, "FoxEditorText", editorText);
        SetColorResource(resources, "FoxEditorPlaceholder", placeholder);
        SetColorResource(resources, "FoxPreviewBackground", editorBg);
        SetColorResource(resources, "FoxPreviewText", editorText);
        SetColorResource(resources, "FoxPreviewBorder", panelBorder);
        SetColorResource(resources, "FoxPrimaryText", titleText);
        SetColorResource(resources, "FoxSecondaryText", secondaryText);
        SetColorResource(resources, "FoxAccentColor", accent);
        // Text on the accent color is white or near-black depending on the accent's luminance. The
        // default #2B88D4 has a luminance of about 0.23, so it gets white.
        SetColorResource(resources, "FoxAccentTextColor", GetReadableTextColor(accent));
        SetColorResource(resources, "FoxDangerButtonBackground", dangerBg);
        SetColorResource(resources, "FoxDangerButtonText", dangerText);
        SetColorResource(resources, "FoxCodeBackground", codeBg);
    }

    // Set a solid color
    private static void SetColorResource(ResourceDictionary resources, string key, string colorHex)
    {
        // The value is normalized again, with black as the fallback, so a malformed hex string
        // gives a black resource instead of an exception.
        resources[key] = Color.FromArgb(NormalizeColorHex(colorHex, "#000000"));
    }

    /// <summary>
    /// Adds a missing "#" and expands three-digit shorthand, so "abc" becomes "#abc" and then
    /// "#aabbcc". Only 7- or 9-character results are kept, and they must also parse through
    /// Color.FromArgb. Blank input, other lengths, or a parse that throws all return the fallback
    /// unchanged.
    /// </summary>
    private static string NormalizeColorHex(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        string normalized = value.Trim();
        if (!normalized.StartsWith("#", StringComparison.Ordinal))
            normalized = "#" + normalized;

        if (normalized.Length == 4)
        {
            normalized = "#" + normalized[1] + normalized[1] + normalized[2] + normalized[2] + normalized[3] + normalized[3];
        }

        if (normalized.Length != 7 && normalized.Length != 9)
            return fallback;

        try
        {
            _ = Color.FromArgb(normalized);
            return normalized;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// A color counts as dark when its relative luminance is below 0.5, which includes mid-gray.
    /// #808080 has a luminance of about 0.22.
    /// </summary>
    private static bool IsDarkColor(string colorHex)
    {
        Color color = Color.FromArgb(NormalizeColorHex(colorHex, "#000000"));
        double luminance = GetRelativeLuminance(color);
        return luminance < 0.5;
    }

    private static string GetReadableTextColor(string backgroundHex)
    {
        return IsDarkColor(backgroundHex) ? "#FFFFFF" : "#111111";
    }

    /// <summary>
    /// Mixes each RGB channel linearly in 0..255 space; any alpha in the inputs is dropped from the
    /// six-digit result. Invalid inputs fall back to black for the foreground and white for the
    /// background. For example, white over black at 0.25 gives 63.75, which rounds to 64 (hex 40),
    /// so the result is #404040.
    /// </summary>
    private static string BlendColors(string foregroundHex, string backgroundHex, double foregroundAmount)
    {
        foregroundAmount = Math.Clamp(foregroundAmount, 0, 1);

        Color fg = Color.FromArgb(NormalizeColorHex(foregroundHex, "#000000"));
        Color bg = Color.FromArgb(NormalizeColorHex(backgroundHex, "#FFFFFF"));
        double inverse = 1.0 - foregroundAmount;

        int r = ClampByte((fg.Red * 255 * foregroundAmount) + (bg.Red * 255 * inverse));
        int g = ClampByte((fg.Green * 255 * foregroundAmount) + (bg.Green * 255 * inverse));
        int b = ClampByte((fg.Blue * 255 * foregroundAmount) + (bg.Blue * 255 * inverse));

        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Weights the linearized channels by their standard luminance coefficients. The result runs
    /// from 0 for black to 1 for white.
    /// </summary>
    private static double GetRelativeLuminance(Color color)
    {
        return 0.2126 * Linearize(color.Red) + 0.7152 * Linearize(color.Green) + 0.0722 * Linearize(color.Blue);
    }

    /// <summary>
    /// Converts a gamma-encoded sRGB channel in 0..1 to linear light. Values at or below the
    /// threshold use the linear segment; values above use the power curve.
    /// </summary>
    private static double Linearize(float channel)
    {
        if (channel <= 0.03928f)
            return channel / 12.92;

        return Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Clamps to 0..255 before rounding. Math.Round uses round-half-to-even by default, so 126.5
    /// gives 126 and 127.5 gives 128.
    /// </summary>
    private static int ClampByte(double value)
    {
        if (value < 0) return 0;
        if (value > 255) return 255;
        return (int)Math.Round(value);
    }

}
