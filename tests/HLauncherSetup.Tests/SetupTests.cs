/*
 * Runs the built setup end to end. Most tests start the local catalog server on a release folder
 * and run HLauncherSetup.dll as a child process, with the catalog URL and XDG_DATA_HOME pointed at
 * a temporary folder. They then read its exit code, stdout or self-test.txt. The remaining tests
 * call Failure.From, SetupRunner.IsForwardableUri and SignedDocument.Read directly. Dispose
 * deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using HLauncher.Bootstrap;
using HLauncher.Core;
using HLauncher.Core.Windows;
using HLauncher.Manifest;
using HLauncher.Patch;
using Microsoft.AspNetCore.Builder;

/// <summary>The setup run as a process, as a user runs it, against the stand-ins in stubs/.</summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("hlauncher-").FullName;
    private readonly SetupText text;

    public SetupTests() => text = SetupText.For(new LauncherPaths(dir), new WindowsPlatform());

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task SelfTestInstallsTheReleaseUnderTheFolder()
    {
        string release = Release();
        (int code, string result) = await SelfTest(release);

        Assert.Equal(0, code);
        // The self-test installs under out/HLauncher and reports "ok " followed by the launcher
        // path.
        string root = Path.Combine(dir, "out", "HLauncher");
        Assert.Equal("ok " + Path.Combine(root, "HLauncher.exe"), result);
        foreach (string file in new[] { "HLauncher.exe", "data/pack.bin" })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(release, file)), File.ReadAllBytes(Path.Combine(root, file)));
        }
    }

    [Fact]
    public async Task SelfTestReportsWhyItFailed()
    {
        string release = Release();
        (int code, string result) = await SelfTest(release, changeAfterStart: () => File.AppendAllText(Path.Combine(release, "data", "pack.bin"), "x"));
        Assert.Equal(1, code);
        Assert.StartsWith("failed PatchVerificationException", result);
        // The mismatching file was deleted again.
        Assert.False(File.Exists(Path.Combine(dir, "out", "HLauncher", "data", "pack.bin")));

        using ECDsa otherRoot = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A different key signs the catalog under root-1, so the signature fails and the setup
        // reports the Trust message.
        Assert.Equal((1, "failed BootstrapException: " + text.Trust), await SelfTest(Release(), root: otherRoot));

        // The server's Date header runs 3.2 hours ahead, and the setup reports the offset as 3
        // hours.
        Assert.Equal((1, "failed BootstrapException: " + text.Clock(3)), await SelfTest(Release(), clockShift: TimeSpan.FromHours(3.2)));
    }

    /// <summary>
    /// Uses Unix file modes and a shell-script launcher, so the test is marked unsupported on
    /// Windows.
    /// </summary>
    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task InstallHandsOverOnlyTheLaunchersOwnLinks()
    {
        await using WebApplication server = await CatalogServer.StartAsync(Release(), "2.0.0");
        string exe = Path.Combine(dir, "HLauncher", "HLauncher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        (int code, string output) = Setup(server.Urls.First(), "", "--uri", "hlauncher://game/42");
        Assert.Equal(0, code);
        // The line is echoed by the release's script, showing the launcher was installed and
        // started with --finish-install plus the hlauncher link.
        Assert.Contains("started with: --finish-install --uri hlauncher://game/42", output.Split('\n'));

        (code, output) = Setup(server.Urls.First(), "", "--uri", "https://example.com/game/42");
        Assert.Equal(0, code);
        // An https link is dropped, so only --finish-install is passed.
        Assert.Contains("started with: --finish-install", output.Split('\n'));
    }

    [Fact]
    public void FailedInstallOffersTryAgainThenClose()
    {
        // Binds a free loopback port and releases it, so the setup's connection to it is refused
        // and fails as a network error.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        (int code, string output) = Setup($"http://127.0.0.1:{port}", "1\n2\n");

        Assert.Equal(1, code);
        // The input picks option 1, then option 2, so the network message appears once for the
        // first attempt and once for the retry.
        Assert.Equal(2, output.Split('\n').Count(line => line == text.Network));
        Assert.Contains("1) " + text.TryAgain, output);
    }

    [Fact]
    public void FailureNamesTheKindOfEachException()
    {
        Assert.Equal("proxy", Failure.From(new HttpRequestException("", null, HttpStatusCode.ProxyAuthenticationRequired), text).Kind);
        Assert.Equal("network", Failure.From(new HttpRequestException("refused"), text).Kind);
        Assert.Equal("verify", Failure.From(new PatchVerificationException("a.bin"), text).Kind);
        Assert.Equal(new Failure("disk", text.Disk("denied")), Failure.From(new UnauthorizedAccessException("denied"), text));
        Assert.Equal(new Failure("unknown", text.NotFinishedBecause("odd")), Failure.From(new InvalidOperationException("odd"), text));
    }

    [Fact]
    public void OnlyTheLaunchersOwnLinksAreForwardable()
    {
        Assert.True(SetupRunner.IsForwardableUri("hlauncher://game/42"));
        Assert.True(SetupRunner.IsForwardableUri("HLauncher://game/42"));
        Assert.False(SetupRunner.IsForwardableUri("https://example.com/"));
        Assert.False(SetupRunner.IsForwardableUri("game/42"));
    }

    [Fact]
    public void SignedDocumentsNameWhatIsWrong()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Dictionary<string, string> keys = new() { ["k"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // signed lets the signature cover different text than the payload, producing a bad
        // signature.
        string Signed(string kid, string payload, string? signed = null) => $$"""
            {"kid":"{{kid}}","payload":{{System.Text.Json.JsonSerializer.Serialize(payload)}},"signature":"{{Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(signed ?? payload), HashAlgorithmName.SHA256))}}"}
            """;
        string Problem(string json) => Assert.Throws<InvalidDataException>(() => SignedDocument.Read<Expiring>(json, keys, now, p => p.Expires)).Message;
        string fresh = $$"""{"expires":"{{now.AddHours(1):O}}"}""";

        Assert.Equal(now.AddHours(1), SignedDocument.Read<Expiring>(Signed("k", fresh), keys, now, p => p.Expires).Expires);
        Assert.Equal("unknown key other", Problem(Signed("other", fresh)));
        Assert.Equal("bad signature", Problem(Signed("k", fresh, signed: "{}")));
        // {} has no expires, which the required constructor parameter rejects.
        Assert.Equal("unreadable payload", Problem(Signed("k", "{}")));
        // An expiry equal to now is rejected.
        Assert.Equal("expired", Problem(Signed("k", $$"""{"expires":"{{now:O}}"}""")));
    }

    private sealed record Expiring(DateTimeOffset Expires);

    /// <summary>A release of two files, one in a subfolder; the launcher prints its arguments.</summary>
    private string Release()
    {
        // A random folder name gives each call a fresh release, even within one test.
        string release = Path.Combine(dir, Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(release, "data"));
        // The launcher is a shell script that echoes its arguments, which the link test reads
        // back.
        File.WriteAllText(Path.Combine(release, "HLauncher.exe"), "#!/bin/sh\necho \"started with: $*\"\n");
        // 300,000 bytes exceeds the 81,920-byte download buffer, so the copy loop runs at least
        // four reads.
        File.WriteAllBytes(Path.Combine(release, "data", "pack.bin"), RandomNumberGenerator.GetBytes(300_000));
        return release;
    }

    private async Task<(int Code, string Result)> SelfTest(string release, ECDsa? root = null, TimeSpan clockShift = default, Action? changeAfterStart = null)
    {
        await using WebApplication server = await CatalogServer.StartAsync(release, "2.0.0", root: root, clockShift: clockShift);
        changeAfterStart?.Invoke();
        string output = Path.Combine(dir, "out");
        int code = Setup(server.Urls.First(), "", "--self-test", output).Code;
        // The self-test writes its result to self-test.txt in the output folder; the trailing
        // newline is trimmed.
        return (code, File.ReadAllText(Path.Combine(output, "self-test.txt")).TrimEnd());
    }

    /// <summary>Runs the built setup with the task-dialog stand-in beside it, input on stdin.</summary>
    private (int Code, string Output) Setup(string catalogUrl, string input, params string[] args)
    {
        ProcessStartInfo start = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "HLauncherSetup.dll"), .. args])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Points CatalogUrls.Production at the local server.
        start.Environment["HLAUNCHER_CATALOG_URL"] = catalogUrl;
        // On Unix, LocalApplicationData follows XDG_DATA_HOME, so the install lands under
        // dir/HLauncher.
        start.Environment["XDG_DATA_HOME"] = dir;
        using Process setup = Process.Start(start)!;
        setup.StandardInput.Write(input);
        // Closing stdin ends the input after the given answers.
        setup.StandardInput.Close();
        // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child.
        string output = setup.StandardOutput.ReadToEnd();
        setup.WaitForExit();
        return (setup.ExitCode, output);
    }
}
