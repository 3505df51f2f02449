/*
 * Tests the sync engine without any UI, against a local backup folder and against the shared test
 * WebDAV server. Vault mirrors how the main page works on a folder: file changes go through the
 * orchestrator, and creations, renames and deletions are also recorded through the manifest
 * service. BringTwoVaultsLevelAsync runs one scenario against any remote factory. Two vaults seed,
 * download, change on both sides, take turns syncing, and must end with identical files, including
 * after a conflicting edit. Further tests check the WebDAV capability probe, refusal of a wrong
 * password, and recovery after a failed action.
 */
using System.Net;
using System.Text;
using FoxNotes.Resources.Languages;
using FoxNotes.Services;
using FoxNotes.Services.Crypto;
using FoxNotes.Services.Sync;

namespace FoxNotes.Tests;

public class SyncTests : IClassFixture<SyncWebDavServer>
{
    /// <summary>
    /// Bytes used as the content of image files in these tests.
    /// </summary>
    private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D4948445200000001");
    /// <summary>
    /// One server is shared by every test in the class through the class fixture.
    /// </summary>
    private readonly SyncWebDavServer _server;

    public SyncTests(SyncWebDavServer server) => _server = server;

    /// <summary>A working folder joined as MainPage joins it: orchestrator for the files, manifest service for the records.</summary>
    private sealed class Vault
    {
        public string Folder { get; } = TestEnvironment.NewTempFolder("vault");
        public FoxFileOrchestratorService Files { get; } = new(new CryptoService());
        public FoxManifestService Manifest { get; } = new();

        /// <summary>
        /// The orchestrator is bound to the vault folder as soon as the vault is built.
        /// </summary>
        public Vault() => Files.SetFolderPath(Folder);

        public async Task CreateAsync(string name, string text, string? password = null)
        {
            // A password makes the note encrypted. The manifest records whether it was created
            // encrypted.
            await Files.SaveNoteAsync(name, new FoxNotePackage { Content = text, IsEncrypted = password != null },
                password == null ? null : Encoding.UTF8.GetBytes(password));
            await Manifest.RegistrarNotaCreadaAsync(Folder, name, password != null);
        }

        // The editor's Save writes the file and registers nothing: the engine's scan must see the change.
        public Task EditAsync(string name, string text) => Files.SaveNoteAsync(name, new FoxNotePackage { Content = text });

        public async Task RenameAsync(string oldName, string newName)
        {
            await Files.RenameNoteAsync(oldName, newName);
            // The manifest records the rename so the engine can plan a rename instead of a delete
            // plus an upload.
            await Manifest.RegistrarNotaRenombradaAsync(Folder, oldName, newName);
        }

        public async Task DeleteAsync(string name)
        {
            await Files.DeleteNoteAsync(name);
            await Manifest.RegistrarNotaBorradaAsync(Folder, name);
        }

        /// <summary>
        /// A fresh FoxSyncService is built for each run over the vault's manifest service, so no
        /// state is kept in the engine between runs.
        /// </summary>
        public Task<SyncResult> SyncAsync(IFoxRemoteStorageProvider provider) =>
            new FoxSyncService(Manifest).SynchronizeAsync(Folder, provider);

        public string Read(string fileName) => File.ReadAllText(Path.Combine(Folder, fileName));

        /// <summary>
        /// Conflict copies are left out so vaults can be compared while one of them holds such a
        /// copy. Contents become base64, and Ordinal order puts "foto.png" after "Uno.txt".
        /// </summary>
        public SortedDictionary<string, string> Snapshot() => new(
            Directory.GetFiles(Folder).Where(p => !p.Contains(".conflict.")).ToDictionary(
                Path.GetFileName, p => Convert.ToBase64String(File.ReadAllBytes(p)))!, StringComparer.Ordinal);
    }

    private static async Task<SyncResult> SyncedAsync(Vault vault, IFoxRemoteStorageProvider provider)
    {
        var result = await vault.SyncAsync(provider);
        // On failure the engine's errors become the assert message.
        Assert.True(result.IsSuccess, string.Join("\n", result.Errors));
        return result;
    }

    /// <summary>Two vaults meet through one remote: every kind of change on either side ends on both.</summary>
    private static async Task BringTwoVaultsLevelAsync(Func<IFoxRemoteStorageProvider> remote)
    {
        var a = new Vault();
        var b = new Vault();
        // The image is saved directly and not recorded in the manifest, yet it is still uploaded
        // because Uno refers to it.
        await a.Files.SaveImageAsync("foto.png", Png, isEncrypted: false);
        await a.CreateAsync("Uno", "Primera\n[[Archivo: foto.png | centro]]");
        foreach (var name in new[] { "Dos", "Tres", "Cuatro", "Seis" })
            await a.CreateAsync(name, name.ToLowerInvariant());
        await a.CreateAsync("Secreto", "clave", password: "zorro");

        var progress = new List<string>();
        // The progress wrapper records each message the run reports, so the upload and manifest
        // steps can be checked.
        var first = await SyncedAsync(a, new FoxProgressRemoteStorageProvider(remote(), progress.Add));
        // 7 uploads: foto.png plus the notes Uno, Dos, Tres, Cuatro, Seis and Secreto.
        Assert.Equal(7, first.ActionsExecuted);
        Assert.All(first.Plan.Actions, action => Assert.Equal(SyncActionType.Upload, action.Type));
        Assert.Contains("Subiendo archivo…\nfoto.png", progress);
        Assert.Contains("Guardando manifiesto remoto…", progress);

        var download = await SyncedAsync(b, remote());
        Assert.Equal(7, download.Plan.Actions.Count(action => action.Type == SyncActionType.Download));
        Assert.Equal(a.Snapshot(), b.Snapshot());

        await a.EditAsync("Uno", "Primera, editada en A\n[[Archivo: foto.png]]");
        await a.RenameAsync("Dos", "DosBis");
        await a.DeleteAsync("Tres");
        await a.CreateAsync("Siete", "siete");
        await b.Files.SaveImageAsync("nueva.png", Png.Concat(Png).ToArray(), isEncrypted: false);
        await b.CreateAsync("Cinco", "[[Archivo:nueva.png]]");
        await b.EditAsync("Cuatro", "cuatro, editada en B");
        await b.RenameAsync("Secreto", "Clave");
        await b.DeleteAsync("Seis");

        var fromA = await SyncedAsync(a, remote());
        var fromB = await SyncedAsync(b, remote());
        // Order matters: A pushes first, B then pulls A's changes and pushes its own, and A's
        // second run pulls B's changes.
        await SyncedAsync(a, remote());
        Assert.Contains(fromA.Plan.Actions, action => action.Type == SyncActionType.RenameRemote && action.TargetRelativePath == "DosBis.txt");
        Assert.Contains(fromB.Plan.Actions, action => action.Type == SyncActionType.RenameLocal && action.TargetRelativePath == "DosBis.txt");
        // A's deletion of Tres reaches B as a local delete, and A's rename reaches B as a local
        // rename to DosBis.txt.
        Assert.Contains(fromB.Plan.Actions, action => action.Type == SyncActionType.DeleteLocal && action.LocalRelativePath == "Tres.txt");
        Assert.Equal(
            new[] { "Cinco.txt", "Clave.fox", "Cuatro.txt", "DosBis.txt", "Siete.txt", "Uno.txt", "foto.png", "nueva.png" },
            a.Snapshot().Keys);
        Assert.Equal(a.Snapshot(), b.Snapshot());
        Assert.Equal("cuatro, editada en B", a.Read("Cuatro.txt"));
        // The renamed encrypted note still opens with its original password.
        Assert.Equal("clave", (await a.Files.ReadNoteAsync("Clave", Encoding.UTF8.GetBytes("zorro"))).Content);

        foreach (var vault in new[] { a, b })
        {
            var idle = await SyncedAsync(vault, remote());
            // Once level, another run on either vault plans nothing and executes nothing.
            Assert.Empty(idle.Plan.Actions);
            Assert.Equal(0, idle.ActionsExecuted);
        }

        // The same note edited on both sides: the remote version stays, the local one is kept beside it.
        await a.EditAsync("Uno", "versión de A [[Archivo:foto.png]]");
        await b.EditAsync("Uno", "versión de B, más larga [[Archivo:foto.png]]");
        await SyncedAsync(a, remote());
        // A pushed its version first, so B's run sees both sides changed and reports exactly one
        // conflict.
        var clash = await SyncedAsync(b, remote());
        Assert.Equal(1, clash.ConflictsDetected);
        Assert.Equal(SyncActionType.Conflict, Assert.Single(clash.Plan.Actions).Type);
        Assert.Equal("versión de A [[Archivo:foto.png]]", b.Read("Uno.txt"));
        // The conflict copy's name keeps the note name and the .txt extension around the
        // ".conflict." part; the pattern needs exactly one such file.
        var copy = Assert.Single(Directory.GetFiles(b.Folder, "Uno.conflict.*.txt"));
        Assert.Equal("versión de B, más larga [[Archivo:foto.png]]", File.ReadAllText(copy));

        foreach (var vault in new[] { a, b })
            Assert.Empty((await SyncedAsync(vault, remote())).Plan.Actions);
        Assert.Equal(a.Snapshot(), b.Snapshot());
    }

    [Fact]
    public Task LocalBackupFolderBringsTwoVaultsLevel()
    {
        var backup = TestEnvironment.NewTempFolder("backup");
        // The factory builds a new provider for each run, all over the same backup folder.
        return BringTwoVaultsLevelAsync(() => new FoxLocalFolderStorageProvider(backup, "local-folder-test", "Backup", "LocalFolder"));
    }

    [Fact]
    public async Task WebDavServerBringsTwoVaultsLevel()
    {
        using (var server = WebDav())
            await server.CreateDirectoryAsync("level");
        await BringTwoVaultsLevelAsync(() => WebDav("level"));
    }

    private FoxWebDavRemoteStorageProvider WebDav(string folder = "", string password = SyncWebDavServer.Password) => new(new FoxWebDavOptions
    {
        ServerRootUrl = _server.Url + folder,
        UserName = SyncWebDavServer.User,
        Password = password
    });

    [Fact]
    public async Task WebDavProbeVerifiesTheMethodsAndRefusesAWrongPassword()
    {
        using var good = WebDav();
        var caps = await good.ProbeCapabilitiesAsync();
        Assert.True(caps.CanSynchronize, string.Join("\n", caps.Errors));
        Assert.Empty(caps.Errors);
        Assert.Superset(new HashSet<string> { "PROPFIND", "MKCOL", "PUT", "GET", "MOVE", "DELETE" }, caps.VerifiedMethods);
        Assert.True(await good.SupportsMoveAsync());
        // The probe removes the temporary entries it creates on the server.
        Assert.DoesNotContain(Directory.GetFileSystemEntries(_server.Root), path => path.Contains(".foxnotes-probe-"));

        using var wrong = WebDav(password: "no-es-la-clave");
        var refused = await wrong.ProbeCapabilitiesAsync();
        Assert.False(refused.CanSynchronize);
        Assert.NotEmpty(refused.Errors);

        var vault = new Vault();
        await vault.CreateAsync("Uno", "uno");
        var result = await vault.SyncAsync(wrong);
        Assert.False(result.IsSuccess);
        // A refused login stops the run before any action is executed.
        Assert.Equal(0, result.ActionsExecuted);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => wrong.ListFilesAsync(""));
        // Listing with the wrong password throws HttpRequestException carrying status 401.
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task AFailedActionStillSavesBothManifestsAndTheNextRunFinishes()
    {
        var backup = TestEnvironment.NewTempFolder("backup");
        var provider = new FoxLocalFolderStorageProvider(backup, "local-folder-fail", "Backup");
        var vault = new Vault();
        await vault.CreateAsync("Uno", "uno");
        await vault.CreateAsync("Dos", "dos");
        // A directory already named Dos.txt in the backup makes the upload of Dos fail, while Uno
        // still goes through.
        Directory.CreateDirectory(Path.Combine(backup, "Dos.txt"));

        var partial = await vault.SyncAsync(provider);
        Assert.False(partial.IsSuccess);
        // One action succeeded and the single error names the failed file.
        Assert.Equal(1, partial.ActionsExecuted);
        Assert.Contains("Dos.txt", Assert.Single(partial.Errors));
        // The summary is compared with both the Spanish and the English text.
        Assert.Contains(partial.Summary, new[] { new Es().SyncSummaryPartialFailure, new En().SyncSummaryPartialFailure });
        // Both manifests are saved despite the failure: the remote one lists Uno.txt and the local
        // one names the provider id.
        Assert.Contains("\"fileName\": \"Uno.txt\"", File.ReadAllText(Path.Combine(backup, ".foxnotes", "manifest.json")));
        Assert.Contains("local-folder-fail", File.ReadAllText(Path.Combine(vault.Folder, ".foxnotes", "manifest.json")));

        Directory.Delete(Path.Combine(backup, "Dos.txt"));
        var retry = await SyncedAsync(vault, provider);
        // With the blocking directory gone, the next run plans only the pending upload of Dos.
        Assert.Equal(SyncActionType.Upload, Assert.Single(retry.Plan.Actions).Type);
        Assert.Equal("dos", File.ReadAllText(Path.Combine(backup, "Dos.txt")));
    }
}
