// Stand-in for the maker's catalog and release server: serves one release folder, signs the
// catalog with the root key's private half (kept only here) and the channel file with a release
// key made at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class CatalogServer
{
    private const string RootKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgUMTEcOcNo1O/H7yclQ18kVpML1PB8NVORNgA+fM6YguhRANCAAQY+lxeqOKL4fY8j0bhbYZaIZ4evaSHmVQ4NsFroIBgE3S5hQD12It9TQ0+BkcHecR1TBQvVoKLThPtE7CmndLA";

    /// <summary>Starts serving; only a test passes another root key or a clock shift.</summary>
    public static async Task<WebApplication> StartAsync(string folder, string version, string url = "http://127.0.0.1:0",
        ECDsa? root = null, TimeSpan clockShift = default)
    {
        if (root is null)
        {
            root = ECDsa.Create();
            root.ImportPkcs8PrivateKey(Convert.FromBase64String(RootKey), out _);
        }
        ECDsa release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string expires = DateTimeOffset.UtcNow.AddDays(7).ToString("O");
        string catalog = Sign("root-1", root, new
        {
            expires,
            releaseKeys = new Dictionary<string, string> { ["release-1"] = Convert.ToBase64String(release.ExportSubjectPublicKeyInfo()) },
        });
        string stable = Sign("release-1", release, new
        {
            version,
            expires,
            exe = "HLauncher.exe",
            files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order().Select(f => new
            {
                path = Path.GetRelativePath(folder, f).Replace('\\', '/'),
                size = new FileInfo(f).Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))),
            }),
        });

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        WebApplication app = builder.Build();
        app.Use((context, next) =>
        {
            context.Response.Headers.Date = (DateTimeOffset.UtcNow + clockShift).ToString("R");
            return next();
        });
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Ok());
        app.MapGet("/catalog.json", () => Results.Text(catalog, "application/json"));
        app.MapGet("/games/hlauncher/stable.json", () => Results.Text(stable, "application/json"));
        app.MapGet("/games/hlauncher/" + version + "/{**path}", (string path) =>
            Results.File(Path.GetFullPath(Path.Combine(folder, path))));
        await app.StartAsync();
        return app;
    }

    private static string Sign(string kid, ECDsa key, object payload)
    {
        string text = JsonSerializer.Serialize(payload);
        return JsonSerializer.Serialize(new
        {
            kid,
            payload = text,
            signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)),
        });
    }
}
