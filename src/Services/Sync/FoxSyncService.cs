/*
 * Synchronizes a local folder with one remote storage provider by comparing, per ItemId and hash,
 * three things: the local manifest, the remote side (its manifest plus the provider's file
 * listing), and the state stored at the last sync with that provider. SynchronizeAsync works in
 * three phases. First it reads and plans, and any exception there ends the run before anything
 * changes. Then it runs each planned step's closure in order, recording each failure and
 * continuing. Last it saves both manifests. A private SyncRun object carries what the phases
 * share: both manifests, remote files keyed by ItemId, the ordered steps and the result. Step
 * closures change local entries and that remote dictionary, and the manifests are written from
 * those changes, so saving must come last.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FoxNotes.Services.Sync;

public enum SyncActionType
{
    Upload,
    Download,
    DeleteLocal,
    DeleteRemote,
    RenameLocal,
    RenameRemote,
    UpdateState,
    /// <summary>
    /// Some Conflict actions carry a closure that still acts (keeping both versions, re-uploading
    /// or restoring), while others have none and only report.
    /// </summary>
    Conflict
}

public class SyncAction
{
    public SyncActionType Type { get; set; }
    public string ItemId { get; set; } = string.Empty;
    public string? LocalRelativePath { get; set; }
    public string? RemoteRelativePath { get; set; }
    /// <summary>
    /// Set only by rename actions, which leave LocalRelativePath and RemoteRelativePath null.
    /// </summary>
    public string? SourceRelativePath { get; set; }
    public string? TargetRelativePath { get; set; }
    public string? Message { get; set; }
}

public class SyncPlan
{
    public List<SyncAction> Actions { get; } = new();
}

public class SyncResult
{
    public SyncPlan Plan { get; } = new();
    public int ActionsExecuted { get; set; }
    public int ConflictsDetected { get; set; }
    public List<string> Errors { get; } = new();
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Conflicts do not count against success; only entries in Errors do.
    /// </summary>
    public bool IsSuccess => Errors.Count == 0;
}

public interface IFoxSyncService
{
    Task<SyncResult> SynchronizeAsync(string localFolderPath, IFoxRemoteStorageProvider provider);
}

/// <summary>
/// Motor de sincronización: compara por ItemId y hash el manifiesto local, el remoto
/// (.foxnotes/manifest.json en el proveedor) y el estado de la última sincronización con ese par
/// (SyncStateByPeer), y sube, baja, borra, renombra o guarda ambos lados de un conflicto.
/// </summary>
public class FoxSyncService : IFoxSyncService
{
    private const string RemoteManifestDir = ".foxnotes";
    /// <summary>
    /// The remote manifest lives at a fixed path relative to the provider's root, inside
    /// RemoteManifestDir.
    /// </summary>
    private const string RemoteManifestPath = ".foxnotes/manifest.json";

    private readonly IFoxManifestService _manifestService;

    public FoxSyncService(IFoxManifestService manifestService)
    {
        _manifestService = manifestService ?? throw new ArgumentNullException(nameof(manifestService));
    }

    public async Task<SyncResult> SynchronizeAsync(string localFolderPath, IFoxRemoteStorageProvider provider)
    {
        var lang = LocalizationManager.Current;
        var run = new SyncRun(localFolderPath, provider, _manifestService.GetDeviceIdentity());

        try
        {
            // The local manifest comes from ActualizarCarpetaAsync before anything else, and
            // planning relies on its statuses and hashes.
            run.Local = await _manifestService.ActualizarCarpetaAsync(localFolderPath, ManifestFolderKind.LocalWorkspace);
            run.RemoteManifest = await ReadRemoteManifestAsync(provider, run.Local);

            // Si el remoto ya no es la carpeta de la última sincronización (vaciada, reemplazada), el estado
            // guardado con ese par no vale: sin él nada se borra, solo se suben o bajan ambos lados.
            var peer = run.Local.Peers.FirstOrDefault(p => p.PeerId == provider.PeerId);
            // Example: the local peer entry holds RemoteFolderId A, but the remote manifest now
            // has B, as happens when no readable remote manifest was found and a new one got a
            // fresh id. Every file then loses its state for this peer, so planning sees no base
            // and uploads, downloads or compares instead of deleting.
            if (peer?.RemoteFolderId != null && peer.RemoteFolderId != run.RemoteManifest.FolderId)
                run.Local.Files.ForEach(f => f.SyncStateByPeer.Remove(provider.PeerId));

            // An empty path lists the provider's root; BuildRemoteItems keeps only top-level
            // files.
            BuildRemoteItems(run, await provider.ListFilesAsync(string.Empty));
            await PlanAsync(run);
        }
        catch (Exception ex)
        {
            // Nothing has been executed or saved yet, so the run ends here with only the failure
            // summary.
            run.Result.Errors.Add(ex.Message);
            run.Result.Summary = lang.SyncSummaryFailed;
            Console.WriteLine($"[SYNC ENGINE] failed before executing: {ex.GetType().Name}: {ex.Message}");
            return run.Result;
        }

        // Steps run in their reordered plan order; a step with no closure, or whose closure
        // returns false, is not counted as executed.
        foreach (var (action, execute) in run.Steps)
        {
            try
            {
                if (execute != null && await execute(action))
                    run.Result.ActionsExecuted++;
            }
            catch (FoxRemoteRevisionConflictException)
            {
                // The step is relabelled as a conflict on the same SyncAction instance that the
                // result's plan lists.
                action.Type = SyncActionType.Conflict;
                action.Message = lang.SyncActionNameCollisionBeforeUpload;
                run.Result.ConflictsDetected++;
            }
            catch (Exception ex)
            {
                // The message names the first path the action has, falling back to its ItemId;
                // later steps still run.
                var file = action.LocalRelativePath ?? action.RemoteRelativePath ?? action.SourceRelativePath ?? action.ItemId;
                run.Result.Errors.Add($"{action.Type} {file}: {ex.Message}");
            }

            Console.WriteLine($"[SYNC ENGINE] {action.Type} {action.LocalRelativePath ?? action.RemoteRelativePath ?? action.SourceRelativePath} - {action.Message}");
        }

        // Captured before saving, so a manifest save failure can report its own summary while step
        // failures report a partial failure.
        var actionsFailed = run.Result.Errors.Count > 0;

        try
        {
            // Manifests are saved even when steps failed, so the steps that succeeded keep their
            // recorded state.
            await SaveManifestsAsync(run);
        }
        catch (Exception ex)
        {
            run.Result.Errors.Add(ex.Message);
            run.Result.Summary = lang.SyncSummaryManifestPersistFailure;
            Console.WriteLine($"[SYNC ENGINE] manifest persist ERROR {ex.GetType().Name}: {ex.Message}");
            return run.Result;
        }

        run.Result.Summary = actionsFailed ? lang.SyncSummaryPartialFailure : lang.SyncSummarySuccess;
        Console.WriteLine($"[SYNC ENGINE] done peer={provider.PeerId} actions={run.Result.ActionsExecuted}/{run.Result.Plan.Actions.Count} conflicts={run.Result.ConflictsDetected} errors={run.Result.Errors.Count}");
        return run.Result;
    }

    // ========================================================================
    // ESTADO REMOTO
    // ========================================================================

    private static async Task<FoxFolderManifest> ReadRemoteManifestAsync(IFoxRemoteStorageProvider provider, FoxFolderManifest local)
    {
        FoxFolderManifest? manifest = null;
        // A missing file or directory yields a new manifest, and unreadable JSON is logged and
        // replaced. Any other exception propagates and aborts the run before planning.
        try
        {
            await using var stream = await provider.OpenReadAsync(RemoteManifestPath);
            manifest = await JsonSerializer.DeserializeAsync<FoxFolderManifest>(stream, FoxManifestService.JsonOptions);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
        }
        catch (JsonException ex)
        {
            Console.WriteLine("[SYNC ENGINE] remote manifest unreadable, starting a new one: " + ex.Message);
        }

        // A new manifest gets a fresh FolderId, which later clears stored peer states when the
        // local peer had recorded a different one.
        manifest ??= new FoxFolderManifest
        {
            FolderKind = ManifestFolderKind.RemoteMirror,
            FolderId = Guid.NewGuid().ToString("N"),
            FolderDisplayName = provider.DisplayName,
            CreatedUtc = DateTime.UtcNow,
            HistoryLimitPerFile = local.HistoryLimitPerFile
        };
        // Deserialized JSON can carry null for these lists, which the rest of the engine iterates
        // without checks.
        manifest.Files ??= new();
        manifest.Peers ??= new();
        return manifest;
    }

    private static void BuildRemoteItems(SyncRun run, IReadOnlyList<FoxRemoteItem> listing)
    {
        // Only non-deleted remote entries are indexed by name, case-insensitively, and the first
        // one for a name wins.
        var entriesByName = new Dictionary<string, FoxFileManifestEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in run.RemoteManifest.Files.Where(f => f.Status != ManifestFileStatus.Deleted))
            entriesByName.TryAdd(entry.FileName, entry);

        foreach (var item in listing)
        {
            var name = item.RelativePath;
            // Skips directories, and anything below the root (its name differs from its last path
            // segment under either separator). Also skips conflict shadow files and unsupported
            // extensions.
            if (item.IsDirectory || Path.GetFileName(name.Replace('\\', '/')) != name || FoxManifestService.IsConflictShadowFile(name) || !FoxManifestService.IsSupportedExtension(Path.GetExtension(name)))
                continue;

            // A listed file is treated as unmanifested when no entry has its name, or when its
            // entry's ItemId is already taken by another listed file.
            if (!entriesByName.TryGetValue(name, out var entry) || run.Remote.ContainsKey(entry.ItemId))
            {
                // Archivo remoto sin entrada en el manifiesto: el mismo ítem si así se llamaba en la última
                // sincronización; si no, una nota nueva (las imágenes sueltas no se adoptan).
                var known = run.Local.Files.FirstOrDefault(f =>
                    run.BaseOf(f) is { } state && state.FileName.Equals(name, StringComparison.OrdinalIgnoreCase));
                // Example: remote "Diario.txt" has no entry, but a local entry's state for this
                // peer was last synced as "diario.txt". The file then reuses that local ItemId.
                if (known == null && FoxManifestService.IsImageExtension(Path.GetExtension(name)))
                    continue;

                // Such files start as Alien at revision 1, with ExternalImport origin and a kind
                // taken from the extension.
                entry = new FoxFileManifestEntry
                {
                    ItemId = known?.ItemId ?? Guid.NewGuid().ToString("N"),
                    FileName = name,
                    Extension = Path.GetExtension(name).ToLowerInvariant(),
                    FileKind = KindFromExtension(name),
                    Status = ManifestFileStatus.Alien,
                    CurrentRevision = 1,
                    SizeBytes = item.SizeBytes,
                    FirstSeenUtc = DateTime.UtcNow,
                    LastSeenUtc = DateTime.UtcNow,
                    Origin = ManifestFileOrigin.ExternalImport
                };
            }

            // The first listed file for an ItemId wins; later files resolving to the same id are
            // ignored.
            if (!run.Remote.ContainsKey(entry.ItemId))
                run.Remote[entry.ItemId] = new RemoteFile { ItemId = entry.ItemId, Name = name, Item = item, Entry = entry };
        }
    }

    private static async Task<string?> RemoteHashAsync(SyncRun run, RemoteFile remote, FoxItemPeerSyncState? state)
    {
        // The hash is computed once per RemoteFile and cached on it.
        if (remote.Hash != null)
            return remote.Hash;

        // When the listed ETag matches the one stored at the last sync, the stored hash is reused
        // without reading the file. Otherwise the provider's content hash is used, or the file is
        // hashed through the provider.
        if (state != null && remote.Item.ETag != null && remote.Item.ETag == state.RemoteETag)
            remote.Hash = state.Hash;
        else
            remote.Hash = remote.Item.ContentHash ?? await run.Provider.ComputeFileHashAsync(remote.Name);

        return remote.Hash;
    }

    // ========================================================================
    // PLAN
    // ========================================================================

    private async Task PlanAsync(SyncRun run)
    {
        var lang = LocalizationManager.Current;
        // Lets the new-file branch tell whether a same-named remote item is unknown locally.
        var localIds = run.Local.Files.Select(f => f.ItemId).ToHashSet();
        var handledRemote = new HashSet<string>();

        foreach (var local in run.Local.Files.ToList())
        {
            var state = run.BaseOf(local);
            var present = IsPresent(local);
            run.Remote.TryGetValue(local.ItemId, out var remote);
            if (remote != null)
                handledRemote.Add(remote.ItemId);

            // Branches, in order: a Conflict status only reports. Present on both sides is
            // compared in detail. Present locally without base state is new. Present locally with
            // base state but absent remotely was deleted remotely. Absent locally but present
            // remotely was deleted locally. Absent on both sides with base state is only marked
            // deleted. With neither, nothing is planned.
            if (local.Status == ManifestFileStatus.Conflict)
            {
                Add(run, SyncActionType.Conflict, local, remote, lang.SyncActionConflictManual, null);
                continue;
            }

            if (present && remote != null)
            {
                await PlanBothPresentAsync(run, local, remote, state);
            }
            else if (present && state == null)
            {
                // Nuevo en local. Si en remoto hay otro ítem nuevo con el mismo nombre, es el mismo archivo
                // creado en ambos lados: se unen si el contenido coincide; si no, se guardan los dos.
                var other = run.RemoteByName(local.FileName);
                // The same-named remote item counts as a parallel creation only if its ItemId is
                // unknown locally. It is then claimed, so the later pass over unmatched remote
                // files does not also download it.
                if (other != null && !localIds.Contains(other.ItemId))
                {
                    handledRemote.Add(other.ItemId);
                    // No base state is passed, so the ETag shortcut is skipped and the hash comes
                    // from the provider.
                    if (await RemoteHashAsync(run, other, null) == local.CurrentHash)
                    {
                        Add(run, SyncActionType.UpdateState, local, other, lang.SyncActionHashMatchesStateUpdated, _ =>
                        {
                            // The local entry adopts the remote ItemId, so both sides share one
                            // identity from then on.
                            local.ItemId = other.ItemId;
                            SetState(run, local, other);
                            return Task.FromResult(true);
                        });
                    }
                    else
                    {
                        Add(run, SyncActionType.Conflict, local, other, lang.SyncActionLocalNameCollisionDifferentItemId, async _ =>
                        {
                            local.ItemId = other.ItemId;
                            await KeepBothAsync(run, local, other);
                            return true;
                        });
                    }
                }
                else
                {
                    // The null RemoteRelativePath left here is what marks this upload to be moved
                    // after renames and deletes.
                    Add(run, SyncActionType.Upload, local, null, lang.SyncActionNewLocalFile, action => UploadAsync(run, action, local, null));
                }
            }
            else if (present)
            {
                // state is not null here, since the previous branch took the null case. If the
                // local file is unchanged since the last sync, the remote absence wins and the
                // local file is deleted.
                if (local.CurrentHash == state!.Hash)
                {
                    Add(run, SyncActionType.DeleteLocal, local, null, lang.SyncActionRemoteDeletePropagatesLocal, _ =>
                    {
                        File.Delete(Path.Combine(run.LocalFolder, local.FileName));
                        MarkDeleted(run, local);
                        return Task.FromResult(true);
                    });
                }
                else
                {
                    // Changed locally after the remote file vanished: the local version is
                    // uploaded again without a revision token.
                    Add(run, SyncActionType.Conflict, local, null, lang.SyncActionRemoteDeletedLocalModified, action => UploadAsync(run, action, local, null));
                }
            }
            else if (remote != null)
            {
                // Without base state both conditions fail, so a remote file whose local entry is
                // absent and was never synced with this peer is restored by download.
                if (state != null && await RemoteHashAsync(run, remote, state) == state.Hash)
                {
                    Add(run, SyncActionType.DeleteRemote, local, remote, lang.SyncActionLocalDeletePropagatesRemote, async _ =>
                    {
                        await run.Provider.DeleteFileAsync(remote.Name, remote.Item.ProviderRevisionToken);
                        // Removing it from run.Remote keeps the item out of the saved remote
                        // manifest.
                        run.Remote.Remove(remote.ItemId);
                        MarkDeleted(run, local);
                        return true;
                    });
                }
                else
                {
                    Add(run, SyncActionType.Conflict, local, remote, lang.SyncActionLocalDeletedRemoteModified,
                        _ => DownloadAsync(run, local, remote, local.FileName, ManifestRevisionReason.Restore));
                }
            }
            else if (state != null)
            {
                var message = local.Status == ManifestFileStatus.Missing
                    ? lang.SyncActionRemoteDeletedLocalMissing
                    : lang.SyncActionLocalDeletedRemoteMissing;
                // No file operation: only the entry is marked deleted and its peer state dropped.
                Add(run, SyncActionType.UpdateState, local, null, message, _ =>
                {
                    MarkDeleted(run, local);
                    return Task.FromResult(true);
                });
            }
        }

        // Los archivos locales nuevos se suben después de los renombres y borrados, que pueden liberar su nombre.
        var ordered = run.Steps.OrderBy(step => step.Action.Type == SyncActionType.Upload && step.Action.RemoteRelativePath == null ? 1 : 0).ToList();
        // OrderBy is stable, so only new-file uploads move to the end. Example: "a.txt" was
        // renamed locally to "b.txt" and a new "a.txt" created. The remote rename now runs first
        // and frees "a.txt", so the upload no longer finds the name taken by another item.
        run.Steps.Clear();
        run.Steps.AddRange(ordered);

        // What remains are remote items whose ItemId matched no local entry (deleted ones
        // included) and that were not claimed above. The downloads added here come after the moved
        // uploads.
        foreach (var remote in run.Remote.Values.Where(r => !handledRemote.Contains(r.ItemId)).ToList())
        {
            var target = remote.Name;
            // A present local file already holding the name blocks the download, and the case is
            // reported as a conflict with no action.
            if (run.Local.Files.Any(f => IsPresent(f) && f.FileName.Equals(target, StringComparison.OrdinalIgnoreCase)))
            {
                Add(run, SyncActionType.Conflict, null, remote, lang.SyncActionRemoteNameCollisionDifferentItemId, null);
                continue;
            }

            Add(run, SyncActionType.Download, null, remote, lang.SyncActionNewRemoteFile,
                _ => DownloadAsync(run, null, remote, target, ManifestRevisionReason.Import));
        }
    }

    private async Task PlanBothPresentAsync(SyncRun run, FoxFileManifestEntry local, RemoteFile remote, FoxItemPeerSyncState? state)
    {
        var lang = LocalizationManager.Current;
        var renamed = false;

        // Names are compared ignoring case, so a change only in letter case is not treated as a
        // rename.
        if (!local.FileName.Equals(remote.Name, StringComparison.OrdinalIgnoreCase))
        {
            // Without base state both sides count as renamed, which falls to the branch where the
            // local name wins.
            var localRenamed = state == null || !local.FileName.Equals(state.FileName, StringComparison.OrdinalIgnoreCase);
            var remoteRenamed = state == null || !remote.Name.Equals(state.FileName, StringComparison.OrdinalIgnoreCase);
            renamed = true;

            if (remoteRenamed && !localRenamed)
            {
                var from = local.FileName;
                var to = remote.Name;
                // Another present local file already using the target name makes this a reported
                // conflict, and content is then not compared at all.
                if (run.Local.Files.Any(f => f != local && IsPresent(f) && f.FileName.Equals(to, StringComparison.OrdinalIgnoreCase)))
                {
                    AddRename(run, SyncActionType.Conflict, local, from, to, lang.SyncActionLocalRenameCollision, null);
                    return;
                }

                AddRename(run, SyncActionType.RenameLocal, local, from, to, lang.SyncActionRemoteRenameDetected, _ =>
                {
                    File.Move(Path.Combine(run.LocalFolder, from), Path.Combine(run.LocalFolder, to));
                    // Drops deleted or missing entries that still carry the target name, so only
                    // this entry holds it in the manifest.
                    RemoveTombstone(run, local, to);
                    local.FileName = to;
                    local.Extension = Path.GetExtension(to).ToLowerInvariant();
                    AddRevision(run, local, ManifestRevisionReason.Rename);
                    // remote.Hash was filled in during planning, before any step ran. The ETag is
                    // refreshed only when the remote content still matches the base, so the stored
                    // ETag and hash keep describing the same content.
                    if (run.BaseOf(local) is { } current)
                    {
                        current.FileName = to;
                        if (remote.Hash == current.Hash)
                            current.RemoteETag = remote.Item.ETag;
                    }
                    return Task.FromResult(true);
                });
            }
            else
            {
                var from = remote.Name;
                var to = local.FileName;
                var message = remoteRenamed ? lang.SyncActionAmbiguousRenameLocalWins : lang.SyncActionLocalRenameDetected;
                if (run.RemoteByName(to) is { } taken && taken != remote)
                {
                    AddRename(run, SyncActionType.Conflict, local, from, to, lang.SyncActionRemoteRenameCollision, null);
                    return;
                }

                AddRename(run, SyncActionType.RenameRemote, local, from, to, message, async _ =>
                {
                    // A native move is used when the provider offers one; otherwise the file is
                    // copied to the new name and the old one deleted.
                    if (run.Provider is IFoxRemoteMoveCapableStorageProvider mover && await mover.SupportsMoveAsync())
                    {
                        await mover.MoveFileAsync(from, to);
                    }
                    else
                    {
                        await using (var content = await run.Provider.OpenReadAsync(from))
                            await run.Provider.WriteFileAsync(to, content);
                        await run.Provider.DeleteFileAsync(from);
                    }

                    remote.Name = to;
                    // Re-reading the item picks up the ETag and revision token of the moved file;
                    // the old item is kept if none comes back.
                    remote.Item = await run.Provider.GetItemAsync(to) ?? remote.Item;
                    if (run.BaseOf(local) is { } current)
                    {
                        current.FileName = to;
                        if (remote.Hash == current.Hash)
                            current.RemoteETag = remote.Item.ETag;
                    }
                    return true;
                });
            }
        }

        var localHash = local.CurrentHash;
        var baseHash = state?.Hash;
        var remoteHash = await RemoteHashAsync(run, remote, state);

        // Equal hashes need no transfer. When base state is missing or stale, a step rewrites it;
        // when it already matches, it is rewritten at once during planning. Renames skip that
        // immediate write because remote.Name is still the old name here and the rename step
        // updates the state itself.
        if (localHash == remoteHash)
        {
            if (state == null || baseHash != localHash)
            {
                Add(run, SyncActionType.UpdateState, local, remote, lang.SyncActionHashMatchesStateUpdated, _ =>
                {
                    SetState(run, local, remote);
                    return Task.FromResult(true);
                });
            }
            else if (!renamed)
            {
                SetState(run, local, remote);
            }
        }
        else if (state != null && localHash == baseHash)
        {
            // Local unchanged since the base while the remote changed: download, after re-checking
            // the local file right before writing.
            Add(run, SyncActionType.Download, local, remote, lang.SyncActionRemoteChangeDetected, async action =>
            {
                var check = await _manifestService.CompararArchivoAsync(run.LocalFolder, local.FileName, run.Local);
                // Unless the comparison still reports Tracked, the step becomes a conflict and the
                // local file is left as it is.
                if (check.Status != ManifestFileStatus.Tracked)
                {
                    MarkConflict(run, action, lang.SyncActionNameCollisionBeforeDownload);
                    return false;
                }

                return await DownloadAsync(run, local, remote, local.FileName, ManifestRevisionReason.ExternalChange);
            });
        }
        else if (state != null && remoteHash == baseHash)
        {
            // The remote revision token is passed with the write. After a planned rename that
            // token would refer to the file before the move, so null is sent instead.
            Add(run, SyncActionType.Upload, local, remote, lang.SyncActionLocalChangeDetected,
                action => UploadAsync(run, action, local, renamed ? null : remote.Item.ProviderRevisionToken));
        }
        else
        {
            // Reached when both sides changed since the base, or when there is no base and the
            // hashes differ.
            Add(run, SyncActionType.Conflict, local, remote, lang.SyncActionConcurrentModifications, async _ =>
            {
                await KeepBothAsync(run, local, remote);
                return true;
            });
        }
    }

    private static void Add(SyncRun run, SyncActionType type, FoxFileManifestEntry? local, RemoteFile? remote, string message, Func<SyncAction, Task<bool>>? execute)
    {
        var action = new SyncAction
        {
            Type = type,
            ItemId = local?.ItemId ?? remote?.ItemId ?? string.Empty,
            LocalRelativePath = local?.FileName,
            RemoteRelativePath = remote?.Name,
            Message = message
        };

        // Conflicts are counted when planned, whether or not a closure later runs.
        if (type == SyncActionType.Conflict)
            run.Result.ConflictsDetected++;

        run.Result.Plan.Actions.Add(action);
        // Plan.Actions and Steps hold the same SyncAction instance, so relabelling during
        // execution shows in the result's plan.
        run.Steps.Add((action, execute));
    }

    private static void AddRename(SyncRun run, SyncActionType type, FoxFileManifestEntry local, string from, string to, string message, Func<SyncAction, Task<bool>>? execute)
    {
        // Passing no local or remote entry leaves both relative paths null; the action just added
        // then gets the ItemId and the rename's source and target names.
        Add(run, type, null, null, message, execute);
        var action = run.Result.Plan.Actions[^1];
        action.ItemId = local.ItemId;
        action.SourceRelativePath = from;
        action.TargetRelativePath = to;
    }

    private static void MarkConflict(SyncRun run, SyncAction action, string message)
    {
        action.Type = SyncActionType.Conflict;
        action.Message = message;
        run.Result.ConflictsDetected++;
    }

    // ========================================================================
    // EJECUCIÓN
    // ========================================================================

    private static async Task<bool> UploadAsync(SyncRun run, SyncAction action, FoxFileManifestEntry local, string? expectedRevisionToken)
    {
        // Another item already holding this name remotely turns the upload into a conflict without
        // writing anything.
        if (run.RemoteByName(local.FileName) is { } taken && taken.ItemId != local.ItemId)
        {
            MarkConflict(run, action, LocalizationManager.Current.SyncActionLocalNameCollisionDifferentItemId);
            return false;
        }

        // The whole file is read into memory, and those same bytes are hashed, so the stored hash
        // matches exactly what was sent.
        var bytes = await File.ReadAllBytesAsync(Path.Combine(run.LocalFolder, local.FileName));
        await run.Provider.WriteFileAsync(local.FileName, new MemoryStream(bytes), expectedRevisionToken);

        // When the provider returns no item, a minimal one without an ETag is built, so the next
        // run hashes the remote file rather than relying on a stored ETag.
        var item = await run.Provider.GetItemAsync(local.FileName)
                   ?? new FoxRemoteItem { RelativePath = local.FileName, Name = local.FileName, SizeBytes = bytes.Length };
        var remote = new RemoteFile { ItemId = local.ItemId, Name = local.FileName, Item = item, Hash = Sha256(bytes) };
        // Updating run.Remote lets later steps see the name as taken by this item and puts it into
        // the saved remote manifest.
        run.Remote[local.ItemId] = remote;
        SetState(run, local, remote);
        return true;
    }

    private static async Task<bool> DownloadAsync(SyncRun run, FoxFileManifestEntry? local, RemoteFile remote, string fileName, ManifestRevisionReason reason)
    {
        byte[] bytes;
        // The whole remote file is buffered in memory before anything is written locally.
        await using (var stream = await run.Provider.OpenReadAsync(remote.Name))
        using (var buffer = new MemoryStream())
        {
            await stream.CopyToAsync(buffer);
            bytes = buffer.ToArray();
        }

        var fullPath = Path.Combine(run.LocalFolder, fileName);
        // Writing to a uniquely named temporary file and then moving it over the target keeps a
        // failed write from leaving a partial file under the real name.
        var tempPath = Path.Combine(run.LocalFolder, $"{fileName}.{Guid.NewGuid():N}.sync.tmp");
        await File.WriteAllBytesAsync(tempPath, bytes);
        File.Move(tempPath, fullPath, overwrite: true);

        if (local == null)
        {
            // A first-time download builds the entry from the remote manifest entry when there is
            // one. Its revision is then incremented, so remote revision 4 becomes local revision
            // 5.
            local = new FoxFileManifestEntry
            {
                ItemId = remote.ItemId,
                FirstSeenUtc = remote.Entry?.FirstSeenUtc ?? DateTime.UtcNow,
                Origin = remote.Entry?.Origin ?? ManifestFileOrigin.ExternalImport,
                CurrentRevision = remote.Entry?.CurrentRevision ?? 0
            };
            RemoveTombstone(run, local, fileName);
            run.Local.Files.Add(local);
        }

        var info = new FileInfo(fullPath);
        local.FileName = fileName;
        local.Extension = Path.GetExtension(fileName).ToLowerInvariant();
        local.FileKind = await FoxManifestService.ClassifyFileKindAsync(fullPath);
        local.Status = ManifestFileStatus.Tracked;
        // The hash of the downloaded bytes goes to both the entry and the RemoteFile, so SetState
        // records matching local and remote hashes.
        local.CurrentHash = remote.Hash = Sha256(bytes);
        local.SizeBytes = info.Length;
        local.LastWriteTimeUtc = info.LastWriteTimeUtc;
        local.LastSeenUtc = DateTime.UtcNow;
        local.LastEditorDeviceId = remote.Entry?.LastEditorDeviceId ?? local.LastEditorDeviceId;
        local.DeletedUtc = null;
        local.DeletedByDeviceId = null;
        AddRevision(run, local, reason);
        SetState(run, local, remote);
        return true;
    }

    /// <summary>Conflicto: la versión local pasa a una copia .conflict. y el archivo toma la versión remota.</summary>
    private static async Task KeepBothAsync(SyncRun run, FoxFileManifestEntry local, RemoteFile remote)
    {
        // Characters other than letters and digits become "-", leading and trailing dashes are
        // trimmed, and an alias left empty becomes "local". Example: alias "Mi PC" and "nota.txt"
        // give "nota.conflict.Mi-PC." followed by the local time as yyyyMMdd-HHmmss and ".txt".
        var alias = string.Concat(run.Identity.DeviceAlias.Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');
        var copyName = $"{Path.GetFileNameWithoutExtension(local.FileName)}.conflict.{(alias.Length > 0 ? alias : "local")}.{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(local.FileName)}";
        // The local version is moved aside first, so the download can take the original name.
        File.Move(Path.Combine(run.LocalFolder, local.FileName), Path.Combine(run.LocalFolder, copyName));
        Console.WriteLine($"[SYNC ENGINE] conflict copy {copyName}");
        await DownloadAsync(run, local, remote, local.FileName, ManifestRevisionReason.ExternalChange);
    }

    private static void MarkDeleted(SyncRun run, FoxFileManifestEntry local)
    {
        // The peer state is dropped every time, but the status change and the Delete revision
        // happen only once.
        local.SyncStateByPeer.Remove(run.Provider.PeerId);
        if (local.Status == ManifestFileStatus.Deleted)
            return;

        local.Status = ManifestFileStatus.Deleted;
        local.DeletedUtc = DateTime.UtcNow;
        local.DeletedByDeviceId = run.Identity.DeviceId;
        local.LastSeenUtc = DateTime.UtcNow;
        AddRevision(run, local, ManifestRevisionReason.Delete);
    }

    private static void RemoveTombstone(SyncRun run, FoxFileManifestEntry keep, string fileName)
    {
        // Only Deleted or Missing entries are removed, matched by name ignoring case.
        run.Local.Files.RemoveAll(f => f != keep && !IsPresent(f) && f.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
    }

    private static void SetState(SyncRun run, FoxFileManifestEntry local, RemoteFile remote)
    {
        // Hash prefers the remote file's hash and falls back to the local one; Revision is the
        // local revision at this moment.
        local.SyncStateByPeer[run.Provider.PeerId] = new FoxItemPeerSyncState
        {
            FileName = remote.Name,
            Hash = remote.Hash ?? local.CurrentHash,
            Revision = local.CurrentRevision,
            RemoteETag = remote.Item.ETag,
            LastSyncedUtc = DateTime.UtcNow
        };
    }

    private static void AddRevision(SyncRun run, FoxFileManifestEntry entry, ManifestRevisionReason reason)
    {
        entry.CurrentRevision++;
        entry.History.Add(new FoxRevisionEntry
        {
            Revision = entry.CurrentRevision,
            Hash = entry.CurrentHash,
            SizeBytes = entry.SizeBytes,
            ModifiedUtc = DateTime.UtcNow,
            Reason = reason,
            DeviceId = run.Identity.DeviceId,
            DeviceAlias = run.Identity.DeviceAlias
        });

        // History is trimmed from the oldest end: with a limit of 50 and 51 entries, the first one
        // is removed, and a limit of 0 or less still keeps 1.
        var limit = Math.Max(1, run.Local.HistoryLimitPerFile);
        if (entry.History.Count > limit)
            entry.History.RemoveRange(0, entry.History.Count - limit);
    }

    // ========================================================================
    // MANIFIESTOS
    // ========================================================================

    private async Task SaveManifestsAsync(SyncRun run)
    {
        var now = DateTime.UtcNow;
        var localPeer = run.Local.Peers.FirstOrDefault(p => p.PeerId == run.Provider.PeerId);
        // The local manifest records this provider together with the remote FolderId, which the
        // next run compares to detect a replaced remote.
        if (localPeer == null)
            run.Local.Peers.Add(localPeer = new FoxManifestPeer { PeerId = run.Provider.PeerId });
        localPeer.PeerKind = run.Provider.PeerKind;
        localPeer.DisplayName = run.Provider.DisplayName;
        localPeer.RemoteFolderId = run.RemoteManifest.FolderId;
        localPeer.LastSyncUtc = now;

        Exception? localError = null;
        // A local save failure is held back so the remote manifest is still written, and is
        // rethrown at the end.
        try
        {
            await _manifestService.GuardarManifiestoAsync(run.LocalFolder, run.Local);
        }
        catch (Exception ex)
        {
            localError = ex;
        }

        var remoteManifest = run.RemoteManifest;
        // Remote files are listed only from run.Remote, so items deleted remotely during the run
        // drop out.
        remoteManifest.Files = run.Remote.Values.Select(remote => RemoteEntryOf(run, remote)).ToList();
        // The remote manifest records this device as a peer with the local FolderId.
        var devicePeer = remoteManifest.Peers.FirstOrDefault(p => p.PeerId == run.Identity.DeviceId);
        if (devicePeer == null)
            remoteManifest.Peers.Add(devicePeer = new FoxManifestPeer { PeerId = run.Identity.DeviceId, PeerKind = "Device" });
        devicePeer.DisplayName = run.Identity.DeviceAlias;
        devicePeer.RemoteFolderId = run.Local.FolderId;
        devicePeer.LastSyncUtc = now;
        remoteManifest.UpdatedUtc = now;
        remoteManifest.GeneratedByDeviceId = run.Identity.DeviceId;
        remoteManifest.GeneratedByDeviceAlias = run.Identity.DeviceAlias;

        await run.Provider.CreateDirectoryAsync(RemoteManifestDir);
        var json = JsonSerializer.SerializeToUtf8Bytes(remoteManifest, FoxManifestService.JsonOptions);
        await run.Provider.WriteFileAsync(RemoteManifestPath, new MemoryStream(json));

        if (localError != null)
            throw localError;
    }

    /// <summary>La entrada remota de un ítem: la local si ambos lados quedaron iguales; si no, la que ya tenía el remoto.</summary>
    private static FoxFileManifestEntry RemoteEntryOf(SyncRun run, RemoteFile remote)
    {
        var local = run.Local.Files.FirstOrDefault(f => f.ItemId == remote.ItemId && IsPresent(f));
        // The local entry is copied only when the base hash, the local hash and the remote hash
        // all match. Example: after a download, SetState stores the downloaded hash, which is also
        // the entry's and the RemoteFile's hash. Otherwise the remote's own entry is kept, or a
        // minimal one is built from the listing.
        if (local == null || run.BaseOf(local)?.Hash != local.CurrentHash || local.CurrentHash != remote.Hash)
        {
            var entry = remote.Entry ?? new FoxFileManifestEntry
            {
                ItemId = remote.ItemId,
                Extension = Path.GetExtension(remote.Name).ToLowerInvariant(),
                FileKind = KindFromExtension(remote.Name),
                CurrentHash = remote.Hash,
                SizeBytes = remote.Item.SizeBytes
            };
            // The remote entry is changed in place: its name follows the remote file and its
            // per-peer states are cleared.
            entry.FileName = remote.Name;
            entry.SyncStateByPeer = new();
            return entry;
        }

        // The copy shares the History and ReferencedImages lists with the local entry instead of
        // duplicating them.
        return new FoxFileManifestEntry
        {
            ItemId = local.ItemId,
            FileName = remote.Name,
            Extension = local.Extension,
            FileKind = local.FileKind,
            Status = ManifestFileStatus.Tracked,
            CurrentRevision = local.CurrentRevision,
            CurrentHash = local.CurrentHash,
            SizeBytes = local.SizeBytes,
            LastWriteTimeUtc = local.LastWriteTimeUtc,
            FirstSeenUtc = local.FirstSeenUtc,
            LastSeenUtc = local.LastSeenUtc,
            LastEditorDeviceId = local.LastEditorDeviceId,
            Origin = local.Origin,
            ReferencedImages = local.ReferencedImages,
            History = local.History
        };
    }

    // ========================================================================
    // HELPERS
    // ========================================================================

    private static bool IsPresent(FoxFileManifestEntry entry) =>
        entry.Status is not (ManifestFileStatus.Deleted or ManifestFileStatus.Missing);

    /// <summary>
    /// Every extension other than .fox and .txt maps to PlainImage.
    /// </summary>
    private static ManifestFileKind KindFromExtension(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".fox" => ManifestFileKind.EncryptedNote,
        ".txt" => ManifestFileKind.PlainTextNote,
        _ => ManifestFileKind.PlainImage
    };

    /// <summary>
    /// Lowercase hex, the form compared against manifest and stored hashes.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A file seen on the remote; Name and Item change when a rename step runs, and Hash is filled
    /// in lazily.
    /// </summary>
    private sealed class RemoteFile
    {
        public required string ItemId { get; init; }
        public required string Name { get; set; }
        public required FoxRemoteItem Item { get; set; }
        /// <summary>
        /// Null for files created by an upload in this run.
        /// </summary>
        public FoxFileManifestEntry? Entry { get; init; }
        public string? Hash { get; set; }
    }

    private sealed class SyncRun
    {
        public SyncRun(string localFolder, IFoxRemoteStorageProvider provider, FoxDeviceIdentity identity)
        {
            LocalFolder = localFolder;
            Provider = provider;
            Identity = identity;
        }

        public string LocalFolder { get; }
        public IFoxRemoteStorageProvider Provider { get; }
        public FoxDeviceIdentity Identity { get; }
        /// <summary>
        /// Set during the first phase of SynchronizeAsync and null until then.
        /// </summary>
        public FoxFolderManifest Local { get; set; } = null!;
        public FoxFolderManifest RemoteManifest { get; set; } = null!;
        public Dictionary<string, RemoteFile> Remote { get; } = new();
        public SyncResult Result { get; } = new();
        public List<(SyncAction Action, Func<SyncAction, Task<bool>>? Execute)> Steps { get; } = new();

        /// <summary>
        /// The base state of an entry for this provider, or null when none is stored.
        /// </summary>
        public FoxItemPeerSyncState? BaseOf(FoxFileManifestEntry entry) =>
            entry.SyncStateByPeer.TryGetValue(Provider.PeerId, out var state) ? state : null;

        /// <summary>
        /// Case-insensitive; returns the first match if several share a name.
        /// </summary>
        public RemoteFile? RemoteByName(string name) =>
            Remote.Values.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
