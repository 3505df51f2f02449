/*
 * Declares the contract for this device's alias and identity and for the manifest of a notes
 * folder. Refreshing a folder, and creating, saving, deleting or renaming a note in it, each yield
 * a FoxFolderManifest. That manifest can then be saved for the folder or used to compare one of
 * its files.
 */
namespace FoxNotes.Services.Sync;

/// <summary>
/// Servicio de manifiestos C-FIDES v1 (.foxnotes/manifest.json) e identidad del dispositivo.
/// </summary>
public interface IFoxManifestService
{
    string GetDeviceAlias();
    void SetDeviceAlias(string? alias);
    FoxDeviceIdentity GetDeviceIdentity();

    Task<FoxFolderManifest> ActualizarCarpetaAsync(string folderPath, ManifestFolderKind folderKind);
    Task<FoxFolderManifest> RegistrarNotaCreadaAsync(string folderPath, string noteName, bool isEncrypted);
    Task<FoxFolderManifest> RegistrarNotaGuardadaAsync(string folderPath, string noteName);
    Task<FoxFolderManifest> RegistrarNotaBorradaAsync(string folderPath, string noteName);
    Task<FoxFolderManifest> RegistrarNotaRenombradaAsync(string folderPath, string oldName, string newName);
    Task GuardarManifiestoAsync(string folderPath, FoxFolderManifest manifest);
    Task<FileManifestComparison> CompararArchivoAsync(string folderPath, string fileName, FoxFolderManifest manifest);
}
