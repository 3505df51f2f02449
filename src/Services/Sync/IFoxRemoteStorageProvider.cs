namespace FoxNotes.Services.Sync;

/// <summary>
/// Almacenamiento remoto de una bóveda (carpeta de backup, WebDAV...). Las rutas son relativas a la raíz
/// del proveedor y usan '/'.
/// </summary>
public interface IFoxRemoteStorageProvider
{
    string PeerId { get; }
    string PeerKind { get; }
    string DisplayName { get; }

    Task<bool> FileExistsAsync(string relativePath);
    Task<bool> DirectoryExistsAsync(string relativePath);
    Task<FoxRemoteItem?> GetItemAsync(string relativePath);
    Task<IReadOnlyList<FoxRemoteItem>> ListFilesAsync(string relativeFolderPath, bool recursive = false);
    Task<Stream> OpenReadAsync(string relativePath);
    Task WriteFileAsync(string relativePath, Stream content, string? expectedRevisionToken = null);
    Task DeleteFileAsync(string relativePath, string? expectedRevisionToken = null);
    Task CreateDirectoryAsync(string relativePath);
    Task<string?> ComputeFileHashAsync(string relativePath);
}

/// <summary>Proveedor que puede renombrar en el servidor (MOVE) sin volver a subir el archivo.</summary>
public interface IFoxRemoteMoveCapableStorageProvider
{
    Task<bool> SupportsMoveAsync();
    Task MoveFileAsync(string sourceRemotePath, string targetRemotePath, bool overwrite = false);
}

/// <summary>El archivo remoto ya no tiene la revisión esperada (HTTP 412 con If-Match).</summary>
public class FoxRemoteRevisionConflictException : IOException
{
    public FoxRemoteRevisionConflictException(string message) : base(message)
    {
    }
}
