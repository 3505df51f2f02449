/*
 * Keeps a per-folder JSON manifest in a .foxnotes subfolder that records, for each note and each
 * image a note references, its hash, size, timestamps, status and a capped revision history. Each
 * public register method handles one note action: it loads or creates the manifest, updates one
 * entry and writes the manifest back through an atomic replace that keeps a backup. A full scan
 * reconciles every top-level file against the manifest and classifies it as tracked, modified,
 * alien, missing, deleted or in conflict. A device id and alias kept in app preferences stamp each
 * revision and each save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;

namespace FoxNotes.Services.Sync;

/// <summary>
/// Implementación nativa del servicio de manifiestos C-FIDES v1.
/// Gestiona la integridad y el historial de las notas en disco.
/// </summary>
public class FoxManifestService : IFoxManifestService
{
    // ========================================================================
    // CONSTANTES
    // ========================================================================

    private const string ManifestDirName = ".foxnotes";
    /// <summary>
    /// The manifest lives at &lt;folder&gt;/.foxnotes/manifest.json. Load, save and the scan's skip
    /// check all build their paths from these two names, so changing either makes existing
    /// manifests go unfound and new ones get created.
    /// </summary>
    private const string ManifestFileName = "manifest.json";
    /// <summary>
    /// Images whose first bytes equal this ASCII text are classified as encrypted.
    /// CheckImageHeaderAsync requests exactly Length bytes, so the read size always follows this
    /// constant.
    /// </summary>
    private const string CypImageHeader = "FoxNotesCYPIMG"; // 14 bytes ASCII

    /// <summary>
    /// Preference keys for the persisted device id and alias. If a key changes, the stored value is
    /// no longer found and a fresh id or default alias is generated.
    /// </summary>
    private const string PrefsDeviceIdKey = "FoxNotesDeviceId";
    private const string PrefsDeviceAliasKey = "FoxNotesDeviceAlias";

    /// <summary>
    /// Indented camelCase JSON with enums written by name rather than by number. A manifest holding
    /// an enum name that no longer exists fails to deserialize with JsonException, which
    /// LoadOrCreateManifestAsync treats as corruption.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Matches wiki-style image links such as [[ Archivo: foto.png | 60% ]] or [[File:
    /// a.jpg|left|200px]], with keywords in any case. Group 1 lazily captures the name and stops
    /// before the optional alignment word and the optional size, so these examples yield foto.png
    /// and a.jpg. A link with any other option, e.g. [[File: a.png|thumb]], does not match at all.
    /// </summary>
    private static readonly Regex ImageRefRegex = new Regex(
        @"\[\[\s*(?:Archivo|File):\s*([^|\]]+?)(?:\s*\|\s*(?:izquierda|left|derecha|right|centro|center))?(?:\s*\|\s*\d+(?:%|px)?)?\s*\]\]",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// All entries are lowercase, and IsSupportedExtension lowercases its input before comparing,
    /// so .PNG and .Txt are accepted too.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".fox", ".txt", ".png", ".jpg", ".jpeg", ".gif"];

    // ========================================================================
    // IDENTIDAD LOCAL DEL DISPOSITIVO
    // ========================================================================

    private static string GetPlatformName()
    {
        // Any exception from DeviceInfo falls back to the literal Device, which GetPlatformToken
        // maps to device.
        try
        {
            // DeviceInfo.Platform devuelve un DevicePlatform; se usa su representación textual
            var platform = DeviceInfo.Current.Platform;
            return platform.ToString();
        }
        catch
        {
            return "Device";
        }
    }

    private static string GetPlatformToken()
    {
        // The name is lowercased so DevicePlatform texts such as WinUI or MacCatalyst match. Both
        // winui and windows map to windows, and any name not listed, including the Device
        // fallback, becomes device.
        var platformName = GetPlatformName().ToLowerInvariant();

        return platformName switch
        {
            "android" => "android",
            "ios" => "ios",
            "maccatalyst" => "maccatalyst",
            "macos" => "macos",
            "winui" => "windows",
            "windows" => "windows",
            _ => "device"
        };
    }

    private static string GetDefaultDeviceAlias()
    {
        // Maps each platform token to a readable default alias. The device token yields FoxNotes
        // Device.
        var platformToken = GetPlatformToken();

        return platformToken switch
        {
            "android" => "Android Device",
            "ios" => "iOS Device",
            "maccatalyst" => "Mac Catalyst Device",
            "macos" => "macOS Device",
            "windows" => "Windows Device",
            _ => "FoxNotes Device"
        };
    }

    /// <summary>
    /// Returns the persisted id, or creates one from the platform token, a dash and a 32-character
    /// hex GUID (e.g. android- followed by the hex digits). The new id is saved at once, so every
    /// later call, revision and save on this install reports the same id. A blank stored value is
    /// treated as absent and replaced.
    /// </summary>
    public string GetOrCreateDeviceId()
    {
        var existing = Preferences.Default.Get(PrefsDeviceIdKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(existing))
            return existing;

        var platform = GetPlatformToken();
        var value = $"{platform}-{Guid.NewGuid():N}";
        Preferences.Default.Set(PrefsDeviceIdKey, value);
        return value;
    }

    /// <summary>
    /// Same lazy pattern as the id. A missing or blank alias is replaced by the platform default
    /// and persisted, so the returned value is never empty.
    /// </summary>
    public string GetDeviceAlias()
    {
        var existing = Preferences.Default.Get(PrefsDeviceAliasKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(existing))
            return existing;

        var value = GetDefaultDeviceAlias();
        Preferences.Default.Set(PrefsDeviceAliasKey, value);
        return value;
    }

    /// <summary>
    /// The alias is trimmed before it is stored, so '  Tablet ' becomes 'Tablet'. A null, empty or
    /// blank alias resets to the platform default: the key is removed, and GetDeviceAlias is called
    /// only for its side effect of writing the default back.
    /// </summary>
    public void SetDeviceAlias(string? alias)
    {
        var normalized = alias?.Trim();

        if (string.IsNullOrWhiteSpace(normalized))
        {
            Preferences.Default.Remove(PrefsDeviceAliasKey);
            GetDeviceAlias();
            return;
        }

        Preferences.Default.Set(PrefsDeviceAliasKey, normalized);
    }

    /// <summary>
    /// Platform carries the raw DevicePlatform text (e.g. Android), not the lowercase token used
    /// inside the device id.
    /// </summary>
    public FoxDeviceIdentity GetDeviceIdentity()
    {
        return new FoxDeviceIdentity
        {
            DeviceId = GetOrCreateDeviceId(),
            DeviceAlias = GetDeviceAlias(),
            Platform = GetPlatformName()
        };
    }

    // ========================================================================
    // HELPERS PRIVADOS
    // ========================================================================

    private static string NormalizePageName(string name)
    {
        // A blank name becomes nota. Otherwise the name is trimmed and each of the characters \ /
        // : * ? " < > | is replaced by an underscore, so ' a/b:c ' becomes a_b_c.
        if (string.IsNullOrWhiteSpace(name)) return "nota";
        return Regex.Replace(name.Trim(), @"[\\/:*?""<>|]", "_");
    }

    private static string GetDefaultFolderDisplayName(string folderPath)
    {
        // TrimEndingDirectorySeparator makes a path ending in a separator, such as C:\Notas\,
        // yield Notas instead of an empty name. A root path or any other empty result falls back
        // to FoxNotes Workspace.
        var displayName = Path.GetFileName(Path.TrimEndingDirectorySeparator(folderPath));
        return string.IsNullOrWhiteSpace(displayName)
            ? "FoxNotes Workspace"
            : displayName;
    }

    /// <summary>
    /// Determina si un nombre de archivo corresponde a una extensión soportada
    /// por el manifiesto. Comparación case-insensitive.
    /// </summary>
    internal static bool IsSupportedExtension(string ext) =>
        SupportedExtensions.Contains(ext?.ToLowerInvariant() ?? "");

    /// <summary>
    /// A name that already ends in a supported extension is returned untouched, without page-name
    /// normalization. Otherwise the base name is normalized and gets .fox when encrypted or .txt
    /// when not, so Diario becomes Diario.fox or Diario.txt.
    /// </summary>
    private static string ResolveNewNoteFileName(string folderPath, string noteName, bool isEncrypted)
    {
        var ext = Path.GetExtension(noteName).ToLowerInvariant();
        if (IsSupportedExtension(ext)) return noteName;

        var baseName = NormalizePageName(noteName);
        return isEncrypted ? baseName + ".fox" : baseName + ".txt";
    }

    /// <summary>
    /// Resolves a note name to an existing file name. A supported extension is taken as is.
    /// Otherwise the normalized base is tried on disk as .fox first and then .txt, then among
    /// manifest entries in the same order, so a note already removed from disk can still be
    /// resolved. Returns null when nothing matches, and every caller turns that into
    /// FileNotFoundException.
    /// </summary>
    private static string? ResolveExistingNoteFileName(string folderPath, string noteName, FoxFolderManifest? manifest = null)
    {
        var ext = Path.GetExtension(noteName).ToLowerInvariant();
        if (IsSupportedExtension(ext)) return noteName;

        var normalized = NormalizePageName(noteName);

        // Buscar en disco: primero .fox, luego .txt
        var foxPath = Path.Combine(folderPath, normalized + ".fox");
        if (File.Exists(foxPath)) return normalized + ".fox";

        var txtPath = Path.Combine(folderPath, normalized + ".txt");
        if (File.Exists(txtPath)) return normalized + ".txt";

        // Fallback: buscar en el manifiesto por coincidencia de base name
        if (manifest != null)
        {
            var foxEntry = manifest.Files.FirstOrDefault(f =>
                f.FileName.Equals(normalized + ".fox", StringComparison.OrdinalIgnoreCase));
            if (foxEntry != null) return foxEntry.FileName;

            var txtEntry = manifest.Files.FirstOrDefault(f =>
                f.FileName.Equals(normalized + ".txt", StringComparison.OrdinalIgnoreCase));
            if (txtEntry != null) return txtEntry.FileName;
        }

        return null;
    }

    /// <summary>Actualiza física e inventariadamente la carpeta al 100% (Escaneo Completo).</summary>
    public async Task<FoxFolderManifest> ActualizarCarpetaAsync(string folderPath, ManifestFolderKind folderKind)
    {
        // Passes folderKind so that a newly created manifest records it; an existing manifest
        // keeps its stored kind. PerformScanAsync mutates and saves the same instance that is
        // returned.
        var manifest = await LoadOrCreateManifestAsync(folderPath, folderKind);
        await PerformScanAsync(folderPath, manifest);
        return manifest;
    }

    /// <summary>
    /// Registers a note the app has just written. The file must already exist on disk under its
    /// resolved name, otherwise FileNotFoundException is thrown before anything is saved.
    /// </summary>
    public async Task<FoxFolderManifest> RegistrarNotaCreadaAsync(string folderPath, string noteName, bool isEncrypted)
    {
        var manifest = await LoadOrCreateManifestAsync(folderPath);
        var resolvedName = ResolveNewNoteFileName(folderPath, noteName, isEncrypted);
        var kind = isEncrypted ? ManifestFileKind.EncryptedNote : ManifestFileKind.PlainTextNote;

        var fullPath = Path.Combine(folderPath, resolvedName);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"No se puede registrar creación: '{resolvedName}' no existe en disco.", fullPath);

        // Leer además el archivo físico para sellar datos reales del disco en el manifiesto
        var fileInfo = new FileInfo(fullPath);
        // Hashing the real file makes the entry reflect the bytes on disk rather than what the
        // caller meant to write.
        var hash = await ComputeSha256Async(fullPath);
        var currentDeviceId = GetOrCreateDeviceId();

        var existing = manifest.Files.FirstOrDefault(f =>
            f.FileName.Equals(resolvedName, StringComparison.OrdinalIgnoreCase));

        // An entry already under this name, matched ignoring case, is reused. With an unchanged
        // hash only metadata is refreshed and no revision is added; with a different hash the
        // revision number is bumped and a Create revision is recorded. Either way the deletion
        // marks are cleared, so re-creating a deleted note revives its entry and keeps its ItemId.
        if (existing != null)
        {
            if (existing.CurrentHash == hash)
            {
                existing.Status = ManifestFileStatus.Tracked;
                existing.FileKind = kind;
                existing.SizeBytes = fileInfo.Length;
                existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                existing.LastSeenUtc = DateTime.UtcNow;
                existing.LastEditorDeviceId = currentDeviceId;
                existing.DeletedUtc = null;
                existing.DeletedByDeviceId = null;
            }
            else
            {
                existing.Status = ManifestFileStatus.Tracked;
                existing.FileKind = kind;
                existing.CurrentHash = hash;
                existing.SizeBytes = fileInfo.Length;
                existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                existing.LastSeenUtc = DateTime.UtcNow;
                existing.LastEditorDeviceId = currentDeviceId;
                existing.DeletedUtc = null;
                existing.DeletedByDeviceId = null;
                existing.CurrentRevision++;

                AddRevision(existing, manifest.HistoryLimitPerFile, new FoxRevisionEntry
                {
                    Revision = existing.CurrentRevision,
                    Hash = hash,
                    SizeBytes = existing.SizeBytes,
                    ModifiedUtc = DateTime.UtcNow,
                    Reason = ManifestRevisionReason.Create
                });
            }
        }
        else
        {
            // A new entry starts at revision 1 with a fresh 32-character ItemId and FoxNotes
            // origin, and its first history record carries the same hash and size.
            var newEntry = new FoxFileManifestEntry
            {
                ItemId = Guid.NewGuid().ToString("N"),
                FileName = resolvedName,
                Extension = Path.GetExtension(resolvedName).ToLowerInvariant(),
                FileKind = kind,
                Status = ManifestFileStatus.Tracked,
                CurrentRevision = 1,
                CurrentHash = hash,
                SizeBytes = fileInfo.Length,
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                FirstSeenUtc = DateTime.UtcNow,
                LastSeenUtc = DateTime.UtcNow,
                LastEditorDeviceId = currentDeviceId,
                Origin = ManifestFileOrigin.FoxNotes
            };
            AddRevision(newEntry, manifest.HistoryLimitPerFile, new FoxRevisionEntry
            {
                Revision = 1,
                Hash = hash,
                SizeBytes = fileInfo.Length,
                ModifiedUtc = DateTime.UtcNow,
                Reason = ManifestRevisionReason.Create
            });
            manifest.Files.Add(newEntry);
        }

        // The manifest is written only once the entry is complete, so an earlier failure such as a
        // missing file or a hashing error leaves the stored manifest unchanged.
        await SaveManifestAtomicAsync(manifest, folderPath);
        return manifest;
    }

    public async Task<FoxFolderManifest> RegistrarNotaGuardadaAsync(string folderPath, string noteName)
    {
        var manifest = await LoadOrCreateManifestAsync(folderPath);
        // The manifest loaded here serves only to resolve the name. RegisterFileActionAsync loads
        // it again from disk and performs the update and the save itself.
        var resolvedName = ResolveExistingNoteFileName(folderPath, noteName, manifest);
        if (resolvedName == null)
            throw new FileNotFoundException($"No se puede registrar guardado: '{noteName}' no se resolvió a ningún archivo conocido.");

        return await RegisterFileActionAsync(folderPath, resolvedName, ManifestRevisionReason.Save);
    }

    /// <summary>
    /// Marks a note as deleted without checking the disk, so it still works after the file has been
    /// removed. Resolution can succeed through the manifest fallback even when neither the .fox nor
    /// the .txt file exists.
    /// </summary>
    public async Task<FoxFolderManifest> RegistrarNotaBorradaAsync(string folderPath, string noteName)
    {
        var manifest = await LoadOrCreateManifestAsync(folderPath);
        var resolvedName = ResolveExistingNoteFileName(folderPath, noteName, manifest);
        if (resolvedName == null)
            throw new FileNotFoundException($"No se puede registrar borrado: '{noteName}' no existe en el manifiesto.");

        // The explicit lookup is still needed, because a name with a supported extension comes
        // back from the resolver without any check that the manifest holds it.
        var entry = manifest.Files.FirstOrDefault(f =>
            f.FileName.Equals(resolvedName, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
            throw new FileNotFoundException($"No se puede registrar borrado: '{resolvedName}' no está en el manifiesto.");

        // The entry is kept rather than removed, so the folder remembers the deletion. Its last
        // hash and size are copied into the Delete revision; for example, revision 4 becomes 5.
        entry.Status = ManifestFileStatus.Deleted;
        entry.CurrentRevision++;
        entry.DeletedUtc = DateTime.UtcNow;
        entry.DeletedByDeviceId = GetOrCreateDeviceId();
        entry.LastEditorDeviceId = GetOrCreateDeviceId();
        entry.LastSeenUtc = DateTime.UtcNow;

        AddRevision(entry, manifest.HistoryLimitPerFile, new FoxRevisionEntry
        {
            Revision = entry.CurrentRevision,
            Hash = entry.CurrentHash,
            SizeBytes = entry.SizeBytes,
            ModifiedUtc = DateTime.UtcNow,
            Reason = ManifestRevisionReason.Delete
        });

        await SaveManifestAtomicAsync(manifest, folderPath);
        return manifest;
    }

    /// <summary>
    /// Replaces the entry for oldName with one for newName while keeping its identity: ItemId,
    /// first-seen time, origin and history carry over, and the new file is rehashed and
    /// reclassified from disk. The file must already have been renamed on disk, because the new
    /// name has to exist.
    /// </summary>
    public async Task<FoxFolderManifest> RegistrarNotaRenombradaAsync(string folderPath, string oldName, string newName)
    {
        var manifest = await LoadOrCreateManifestAsync(folderPath);
        var resolvedOld = ResolveExistingNoteFileName(folderPath, oldName, manifest);
        if (resolvedOld == null)
            throw new FileNotFoundException($"No se puede renombrar: '{oldName}' no existe en el manifiesto.");

        var oldEntry = manifest.Files.FirstOrDefault(f =>
            f.FileName.Equals(resolvedOld, StringComparison.OrdinalIgnoreCase));
        if (oldEntry == null)
            throw new FileNotFoundException($"No se puede renombrar: '{resolvedOld}' no está en el manifiesto.");

        // Determinar nombre final: si newName ya tiene extensión soportada, se respeta.
        // Si solo es un nombre base (sin extensión), deducir la extensión de los archivos en disco.
        var newExt = Path.GetExtension(newName).ToLowerInvariant();
        string resolvedNew;
        // Example: newName Plan:2.txt keeps .txt and becomes Plan_2.txt. A bare newName Plan
        // becomes Plan.fox if that file exists, else Plan.txt if that exists, else Plan plus the
        // old entry's stored extension.
        if (IsSupportedExtension(newExt))
        {
            // El usuario ya proveyó nombre+extensión, respetamos pero normalizamos el base
            var baseName = Path.GetFileNameWithoutExtension(newName);
            resolvedNew = NormalizePageName(baseName) + newExt;
        }
        else
        {
            // Solo nombre base: buscar en disco para ver si hay .fox o .txt
            var normalized = NormalizePageName(newName);
            var foxPath = Path.Combine(folderPath, normalized + ".fox");
            var txtPath = Path.Combine(folderPath, normalized + ".txt");

            if (File.Exists(foxPath)) resolvedNew = normalized + ".fox";
            else if (File.Exists(txtPath)) resolvedNew = normalized + ".txt";
            else resolvedNew = normalized + oldEntry.Extension;
        }

        // Refuses to take a name that a different entry already owns. Renaming to the same name,
        // or to a variant that differs only in case, passes this check.
        if (manifest.Files.Any(f =>
            f.FileName.Equals(resolvedNew, StringComparison.OrdinalIgnoreCase) &&
            !f.FileName.Equals(resolvedOld, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Ya existe un registro para '{resolvedNew}'.");
        }

        var fullPathNew = Path.Combine(folderPath, resolvedNew);
        if (!File.Exists(fullPathNew))
            throw new FileNotFoundException($"El archivo renombrado '{resolvedNew}' no existe en disco.");

        var fileInfo = new FileInfo(fullPathNew);
        var newHash = await ComputeSha256Async(fullPathNew);
        var kind = await ClassifyFileKindAsync(fullPathNew);

        // The new revision is the old one plus one, e.g. 7 to 8. History and SyncStateByPeer are
        // copied into new collections that hold the same element objects, while ReferencedImages
        // is the very list instance of the old entry.
        var newEntry = new FoxFileManifestEntry
        {
            ItemId = oldEntry.ItemId,
            FileName = resolvedNew,
            Extension = Path.GetExtension(resolvedNew).ToLowerInvariant(),
            FileKind = kind,
            Status = ManifestFileStatus.Tracked,
            CurrentRevision = oldEntry.CurrentRevision + 1,
            CurrentHash = newHash,
            SizeBytes = fileInfo.Length,
            LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
            FirstSeenUtc = oldEntry.FirstSeenUtc,
            LastSeenUtc = DateTime.UtcNow,
            LastEditorDeviceId = GetOrCreateDeviceId(),
            Origin = oldEntry.Origin,
            DeletedUtc = null,
            DeletedByDeviceId = null,
            ReferencedImages = oldEntry.ReferencedImages,
            History = new List<FoxRevisionEntry>(oldEntry.History),
            SyncStateByPeer = new Dictionary<string, FoxItemPeerSyncState>(oldEntry.SyncStateByPeer)
        };

        AddRevision(newEntry, manifest.HistoryLimitPerFile, new FoxRevisionEntry
        {
            Revision = newEntry.CurrentRevision,
            Hash = newHash,
            SizeBytes = newEntry.SizeBytes,
            ModifiedUtc = DateTime.UtcNow,
            Reason = ManifestRevisionReason.Rename
        });

        // The old entry is dropped and the new one appended, so renamed entries move to the end of
        // Files.
        manifest.Files.Remove(oldEntry);
        manifest.Files.Add(newEntry);

        await SaveManifestAtomicAsync(manifest, folderPath);
        return manifest;
    }

    /// <summary>
    /// Persists a manifest the caller has changed. Like every save, it restamps the device id,
    /// alias and update time on that instance.
    /// </summary>
    public async Task GuardarManifiestoAsync(string folderPath, FoxFolderManifest manifest)
    {
        await SaveManifestAtomicAsync(manifest, folderPath);
    }

    /// <summary>
    /// Compares one file with its manifest entry without changing or saving the manifest. A hash is
    /// computed only when needed, and HashWasComputed tells the caller whether CurrentHash was
    /// filled. When the file is neither on disk nor in the manifest, no case applies and the result
    /// keeps its default Status and no message.
    /// </summary>
    public async Task<FileManifestComparison> CompararArchivoAsync(string folderPath, string fileName, FoxFolderManifest manifest)
    {
        var fullPath = Path.Combine(folderPath, fileName);
        var existsOnDisk = File.Exists(fullPath);
        var manifestEntry = manifest.Files.FirstOrDefault(f => f.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        var existsInManifest = manifestEntry != null;

        var result = new FileManifestComparison
        {
            FileName = fileName,
            ExistsOnDisk = existsOnDisk,
            ExistsInManifest = existsInManifest
        };

        // Caso 1: Missing o Deleted
        if (!existsOnDisk && manifestEntry != null)
        {
            // A file gone from disk stays Deleted if that was recorded, otherwise it is Missing.
            // The previous values come from the entry, so the caller can see what was lost.
            result.Status = (manifestEntry.Status == ManifestFileStatus.Deleted)
                ? ManifestFileStatus.Deleted
                : ManifestFileStatus.Missing;

            result.PreviousHash = manifestEntry.CurrentHash;
            result.PreviousSizeBytes = manifestEntry.SizeBytes;
            result.PreviousLastWriteTimeUtc = manifestEntry.LastWriteTimeUtc;

            result.Message = manifestEntry.Status == ManifestFileStatus.Deleted
                ? "Archivo borrado intencionalmente."
                : "Archivo desaparecido sin registro.";
            return result;
        }

        // Caso 2: Alien
        if (existsOnDisk && !existsInManifest)
        {
            // A file absent from the manifest is always hashed, so the caller gets a full
            // fingerprint of the alien file.
            result.Status = ManifestFileStatus.Alien;
            result.CurrentHash = await ComputeSha256Async(fullPath);
            result.CurrentSizeBytes = new FileInfo(fullPath).Length;
            result.CurrentLastWriteTimeUtc = new FileInfo(fullPath).LastWriteTimeUtc;
            result.HashWasComputed = true;

            result.Message = "Archivo externo detectado.";
            return result;
        }

        // Caso 3: Existe en ambos
        if (existsOnDisk && manifestEntry != null)
        {
            var fileInfo = new FileInfo(fullPath);
            result.PreviousHash = manifestEntry.CurrentHash;
            result.PreviousSizeBytes = manifestEntry.SizeBytes;
            result.PreviousLastWriteTimeUtc = manifestEntry.LastWriteTimeUtc;
            result.CurrentSizeBytes = fileInfo.Length;
            result.CurrentLastWriteTimeUtc = fileInfo.LastWriteTimeUtc;

            // A recorded conflict takes precedence over any comparison and is returned without
            // hashing.
            if (manifestEntry.Status == ManifestFileStatus.Conflict)
            {
                result.Status = ManifestFileStatus.Conflict;
                result.Message = "El archivo está marcado como conflicto y requiere resolución explícita.";
                return result;
            }

            // A file present on disk while recorded as deleted is reported as a conflict and
            // hashed, since it may be a restoration or a concurrent edit.
            if (manifestEntry.Status == ManifestFileStatus.Deleted)
            {
                result.Status = ManifestFileStatus.Conflict;
                result.Message = "El archivo existe en disco, pero el manifiesto lo tenía marcado como borrado. Posible restauración o conflicto.";
                result.HashWasComputed = true;
                result.CurrentHash = await ComputeSha256Async(fullPath);
                return result;
            }

            var sameSize = fileInfo.Length == manifestEntry.SizeBytes;
            // Fast path: equal size and write times no more than 2 seconds apart count as
            // unchanged without hashing. Example: disk 10:00:01.5 against manifest 10:00:00.0
            // differs by 1.5 s, so the file is Tracked; a 3-second gap or any size change falls
            // through to hashing.
            var sameTime = Math.Abs((fileInfo.LastWriteTimeUtc - manifestEntry.LastWriteTimeUtc).TotalSeconds) <= 2.0;

            if (sameSize && sameTime)
            {
                result.Status = ManifestFileStatus.Tracked;
                result.Message = "Coincide en tamaño y fecha.";
                return result;
            }

            result.HashWasComputed = true;
            result.CurrentHash = await ComputeSha256Async(fullPath);

            // The same hash with different metadata still counts as Tracked, e.g. a file touched
            // or copied without edits.
            if (result.CurrentHash == manifestEntry.CurrentHash)
            {
                result.Status = ManifestFileStatus.Tracked;
                result.Message = "Hash coincide. Solo metadatos de fecha cambiaron.";
            }
            else
            {
                result.Status = ManifestFileStatus.Modified;
                result.Message = "El contenido del archivo ha cambiado.";
            }
        }

        return result;
    }

    /// <summary>
    /// Reconciles every top-level file with the manifest in passes: reference set, disk list,
    /// per-file update, orphan images, missing entries, then a single save. The reference set must
    /// come first, because it decides which images are scanned at all and which manifest images
    /// count as orphans.
    /// </summary>
    private async Task PerformScanAsync(string folderPath, FoxFolderManifest manifest)
    {
        var referencedImages = await BuildReferencedImageSetAsync(folderPath);
        var diskFiles = ScanTrackableFiles(folderPath, referencedImages);

        // Limpiar shadow files conflict del manifiesto para garantizar que nunca sean registrados como entradas
        manifest.Files.RemoveAll(f => IsConflictShadowFile(f.FileName));

        // Shadow entries were removed just before this lookup is built. ToDictionary throws
        // ArgumentException if two entries have names equal ignoring case, so entries must stay
        // unique by name.
        var manifestLookup = manifest.Files.ToDictionary(f => f.FileName, f => f, StringComparer.OrdinalIgnoreCase);
        var currentDeviceId = GetOrCreateDeviceId();

        foreach (var diskFileName in diskFiles)
        {
            var fullPath = Path.Combine(folderPath, diskFileName);
            var fileInfo = new FileInfo(fullPath);
            var ext = Path.GetExtension(diskFileName).ToLowerInvariant();

            var existing = manifestLookup.GetValueOrDefault(diskFileName);

            // Reference lists are refreshed for every scanned file, conflicted ones included. Only
            // .txt files yield references.
            var refs = await ExtractReferencedImagesForFileAsync(fullPath, diskFileName);

            if (existing != null)
            {
                existing.ReferencedImages = refs;

                // Conflicted entries keep their recorded state; the scan only updates LastSeenUtc.
                if (existing.Status == ManifestFileStatus.Conflict)
                {
                    existing.LastSeenUtc = DateTime.UtcNow;
                    continue;
                }

                if (existing.Status == ManifestFileStatus.Deleted)
                {
                    var kind = await ClassifyFileKindAsync(fullPath);
                    var hash = await ComputeSha256Async(fullPath);

                    // Images reach this loop only when a note references them, so a deleted image
                    // found on disk is always restored as Tracked with a Restore revision. A
                    // deleted note that reappears always becomes Conflict, and that branch leaves
                    // DeletedUtc and DeletedByDeviceId in place.
                    if (IsImageExtension(ext) && referencedImages.Contains(diskFileName))
                    {
                        existing.Status = ManifestFileStatus.Tracked;
                        existing.FileKind = kind;
                        existing.CurrentHash = hash;
                        existing.SizeBytes = fileInfo.Length;
                        existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                        existing.CurrentRevision++;
                        existing.LastSeenUtc = DateTime.UtcNow;
                        existing.LastEditorDeviceId = currentDeviceId;
                        existing.DeletedUtc = null;
                        existing.DeletedByDeviceId = null;
                        AddRevision(existing, manifest.HistoryLimitPerFile, new FoxRevisionEntry
                        {
                            Revision = existing.CurrentRevision,
                            Hash = existing.CurrentHash,
                            SizeBytes = existing.SizeBytes,
                            ModifiedUtc = DateTime.UtcNow,
                            Reason = ManifestRevisionReason.Restore
                        });
                    }
                    else
                    {
                        // Resurrección ambigua de un archivo borrado => Conflict directo
                        existing.Status = ManifestFileStatus.Conflict;
                        existing.FileKind = kind;
                        existing.CurrentHash = hash;
                        existing.SizeBytes = fileInfo.Length;
                        existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                        existing.CurrentRevision++;
                        existing.LastSeenUtc = DateTime.UtcNow;
                        existing.LastEditorDeviceId = currentDeviceId;

                        AddRevision(existing, manifest.HistoryLimitPerFile, new FoxRevisionEntry
                        {
                            Revision = existing.CurrentRevision,
                            Hash = existing.CurrentHash,
                            SizeBytes = existing.SizeBytes,
                            ModifiedUtc = DateTime.UtcNow,
                            Reason = ManifestRevisionReason.Restore
                        });
                    }
                }
                else
                {
                    // Same 2-second size and time fast path as CompararArchivoAsync. Missing or
                    // Modified entries found unchanged go back to Tracked.
                    var sameSize = fileInfo.Length == existing.SizeBytes;
                    var sameTime = Math.Abs((fileInfo.LastWriteTimeUtc - existing.LastWriteTimeUtc).TotalSeconds) <= 2.0;

                    if (sameSize && sameTime)
                    {
                        existing.Status = ManifestFileStatus.Tracked;
                        existing.LastSeenUtc = DateTime.UtcNow;
                        existing.DeletedUtc = null;
                        existing.DeletedByDeviceId = null;
                    }
                    else
                    {
                        var contentHash = await ComputeSha256Async(fullPath);

                        // Identical content with new metadata: size and time are updated so the
                        // next scan can take the fast path, but no revision is added.
                        if (contentHash == existing.CurrentHash)
                        {
                            existing.Status = ManifestFileStatus.Tracked;
                            existing.LastSeenUtc = DateTime.UtcNow;
                            existing.SizeBytes = fileInfo.Length;
                            existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                            existing.DeletedUtc = null;
                            existing.DeletedByDeviceId = null;
                        }
                        else
                        {
                            // Changed content gets Modified status and an ExternalChange revision.
                            // Size and time are stored as well, so the next scan finds them equal
                            // and resets the status to Tracked; Modified lasts only until then
                            // unless the file changes again. LastEditorDeviceId is not updated in
                            // this branch.
                            existing.Status = ManifestFileStatus.Modified;
                            existing.CurrentHash = contentHash;
                            existing.CurrentRevision++;
                            existing.SizeBytes = fileInfo.Length;
                            existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                            existing.LastSeenUtc = DateTime.UtcNow;
                            existing.DeletedUtc = null;
                            existing.DeletedByDeviceId = null;

                            AddRevision(existing, manifest.HistoryLimitPerFile, new FoxRevisionEntry
                            {
                                Revision = existing.CurrentRevision,
                                Hash = contentHash,
                                SizeBytes = existing.SizeBytes,
                                ModifiedUtc = DateTime.UtcNow,
                                Reason = ManifestRevisionReason.ExternalChange
                            });
                        }
                    }
                }
            }
            else
            {
                // A file unknown to the manifest is imported as Alien, with ExternalImport origin,
                // revision 1 and an Import revision, and it is added to the lookup too.
                var kind = await ClassifyFileKindAsync(fullPath);
                var hash = await ComputeSha256Async(fullPath);
                var entry = new FoxFileManifestEntry
                {
                    ItemId = Guid.NewGuid().ToString("N"),
                    FileName = diskFileName,
                    Extension = Path.GetExtension(diskFileName).ToLowerInvariant(),
                    FileKind = kind,
                    Status = ManifestFileStatus.Alien,
                    CurrentRevision = 1,
                    CurrentHash = hash,
                    SizeBytes = fileInfo.Length,
                    LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                    FirstSeenUtc = DateTime.UtcNow,
                    LastSeenUtc = DateTime.UtcNow,
                    LastEditorDeviceId = currentDeviceId,
                    Origin = ManifestFileOrigin.ExternalImport,
                    ReferencedImages = refs
                };
                AddRevision(entry, manifest.HistoryLimitPerFile, new FoxRevisionEntry
                {
                    Revision = 1,
                    Hash = entry.CurrentHash,
                    SizeBytes = entry.SizeBytes,
                    ModifiedUtc = DateTime.UtcNow,
                    Reason = ManifestRevisionReason.Import
                });
                manifest.Files.Add(entry);
                manifestLookup[diskFileName] = entry;
            }
        }

        // Case-insensitive set of the scanned names, used to find entries whose file is no longer
        // among them.
        var diskNames = new HashSet<string>(diskFiles, StringComparer.OrdinalIgnoreCase);

        // Marcar imágenes huérfanas como borradas (salvo las ya borradas o en conflicto)
        foreach (var entry in manifest.Files.Where(e => IsImageExtension(e.Extension) && !referencedImages.Contains(e.FileName) && e.Status != ManifestFileStatus.Deleted && e.Status != ManifestFileStatus.Conflict).ToList())
        {
            // Image entries that no .txt note references any more are marked Deleted even if the
            // file still exists on disk. The matches are collected with ToList before any of them
            // is marked. Deleted and Conflict images are skipped, so repeated scans add no further
            // revisions.
            MarkEntryAsDeleted(entry, manifest.HistoryLimitPerFile, currentDeviceId);
        }

        // Notes, and images still referenced, that are absent from disk become Missing without a
        // revision, while Deleted and Conflict entries keep their status. Unreferenced images were
        // already marked Deleted in the pass above, so they do not reach this one.
        foreach (var entry in manifest.Files.Where(e =>
            !diskNames.Contains(e.FileName) &&
            ShouldRemainTrackedWhenMissing(e, referencedImages) &&
            e.Status != ManifestFileStatus.Deleted &&
            e.Status != ManifestFileStatus.Conflict))
        {
            entry.Status = ManifestFileStatus.Missing;
            entry.LastSeenUtc = DateTime.UtcNow;
        }

        // The manifest is saved even when nothing changed, so every scan also restamps UpdatedUtc
        // and the saving device.
        await SaveManifestAtomicAsync(manifest, folderPath);
    }

    /// <summary>
    /// Shared update path for note saves. The file must exist, and a revision with the given reason
    /// is added only when its hash differs from the entry's. Unknown files are added as tracked
    /// FoxNotes entries at revision 1. Image references come only from .txt files and, unlike in
    /// the scan, are stored as written in the note, folders included.
    /// </summary>
    private async Task<FoxFolderManifest> RegisterFileActionAsync(string folderPath, string fileName, ManifestRevisionReason reason, ManifestFolderKind? folderKind = null)
    {
        var manifest = await LoadOrCreateManifestAsync(folderPath, folderKind);
        var fullPath = Path.Combine(folderPath, fileName);

        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"No se puede registrar acción para '{fileName}'. El archivo no existe en disco.", fullPath);

        var fileInfo = new FileInfo(fullPath);
        var existing = manifest.Files.FirstOrDefault(f => f.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        var kind = await ClassifyFileKindAsync(fullPath);

        var refs = Path.GetExtension(fileName).Equals(".txt", StringComparison.OrdinalIgnoreCase)
            ? ExtractReferencedImages(await File.ReadAllTextAsync(fullPath, Encoding.UTF8))
            : new List<string>();

        var hash = await ComputeSha256Async(fullPath);
        var currentDeviceId = GetOrCreateDeviceId();

        if (existing == null)
        {
            existing = new FoxFileManifestEntry
            {
                ItemId = Guid.NewGuid().ToString("N"),
                FileName = fileName,
                Extension = Path.GetExtension(fileName).ToLowerInvariant(),
                FileKind = kind,
                Status = ManifestFileStatus.Tracked,
                CurrentRevision = 1,
                CurrentHash = hash,
                SizeBytes = fileInfo.Length,
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                FirstSeenUtc = DateTime.UtcNow,
                LastSeenUtc = DateTime.UtcNow,
                LastEditorDeviceId = currentDeviceId,
                Origin = ManifestFileOrigin.FoxNotes,
                ReferencedImages = refs
            };
            manifest.Files.Add(existing);

            AddRevision(existing, manifest.HistoryLimitPerFile, new FoxRevisionEntry
            {
                Revision = 1,
                Hash = hash,
                SizeBytes = fileInfo.Length,
                ModifiedUtc = DateTime.UtcNow,
                Reason = reason
            });
        }
        else
        {
            if (existing.CurrentHash == hash)
            {
                existing.Status = ManifestFileStatus.Tracked;
                existing.FileKind = kind;
                existing.SizeBytes = fileInfo.Length;
                existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                existing.LastSeenUtc = DateTime.UtcNow;
                existing.LastEditorDeviceId = currentDeviceId;
                existing.ReferencedImages = refs;
                existing.DeletedUtc = null;
                existing.DeletedByDeviceId = null;
            }
            else
            {
                existing.Status = ManifestFileStatus.Tracked;
                existing.FileKind = kind;
                existing.CurrentHash = hash;
                existing.SizeBytes = fileInfo.Length;
                existing.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                existing.LastSeenUtc = DateTime.UtcNow;
                existing.LastEditorDeviceId = currentDeviceId;
                existing.ReferencedImages = refs;
                existing.DeletedUtc = null;
                existing.DeletedByDeviceId = null;
                existing.CurrentRevision++;

                AddRevision(existing, manifest.HistoryLimitPerFile, new FoxRevisionEntry
                {
                    Revision = existing.CurrentRevision,
                    Hash = hash,
                    SizeBytes = existing.SizeBytes,
                    ModifiedUtc = DateTime.UtcNow,
                    Reason = reason
                });
            }
        }

        await SaveManifestAtomicAsync(manifest, folderPath);
        return manifest;
    }

    // ========================================================================
    // CARGA Y GUARDADO (ATÓMICO Y DURADERO)
    // ========================================================================

    private async Task<FoxFolderManifest> LoadOrCreateManifestAsync(string folderPath, ManifestFolderKind? defaultKind = null)
    {
        // The .foxnotes folder is created on every load, so a later save or a rename of a corrupt
        // file always has a place to go.
        var manifestDir = Path.Combine(folderPath, ManifestDirName);

        // Siempre garantizar que la carpeta .foxnotes exista en disco
        if (!Directory.Exists(manifestDir))
        {
            Directory.CreateDirectory(manifestDir);
        }

        var manifestPath = Path.Combine(manifestDir, ManifestFileName);

        if (File.Exists(manifestPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(manifestPath, Encoding.UTF8);
                // A JSON literal null deserializes to null and skips this block, so a fresh
                // manifest is created and saved over the file.
                var existing = JsonSerializer.Deserialize<FoxFolderManifest>(json, JsonOptions);
                if (existing != null)
                {
                    existing.Files ??= new();
                    existing.Peers ??= new();

                    // Older or partial manifests are completed in memory: null collections become
                    // empty, a history limit of zero or less becomes 50, and a blank display name
                    // is taken from the folder name. These changes reach disk only with the next
                    // save.
                    existing.HistoryLimitPerFile = existing.HistoryLimitPerFile > 0
                        ? existing.HistoryLimitPerFile
                        : 50;

                    if (string.IsNullOrWhiteSpace(existing.FolderDisplayName))
                        existing.FolderDisplayName = GetDefaultFolderDisplayName(folderPath);

                    // Inicializar campos nulos por defecto en las entradas cargadas
                    foreach (var f in existing.Files)
                    {
                        f.ReferencedImages ??= new();
                        f.History ??= new();
                        f.SyncStateByPeer ??= new();

                        // Migración suave: completar ItemId y extensión si están vacíos
                        if (string.IsNullOrWhiteSpace(f.ItemId))
                            f.ItemId = Guid.NewGuid().ToString("N");

                        // A missing extension is derived from the file name, so Foto.PNG gives
                        // .png. An entry without an ItemId got a random one just above, and it
                        // gets a different one on each load until the manifest is saved.
                        if (string.IsNullOrWhiteSpace(f.Extension) && !string.IsNullOrWhiteSpace(f.FileName))
                            f.Extension = Path.GetExtension(f.FileName).ToLowerInvariant();
                    }
                    return existing;
                }
            }
            catch (JsonException)
            {
                // Manifiesto corrupto: renombrar e iniciar uno nuevo
                var corruptName = $"manifest.corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
                // A manifest that fails to parse is moved aside as
                // manifest.corrupt-yyyyMMdd-HHmmss.json and a new empty manifest takes its place,
                // so the active file starts without that tracking history. Two corruptions within
                // the same second overwrite the earlier copy. Other I/O errors are not caught and
                // propagate to the caller.
                File.Move(manifestPath, Path.Combine(manifestDir, corruptName), overwrite: true);
            }
        }

        // New manifests start at version 1 with a history limit of 50, and with the default folder
        // kind when none was passed. They are saved at once, so the file exists after the first
        // call.
        var newManifest = new FoxFolderManifest
        {
            ManifestVersion = 1,
            FolderKind = defaultKind.GetValueOrDefault(),
            FolderId = Guid.NewGuid().ToString("N"),
            FolderDisplayName = GetDefaultFolderDisplayName(folderPath),
            CreatedUtc = DateTime.UtcNow,
            UpdatedUtc = DateTime.UtcNow,
            GeneratedByDeviceId = GetOrCreateDeviceId(),
            GeneratedByDeviceAlias = GetDeviceAlias(),
            HistoryLimitPerFile = 50,
            Files = new List<FoxFileManifestEntry>()
        };

        await SaveManifestAtomicAsync(newManifest, folderPath);
        return newManifest;
    }

    /// <summary>
    /// Guardado duradero atómico: escribe en temporal único, hace flush/close,
    /// y reemplaza con semántica atómica + copia de seguridad .bak.
    /// </summary>
    private async Task SaveManifestAtomicAsync(FoxFolderManifest manifest, string folderPath)
    {
        // Every save stamps the current device and time onto the caller's manifest instance, so
        // the stored manifest always names the device that last wrote it.
        manifest.GeneratedByDeviceId = GetOrCreateDeviceId();
        manifest.GeneratedByDeviceAlias = GetDeviceAlias();
        manifest.UpdatedUtc = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(manifest.FolderDisplayName))
            manifest.FolderDisplayName = GetDefaultFolderDisplayName(folderPath);

        var manifestDir = Path.Combine(folderPath, ManifestDirName);
        if (!Directory.Exists(manifestDir))
            Directory.CreateDirectory(manifestDir);

        // Semántica duradera: temporal único + close (FlushAsync via WriteAllTextAsync) + Replace + .bak
        var tmpPath = Path.Combine(
            manifestDir,
            $"manifest.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");

        // The temp name includes the process id and a new GUID, so writers never share a temp
        // file. Serialization runs before any file is touched, so a serializer error leaves the
        // disk unchanged.
        var json = JsonSerializer.Serialize(manifest, JsonOptions);

        try
        {
            await File.WriteAllTextAsync(tmpPath, json, Encoding.UTF8);
            // WriteAllTextAsync cierra el archivo (FileStream disposed), garantizando
            // que los datos están en buffer de OS antes de marcar como listo

            var finalPath = Path.Combine(manifestDir, ManifestFileName);
            var bakPath = Path.Combine(manifestDir, "manifest.bak");

            if (File.Exists(finalPath))
            {
                // Replace es atómico en filesystems soportados (NTFS, APFS, ext4)
                // bakPath actúa como respaldo del estado anterior
                try
                {
                    // File.Replace moves the temp file over manifest.json and keeps the previous
                    // version as manifest.bak in one step.
                    File.Replace(tmpPath, finalPath, bakPath);
                }
                catch
                {
                    // Fallback si Replace falla (e.g. en algunos filesystems de red)
                    if (File.Exists(bakPath)) File.Delete(bakPath);
                    // Fallback in two moves: the old manifest becomes the backup, then the temp
                    // file becomes the manifest. If the second move throws, the previous content
                    // remains in manifest.bak, and the finally block still removes the temp file.
                    File.Move(finalPath, bakPath, overwrite: true);
                    File.Move(tmpPath, finalPath, overwrite: true);
                }
            }
            else
            {
                // First save for the folder: there is no previous version, so no backup is made.
                File.Move(tmpPath, finalPath, overwrite: true);
            }
        }
        finally
        {
            // Limpiar temporal si aún existe (error inesperado)
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
        }
    }

    // ========================================================================
    // EXTRACCIÓN DE IMÁGENES REFERENCIADAS
    // ========================================================================

    private static bool IsNoteExtension(string ext) =>
        ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".fox", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names containing .conflict. anywhere, e.g. nota.conflict.android.txt, are treated as shadow
    /// copies: the scan neither lists them nor keeps manifest entries for them.
    /// </summary>
    internal static bool IsConflictShadowFile(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName) &&
        fileName.Contains(".conflict.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The four image extensions, which the scan lists only when a .txt note references the file.
    /// </summary>
    internal static bool IsImageExtension(string ext) =>
        ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides which absent entries the scan marks Missing: notes always qualify, images only while
    /// some note still references them, and any other extension never does. The stored extension is
    /// used, or one derived from the file name when it is blank.
    /// </summary>
    private static bool ShouldRemainTrackedWhenMissing(FoxFileManifestEntry entry, HashSet<string> referencedImages)
    {
        var extension = entry.Extension;
        if (string.IsNullOrWhiteSpace(extension))
            extension = Path.GetExtension(entry.FileName).ToLowerInvariant();

        if (IsNoteExtension(extension))
            return true;

        return IsImageExtension(extension) && referencedImages.Contains(entry.FileName);
    }

    /// <summary>
    /// Builds the case-insensitive set of image file names, stripped of folders, that any top-level
    /// .txt note references. .fox notes are not read, so images named only there are left out.
    /// Unreadable notes are skipped, and a missing or inaccessible folder yields an empty set,
    /// which makes every image entry an orphan in the scan.
    /// </summary>
    private async Task<HashSet<string>> BuildReferencedImageSetAsync(string folderPath)
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var notePath in Directory.EnumerateFiles(folderPath, "*.txt", SearchOption.TopDirectoryOnly))
            {
                string content;
                try
                {
                    content = await File.ReadAllTextAsync(notePath, Encoding.UTF8);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                foreach (var reference in ExtractReferencedImages(content))
                {
                    var normalized = NormalizeReferencedAssetName(reference);
                    if (!string.IsNullOrWhiteSpace(normalized))
                        referenced.Add(normalized);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }

        return referenced;
    }

    /// <summary>
    /// Per-file version of the reference extraction for a scanned file. Non-.txt files and read
    /// failures give an empty list; names are stripped of folders and deduplicated ignoring case.
    /// </summary>
    private async Task<List<string>> ExtractReferencedImagesForFileAsync(string fullPath, string fileName)
    {
        if (!Path.GetExtension(fileName).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            return new List<string>();

        try
        {
            var content = await File.ReadAllTextAsync(fullPath, Encoding.UTF8);
            return ExtractReferencedImages(content)
                .Select(NormalizeReferencedAssetName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (IOException)
        {
            return new List<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Lists the top-level file names to reconcile: every .txt and .fox note, plus images found in
    /// the reference set. Other files and conflict shadows are ignored.
    /// </summary>
    private List<string> ScanTrackableFiles(string folderPath, HashSet<string> referencedImages)
    {
        var list = new List<string>();

        try
        {
            foreach (var path in Directory.EnumerateFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly))
            {
                // Compares the name of the enumerated file's directory with .foxnotes. Enumeration
                // is top-level only, so that directory is the scanned folder itself, and every
                // file is skipped only when the folder being scanned is named .foxnotes.
                if (string.Equals(Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty), ManifestDirName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var fileName = Path.GetFileName(path);
                if (IsConflictShadowFile(fileName))
                    continue;

                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (IsNoteExtension(ext))
                {
                    list.Add(fileName);
                }
                else if (IsImageExtension(ext) && referencedImages.Contains(fileName))
                {
                    list.Add(fileName);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }

        return list;
    }

    private static string NormalizeReferencedAssetName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // Backslashes become forward slashes so Path.GetFileName strips folders on any platform; '
        // img\foto.png ' gives foto.png.
        return Path.GetFileName(name.Replace('\\', '/').Trim());
    }

    /// <summary>
    /// Same state change as RegistrarNotaBorradaAsync, used by the scan for orphan images: revision
    /// bump, deletion stamps, and a Delete revision carrying the last known hash and size.
    /// </summary>
    private void MarkEntryAsDeleted(FoxFileManifestEntry entry, int historyLimit, string currentDeviceId)
    {
        entry.Status = ManifestFileStatus.Deleted;
        entry.CurrentRevision++;
        entry.DeletedUtc = DateTime.UtcNow;
        entry.DeletedByDeviceId = currentDeviceId;
        entry.LastEditorDeviceId = currentDeviceId;
        entry.LastSeenUtc = DateTime.UtcNow;
        entry.History ??= new List<FoxRevisionEntry>();

        AddRevision(entry, historyLimit, new FoxRevisionEntry
        {
            Revision = entry.CurrentRevision,
            Hash = entry.CurrentHash,
            SizeBytes = entry.SizeBytes,
            ModifiedUtc = DateTime.UtcNow,
            Reason = ManifestRevisionReason.Delete
        });
    }

    // ========================================================================
    // HELPERS DE CÁLCULO
    // ========================================================================

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        // Streams the file through SHA-256 and returns 64 lowercase hex characters without dashes.
        // Every hash comparison in the class relies on this exact format, so stored hashes must
        // use it too.
        return BitConverter.ToString(await sha256.ComputeHashAsync(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Notes are classified by extension alone, and images additionally have their header checked.
    /// Any other extension gives UnknownSupportedFile.
    /// </summary>
    internal static async Task<ManifestFileKind> ClassifyFileKindAsync(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        return ext switch
        {
            ".fox" => ManifestFileKind.EncryptedNote,
            ".txt" => ManifestFileKind.PlainTextNote,
            ".png" or ".jpg" or ".jpeg" or ".gif" =>
                await CheckImageHeaderAsync(filePath),
            _ => ManifestFileKind.UnknownSupportedFile
        };
    }

    private static async Task<ManifestFileKind> CheckImageHeaderAsync(string filePath)
    {
        var headerBytes = new byte[16];
        try
        {
            await using var stream = File.OpenRead(filePath);
            // The buffer has room for 16 bytes, but only the header length is requested. A shorter
            // file yields a shorter string that cannot match, and any error while opening or
            // reading is swallowed, so both cases classify as PlainImage.
            var read = await stream.ReadAsync(headerBytes.AsMemory(0, CypImageHeader.Length));
            var header = Encoding.ASCII.GetString(headerBytes, 0, read);

            if (header.Equals(CypImageHeader, StringComparison.Ordinal))
                return ManifestFileKind.EncryptedImage;
        }
        catch { }

        return ManifestFileKind.PlainImage;
    }

    /// <summary>
    /// Returns the distinct names captured by ImageRefRegex, trimmed and compared ignoring case.
    /// Folders are kept as written, so callers that need bare file names pass them through
    /// NormalizeReferencedAssetName.
    /// </summary>
    private static List<string> ExtractReferencedImages(string content)
    {
        // Implementación robusta con regex compilado [[ Archivo: nombre.png | 60% ]]
        return ImageRefRegex.Matches(content)
            .Select(m => m.Groups[1].Value.Trim())
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Añade una revisión al historial y recorta si supera el límite configurado.</summary>
    private void AddRevision(FoxFileManifestEntry entry, int limit, FoxRevisionEntry rev)
    {
        // Every revision is stamped with this device's id and alias, whatever the caller set.
        rev.DeviceId = GetOrCreateDeviceId();
        rev.DeviceAlias = GetDeviceAlias();

        entry.History.Add(rev);

        // History is sorted by ModifiedUtc, and only the newest limit records are kept. Example:
        // limit 50 with 51 records skips the oldest one, while 30 records give Skip(0) and all are
        // kept. Every caller passes the limit of a manifest loaded through
        // LoadOrCreateManifestAsync, where values of zero or less were already replaced by 50.
        entry.History = entry.History
            .OrderBy(r => r.ModifiedUtc)
            .Skip(Math.Max(0, entry.History.Count - limit))
            .ToList();
    }
}
