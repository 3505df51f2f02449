/*
 * Wraps another remote storage provider and forwards every call to it unchanged, sending a short
 * progress message to a callback before listing, reading, writing, deleting, creating folders,
 * hashing and moving. Existence checks, item lookup and the identity properties pass through
 * without any message. Messages for single-file operations add the file's last path segment on a
 * second line, while reads and writes of the manifest get their own wording instead. The message
 * is sent before the inner call starts, so it appears even if that call then fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FoxNotes.Services.Sync;

/// <summary>
/// Provider decorado.
/// Delega cada operación en el provider interno e informa el progreso de las operaciones que transportan archivos.
/// </summary>
public sealed class FoxProgressRemoteStorageProvider : IFoxRemoteStorageProvider, IFoxRemoteMoveCapableStorageProvider
{
    private readonly IFoxRemoteStorageProvider _inner;
    /// <summary>
    /// Receives each non-blank message synchronously, before the inner operation's task is created.
    /// </summary>
    private readonly Action<string> _report;

    public FoxProgressRemoteStorageProvider(IFoxRemoteStorageProvider inner, Action<string> report)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    public string PeerId => _inner.PeerId;

    public string PeerKind => _inner.PeerKind;

    public string DisplayName => _inner.DisplayName;

    public Task<bool> FileExistsAsync(string relativePath)
        => _inner.FileExistsAsync(relativePath);

    public Task<bool> DirectoryExistsAsync(string relativePath)
        => _inner.DirectoryExistsAsync(relativePath);

    public Task<FoxRemoteItem?> GetItemAsync(string relativePath)
        => _inner.GetItemAsync(relativePath);

    public Task<IReadOnlyList<FoxRemoteItem>> ListFilesAsync(string relativeFolderPath, bool recursive = false)
    {
        Report("Leyendo lista de archivos remotos…");
        return _inner.ListFilesAsync(relativeFolderPath, recursive);
    }

    public Task<Stream> OpenReadAsync(string relativePath)
    {
        // Manifest reads get a fixed message without a path line, so they read differently from
        // ordinary file downloads.
        Report(IsManifest(relativePath)
            ? "Leyendo manifiesto remoto…"
            : "Descargando archivo…\n" + DisplayPath(relativePath));

        return _inner.OpenReadAsync(relativePath);
    }

    public Task WriteFileAsync(string relativePath, Stream content, string? expectedRevisionToken = null)
    {
        Report(IsManifest(relativePath)
            ? "Guardando manifiesto remoto…"
            : "Subiendo archivo…\n" + DisplayPath(relativePath));

        return _inner.WriteFileAsync(relativePath, content, expectedRevisionToken);
    }

    public Task DeleteFileAsync(string relativePath, string? expectedRevisionToken = null)
    {
        Report("Eliminando archivo remoto…\n" + DisplayPath(relativePath));
        return _inner.DeleteFileAsync(relativePath, expectedRevisionToken);
    }

    public Task CreateDirectoryAsync(string relativePath)
    {
        Report("Preparando carpeta remota…\n" + DisplayPath(relativePath));
        return _inner.CreateDirectoryAsync(relativePath);
    }

    public Task<string?> ComputeFileHashAsync(string relativePath)
    {
        Report("Verificando archivo remoto…\n" + DisplayPath(relativePath));
        return _inner.ComputeFileHashAsync(relativePath);
    }

    public async Task<bool> SupportsMoveAsync()
    {
        // The inner provider's type is checked on each call, so a provider without move support
        // yields false instead of an exception.
        if (_inner is not IFoxRemoteMoveCapableStorageProvider moveProvider)
            return false;

        return await moveProvider.SupportsMoveAsync();
    }

    public async Task MoveFileAsync(string sourceRemotePath, string targetRemotePath, bool overwrite = false)
    {
        // The type check runs before Report, so an unsupported move throws without ever sending a
        // progress message.
        if (_inner is not IFoxRemoteMoveCapableStorageProvider moveProvider)
            throw new NotSupportedException("El provider remoto no admite MOVE nativo.");

        // Both ends are shortened to their last segment, so a move from "a/x.md" to "b/y.md" is
        // shown as "x.md → y.md".
        Report("Renombrando archivo remoto…\n"
            + DisplayPath(sourceRemotePath) + " → " + DisplayPath(targetRemotePath));

        await moveProvider.MoveFileAsync(sourceRemotePath, targetRemotePath, overwrite);
    }

    private void Report(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
            _report(message);
    }

    private static bool IsManifest(string? relativePath)
    {
        // Backslashes become slashes and trailing slashes are dropped before a case-insensitive
        // suffix test, so "Sub\.FoxNotes\manifest.json\" also counts as the manifest.
        var normalized = (relativePath ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        return normalized.EndsWith("/.foxnotes/manifest.json", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".foxnotes/manifest.json", StringComparison.OrdinalIgnoreCase);
    }

    private static string DisplayPath(string? relativePath)
    {
        // Null or blank paths are shown as a dash, so the message still has a second line.
        if (string.IsNullOrWhiteSpace(relativePath))
            return "—";

        var normalized = relativePath.Replace('\\', '/').TrimEnd('/');
        var index = normalized.LastIndexOf('/');
        // For "Notes\a\b.md" the text becomes "Notes/a/b.md", the last slash is at index 7, and
        // "b.md" is shown.
        var fileName = index < 0 ? normalized : normalized[(index + 1)..];

        return string.IsNullOrWhiteSpace(fileName) ? normalized : fileName;
    }
}
