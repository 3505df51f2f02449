/*
 * Reports the wiki formatting open at a caret by counting markers between the start of its line
 * and the caret, where an odd count means open: ''' for bold, '' for italic, __ for underline and
 * ` for inline code. An odd number of ``` lines above the line marks a code block, which overrides
 * inline code, and "== A ==" gives heading level 1.
 */
namespace FoxNotes.Helpers;

// El formato activo en el cursor, con las marcas que inserta WikiRichEditor.
public sealed record FormattingState(bool IsBold, bool IsItalic, bool IsUnderline, bool IsCodeInline, bool IsCodeBlock, int HeadingLevel);

public static class FormattingStateTracker
{
    public static FormattingState Analyze(string? text, int caretPosition)
    {
        text ??= string.Empty;
        int caret = Math.Clamp(caretPosition, 0, text.Length);
        int lineStart = text.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
        // With the caret at 0, LastIndexOf would test index 0, and a newline there would put
        // lineStart past the caret.
        if (caret == 0) lineStart = 0;
        int lineEnd = text.IndexOf('\n', caret);
        string line = text[lineStart..(lineEnd < 0 ? text.Length : lineEnd)];
        string before = text[lineStart..caret];

        int bold = Occurrences(before, "'''");
        // Bold markers are stripped first so that ''' is not also counted as italic; for example,
        // ''''' gives one bold and one italic.
        int italic = Occurrences(before.Replace("'''", string.Empty), "''");
        bool inCodeBlock = text[..lineStart].Split('\n').Count(l => l.TrimStart().StartsWith("```")) % 2 == 1;
        string trimmed = line.TrimStart();
        int equals = trimmed.TakeWhile(c => c == '=').Count();

        return new FormattingState(
            IsBold: bold % 2 == 1,
            IsItalic: italic % 2 == 1,
            IsUnderline: Occurrences(before, "__") % 2 == 1,
            IsCodeInline: !inCodeBlock && Occurrences(before.Replace("```", string.Empty), "`") % 2 == 1,
            IsCodeBlock: inCodeBlock,
            HeadingLevel: equals >= 2 && trimmed.TrimEnd().EndsWith(new string('=', equals)) ? equals - 1 : 0);
    }

    private static int Occurrences(string text, string marker)
    {
        int count = 0;
        for (int index = text.IndexOf(marker, StringComparison.Ordinal); index >= 0; index = text.IndexOf(marker, index + marker.Length, StringComparison.Ordinal))
            count++;
        return count;
    }
}
