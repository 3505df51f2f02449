/*
 * Extracts a note's raw graph style and its bracketed references so the relationship builder can
 * turn them into nodes and edges. The style text comes from FoxGraphDirectiveStripper, and both
 * regexes then scan the whole content independently. An image bracket such as "[[File:x.png]]"
 * therefore also matches the wiki-link regex. The wiki-link filter drops targets with image
 * prefixes so each image appears only under ImageReferences.
 */
namespace FoxNotes.Services.Graph;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>Resultado de parsear referencias de un archivo de texto.</summary>
public sealed class FoxGraphParsedReferences
{
    public string? RawGraphStyle { get; set; }
    public List<FoxGraphRawReference> WikiLinks { get; set; } = new();
    public List<FoxGraphRawReference> ImageReferences { get; set; } = new();
}

public sealed class FoxGraphRawReference
{
    public string RawReference { get; set; } = "";
    public string TargetFileName { get; set; } = "";
}

/// <summary>Parser de referencias y estilo visual.</summary>
public static class FoxGraphReferenceParser
{
    /// <summary>
    /// Captures the target before an optional "|alias", with surrounding spaces trimmed by the lazy
    /// group and the \s* around it. For example, "[[ Ideas | ver ]]" captures "Ideas".
    /// </summary>
    private static readonly Regex WikiLinkRegex = new(@"\[\[\s*([^|\]]+?)\s*(?:\|[^\]]*)?\]\]", RegexOptions.Compiled);
    /// <summary>
    /// The (?i) flag makes the "Archivo:" or "File:" prefix case-insensitive, and the captured name
    /// stops at the first "|" or "]".
    /// </summary>
    private static readonly Regex ImageRefRegex = new(@"(?i)\[\[\s*(?:Archivo|File):\s*([^|\]]+?)(?:\s*\|[^\]]*)?\s*\]\]", RegexOptions.Compiled);

    public static FoxGraphParsedReferences Parse(string content)
    {
        var result = new FoxGraphParsedReferences();
        // Blank content returns empty lists and a null RawGraphStyle, without consulting the
        // directive stripper.
        if (string.IsNullOrWhiteSpace(content)) return result;

        result.RawGraphStyle = FoxGraphDirectiveStripper.ExtractRawGraphStyle(content);

        foreach (Match match in ImageRefRegex.Matches(content))
        {
            var target = match.Groups[1].Value.Trim();
            if (!string.IsNullOrEmpty(target))
            {
                result.ImageReferences.Add(new FoxGraphRawReference { RawReference = match.Value, TargetFileName = target });
            }
        }

        foreach (Match match in WikiLinkRegex.Matches(content))
        {
            // Drops any "#section" anchor, so "[[Plan#Fase 2]]" targets "Plan". A bare "[[#x]]"
            // becomes empty and is skipped below.
            var target = match.Groups[1].Value.Split('#')[0].Trim();
            // Excludes self references, the graph-style directive and image brackets, which were
            // already collected above.
            if (!string.IsNullOrEmpty(target) && 
                !target.StartsWith("@self:", StringComparison.OrdinalIgnoreCase) &&
                !target.Equals("graph-style", StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith("Archivo:", StringComparison.OrdinalIgnoreCase) &&
                !target.StartsWith("File:", StringComparison.OrdinalIgnoreCase))
            {
                result.WikiLinks.Add(new FoxGraphRawReference { RawReference = match.Value, TargetFileName = target });
            }
        }

        return result;
    }
}
