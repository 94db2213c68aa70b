/*
 * Installs a release in four stages: it compares the local clock with the server's Date header,
 * refreshes the signed catalog, plans the stable release for a fixed root entry, and checks free
 * disk space before downloading and installing. While it runs, it reports progress through a
 * shared ProgressDialog.State. Stops that already have a user-facing reason are thrown as
 * BootstrapException carrying a Failure. Any other exception is mapped by Failure.From to one kind
 * and sentence. SetupLog appends warnings to a file and ignores IO and access errors.
 */
using System.IO;
using HLauncher.Core;
using HLauncher.Manifest;
using HLauncher.Patch;

namespace HLauncher.Bootstrap;

/// <summary>A stop with a specific reason the user can act on.</summary>
internal sealed record Failure(string Kind, string Text)
{
    // Every exception type maps to exactly one sentence.
    public static Failure From(Exception e, SetupText text) => e switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.ProxyAuthenticationRequired } => new("proxy", text.Proxy),
        HttpRequestException or TimeoutException => new("network", text.Network),
        PatchVerificationException or InvalidDataException => new("verify", text.Verify),
        UnauthorizedAccessException or IOException => new("disk", text.Disk(e.Message)),
        _ => new("unknown", text.NotFinishedBecause(e.Message)),
    };
}

/// <summary>Internal stop: both fields already classified before it is thrown.</summary>
internal sealed class BootstrapException(Failure failure, Exception? inner) : Exception(failure.Text, inner)
{
    public Failure Failure { get; } = failure;
}

/// <summary>
/// The setup's whole work: clock check, verified plan,
/// disk check, release download + install.
/// </summary>
internal static class BootstrapInstall
{
    /// <summary>
    /// Required free space is 2.5 times the summed file sizes, so a 400 MiB release needs 1000 MiB
    /// free.
    /// </summary>
    private const double DiskFactor = 2.5;

    /// <summary>
    /// Largest difference between the server's and the local clock that setup accepts.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(2);

    /// <summary>
    /// Returns the installed root executable path from SetupRunner. It writes state.Text,
    /// state.Total and state.Done, both directly and from the progress callback.
    /// </summary>
    public static async Task<string> RunAsync(
        LauncherPaths paths,
        ProgressDialog.State state,
        SetupText text,
        ILauncherLog log,
        CancellationToken ct)
    {
        using HttpClient http = LauncherHttp.Create();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HLauncher-Setup/1");

        // A clearly wrong clock makes every signature/freshness check fail,
        // with no connection error naming the cause.
        await CheckClockAsync(http, text, ct);

        // The same catalog the launcher uses decides whether the root can be
        // trusted and which stable release to install.
        state.Text = text.CheckingSignature;
        CatalogClient catalog = new(http, paths, CatalogUrls.Production, () => DateTimeOffset.UtcNow, null, null, log);
        await catalog.RefreshAsync(ct);
        // Either a reported trust problem or an empty ReleaseKids list stops setup with the
        // "trust" kind, before any release is planned.
        if (catalog.TrustProblem is not null || catalog.Trust.ReleaseKids.Count == 0)
        {
            throw new BootstrapException(new Failure("trust", text.Trust), null);
        }
        // A minimal catalog entry for the launcher itself. Its channel URL is games/hlauncher/
        // resolved against the production catalog URL, and the other optional fields are null.
        CatalogGame root = new(
            "hlauncher",
            new LocalizedText("HLauncher", "HLauncher", null),
            new SiteChannel(new Uri(CatalogUrls.Production, "games/hlauncher/").AbsoluteUri, false, false),
            null,
            "open",
            new StoreLinks(null, null, null),
            null,
            null,
            null,
            null,
            null,
            null,
            null);
        UpdatePlan plan = await new UpdatePlanner(http, catalog.Trust, static () => DateTimeOffset.UtcNow)
            .PlanAsync(root, "stable", null, new PublicReleaseSource(), ct);
        if (plan.Action == UpdateAction.Unreachable)
        {
            // Rethrown as a plain HttpRequestException with no status code, so Failure.From
            // classifies it as "network".
            throw new HttpRequestException("release unreachable");
        }
        ReleaseInfo? release = plan.Release;
        // A plan without a release is reported with the "verify" kind and the ReleaseInfo text.
        if (release is null)
        {
            throw new BootstrapException(new Failure("verify", text.ReleaseInfo), null);
        }

        // Total bytes of all manifest files. The same value is the base of the disk estimate and
        // the progress total.
        long total = release.Manifest.Files.Sum(f => f.Size);
        Directory.CreateDirectory(paths.Root);
        // Free space is read from the drive that holds the install root.
        long freeBytes = new DriveInfo(Path.GetPathRoot(paths.Root)!).AvailableFreeSpace;
        if (freeBytes < total * DiskFactor)
        {
            // Both sizes are shown in rounded-up MiB. For example, a 400 MiB release shows 1000
            // needed.
            throw new BootstrapException(new Failure("space", text.Space(Mb(total * DiskFactor), Mb(freeBytes))), null);
        }

        // Interlocked writes keep the 64-bit counters whole for a reader on another thread.
        Interlocked.Exchange(ref state.Total, total);
        DateTime started = DateTime.UtcNow;
        Progress<(long Done, long Total)> progress = new(p =>
        {
            Interlocked.Exchange(ref state.Done, p.Done);
            // Elapsed time is floored at 0.5 s so that early reports neither divide by zero nor
            // give huge speeds. For example, 10 MiB done after 0.1 s counts as 20 MiB/s.
            double seconds = Math.Max(0.5, (DateTime.UtcNow - started).TotalSeconds);
            double speed = p.Done / seconds;
            // The ETA exists only while speed is positive and work remains. For example, 30 MiB
            // left at 6 MiB/s gives 5 s, rounded up.
            double? etaSeconds = speed > 0 && p.Done < p.Total ? Math.Ceiling((p.Total - p.Done) / speed) : null;
            // Speed is passed in MiB per second.
            state.Text = text.Downloading(Mb(p.Done), Mb(p.Total), speed / 1048576.0, etaSeconds);
        });

        string rootExe = await SetupRunner.InstallReleaseAsync(http, release, paths.Root, progress, log, ct);
        state.Text = text.Starting;
        return rootExe;
    }

    /// <summary>
    /// Sends a HEAD request to the catalog URL. A response without a Date header skips the check
    /// instead of failing.
    /// </summary>
    private static async Task CheckClockAsync(HttpClient http, SetupText text, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Head, CatalogUrls.Production);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        if (response.Headers.Date is not { } server)
        {
            return;
        }
        // The sign is dropped by Duration. For example, server 12:00 and local 15:10 give 3 h 10
        // min, which is above 2 h, so setup stops, reporting 3 hours.
        TimeSpan skew = DateTimeOffset.UtcNow - server;
        if (skew.Duration() > ClockTolerance)
        {
            throw new BootstrapException(new Failure("clock", text.Clock(Math.Round(skew.Duration().TotalHours))), null);
        }
    }

    /// <summary>
    /// Rounds up, so 1 byte gives 1 and 1048577 bytes give 2.
    /// </summary>
    private static long Mb(double bytes) => (long)Math.Ceiling(bytes / 1048576.0);
}

/// <summary>Best-effort setup log.</summary>
internal sealed class SetupLog(string path) : ILauncherLog
{
    /// <summary>
    /// Each line holds a UTC round-trip timestamp, the event and, when given, the exception type
    /// and message. IO and access errors are swallowed so a failed log write never stops setup.
    /// </summary>
    public void Warn(string evt, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {evt}{(error is null ? "" : " " + error.GetType().Name + ": " + error.Message)}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
