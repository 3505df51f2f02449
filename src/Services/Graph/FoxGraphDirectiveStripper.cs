/*
 * Finds and removes graph-style directive lines, matching each trimmed line as a whole against one
 * case-insensitive pattern.
 */
namespace FoxNotes.Services.Graph;

using System;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>Lee y quita la directiva de estilo del mapa: una línea <c>[[graph-style|color: red; shape: circle]]</c>.</summary>
public static class FoxGraphDirectiveStripper
{
    /// <summary>
    /// Group 1 takes everything after the bar up to the first "]", so "[[graph-style|color: red]]"
    /// yields "color: red".
    /// </summary>
    private static readonly Regex DirectiveLineRegex = new(@"^\[\[\s*graph-style\s*\|([^\]]*)\]\]$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool IsGraphStyleDirectiveLine(string trimmedLine)
        => !string.IsNullOrEmpty(trimmedLine) && DirectiveLineRegex.IsMatch(trimmedLine);

    public static string? ExtractRawGraphStyle(string content)
    {
        if (string.IsNullOrEmpty(content)) return null;

        // Splitting on "\n" leaves a trailing "\r" on CRLF lines, which Trim removes before
        // matching; only the first directive found counts.
        foreach (var line in content.Split('\n'))
        {
            var match = DirectiveLineRegex.Match(line.Trim());
            if (match.Success) return match.Groups[1].Value.Trim();
        }

        return null;
    }

    public static string StripGraphStyleDirectives(string content)
    {
        if (string.IsNullOrEmpty(content)) return content;

        var lines = content.Split('\n');
        var kept = lines.Where(line => !IsGraphStyleDirectiveLine(line.Trim())).ToArray();
        // Returns the same string when no line matched; otherwise rejoins with "\n", and the kept
        // lines still carry their "\r".
        return kept.Length == lines.Length ? content : string.Join('\n', kept);
    }
}
