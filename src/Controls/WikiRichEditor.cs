/*
 * A text editor control for wiki markup on the GTK backend, with a caret tracker, a bounded
 * undo/redo history and formatting commands. Formatting commands read the selection through
 * GetEffectiveSelection, which prefers the native GTK text buffer, then MAUI's bindable
 * CursorPosition/SelectionLength, then the last remembered position. They record an undo snapshot
 * and then edit through ReplaceTextRange. Every programmatic edit sets _isInternalChange around
 * the change, so OnEditorTextChanged does not record it as a second undo step. GTK counts
 * characters by code point while .NET strings use UTF-16, so offsets are converted in both
 * directions whenever the native buffer is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace FoxNotes.Controls;

public class WikiRichEditor : Editor
{
    /// <summary>
    /// Upper bound on stored undo snapshots, enforced by TrimUndoStackIfNeeded after every push;
    /// the redo stack has no bound of its own.
    /// </summary>
    private const int MaxUndoSteps = 10;

    /// <summary>
    /// Snapshots of text plus selection taken before each change; the newest is on top.
    /// </summary>
    private readonly Stack<EditorState> _undoStack = new();
    /// <summary>
    /// Filled only by Undo and emptied whenever a new change is recorded, so redo is possible only
    /// right after undo.
    /// </summary>
    private readonly Stack<EditorState> _redoStack = new();

    /// <summary>
    /// Set while this class edits the text itself, so the text and property change handlers ignore
    /// those edits.
    /// </summary>
    private bool _isInternalChange;
    /// <summary>
    /// Last trusted caret and selection, in UTF-16 indexes; used when neither GTK nor MAUI gives a
    /// usable selection, such as after focus moves to a toolbar button.
    /// </summary>
    private int _lastKnownCaretPosition;
    private int _lastKnownSelectionLength;

    public event EventHandler<int>? CursorPositionChanged;
    public event EventHandler? SelectionChanged;

    public WikiRichEditor()
    {
        // Auto-size is off; sizing and scrolling are left to the GTK ScrolledWindow set up in
        // ForceNativeEditorResize.
        AutoSize = EditorAutoSizeOption.Disabled;
        IsTextPredictionEnabled = false;
        VerticalOptions = LayoutOptions.Fill;
        HorizontalOptions = LayoutOptions.Fill;

        TextChanged += OnEditorTextChanged;
        PropertyChanged += OnEditorPropertyChanged;
        // Saves the selection when focus leaves, before a toolbar command asks for it.
        Unfocused += (_, _) => CaptureBindableSelection();
        // A new native handler or a new size both need the scroll policy and expansion applied
        // again on the GTK side.
        HandlerChanged += (_, _) => ForceNativeEditorResize();
        SizeChanged += (_, _) => ForceNativeEditorResize();
    }

    /// <summary>
    /// Returns the start of the effective selection, which is the caret when nothing is selected;
    /// this also refreshes the remembered position.
    /// </summary>
    public int GetBestCaretPosition()
    {
        string text = Text ?? string.Empty;
        GetEffectiveSelection(text, out int start, out _);
        return start;
    }

    public int GetBestSelectionLength()
    {
        string text = Text ?? string.Empty;
        GetEffectiveSelection(text, out _, out int length);
        return length;
    }

    /// <summary>
    /// Public entry point for hosts whose container changed size without this control getting its
    /// own SizeChanged.
    /// </summary>
    public void RefreshLayoutAfterHostResize()
    {
        ForceNativeEditorResize();
    }

    private void OnEditorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Selection changes caused by this class's own edits raise no events and do not overwrite
        // tracking.
        if (_isInternalChange) return;

        if (e.PropertyName == nameof(CursorPosition) ||
            e.PropertyName == nameof(SelectionLength))
        {
            // Tracking is updated before the events fire, so handlers that call
            // GetBestCaretPosition see the new value.
            CaptureBindableSelection();
            if (e.PropertyName == nameof(CursorPosition))
                CursorPositionChanged?.Invoke(this, CursorPosition);
            else
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Copies MAUI's bindable selection into the remembered fields. A start outside the text is
    /// ignored, and the length is trimmed to fit; for example, start 8 and length 5 on 10
    /// characters keeps length 2.
    /// </summary>
    private void CaptureBindableSelection()
    {
        string text = Text ?? string.Empty;
        int start = CursorPosition;
        int length = SelectionLength;

        if (start < 0 || start > text.Length) return;
        if (length < 0) length = 0;
        if (start + length > text.Length) length = text.Length - start;

        // No vacíes la última posición conocida por un 0:0 tardío de MAUI.
        if (!IsFocused && start == 0 && length == 0 && _lastKnownCaretPosition > 0)
            return;

        _lastKnownCaretPosition = start;
        _lastKnownSelectionLength = length;
    }

    /// <summary>
    /// Queues the GTK adjustments as an idle callback, so they run on the GTK main loop once the
    /// native widget tree exists, not inside the MAUI event.
    /// </summary>
    private void ForceNativeEditorResize()
    {
        GLib.Functions.IdleAdd(0, () =>
        {
            try
            {
                // Nothing happens until a handler with a GTK widget is attached.
                if (Handler?.PlatformView is Gtk.Widget view)
                {
                    var scrolledWindow = FindGtkScrolledWindow(view);
                    if (scrolledWindow is not null)
                    {
                        scrolledWindow.SetOverlayScrolling(false);
                        // No horizontal scrollbar, so lines wrap, and a vertical scrollbar is
                        // always shown; the window expands in both directions and asks GTK for a
                        // new layout.
                        scrolledWindow.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Always);
                        scrolledWindow.SetHexpand(true);
                        scrolledWindow.SetVexpand(true);
                        scrolledWindow.QueueResize();
                    }
                }
            }
            catch
            {
                // El editor aún se está montando o cambiando de handler.
            }

            // Returning false removes the idle source, so the callback runs once per request.
            return false;
        });
    }

    /// <summary>
    /// Walks up from the widget itself through its ancestors and returns the first ScrolledWindow;
    /// if there is none, it searches downward instead.
    /// </summary>
    private static Gtk.ScrolledWindow? FindGtkScrolledWindow(Gtk.Widget start)
    {
        // Prefiere el ScrolledWindow padre directo del TextView.
        for (var parent = start; parent is not null; parent = parent.GetParent())
        {
            if (parent is Gtk.ScrolledWindow scrolled)
                return scrolled;
        }

        // Si no lo consigues por parentesco, busca en hijos.
        return FindGtkScrolledWindowInChildren(start);
    }

    /// <summary>
    /// Depth-first, first-child-first search of the subtree; the root itself is not tested. Returns
    /// null when no descendant is a ScrolledWindow.
    /// </summary>
    private static Gtk.ScrolledWindow? FindGtkScrolledWindowInChildren(Gtk.Widget root)
    {
        for (var child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            if (child is Gtk.ScrolledWindow scrolled)
                return scrolled;

            var nested = FindGtkScrolledWindowInChildren(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Records user typing as undo steps: one snapshot of the pre-edit text for each TextChanged,
    /// with the caret estimated from the difference between the old and new text.
    /// </summary>
    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isInternalChange) return;

        var oldText = e.OldTextValue ?? string.Empty;
        var newText = e.NewTextValue ?? string.Empty;

        var estimatedCaret = InferEditCaretPosition(oldText, newText);
        _lastKnownCaretPosition = estimatedCaret;
        _lastKnownSelectionLength = 0;

        // The estimated caret refers to the new text, so it is clamped to the old text's length
        // before it is stored with the old text.
        _undoStack.Push(new EditorState(
            Text: oldText,
            CursorPosition: Math.Clamp(_lastKnownCaretPosition, 0, oldText.Length),
            SelectionLength: 0));

        TrimUndoStackIfNeeded();
        // Any fresh edit makes the redo history invalid.
        _redoStack.Clear();
    }

    /// <summary>
    /// Finds the changed block as the text between the longest common prefix and the longest common
    /// suffix, and puts the caret after the inserted part. Example: "abc" to "abXc" gives prefix 2,
    /// suffix 1, inserted 1, caret 3; "abXc" to "abc" gives prefix 2, suffix 1, inserted 0, caret
    /// 2.
    /// </summary>
    private static int InferEditCaretPosition(string oldText, string newText)
    {
        // La edición va siempre detrás del bloque cambiado.
        int commonPrefix = 0;
        int maxPrefix = Math.Min(oldText.Length, newText.Length);

        while (commonPrefix < maxPrefix && oldText[commonPrefix] == newText[commonPrefix])
            commonPrefix++;

        int oldSuffixStart = oldText.Length - 1;
        int newSuffixStart = newText.Length - 1;
        int commonSuffix = 0;

        // The suffix scan stops at the prefix boundary in both strings, so the two regions never
        // overlap on repeated characters such as "aa" to "aaa".
        while (oldSuffixStart - commonSuffix >= commonPrefix &&
               newSuffixStart - commonSuffix >= commonPrefix &&
               oldText[oldSuffixStart - commonSuffix] == newText[newSuffixStart - commonSuffix])
        {
            commonSuffix++;
        }

        int insertedLength = newText.Length - commonPrefix - commonSuffix;
        if (insertedLength < 0) insertedLength = 0;

        return Math.Clamp(commonPrefix + insertedLength, 0, newText.Length);
    }

    /// <summary>
    /// Sets start and length in UTF-16 indexes, clamped to the text. Each branch that gets a result
    /// from GTK or MAUI also saves it as the remembered position.
    /// </summary>
    private void GetEffectiveSelection(string text, out int start, out int length)
    {
        // Lo que dice el nativo pisa a MAUI, que se desincroniza al editar.
        if (Handler?.PlatformView is Gtk.TextView view)
        {
            var buffer = view.GetBuffer();
            if (buffer is not null)
            {
                int gtkStart;
                int gtkEnd;

                // GetSelectionBounds returns true only for a non-empty selection; otherwise the
                // caret is read from the insert mark and the length is zero.
                if (buffer.GetSelectionBounds(out var selStart, out var selEnd))
                {
                    gtkStart = selStart.GetOffset();
                    gtkEnd = selEnd.GetOffset();
                }
                else
                {
                    var insert = buffer.GetInsert();
                    if (insert is not null)
                    {
                        buffer.GetIterAtMark(out var cursorIter, insert);
                        gtkStart = cursorIter.GetOffset();
                        gtkEnd = gtkStart;
                    }
                    else
                    {
                        gtkStart = 0;
                        gtkEnd = 0;
                    }
                }

                // The GTK offsets are code-point counts and are mapped onto the current MAUI text,
                // which assumes both hold the same content.
                start = GtkCharOffsetToUtf16Index(text, gtkStart);
                int gtkEndUtf16 = GtkCharOffsetToUtf16Index(text, gtkEnd);
                length = Math.Max(0, gtkEndUtf16 - start);

                start = Math.Clamp(start, 0, text.Length);
                length = Math.Clamp(length, 0, text.Length - start);

                _lastKnownCaretPosition = start;
                _lastKnownSelectionLength = length;
                Console.WriteLine($"[EDITOR GTK SEL] chars={gtkStart}:{gtkEnd} utf16={start}:{length}");
                return;
            }
        }

        // Sin enlace nativo al llamarlo desde fuera, mejor el bindeo de MAUI.
        int mauiCaret = CursorPosition;
        int mauiLength = SelectionLength;
        bool validMauiSelection =
            mauiCaret >= 0 && mauiCaret <= text.Length &&
            mauiLength >= 0 && mauiCaret + mauiLength <= text.Length;

        // While focused, a valid MAUI selection is taken as it is.
        if (IsFocused && validMauiSelection)
        {
            start = mauiCaret;
            length = mauiLength;
            _lastKnownCaretPosition = start;
            _lastKnownSelectionLength = length;
            return;
        }

        // While unfocused, a valid 0:0 is believed only if the remembered caret is also 0;
        // otherwise the remembered position below wins.
        if (validMauiSelection)
        {
            // Un 0:0 tardío de MAUI solo vale como selección real.
            if (mauiCaret > 0 || mauiLength > 0 || _lastKnownCaretPosition == 0)
            {
                start = mauiCaret;
                length = mauiLength;
                _lastKnownCaretPosition = start;
                _lastKnownSelectionLength = length;
                return;
            }
        }

        start = Math.Clamp(_lastKnownCaretPosition, 0, text.Length);
        length = Math.Clamp(_lastKnownSelectionLength, 0, text.Length - start);
    }

    /// <summary>
    /// Converts a UTF-16 index into a code-point count. A surrogate pair counts as one only when
    /// both halves lie before the index; for "a😀b", index 3 gives 2.
    /// </summary>
    private static int Utf16IndexToGtkCharOffset(string text, int utf16Index)
    {
        utf16Index = Math.Clamp(utf16Index, 0, text.Length);

        int charOffset = 0;
        int i = 0;

        while (i < utf16Index)
        {
            if (char.IsHighSurrogate(text[i]) &&
                i + 1 < utf16Index &&
                char.IsLowSurrogate(text[i + 1]))
            {
                i += 2;
            }
            else
            {
                i++;
            }

            charOffset++;
        }

        return charOffset;
    }

    /// <summary>
    /// Inverse of the above: advances charOffset code points and returns the UTF-16 index reached.
    /// An offset past the end returns text.Length, and a negative offset is treated as 0.
    /// </summary>
    private static int GtkCharOffsetToUtf16Index(string text, int charOffset)
    {
        charOffset = Math.Max(0, charOffset);

        int count = 0;
        int i = 0;

        while (i < text.Length && count < charOffset)
        {
            if (char.IsHighSurrogate(text[i]) &&
                i + 1 < text.Length &&
                char.IsLowSurrogate(text[i + 1]))
            {
                i += 2;
            }
            else
            {
                i++;
            }

            count++;
        }

        return i;
    }

    /// <summary>
    /// Only updates the remembered selection; it does not move the caret in the control itself.
    /// </summary>
    private void SetTrackedSelection(int start, int length = 0)
    {
        var text = Text ?? string.Empty;
        start = Math.Clamp(start, 0, text.Length);
        length = Math.Clamp(length, 0, text.Length - start);

        _lastKnownCaretPosition = start;
        _lastKnownSelectionLength = length;
    }

    /// <summary>
    /// Replaces [start, start+length) of originalText with replacement, then places the caret and
    /// optional selection, all given in UTF-16 indexes of the resulting text. Out-of-range values
    /// are clamped; for example, a caret past the end lands at newTextLength.
    /// </summary>
    private void ReplaceTextRange(
        string originalText,
        int start,
        int length,
        string replacement,
        int caretPosition,
        int selectionLength = 0)
    {
        start = Math.Clamp(start, 0, originalText.Length);
        length = Math.Clamp(length, 0, originalText.Length - start);
        replacement ??= string.Empty;

        // Length of the text after replacement, worked out ahead so the caret and selection can be
        // clamped before anything is edited.
        int newTextLength = originalText.Length - length + replacement.Length;
        int finalCaret = Math.Clamp(caretPosition, 0, newTextLength);
        int finalSelectionLength = Math.Clamp(selectionLength, 0, newTextLength - finalCaret);

        if (Handler?.PlatformView is Gtk.TextView textView)
        {
            var buffer = textView.GetBuffer();
            if (buffer is not null)
            {
                // Borra e inserta en chars; la selección vuelve a UTF16 al terminar.
                int gtkStart = Utf16IndexToGtkCharOffset(originalText, start);
                int gtkEnd = Utf16IndexToGtkCharOffset(originalText, start + length);

                // A fresh iterator is taken for the insert, because deleting from the buffer makes
                // the earlier iterators unusable; the insert position is still gtkStart because
                // the text before it did not change.
                if (length > 0)
                {
                    buffer.GetIterAtOffset(out var delStart, gtkStart);
                    buffer.GetIterAtOffset(out var delEnd, gtkEnd);
                    buffer.Delete(delStart, delEnd);
                }

                if (replacement.Length > 0)
                {
                    buffer.GetIterAtOffset(out var insertIter, gtkStart);
                    // A length of -1 makes GTK insert the whole string.
                    buffer.Insert(insertIter, replacement, -1);
                }

                // The resulting text is rebuilt in .NET, so the caret and selection end can be
                // converted with the same UTF-16 to code-point mapping.
                string afterText = originalText.Remove(start, length).Insert(start, replacement);
                int gtkCaret = Utf16IndexToGtkCharOffset(afterText, finalCaret);
                int gtkSelEnd = Utf16IndexToGtkCharOffset(afterText, finalCaret + finalSelectionLength);

                buffer.GetIterAtOffset(out var caretIter, gtkCaret);

                if (finalSelectionLength > 0)
                {
                    buffer.GetIterAtOffset(out var selEnd, gtkSelEnd);
                    buffer.SelectRange(caretIter, selEnd);
                }
                else
                {
                    buffer.PlaceCursor(caretIter);
                }

                Console.WriteLine($"[EDITOR GTK EDIT] utf16={start}+{length} chars={gtkStart}:{gtkEnd} caret={finalCaret}");

                _lastKnownCaretPosition = finalCaret;
                _lastKnownSelectionLength = finalSelectionLength;
                return;
            }
        }

        // Without a native buffer, the whole Text property is set, and only the remembered
        // selection records where the caret should be.
        Text = originalText.Remove(start, length).Insert(start, replacement);
        SetTrackedSelection(finalCaret, finalSelectionLength);
    }

    /// <summary>
    /// Saves the current text and selection for redo, then restores the newest snapshot by
    /// replacing the full text, with the caret clamped to the restored text.
    /// </summary>
    public void Undo()
    {
        if (_undoStack.Count == 0)
            return;

        var currentText = Text ?? string.Empty;
        GetEffectiveSelection(currentText, out var currentStart, out var currentLength);

        _redoStack.Push(new EditorState(
            Text: currentText,
            CursorPosition: currentStart,
            SelectionLength: currentLength));

        var previous = _undoStack.Pop();

        // The flag keeps the restoring edit from being recorded as a new undo step and from
        // clearing the redo stack.
        _isInternalChange = true;
        try
        {
            var safeStart = ClampIndex(previous.CursorPosition, previous.Text.Length);
            var safeLength = Math.Clamp(previous.SelectionLength, 0, previous.Text.Length - safeStart);
            ReplaceTextRange(
                currentText,
                start: 0,
                length: currentText.Length,
                replacement: previous.Text,
                caretPosition: safeStart,
                selectionLength: safeLength);
        }
        finally
        {
            _isInternalChange = false;
        }
    }

    /// <summary>
    /// Mirrors Undo: the current state goes onto the undo stack and the newest redo snapshot
    /// replaces the full text.
    /// </summary>
    public void Redo()
    {
        if (_redoStack.Count == 0)
            return;

        var currentText = Text ?? string.Empty;
        GetEffectiveSelection(currentText, out var currentStart, out var currentLength);

        _undoStack.Push(new EditorState(
            Text: currentText,
            CursorPosition: currentStart,
            SelectionLength: currentLength));

        var next = _redoStack.Pop();

        _isInternalChange = true;
        try
        {
            var safeStart = ClampIndex(next.CursorPosition, next.Text.Length);
            var safeLength = Math.Clamp(next.SelectionLength, 0, next.Text.Length - safeStart);
            ReplaceTextRange(
                currentText,
                start: 0,
                length: currentText.Length,
                replacement: next.Text,
                caretPosition: safeStart,
                selectionLength: safeLength);
        }
        finally
        {
            _isInternalChange = false;
        }
    }

    /// <summary>
    /// The formatting commands finish their edits synchronously and return a completed task.
    /// </summary>
    public Task ApplyBoldAsync() => WrapSelectionAsync("'''");
    public Task ApplyItalicAsync() => WrapSelectionAsync("''");
    public Task ApplyUnderlineAsync() => WrapSelectionAsync("__");
    public Task ApplyCodeInlineAsync() => WrapSelectionAsync("`");

    /// <summary>
    /// Levels 1 to 6 use level+1 equals signs on each side; level 2 wraps with "=== " and " ===".
    /// Other levels do nothing.
    /// </summary>
    public void InsertHeading(int level)
    {
        if (level < 1 || level > 6)
            return;

        var openTag = new string('=', level + 1) + " ";
        var closeTag = " " + new string('=', level + 1);

        _ = WrapSelectionAsync(openTag, closeTag);
    }

    public Task InsertLinkAsync() => WrapSelectionAsync("[[", "]]");

    /// <summary>
    /// The trimmed name is inserted at the caret, wrapped in [[ ]] unless it already starts and
    /// ends with them.
    /// </summary>
    public Task InsertWikiLinkAsync(string noteName)
    {
        if (string.IsNullOrWhiteSpace(noteName))
            return Task.CompletedTask;

        var text = noteName.Trim();

        if (text.StartsWith("[[") && text.EndsWith("]]"))
            return InsertTextAtCursor(text);

        return InsertTextAtCursor($"[[{text}]]");
    }

    public Task InsertImageTagAsync(
        string fileName,
        string align = "centro",
        string size = "200px")
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return Task.CompletedTask;

        var cleanName = fileName.Trim();
        // The tag ends with a newline, so following text starts on a new line.
        var imageTag = $"[[Archivo:{cleanName} | {align} | {size}]]\n";

        var text = Text ?? string.Empty;
        GetEffectiveSelection(text, out _, out var selLen);

        // Sin selección se inserta la etiqueta sola, sin encerrarla en nada.
        if (selLen == 0)
            return InsertTextAtCursor(imageTag);

        // With a selection, the open tag is empty, so the image tag is appended right after the
        // selected text, which is kept.
        return WrapSelectionAsync(string.Empty, closeTag: imageTag);
    }

    public Task InsertTableTemplateAsync(
        string headerLabel = "Encabezado",
        string cellLabel = "Celda")
    {
        var safeHeader = string.IsNullOrWhiteSpace(headerLabel) ? "Encabezado" : headerLabel.Trim();
        var safeCell = string.IsNullOrWhiteSpace(cellLabel) ? "Celda" : cellLabel.Trim();
        // The doubled braces are interpolation escapes and produce literal { and } around the
        // table.
        var template = $"\n{{|\n|-\n! {safeHeader} !! {safeHeader}\n|-\n| {safeCell} || {safeCell}\n|}}\n";
        return InsertTextAtCursor(template);
    }

    /// <summary>
    /// Wraps the selection in triple-backtick fences, or inserts an empty block when nothing is
    /// selected.
    /// </summary>
    public Task ApplyCodeBlockAsync()
    {
        var text = Text ?? string.Empty;
        GetEffectiveSelection(text, out var selStart, out var selLen);
        NormalizeSelection(text, ref selStart, ref selLen);

        PushUndoState(text, selStart, selLen);

        _isInternalChange = true;
        try
        {
            if (selLen == 0)
            {
                var block = "```\n\n```\n";
                // The offset 4 skips the "```\n" opening line, so the caret lands on the empty
                // line inside the block.
                ReplaceTextRange(text, selStart, length: 0, replacement: block, caretPosition: selStart + 4, selectionLength: 0);
                return Task.CompletedTask;
            }

            var selectedText = text.Substring(selStart, selLen);
            var wrappedText = $"```\n{selectedText}\n```\n";

            ReplaceTextRange(
                text,
                selStart,
                selLen,
                wrappedText,
                caretPosition: selStart + wrappedText.Length,
                selectionLength: 0);
        }
        finally
        {
            _isInternalChange = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Surrounds the selection with the two tags; closeTag defaults to openTag. Example: bold on
    /// "hi" at index 0 gives "'''hi'''" with the caret at 8, after the closing tag.
    /// </summary>
    private Task WrapSelectionAsync(string openTag, string? closeTag = null)
    {
        closeTag ??= openTag;

        var text = Text ?? string.Empty;
        GetEffectiveSelection(text, out var selStart, out var selLen);
        NormalizeSelection(text, ref selStart, ref selLen);

        // The snapshot is taken before the edit flag is set, and it clears the redo stack like a
        // typed change.
        PushUndoState(text, selStart, selLen);

        _isInternalChange = true;
        try
        {
            if (selLen == 0)
            {
                // Sin selección se insertan ambas etiquetas con el cursor entre ellas.
                var replacement = openTag + closeTag;
                ReplaceTextRange(
                    text,
                    selStart,
                    length: 0,
                    replacement,
                    caretPosition: selStart + openTag.Length,
                    selectionLength: 0);
                return Task.CompletedTask;
            }

            var selectedText = text.Substring(selStart, selLen);
            var newText = openTag + selectedText + closeTag;

            ReplaceTextRange(
                text,
                selStart,
                selLen,
                newText,
                caretPosition: selStart + newText.Length,
                selectionLength: 0);
        }
        finally
        {
            _isInternalChange = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Inserts at the selection start and leaves any selected text in place, after it; the caret
    /// moves past the insertion.
    /// </summary>
    private Task InsertTextAtCursor(string insertion)
    {
        var text = Text ?? string.Empty;
        GetEffectiveSelection(text, out var selStart, out _);
        selStart = Math.Clamp(selStart, 0, text.Length);

        PushUndoState(text, selStart, 0);

        _isInternalChange = true;
        try
        {
            ReplaceTextRange(
                text,
                start: selStart,
                length: 0,
                replacement: insertion,
                caretPosition: selStart + insertion.Length,
                selectionLength: 0);
        }
        finally
        {
            _isInternalChange = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Common step for the command methods: record the pre-edit state, enforce the size limit, and
    /// drop redo history.
    /// </summary>
    private void PushUndoState(string text, int cursorPosition, int selectionLength)
    {
        _undoStack.Push(new EditorState(text, cursorPosition, selectionLength));
        TrimUndoStackIfNeeded();
        _redoStack.Clear();
    }

    /// <summary>
    /// Stack has no remove-from-bottom, so it is rebuilt. ToArray lists newest first; pushing from
    /// the second-to-last element back to index 0 drops the oldest and leaves the newest on top.
    /// With 11 entries, 10 remain.
    /// </summary>
    private void TrimUndoStackIfNeeded()
    {
        while (_undoStack.Count > MaxUndoSteps)
        {
            var all = _undoStack.ToArray(); // más nuevo → más viejo
            _undoStack.Clear();

            // Descarta el más viejo y conserva el resto en su orden
            for (int i = all.Length - 2; i >= 0; i--)
                _undoStack.Push(all[i]);
        }
    }

    /// <summary>
    /// Clamps the start into the text, then the length so the range ends inside the text.
    /// </summary>
    private static void NormalizeSelection(string text, ref int selStart, ref int selLen)
    {
        selStart = Math.Clamp(selStart, 0, text.Length);
        selLen = Math.Clamp(selLen, 0, text.Length - selStart);
    }

    private static int ClampIndex(int value, int max)
    {
        return Math.Clamp(value, 0, max);
    }

    /// <summary>
    /// Immutable snapshot of the full text with its UTF-16 caret and selection length, used by both
    /// stacks.
    /// </summary>
    private record EditorState(string Text, int CursorPosition, int SelectionLength);
}
