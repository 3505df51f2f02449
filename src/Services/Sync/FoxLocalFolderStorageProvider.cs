/*
 * Keeps sync files in a folder on the local file system, behind the remote storage provider
 * interface. Each public method first turns the caller's relative path into a full path through
 * ResolveSafePath, which requires the root to exist and refuses absolute paths, null characters
 * and any path that resolves outside the root. Writes go to a uniquely named temporary file ending
 * in ".sync.tmp" beside the target, which is then replaced or moved onto it. File checks, reads,
 * listing, deletes and hashing treat such temporary files as absent, and the constructor sweeps
 * away stale ones left by interrupted writes. Revision tokens passed to write and delete are
 * accepted but not checked.
 */
using FoxNotes.Services;
using System.Security.Cryptography;

namespace FoxNotes.Services.Sync;

/// <summary>
/// Remote storage on a local backup folder: every path stays inside its root.
/// </summary>
public class FoxLocalFolderStorageProvider : IFoxRemoteStorageProvider

{
    /// <summary>
    /// Any path ending in this suffix, compared case-insensitively, is hidden from callers and can
    /// be removed by the startup sweep.
    /// </summary>
    private const string TempExtension = ".sync.tmp";
    /// <summary>
    /// Held as a full path with no trailing separator, except for a filesystem root, so
    /// ResolveSafePath can build its prefix from it.
    /// </summary>
    private readonly string _rootPath;

    public FoxLocalFolderStorageProvider(string rootPath, string peerId, string displayName, string peerKind = "LocalFolder")
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("Local folder provider root path cannot be empty.", nameof(rootPath));

        // A relative root resolves against the current directory at construction time, so later
        // changes to the working directory do not move it.
        _rootPath = NormalizeRootPath(rootPath);
        PeerId = peerId ?? throw new ArgumentNullException(nameof(peerId));
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        // Null, empty or whitespace-only kinds all fall back to the default.
        PeerKind = string.IsNullOrWhiteSpace(peerKind) ? "LocalFolder" : peerKind;

        // Creating the root here means EnsureRootAvailable only fails if the folder disappears
        // after construction.
        Directory.CreateDirectory(_rootPath);
        // Runs after the root exists, and swallows every error, so a failed sweep never makes
        // construction fail.
        CleanupStaleTemporaryFilesBestEffort();
    }

    public string PeerId { get; }
    public string PeerKind { get; }
    public string DisplayName { get; }

    /// <summary>
    /// Full path of the root, without a trailing separator.
    /// </summary>
    private static string NormalizeRootPath(string path)
    {
        // TrimEndingDirectorySeparator leaves the separator on a filesystem root such as "/" or
        // "C:\", which is why ResolveSafePath checks for a trailing separator before appending
        // one.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    /// <summary>
    /// Throws when the backup folder is not configured or not there.
    /// </summary>
    private void EnsureRootAvailable()
    {
        if (string.IsNullOrWhiteSpace(_rootPath))
            throw new DirectoryNotFoundException("Local backup folder is not configured.");

        if (!Directory.Exists(_rootPath))
            throw new DirectoryNotFoundException($"Local backup folder is not available: {_rootPath}");
    }

    /// <summary>
    /// Full path of a relative path, refused when it leaves the root.
    /// </summary>
    private string ResolveSafePath(string relativePath)
    {
        EnsureRootAvailable();

        // Null, blank, "." and "./" all address the root itself.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath == "." || relativePath == "./")
            return _rootPath;

        // Checked before Path.Combine, which would otherwise drop the root and return the rooted
        // argument unchanged.
        if (Path.IsPathRooted(relativePath))
            throw new UnauthorizedAccessException("Absolute paths are not allowed in remote storage providers.");

        // On Unix this turns "a\b" into a nested path rather than a file name containing a
        // backslash.
        var normalizedRelativePath = relativePath.Replace('\\', '/');
        if (normalizedRelativePath.Contains('\0'))
            throw new UnauthorizedAccessException("Invalid path. Null characters are not allowed.");

        // GetFullPath collapses ".." segments, so "notes/../../x" ends up above the root and fails
        // the check below.
        var combinedPath = Path.GetFullPath(Path.Combine(_rootPath, normalizedRelativePath));
        var targetFullPath = Path.TrimEndingDirectorySeparator(combinedPath);
        var rootFullPath = Path.TrimEndingDirectorySeparator(_rootPath);

        var isExactRoot = string.Equals(targetFullPath, rootFullPath, StringComparison.Ordinal);
        // The separator stops sibling folders from matching: with root "/data/backup",
        // "../backup2/x" resolves to "/data/backup2/x", which does not start with "/data/backup/".
        var rootPrefix = rootFullPath.EndsWith(Path.DirectorySeparatorChar)
            ? rootFullPath
            : rootFullPath + Path.DirectorySeparatorChar;
        // The comparison is ordinal and so case-sensitive, even on file systems that ignore case.
        var isUnderRoot = targetFullPath.StartsWith(rootPrefix, StringComparison.Ordinal);

        if (!isExactRoot && !isUnderRoot)
            throw new UnauthorizedAccessException("Path traversal detected. Access denied.");

        return targetFullPath;
    }

    /// <summary>
    /// Whether the path is a temporary file of an unfinished write.
    /// </summary>
    private static bool IsTemporarySyncFile(string path)
    {
        return path.EndsWith(TempExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes temporary files older than six hours, ignoring failures.
    /// </summary>
    private void CleanupStaleTemporaryFilesBestEffort()
    {
        try
        {
            if (!Directory.Exists(_rootPath))
                return;

            // Searches all subfolders; an error during enumeration ends the whole sweep through
            // the outer catch.
            foreach (var filePath in Directory.EnumerateFiles(_rootPath, "*" + TempExtension, SearchOption.AllDirectories))
            {
                try
                {
                    var info = new FileInfo(filePath);
                    // Age is measured from the last write, so a temporary file still being written
                    // by a live upload is not removed.
                    if (DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromHours(6))
                        info.Delete();
                }
                catch
                {
                    // best-effort cleanup only
                }
            }
        }
        catch
        {
            // best-effort cleanup only
        }
    }

    /// <summary>
    /// Whether a file exists at the relative path.
    /// </summary>
    public Task<bool> FileExistsAsync(string relativePath)
    {
        var fullPath = ResolveSafePath(relativePath);
        if (IsTemporarySyncFile(fullPath))
            return Task.FromResult(false);

        return Task.FromResult(File.Exists(fullPath));
    }

    /// <summary>
    /// Whether a folder exists at the relative path.
    /// </summary>
    public Task<bool> DirectoryExistsAsync(string relativePath)
    {
        // No temporary-file filter here, because the suffix only marks files.
        return Task.FromResult(Directory.Exists(ResolveSafePath(relativePath)));
    }

    /// <summary>
    /// The file or folder at the relative path, or null.
    /// </summary>
    public Task<FoxRemoteItem?> GetItemAsync(string relativePath)
    {
        var fullPath = ResolveSafePath(relativePath);
        if (IsTemporarySyncFile(fullPath))
            return Task.FromResult<FoxRemoteItem?>(null);

        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            return Task.FromResult<FoxRemoteItem?>(null);

        // Attributes decide between file and folder; folders get no FileInfo, so they report size
        // 0 and a null ETag.
        var isDirectory = (File.GetAttributes(fullPath) & FileAttributes.Directory) == FileAttributes.Directory;
        var info = isDirectory ? null : new FileInfo(fullPath);

        // The reported path echoes the caller's input with slashes unified, not the resolved path,
        // so "a/../b" is returned as given.
        var normalizedRelativePath = string.IsNullOrWhiteSpace(relativePath)
            ? string.Empty
            : relativePath.Replace('\\', '/');

        return Task.FromResult<FoxRemoteItem?>(new FoxRemoteItem
        {
            RelativePath = normalizedRelativePath,
            Name = isDirectory ? Path.GetFileName(Path.TrimEndingDirectorySeparator(fullPath)) : Path.GetFileName(fullPath),
            IsDirectory = isDirectory,
            SizeBytes = info?.Length ?? 0,
            ETag = info?.LastWriteTimeUtc.ToString("o")
        });
    }

    /// <summary>
    /// The files of a folder (of its subfolders too when recursive), temporary files left out.
    /// </summary>
    public Task<IReadOnlyList<FoxRemoteItem>> ListFilesAsync(string relativeFolderPath, bool recursive = false)
    {
        var fullPath = ResolveSafePath(relativeFolderPath);
        // A missing folder gives an empty list rather than an exception.
        if (!Directory.Exists(fullPath))
            return Task.FromResult<IReadOnlyList<FoxRemoteItem>>(Array.Empty<FoxRemoteItem>());

        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var items = new List<FoxRemoteItem>();

        foreach (var filePath in Directory.EnumerateFiles(fullPath, "*.*", searchOption))
        {
            if (IsTemporarySyncFile(filePath))
                continue;

            FileInfo info;
            long sizeBytes;
            // A file deleted between enumeration and reading its length throws here and is
            // skipped.
            try
            {
                info = new FileInfo(filePath);
                sizeBytes = info.Length;
            }
            catch
            {
                continue;
            }

            // Relative to the root, not to the listed folder: listing "notes" yields paths like
            // "notes/a.md".
            var relativePath = Path.GetRelativePath(_rootPath, filePath).Replace('\\', '/');

            items.Add(new FoxRemoteItem
            {
                RelativePath = relativePath,
                Name = Path.GetFileName(filePath),
                IsDirectory = false,
                SizeBytes = sizeBytes,
                ETag = info.LastWriteTimeUtc.ToString("o")
            });
        }

        return Task.FromResult<IReadOnlyList<FoxRemoteItem>>(items);
    }

    /// <summary>
    /// Opens the file for reading.
    /// </summary>
    public Task<Stream> OpenReadAsync(string relativePath)
    {
        var fullPath = ResolveSafePath(relativePath);
        if (IsTemporarySyncFile(fullPath))
            throw new FileNotFoundException("Temporary sync files cannot be opened as remote items.", fullPath);

        // This method is not async, so path errors and a missing file throw straight to the caller
        // instead of faulting the task. The caller owns and must dispose the stream;
        // FileShare.ReadWrite lets other handles keep writing meanwhile.
        return Task.FromResult<Stream>(
            new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                81920,
                FileOptions.SequentialScan)
        );
    }

    /// <summary>
    /// Writes the file through a temporary file in the same folder, then replaces it.
    /// </summary>
    public async Task WriteFileAsync(string relativePath, Stream content, string? expectedRevisionToken = null)
    {
        var fullPath = ResolveSafePath(relativePath);
        if (IsTemporarySyncFile(fullPath))
            throw new InvalidOperationException("Refusing to write a sync temporary file as a remote item.");

        // An empty relative path resolves to the root, and the root of a drive has no parent,
        // which ends up here.
        var directoryPath = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new InvalidOperationException("Could not resolve target directory for local backup file.");

        Directory.CreateDirectory(directoryPath);

        // Revision ("ETag") guards are not enforceable on a plain local folder target.
        // Keep the optimistic concurrency contract best-effort here by performing an
        // atomic same-directory replace instead of writing directly to the final file.
        var tempPath = Path.Combine(
            directoryPath,
            $"{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}{TempExtension}");

        try
        {
            // Seekable content is rewound so a retried stream is written whole; non-seekable
            // content is copied from wherever it stands.
            if (content.CanSeek)
                content.Position = 0;

            // CreateNew fails rather than overwrite if the temporary name already exists.
            await using (var outStream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await content.CopyToAsync(outStream);
                await outStream.FlushAsync();
                // Forces the bytes to disk before the rename, so the replaced file never points at
                // unwritten data.
                outStream.Flush(flushToDisk: true);
            }

            if (File.Exists(fullPath))
            {
                try
                {
                    // Passing null skips a backup copy; if Replace fails, the move with overwrite
                    // below is tried instead.
                    File.Replace(tempPath, fullPath, null);
                }
                catch
                {
                    File.Move(tempPath, fullPath, overwrite: true);
                }
            }
            else
            {
                // Throws if another writer created the target since the existence check; the catch
                // below then removes the temporary file.
                File.Move(tempPath, fullPath);
            }
        }
        catch
        {
            // The temporary file is removed on any failure, and the original exception is rethrown
            // unchanged.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // ignore temp cleanup failures
            }

            throw;
        }
    }

    /// <summary>
    /// Deletes the file.
    /// </summary>
    public Task DeleteFileAsync(string relativePath, string? expectedRevisionToken = null)
    {
        var fullPath = ResolveSafePath(relativePath);
        // Temporary paths and missing files are both silent no-ops.
        if (IsTemporarySyncFile(fullPath))
            return Task.CompletedTask;

        if (File.Exists(fullPath))
            File.Delete(fullPath);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates the folder.
    /// </summary>
    public Task CreateDirectoryAsync(string relativePath)
    {
        // Creating a folder that already exists succeeds without changes.
        Directory.CreateDirectory(ResolveSafePath(relativePath));
        return Task.CompletedTask;
    }

    /// <summary>
    /// SHA-256 of the file, in lowercase hex, or null when there is none.
    /// </summary>
    public async Task<string?> ComputeFileHashAsync(string relativePath)
    {
        var fullPath = ResolveSafePath(relativePath);
        if (IsTemporarySyncFile(fullPath))
            return null;

        if (!File.Exists(fullPath))
            return null;

        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            81920,
            FileOptions.SequentialScan);

        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream);
        // ToHexString gives uppercase digits, so lowering them yields a 64-character lowercase
        // string.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
