/*
 * Describes one file or folder entry from a remote provider, with its path, name, size and
 * provider-specific version metadata.
 */
namespace FoxNotes.Services.Sync;

public class FoxRemoteItem
{
    public string RelativePath { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsDirectory { get; set; }

    public long SizeBytes { get; set; }

    public string? ETag { get; set; }

    public string? ProviderFileId { get; set; }

    public string? ProviderRevisionToken { get; set; }

    public string? ContentHash { get; set; }
}
