/*
 * Declares a disposable service bound to one current folder. It lists files with an encryption
 * flag, reads, saves, renames and deletes notes, changes a note's password, and reads or saves
 * images.
 */
using FoxNotes.Services.Crypto;

namespace FoxNotes.Services;

public interface IFoxFileOrchestratorService : IDisposable
{
    void SetFolderPath(string path);
    string GetCurrentFolderPath();
    ActiveNoteContext? GetActiveContext();
    void ClearPasswordCache();
    Task<List<(string Name, bool IsEncrypted, string Route)>> GetFilesWithStatusAsync();
    bool IsEncryptedFile(string fileName);
    Task<FoxNotePackage> ReadNoteAsync(string fileName, byte[]? passwordBytes = null, IProgress<string>? progress = null);
    /// <summary>
    /// Iterations default to 100,000, and the password bytes may be omitted.
    /// </summary>
    Task SaveNoteAsync(string fileName, FoxNotePackage package, byte[]? passwordBytes = null, int iterations = 100_000);
    Task RenameNoteAsync(string oldName, string newName);
    Task DeleteNoteAsync(string fileName);
    Task ChangeNotePasswordAsync(string fileName, byte[] oldPassword, byte[] newPassword, int newIterations);
    Task<MemoryStream?> GetDecryptedImageStreamAsync(string imageFileName, byte[]? passwordBytes);
    Task SaveImageAsync(string fileName, byte[] imageBytes, bool isEncrypted, byte[]? passwordBytes = null);
}
