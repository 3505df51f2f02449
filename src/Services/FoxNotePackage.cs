/*
 * Holds a note's text, an encryption flag and image bytes keyed by name.
 */
using System.Text.Json;

namespace FoxNotes.Services;

public class FoxNotePackage
{
    public string Content { get; set; } = string.Empty;
    public bool IsEncrypted { get; set; } = false;
    public Dictionary<string, byte[]> Images { get; set; } = new Dictionary<string, byte[]>();
}
