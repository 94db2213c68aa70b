/*
 * Fetches catalog.json from the base URL, verifies it against the built-in root keys through
 * SignedDocument, then replaces Trust with its release keys and caches the raw text in the state
 * folder. On a signature, parse or expiry problem it keeps the previous Trust, records the reason
 * in TrustProblem and writes nothing. Download errors propagate to the caller.
 */
using HLauncher.Core;

namespace HLauncher.Manifest;

/// <summary>Reads the catalog signed by the built-in root key; its release keys become Trust.</summary>
internal sealed class CatalogClient(
    HttpClient http,
    LauncherPaths paths,
    Uri baseUrl,
    Func<DateTimeOffset> now,
    string? cachedCatalog,
    string? region,
    ILauncherLog log)
{
    private static readonly Dictionary<string, string> RootKeys = new()
    {
        ["root-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGPpcXqjii+H2PI9G4W2GWiGeHr2kh5lUODbBa6CAYBN0uYUA9diLfU0NPgZHB3nEdUwUL1aCi04T7ROwpp3SwA==",
    };

    /// <summary>
    /// Starts empty, so no release key verifies anything until a refresh succeeds.
    /// </summary>
    public CatalogTrust Trust { get; private set; } = new(new Dictionary<string, string>());

    public string? TrustProblem { get; private set; }

    public async Task RefreshAsync(CancellationToken ct)
    {
        string json = await http.GetStringAsync(new Uri(baseUrl, "catalog.json"), ct);
        try
        {
            Payload payload = SignedDocument.Read<Payload>(json, RootKeys, now(), p => p.Expires);
            TrustProblem = null;
            Trust = new CatalogTrust(payload.ReleaseKeys);
        }
        catch (InvalidDataException e)
        {
            TrustProblem = e.Message;
            log.Warn("catalog.untrusted " + e.Message, e);
            return;
        }
        Directory.CreateDirectory(paths.State);
        await File.WriteAllTextAsync(Path.Combine(paths.State, "catalog.json"), json, ct);
    }

    private sealed record Payload(DateTimeOffset Expires, Dictionary<string, string> ReleaseKeys);
}
