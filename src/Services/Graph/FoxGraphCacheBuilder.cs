/*
 * Builds the vault graph from a folder's top-level notes and images and caches it per folder until
 * the files change. GetOrBuildGraphCacheAsync first builds a file index from the folder manifest
 * and a directory scan. It turns that index into a fingerprint string and returns the cached graph
 * while the fingerprint is unchanged. Otherwise it hands the index to the relationship builder and
 * stores the new graph. The cache dictionary is shared across calls and guarded by a lock, while
 * the scan and the build run outside that lock.
 */
namespace FoxNotes.Services.Graph;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FoxNotes.Services.Sync;

/// <summary>
/// Construye el grafo de la bóveda (notas e imágenes de primer nivel) desde su manifiesto y las imágenes en disco,
/// y lo reutiliza mientras ningún archivo cambie. Se ejecuta fuera del hilo de la UI.
/// </summary>
public sealed class FoxGraphCacheBuilder
{
    /// <summary>
    /// Compared against an extension already lowercased, so ".PNG" also matches.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg"];

    private readonly IFoxManifestService _manifestService;
    private readonly IFoxGraphRelationshipBuilder _relationshipBuilder = new FoxGraphRelationshipBuilder();
    /// <summary>
    /// Keyed by full folder path with ordinal, case-sensitive comparison; each value pairs a
    /// fingerprint with the graph built from it.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, FoxGraphCache Cache)> _cacheByFolder = new(StringComparer.Ordinal);
    private readonly object _cacheLock = new();

    public FoxGraphCacheBuilder(IFoxManifestService manifestService)
    {
        _manifestService = manifestService;
    }

    public async Task<FoxGraphCache> GetOrBuildGraphCacheAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        // Normalizing to a full path lets relative and absolute forms of the same folder share one
        // cache entry.
        var rootPath = Path.GetFullPath(folderPath);
        if (!Directory.Exists(rootPath))
            throw new DirectoryNotFoundException($"La carpeta de trabajo no existe: {rootPath}");

        var fileIndex = await BuildFileIndexAsync(rootPath, cancellationToken);

        // El estado (Alien, Modified) vuelve a Tracked en el siguiente escaneo sin que el archivo cambie: no cuenta.
        var fingerprint = string.Join('\n', fileIndex.Files.Select(f =>
            $"{f.ItemId}|{f.FileName}|{f.FileKind}|{f.CurrentHash}|{f.CurrentRevision}|{f.SizeBytes}|{f.LastWriteTimeUtc.Ticks}"));

        // Only the dictionary access is locked; two calls for the same folder with a stale entry
        // may both build, and the last one to store its result wins.
        lock (_cacheLock)
        {
            if (_cacheByFolder.TryGetValue(rootPath, out var cached) && cached.Fingerprint == fingerprint)
                return cached.Cache;
        }

        var relationships = await _relationshipBuilder.BuildRelationshipsAsync(rootPath, fileIndex, cancellationToken);
        var cache = new FoxGraphCache { Nodes = relationships.Nodes, Edges = relationships.Edges };
        var diag = relationships.Diagnostics;
        Console.WriteLine($"[GRAPH] Mapa de '{rootPath}': {diag.NodeCount} nodos, {diag.EdgeCount} relaciones, {diag.Warnings.Count} avisos.");

        lock (_cacheLock)
        {
            _cacheByFolder[rootPath] = (fingerprint, cache);
        }

        return cache;
    }

    /// <summary>Índice de notas e imágenes de primer nivel (sin .foxnotes/ ni archivos .conflict.). Las cifradas se indexan sin leerlas.</summary>
    private async Task<FoxGraphFileIndex> BuildFileIndexAsync(string rootPath, CancellationToken cancellationToken)
    {
        // The manifest supplies ItemId, kind, hash and revision for tracked files, while the
        // directory scan below decides which files appear at all.
        var manifest = await _manifestService.ActualizarCarpetaAsync(rootPath, ManifestFolderKind.LocalWorkspace);
        var entriesByName = new Dictionary<string, FoxFileManifestEntry>(StringComparer.OrdinalIgnoreCase);
        // Entries with a blank name or ItemId are ignored, and TryAdd keeps the first entry when
        // two names differ only in case.
        foreach (var entry in manifest.Files.Where(e => !string.IsNullOrWhiteSpace(e.FileName) && !string.IsNullOrWhiteSpace(e.ItemId)))
        {
            entriesByName.TryAdd(entry.FileName, entry);
        }

        var index = new FoxGraphFileIndex();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ordinal path order makes the index, and so the fingerprint, identical between scans of
        // an unchanged folder.
        foreach (var path in Directory.EnumerateFiles(rootPath, "*", SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fileName = Path.GetFileName(path);
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension is not (".txt" or ".fox") && !ImageExtensions.Contains(extension)) continue;
            if (FoxManifestService.IsConflictShadowFile(fileName)) continue;
            // Names are compared ignoring case and visited in ordinal order. With "Nota.txt" and
            // "nota.txt", the uppercase one ("N" sorts before "n") is indexed and the other only
            // adds a warning.
            if (!seenNames.Add(fileName))
            {
                index.Warnings.Add($"Nombre de archivo repetido (mayúsculas/minúsculas), omitido: '{fileName}'.");
                continue;
            }

            // Las imágenes sin referencias no están en el manifiesto (o figuran como Deleted) pero siguen en la bóveda.
            entriesByName.TryGetValue(fileName, out var entry);
            // Missing or Deleted entries count as untracked, just like files absent from the
            // manifest.
            var tracked = entry != null && entry.Status != ManifestFileStatus.Deleted && entry.Status != ManifestFileStatus.Missing;
            var info = new FileInfo(path);
            var kind = tracked ? entry!.FileKind : await FoxManifestService.ClassifyFileKindAsync(path);

            // An untracked file gets a stable ItemId: the first 32 lowercase hex characters of
            // SHA-256 over its lowercased name. It also gets status Alien, an empty hash and
            // revision 0. An UnknownSupportedFile kind is shown as PlainImage.
            index.Files.Add(new FoxGraphFileEntry
            {
                ItemId = entry?.ItemId ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileName.ToLowerInvariant())))[..32].ToLowerInvariant(),
                FileName = fileName,
                Extension = extension,
                AbsolutePath = path,
                FileKind = (kind == ManifestFileKind.UnknownSupportedFile ? ManifestFileKind.PlainImage : kind).ToString(),
                Status = tracked ? entry!.Status.ToString() : nameof(ManifestFileStatus.Alien),
                CurrentHash = tracked ? entry!.CurrentHash ?? "" : "",
                CurrentRevision = tracked ? entry!.CurrentRevision : 0,
                SizeBytes = info.Length,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            });
        }

        return index;
    }
}
