namespace HLauncher.Manifest;

internal static class CatalogUrls
{
    /// <summary>The catalog server; the HLAUNCHER_CATALOG_URL setting points it at another.</summary>
    public static readonly Uri Production = new(
        (Environment.GetEnvironmentVariable("HLAUNCHER_CATALOG_URL") ?? "https://catalog.hlauncher.example").TrimEnd('/') + "/");
}
