/*
 * Carries out remote note storage over WebDAV, turning relative paths into requests under one root
 * URL and sending them through a single HttpClient that holds the credentials.
 * ProbeCapabilitiesAsync does a full round trip in a temporary collection and caches the result in
 * _capabilities. SupportsMoveAsync prefers that cache and otherwise falls back to a one-time
 * OPTIONS check kept in _moveAdvertised. Every path passes through NormalizeRelativePath and ToUri
 * on the way out, and PROPFIND replies come back as FoxRemoteItem through ToRelativePath. ETags
 * serve as revision tokens for If-Match, so a 412 reply surfaces from EnsureSuccess as
 * FoxRemoteRevisionConflictException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FoxNotes.Services.Sync;

/// <summary>
/// Proveedor remoto sobre WebDAV (HTTP/HTTPS): PROPFIND, GET, PUT, DELETE, MKCOL y MOVE
/// relativos a <see cref="FoxWebDavOptions.ServerRootUrl"/>.
/// </summary>
public sealed class FoxWebDavRemoteStorageProvider : IFoxRemoteStorageProvider, IFoxRemoteMoveCapableStorageProvider, IDisposable
{
    /// <summary>
    /// PROPFIND replies are multistatus XML in the "DAV:" namespace, so every element lookup in
    /// PropFindAsync is qualified with this.
    /// </summary>
    private static readonly XNamespace Dav = "DAV:";
    /// <summary>
    /// HttpMethod has no built-in PROPFIND, MKCOL or MOVE, so these instances are created once and
    /// shared by all requests.
    /// </summary>
    private static readonly HttpMethod PropFind = new("PROPFIND");
    private static readonly HttpMethod MkCol = new("MKCOL");
    private static readonly HttpMethod Move = new("MOVE");

    /// <summary>
    /// Asks only for the four properties that PropFindAsync reads: resourcetype, getcontentlength,
    /// getetag and getlastmodified.
    /// </summary>
    private const string PropFindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><propfind xmlns=\"DAV:\"><prop>" +
        "<resourcetype/><getcontentlength/><getetag/><getlastmodified/></prop></propfind>";

    private readonly HttpClient _http;
    private readonly Uri _root;
    /// <summary>
    /// Set on every return path of ProbeCapabilitiesAsync, including the early ones, and read first
    /// by SupportsMoveAsync.
    /// </summary>
    private FoxWebDavCapabilities? _capabilities;
    /// <summary>
    /// Null means OPTIONS has not been asked yet; once set, it is reused for the life of the
    /// instance.
    /// </summary>
    private bool? _moveAdvertised;

    public FoxWebDavRemoteStorageProvider(FoxWebDavOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var url = options.ServerRootUrl.Trim();
        if (!url.EndsWith('/'))
            url += "/";

        if (!Uri.TryCreate(url, UriKind.Absolute, out var root) ||
            (root.Scheme != Uri.UriSchemeHttp && root.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("La URL WebDAV debe ser http(s) absoluta.", nameof(options));

        _root = root;

        // With PreAuthenticate, the handler sends the Authorization header on later requests to
        // the same URI space after the first challenge has been answered.
        var handler = new HttpClientHandler { PreAuthenticate = true };
        if (!string.IsNullOrEmpty(options.UserName))
            handler.Credentials = new NetworkCredential(options.UserName, options.Password ?? string.Empty);
        if (options.DangerouslyAcceptAnyServerCertificate)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

        _http = new HttpClient(handler) { Timeout = options.Timeout };

        // The same root URL and user name always hash to the same PeerId, and the password is not
        // part of it. The id keeps the first 12 lowercase hex characters of the SHA-256 digest.
        var identity = _root.AbsoluteUri + "|" + (options.UserName ?? string.Empty);
        PeerId = "webdav-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant()[..12];
        DisplayName = string.IsNullOrWhiteSpace(options.DisplayName) ? "WebDAV - " + _root.Host : options.DisplayName;
    }

    public string PeerId { get; }
    public string PeerKind => "WebDAV";
    public string DisplayName { get; }

    public void Dispose() => _http.Dispose();

    // ========================================================================
    // DESCUBRIMIENTO DE CAPACIDADES
    // ========================================================================

    /// <summary>
    /// Lee los métodos anunciados (OPTIONS, cabecera Allow) y los comprueba de verdad sobre una
    /// colección temporal que se borra al terminar.
    /// </summary>
    public async Task<FoxWebDavCapabilities> ProbeCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        var caps = new FoxWebDavCapabilities { ServerRootUri = _root };

        // OPTIONS is only advisory here: its Allow list is stored as advertised methods, but real
        // support is decided by the requests that follow.
        var options = await ProbeAsync(HttpMethod.Options, _root, null, cancellationToken);
        if (options.Probe.Succeeded)
        {
            caps.AddVerified("OPTIONS");
            if (options.Allow != null)
                caps.AddAdvertisedMethods(options.Allow.Split(','));
        }

        // A Depth 0 PROPFIND on the root is the gate. A 401 or 403 ends the probe with a single
        // credentials error, and any other failure is recorded as a required error and also stops
        // it.
        var root = await ProbeAsync(PropFind, _root, request => SetPropFind(request, "0"), cancellationToken);
        if (root.Probe.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            caps.AddError($"El servidor rechazó las credenciales ({(int)root.Probe.StatusCode}).");
            _capabilities = caps;
            return caps;
        }

        Record(caps, root.Probe, required: true);
        if (!root.Probe.Succeeded)
        {
            _capabilities = caps;
            return caps;
        }

        // A failed OPTIONS is reported as a warning only once the root is reachable, so a
        // credentials or connection failure does not produce an extra OPTIONS warning.
        if (!options.Probe.Succeeded)
            Record(caps, options.Probe, required: false);

        // The random 8-character suffix keeps the probe away from existing folders and from other
        // probes running at the same time.
        var folder = ".foxnotes-probe-" + Guid.NewGuid().ToString("N")[..8];
        var folderUri = ToUri(folder, isCollection: true);
        var fileUri = ToUri(folder + "/probe.txt");
        var movedUri = ToUri(folder + "/probe-moved.txt");
        var body = Encoding.UTF8.GetBytes("FoxNotes WebDAV probe");

        try
        {
            Record(caps, (await ProbeAsync(MkCol, folderUri, null, cancellationToken)).Probe, required: true);
            Record(caps, (await ProbeAsync(HttpMethod.Put, fileUri, request => request.Content = new ByteArrayContent(body), cancellationToken)).Probe, required: true);

            var get = await ProbeAsync(HttpMethod.Get, fileUri, null, cancellationToken);
            // A GET that answers 2xx but returns bytes different from those uploaded is recorded
            // as a GET error. When the GET failed, Body is null and the real probe is recorded
            // instead.
            Record(caps, get.Body != null && !get.Body.AsSpan().SequenceEqual(body)
                ? new FoxWebDavMethodProbe { Method = "GET", Uri = fileUri, StatusCode = get.Probe.StatusCode, Error = "contenido distinto del subido" }
                : get.Probe, required: true);

            Record(caps, (await ProbeAsync(HttpMethod.Head, fileUri, null, cancellationToken)).Probe, required: false);

            // MOVE is sent with Overwrite F and is optional. A failure only adds a warning.
            var move = await ProbeAsync(Move, fileUri, request => SetMoveHeaders(request, movedUri, overwrite: false), cancellationToken);
            Record(caps, move.Probe, required: false);

            // The file is deleted wherever it ended up: at probe-moved.txt if MOVE worked,
            // otherwise at probe.txt.
            var deleteUri = move.Probe.Succeeded ? movedUri : fileUri;
            Record(caps, (await ProbeAsync(HttpMethod.Delete, deleteUri, null, cancellationToken)).Probe, required: true);
        }
        finally
        {
            // Cleanup uses CancellationToken.None so the folder is still deleted after the caller
            // cancels. Its result is not recorded.
            await ProbeAsync(HttpMethod.Delete, folderUri, null, CancellationToken.None);
        }

        _capabilities = caps;
        return caps;
    }

    /// <summary>
    /// Writes one console line per probe, with status 0 when no response arrived, then sorts a
    /// failure into an error or a warning according to required.
    /// </summary>
    private static void Record(FoxWebDavCapabilities caps, FoxWebDavMethodProbe probe, bool required)
    {
        Console.WriteLine($"[WEBDAV PROBE] {probe.Method} {probe.Uri} -> {(probe.StatusCode is { } code ? (int)code : 0)} {(probe.Succeeded ? "ok" : probe.Error)}");

        if (probe.Succeeded)
        {
            caps.AddVerified(probe.Method);
            return;
        }

        var message = $"{probe.Method} no funciona en el servidor: {probe.Error}";
        if (required)
            caps.AddError(message);
        else
            caps.AddWarning(message);
    }

    /// <summary>
    /// Turns HttpRequestException and TaskCanceledException, including timeouts, into a probe with
    /// no status code instead of throwing. The body is read only for a successful GET, which the
    /// content check needs.
    /// </summary>
    private async Task<(FoxWebDavMethodProbe Probe, string? Allow, byte[]? Body)> ProbeAsync(
        HttpMethod method, Uri uri, Action<HttpRequestMessage>? prepare, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, uri);
            prepare?.Invoke(request);
            using var response = await _http.SendAsync(request, cancellationToken);

            // HttpClient files Allow under content headers, so those are checked first, with the
            // response headers as a fallback.
            var allow = response.Content.Headers.Allow.Count > 0
                ? string.Join(",", response.Content.Headers.Allow)
                : response.Headers.TryGetValues("Allow", out var values) ? string.Join(",", values) : null;
            var bytes = method == HttpMethod.Get && response.IsSuccessStatusCode
                ? await response.Content.ReadAsByteArrayAsync(cancellationToken)
                : null;

            return (new FoxWebDavMethodProbe
            {
                Method = method.Method,
                Uri = uri,
                StatusCode = response.StatusCode,
                Succeeded = response.IsSuccessStatusCode,
                Error = response.IsSuccessStatusCode ? null : $"{(int)response.StatusCode} {response.ReasonPhrase}"
            }, allow, bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (new FoxWebDavMethodProbe { Method = method.Method, Uri = uri, Error = ex.Message }, null, null);
        }
    }

    // ========================================================================
    // IFoxRemoteStorageProvider
    // ========================================================================

    public async Task<bool> FileExistsAsync(string relativePath)
        => await GetItemAsync(relativePath) is { IsDirectory: false };

    /// <summary>
    /// A 404 makes GetItemAsync return null, which matches neither pattern, so a missing path
    /// reports false for both file and directory.
    /// </summary>
    public async Task<bool> DirectoryExistsAsync(string relativePath)
        => await GetItemAsync(relativePath) is { IsDirectory: true };

    public async Task<FoxRemoteItem?> GetItemAsync(string relativePath)
    {
        // PropFindAsync returns null on 404, so a missing item gives null here rather than an
        // exception.
        var items = await PropFindAsync(ToUri(relativePath), "0");
        return items?.FirstOrDefault();
    }

    public async Task<IReadOnlyList<FoxRemoteItem>> ListFilesAsync(string relativeFolderPath, bool recursive = false)
    {
        var result = new List<FoxRemoteItem>();
        var folder = NormalizeRelativePath(relativeFolderPath);
        // With Depth 1 the server lists the folder itself plus its direct children, one level
        // only.
        var items = await PropFindAsync(ToUri(folder, isCollection: true), "1");

        foreach (var item in items ?? new List<FoxRemoteItem>())
        {
            // Skips the folder's own entry. For example, listing "notes" returns "notes",
            // "notes/a.md" and "notes/sub": a.md is added, and "sub" is listed in a further
            // request when recursive.
            if (string.Equals(item.RelativePath, folder, StringComparison.Ordinal))
                continue;

            if (!item.IsDirectory)
                result.Add(item);
            else if (recursive)
                result.AddRange(await ListFilesAsync(item.RelativePath, recursive: true));
        }

        return result;
    }

    public async Task<Stream> OpenReadAsync(string relativePath)
    {
        // The whole body is copied into memory so the response can be disposed before the caller
        // reads the stream.
        using var response = await _http.GetAsync(ToUri(relativePath));
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new FileNotFoundException($"No existe en el servidor WebDAV: {relativePath}", relativePath);

        EnsureSuccess(response, "GET", relativePath);
        return new MemoryStream(await response.Content.ReadAsByteArrayAsync(), writable: false);
    }

    public async Task WriteFileAsync(string relativePath, Stream content, string? expectedRevisionToken = null)
    {
        var path = NormalizeRelativePath(relativePath);
        // Parent collections are created first: "a/b/c.md" creates "a/b", while a top-level file
        // has no slash and skips this step.
        var slash = path.LastIndexOf('/');
        if (slash > 0)
            await CreateDirectoryAsync(path[..slash]);

        // Seekable streams are rewound before reading. A non-seekable stream is read from wherever
        // it currently stands.
        if (content.CanSeek)
            content.Position = 0;

        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer);

        using var request = new HttpRequestMessage(HttpMethod.Put, ToUri(path)) { Content = new ByteArrayContent(buffer.ToArray()) };
        // The token is expected to be an ETag from PROPFIND. When the server's version differs it
        // answers 412, which EnsureSuccess turns into a revision conflict.
        if (expectedRevisionToken != null)
            request.Headers.TryAddWithoutValidation("If-Match", expectedRevisionToken);

        using var response = await _http.SendAsync(request);
        EnsureSuccess(response, "PUT", path);
    }

    public async Task DeleteFileAsync(string relativePath, string? expectedRevisionToken = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, ToUri(relativePath));
        if (expectedRevisionToken != null)
            request.Headers.TryAddWithoutValidation("If-Match", expectedRevisionToken);

        using var response = await _http.SendAsync(request);
        // A 404 counts as already deleted, so deleting twice is not an error.
        if (response.StatusCode != HttpStatusCode.NotFound)
            EnsureSuccess(response, "DELETE", relativePath);
    }

    public async Task CreateDirectoryAsync(string relativePath)
    {
        var segments = NormalizeRelativePath(relativePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Issues MKCOL for each prefix in turn, so "a/b" sends "a/" and then "a/b/". An empty path
        // sends nothing.
        for (var i = 1; i <= segments.Length; i++)
        {
            var path = string.Join('/', segments.Take(i));
            using var request = new HttpRequestMessage(MkCol, ToUri(path, isCollection: true));
            using var response = await _http.SendAsync(request);

            // 405: la colección ya existe.
            if (response.StatusCode != HttpStatusCode.MethodNotAllowed)
                EnsureSuccess(response, "MKCOL", path);
        }
    }

    public async Task<string?> ComputeFileHashAsync(string relativePath)
    {
        // Hashes straight from the response stream, so the file is not buffered. The result is
        // lowercase hex SHA-256, and null when the file is missing.
        using var response = await _http.GetAsync(ToUri(relativePath), HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        EnsureSuccess(response, "GET", relativePath);
        await using var stream = await response.Content.ReadAsStreamAsync();
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
    }

    public async Task<bool> SupportsMoveAsync()
    {
        if (_capabilities != null)
            return _capabilities.SupportsMove;

        if (_moveAdvertised == null)
        {
            var options = await ProbeAsync(HttpMethod.Options, _root, null, CancellationToken.None);
            // An OPTIONS call that fails or lacks an Allow header yields false, and that false is
            // cached and never retried.
            _moveAdvertised = options.Allow?.Split(',').Any(m => m.Trim().Equals("MOVE", StringComparison.OrdinalIgnoreCase)) == true;
        }

        return _moveAdvertised.Value;
    }

    public async Task MoveFileAsync(string sourceRemotePath, string targetRemotePath, bool overwrite = false)
    {
        var target = NormalizeRelativePath(targetRemotePath);
        var slash = target.LastIndexOf('/');
        if (slash > 0)
            await CreateDirectoryAsync(target[..slash]);

        // The source goes through ToUri, which normalizes it, so bad source paths throw just like
        // bad targets.
        using var request = new HttpRequestMessage(Move, ToUri(sourceRemotePath));
        SetMoveHeaders(request, ToUri(target), overwrite);

        using var response = await _http.SendAsync(request);
        EnsureSuccess(response, "MOVE", sourceRemotePath);
    }

    // ========================================================================
    // HELPERS
    // ========================================================================

    private async Task<List<FoxRemoteItem>?> PropFindAsync(Uri uri, string depth)
    {
        using var request = new HttpRequestMessage(PropFind, uri);
        SetPropFind(request, depth);

        using var response = await _http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        EnsureSuccess(response, "PROPFIND", ToRelativePath(uri));

        // Only propstat blocks that report 200 are read. Properties the server lists under 404 are
        // ignored.
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync());
        var items = new List<FoxRemoteItem>();

        foreach (var entry in document.Descendants(Dav + "response"))
        {
            var href = entry.Element(Dav + "href")?.Value;
            if (string.IsNullOrWhiteSpace(href))
                continue;

            var prop = entry.Elements(Dav + "propstat")
                .Where(p => (p.Element(Dav + "status")?.Value ?? " 200 ").Contains(" 200 "))
                .Select(p => p.Element(Dav + "prop"))
                .FirstOrDefault(p => p != null);

            var isDirectory = prop?.Element(Dav + "resourcetype")?.Element(Dav + "collection") != null;
            // href may be an absolute path or a full URL; resolving it against _root handles both
            // before it is made relative.
            var relativePath = ToRelativePath(new Uri(_root, href));
            var etag = prop?.Element(Dav + "getetag")?.Value;

            items.Add(new FoxRemoteItem
            {
                RelativePath = relativePath,
                Name = relativePath[(relativePath.LastIndexOf('/') + 1)..],
                IsDirectory = isDirectory,
                SizeBytes = long.TryParse(prop?.Element(Dav + "getcontentlength")?.Value, out var size) ? size : 0,
                ETag = etag,
                ProviderRevisionToken = etag
            });
        }

        return items;
    }

    private static void SetPropFind(HttpRequestMessage request, string depth)
    {
        request.Headers.Add("Depth", depth);
        request.Content = new StringContent(PropFindBody, Encoding.UTF8, "application/xml");
    }

    private static void SetMoveHeaders(HttpRequestMessage request, Uri destination, bool overwrite)
    {
        // Overwrite takes "T" or "F". With "F" the server refuses to replace an existing
        // destination.
        request.Headers.Add("Destination", destination.AbsoluteUri);
        request.Headers.Add("Overwrite", overwrite ? "T" : "F");
    }

    private static void EnsureSuccess(HttpResponseMessage response, string method, string relativePath)
    {
        if (response.IsSuccessStatusCode)
            return;

        var message = $"WebDAV {method} '{relativePath}': {(int)response.StatusCode} {response.ReasonPhrase}";
        // 412 is the reply to a failed If-Match, so it becomes the conflict exception. Other
        // failures throw HttpRequestException carrying the status code.
        if (response.StatusCode == HttpStatusCode.PreconditionFailed)
            throw new FoxRemoteRevisionConflictException(message);

        throw new HttpRequestException(message, null, response.StatusCode);
    }

    private static string NormalizeRelativePath(string? relativePath)
    {
        // Backslashes become slashes and outer slashes are trimmed, so "notes\a.md" becomes
        // "notes/a.md". Both "" and "." mean the root.
        var path = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
        if (path is "." or "")
            return string.Empty;

        // Rootedness is checked on the raw input, so "/notes" throws even though trimming removed
        // the slash. "." and ".." segments and NUL characters are refused anywhere.
        if (Path.IsPathRooted(relativePath) || path.Contains('\0') ||
            path.Split('/').Any(segment => segment is ".." or "."))
            throw new UnauthorizedAccessException("Ruta remota no permitida: " + relativePath);

        return path;
    }

    private Uri ToUri(string? relativePath, bool isCollection = false)
    {
        var path = NormalizeRelativePath(relativePath);
        // Each segment is escaped separately so the separators survive: "my notes/a b.md" becomes
        // "my%20notes/a%20b.md".
        var escaped = string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        // Collections get a trailing slash, except the root, which already has one.
        if (isCollection && escaped.Length > 0)
            escaped += "/";

        return new Uri(_root, escaped);
    }

    private string ToRelativePath(Uri uri)
    {
        // Both sides are unescaped before comparing. With root "/dav/", "/dav/notes/a%20b.md" maps
        // to "notes/a b.md", and a path outside the root comes back whole with its slashes
        // trimmed.
        var rootPath = Uri.UnescapeDataString(_root.AbsolutePath);
        var path = Uri.UnescapeDataString(uri.AbsolutePath);
        return path.StartsWith(rootPath, StringComparison.Ordinal)
            ? path[rootPath.Length..].Trim('/')
            : path.Trim('/');
    }
}
