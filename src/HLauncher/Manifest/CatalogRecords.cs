/*
 * Records for catalog entries: a game's localized name, site channel, store links and descriptive
 * fields. CatalogTrust maps key ids to base64 release keys.
 */
namespace HLauncher.Manifest;

internal sealed record LocalizedText(string Default, string English, string? Local);

internal sealed record SiteChannel(string Url, bool Preview, bool Private);

internal sealed record StoreLinks(string? Web, string? Windows, string? Mac);

internal sealed record CatalogGame(
    string Id,
    LocalizedText Name,
    SiteChannel Site,
    string? Icon,
    string Access,
    StoreLinks Store,
    string? Banner,
    string? Description,
    string? Developer,
    string? Publisher,
    string? Released,
    string? AgeRating,
    string? Website);

internal sealed record CatalogTrust(IReadOnlyDictionary<string, string> ReleaseKeys)
{
    /// <summary>
    /// Copies the key ids into a new list on every read.
    /// </summary>
    public IReadOnlyList<string> ReleaseKids => [.. ReleaseKeys.Keys];
}
