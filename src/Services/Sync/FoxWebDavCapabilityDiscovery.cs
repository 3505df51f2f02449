/*
 * Holds what discovery found about a WebDAV server, together with the connection settings and the
 * result of individual method probes. FoxWebDavCapabilities keeps two case-insensitive method
 * sets, filled through its internal add methods. Every Supports check, CanSynchronize and the CSV
 * summary read the union of both sets. Warnings and errors are stored without duplicates that
 * differ only by case.
 */
using System.Net;

namespace FoxNotes.Services.Sync;

public sealed class FoxWebDavCapabilities
{
    public Uri ServerRootUri { get; init; } = null!;

    public HashSet<string> AdvertisedMethods { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> VerifiedMethods { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();

    public bool SupportsOptions => Supports("OPTIONS");
    public bool SupportsPropFind => Supports("PROPFIND");
    public bool SupportsGet => Supports("GET");
    public bool SupportsHead => Supports("HEAD");
    public bool SupportsPut => Supports("PUT");
    public bool SupportsDelete => Supports("DELETE");
    public bool SupportsMove => Supports("MOVE");
    public bool SupportsMkcol => Supports("MKCOL");

    /// <summary>
    /// FoxNotes requires basic synchronization methods.
    /// </summary>
    public bool CanSynchronize =>
        SupportsPropFind &&
        SupportsGet &&
        SupportsPut &&
        SupportsDelete &&
        SupportsMkcol;

    /// <summary>
    /// A method counts as supported if either set holds it, ignoring case, so being listed in just
    /// one set is enough.
    /// </summary>
    public bool Supports(string method)
    {
        return AdvertisedMethods.Contains(method) ||
               VerifiedMethods.Contains(method);
    }

    /// <summary>
    /// Joins the union of both sets, deduplicated and sorted ignoring case; for example advertised
    /// {PUT, GET} and verified {GET, MOVE} give "GET, MOVE, PUT".
    /// </summary>
    public string SupportedMethodsCsv =>
        string.Join(
            ", ",
            AdvertisedMethods
                .Concat(VerifiedMethods)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

    internal void AddAdvertisedMethods(IEnumerable<string> methods)
    {
        foreach (var rawMethod in methods)
        {
            // Entries are trimmed and upper-cased, so " propfind" is stored as "PROPFIND", and
            // entries that are blank after trimming are skipped.
            var method = rawMethod.Trim().ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(method))
                AdvertisedMethods.Add(method);
        }
    }

    internal void AddVerified(string method)
    {
        // Unlike the advertised path, this does no trimming and no blank check.
        VerifiedMethods.Add(method.ToUpperInvariant());
    }

    internal void AddWarning(string message)
    {
        // A message that differs only by case from an existing one is dropped, and the first
        // spelling is kept.
        if (!Warnings.Contains(message, StringComparer.OrdinalIgnoreCase))
            Warnings.Add(message);
    }

    internal void AddError(string message)
    {
        if (!Errors.Contains(message, StringComparer.OrdinalIgnoreCase))
            Errors.Add(message);
    }
}

public sealed class FoxWebDavMethodProbe
{
    public required string Method { get; init; }
    public required Uri Uri { get; init; }
    public HttpStatusCode? StatusCode { get; init; }
    public string? Error { get; init; }
    public bool Succeeded { get; init; }
}

public sealed class FoxWebDavOptions
{
    public required string ServerRootUrl { get; init; }

    public string? UserName { get; init; }
    public string? Password { get; init; }

    public string? DisplayName { get; init; }

    public TimeSpan Timeout { get; init; } =
        TimeSpan.FromSeconds(60);

    public bool DangerouslyAcceptAnyServerCertificate { get; init; }
}
