/*
 * Declares the manifest data: a folder manifest with its files, peers and revision history, the
 * per-peer sync state of each file, and the result of comparing one file with its manifest entry.
 */
namespace FoxNotes.Services.Sync;

// Tipos del manifiesto C-FIDES v1. Los nombres de los miembros de los enums se escriben en el JSON.

public enum ManifestFolderKind
{
    /// <summary>
    /// The sync engine and the graph builder load the local folder with this kind; RemoteMirror
    /// marks a remote manifest created when none could be read.
    /// </summary>
    LocalWorkspace,
    RemoteMirror
}

public enum ManifestFileKind
{
    EncryptedNote,
    PlainTextNote,
    EncryptedImage,
    PlainImage,
    /// <summary>
    /// The graph builder shows files of this kind as PlainImage.
    /// </summary>
    UnknownSupportedFile
}

public enum ManifestFileStatus
{
    Tracked,
    Modified,
    /// <summary>
    /// Missing and Deleted both make an entry count as absent for sync and as untracked in the
    /// graph index.
    /// </summary>
    Missing,
    Deleted,
    /// <summary>
    /// Given to remote files that have no manifest entry and to graph files the manifest does not
    /// track.
    /// </summary>
    Alien,
    /// <summary>
    /// The sync engine plans a reported conflict for entries with this status and runs no action on
    /// them.
    /// </summary>
    Conflict
}

public enum ManifestFileOrigin
{
    FoxNotes,
    ExternalImport
}

public enum ManifestRevisionReason
{
    Create,
    Save,
    Delete,
    Rename,
    Restore,
    ExternalChange,
    Import
}

public class FoxDeviceIdentity
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceAlias { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
}

public class FoxFolderManifest
{
    public int ManifestVersion { get; set; } = 1;
    public ManifestFolderKind FolderKind { get; set; }
    public string FolderId { get; set; } = string.Empty;
    public string FolderDisplayName { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string GeneratedByDeviceId { get; set; } = string.Empty;
    public string GeneratedByDeviceAlias { get; set; } = string.Empty;
    /// <summary>
    /// The sync engine trims each file's history to this many newest entries, keeping at least 1; a
    /// newly created remote manifest copies the local value.
    /// </summary>
    public int HistoryLimitPerFile { get; set; } = 50;
    public List<FoxFileManifestEntry> Files { get; set; } = new();
    /// <summary>
    /// A local manifest holds one peer per provider; a remote manifest holds one per device, with
    /// PeerKind "Device".
    /// </summary>
    public List<FoxManifestPeer> Peers { get; set; } = new();
}

/// <summary>Un par con el que se ha sincronizado esta carpeta (proveedor remoto o dispositivo).</summary>
public class FoxManifestPeer
{
    public string PeerId { get; set; } = string.Empty;
    public string PeerKind { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Holds the FolderId of the other side. The sync engine drops the stored sync states when this
    /// no longer matches the remote manifest.
    /// </summary>
    public string? RemoteFolderId { get; set; }
    public DateTime? LastSyncUtc { get; set; }
}

public class FoxFileManifestEntry
{
    /// <summary>
    /// Identity kept across renames; the sync engine matches local and remote entries by it rather
    /// than by name.
    /// </summary>
    public string ItemId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public ManifestFileKind FileKind { get; set; }
    public ManifestFileStatus Status { get; set; }
    public int CurrentRevision { get; set; }
    public string? CurrentHash { get; set; }
    public long SizeBytes { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public string? LastEditorDeviceId { get; set; }
    public ManifestFileOrigin Origin { get; set; }
    public DateTime? DeletedUtc { get; set; }
    public string? DeletedByDeviceId { get; set; }
    public List<string> ReferencedImages { get; set; } = new();
    public List<FoxRevisionEntry> History { get; set; } = new();
    /// <summary>
    /// Keyed by provider PeerId; entries written to the remote manifest carry an empty dictionary.
    /// </summary>
    public Dictionary<string, FoxItemPeerSyncState> SyncStateByPeer { get; set; } = new();
}

public class FoxRevisionEntry
{
    public int Revision { get; set; }
    public string? Hash { get; set; }
    public long SizeBytes { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public ManifestRevisionReason Reason { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceAlias { get; set; } = string.Empty;
}

/// <summary>Estado de un archivo tal como quedó en la última sincronización con un par (base de la comparación a tres bandas).</summary>
public class FoxItemPeerSyncState
{
    public string FileName { get; set; } = string.Empty;
    public string? Hash { get; set; }
    public int Revision { get; set; }
    /// <summary>
    /// When the listed ETag equals this value, the sync engine reuses Hash instead of hashing the
    /// remote file again.
    /// </summary>
    public string? RemoteETag { get; set; }
    public DateTime LastSyncedUtc { get; set; }
}

/// <summary>
/// The sync engine reads only Status from this and requires Tracked before a download may overwrite
/// the local file.
/// </summary>
public class FileManifestComparison
{
    public string FileName { get; set; } = string.Empty;
    public bool ExistsOnDisk { get; set; }
    public bool ExistsInManifest { get; set; }
    public ManifestFileStatus? Status { get; set; }
    public string? PreviousHash { get; set; }
    public long? PreviousSizeBytes { get; set; }
    public DateTime? PreviousLastWriteTimeUtc { get; set; }
    public string? CurrentHash { get; set; }
    public long? CurrentSizeBytes { get; set; }
    public DateTime? CurrentLastWriteTimeUtc { get; set; }
    public bool HashWasComputed { get; set; }
    public string Message { get; set; } = string.Empty;
}
