/*
 * Turns a game's channel file into an update plan. PlanAsync downloads the channel file from the
 * game's site and verifies it with the catalog's release keys. It then compares the signed version
 * with the installed one and returns the release, with a file base derived from that version.
 * PublicReleaseSource builds both URLs from the site URL.
 */
namespace HLauncher.Manifest;

internal enum UpdateAction
{
    Install,
    Update,
    UpToDate,
    Unreachable,
}

internal sealed record ReleaseFile(string Path, long Size, string Sha256);

internal sealed record ReleaseManifest(string Exe, IReadOnlyList<ReleaseFile> Files);

internal sealed record ReleaseInfo(string Version, Uri FileBase, ReleaseManifest Manifest);

internal sealed record UpdatePlan(UpdateAction Action, ReleaseInfo? Release);

/// <summary>Where a site keeps its channel files and release files.</summary>
internal sealed class PublicReleaseSource
{
    /// <summary>
    /// Plain concatenation, so site.Url must end with a slash: a site ending in /games/hlauncher/
    /// and channel stable give /games/hlauncher/stable.json.
    /// </summary>
    public Uri ChannelFile(SiteChannel site, string channel) => new(site.Url + channel + ".json");

    public Uri FileBase(SiteChannel site, string version) => new(site.Url + version + "/");
}

/// <summary>Reads a channel file signed by a release key of the catalog and plans from it.</summary>
internal sealed class UpdatePlanner(HttpClient http, CatalogTrust trust, Func<DateTimeOffset> now)
{
    public async Task<UpdatePlan> PlanAsync(
        CatalogGame game,
        string channel,
        string? installedVersion,
        PublicReleaseSource source,
        CancellationToken ct)
    {
        string json;
        try
        {
            json = await http.GetStringAsync(source.ChannelFile(game.Site, channel), ct);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException becomes Unreachable. A timeout surfaces as
            // TaskCanceledException, and a bad signature or expiry throws InvalidDataException
            // from Read.
            return new UpdatePlan(UpdateAction.Unreachable, null);
        }
        Payload payload = SignedDocument.Read<Payload>(json, trust.ReleaseKeys, now(), p => p.Expires);
        // Versions compare as exact strings, so any difference, even an older channel version,
        // plans an Update; null means nothing is installed.
        UpdateAction action = installedVersion is null ? UpdateAction.Install
            : installedVersion == payload.Version ? UpdateAction.UpToDate
            : UpdateAction.Update;
        return new UpdatePlan(action, new ReleaseInfo(
            payload.Version,
            source.FileBase(game.Site, payload.Version),
            new ReleaseManifest(payload.Exe, payload.Files)));
    }

    private sealed record Payload(string Version, DateTimeOffset Expires, string Exe, IReadOnlyList<ReleaseFile> Files);
}
