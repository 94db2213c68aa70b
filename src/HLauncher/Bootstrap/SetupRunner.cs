/*
 * Downloads and checks a release for the setup. InstallReleaseAsync walks the manifest's files in
 * order, streams each one from the release's file base into the install root, and hashes the bytes
 * as it writes them. It stops at the first file whose size or SHA-256 disagrees with the manifest
 * and throws PatchVerificationException. Progress is reported against the byte total of all files.
 */
using System.Security.Cryptography;
using HLauncher.Core;
using HLauncher.Manifest;
using HLauncher.Patch;

namespace HLauncher.Bootstrap;

internal static class SetupRunner
{
    /// <summary>Only the launcher's own links (scheme hlauncher) are handed on.</summary>
    public static bool IsForwardableUri(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == "hlauncher";

    /// <summary>
    /// Streams each release file in place under root, hashing as it writes; a file that differs
    /// from the manifest is deleted. Returns the launcher's path.
    /// </summary>
    public static async Task<string> InstallReleaseAsync(
        HttpClient http,
        ReleaseInfo release,
        string root,
        IProgress<(long Done, long Total)> progress,
        ILauncherLog log,
        CancellationToken ct)
    {
        // Progress denominator. With files of 100 and 300 bytes the total is 400, and done only
        // reaches it if every download is exactly its declared size.
        long total = release.Manifest.Files.Sum(f => f.Size);
        long done = 0;
        // One 80 KiB buffer is reused for every read of every file.
        byte[] buffer = new byte[81920];
        foreach (ReleaseFile file in release.Manifest.Files)
        {
            string target = Path.Combine(root, file.Path);
            // Creates subfolders such as data for data/pack.bin before the file is opened.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using HttpResponseMessage response = await http.GetAsync(
                new Uri(release.FileBase, file.Path), HttpCompletionOption.ResponseHeadersRead, ct);
            // A non-success status throws HttpRequestException before the target is opened, so an
            // existing file at that path is left untouched.
            response.EnsureSuccessStatusCode();
            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (Stream source = await response.Content.ReadAsStreamAsync(ct))
            await using (FileStream output = new(target, FileMode.Create, FileAccess.Write))
            {
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The hash is fed the same bytes just written, so the digest describes the
                    // file on disk.
                    sha.AppendData(buffer, 0, read);
                    size += read;
                    done += read;
                    progress.Report((done, total));
                }
            }
            // Convert.ToHexString gives upper-case hex, so the comparison ignores case. A size
            // mismatch short-circuits and skips the hash.
            if (size != file.Size || !Convert.ToHexString(sha.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(target);
                log.Warn("setup.verify " + file.Path);
                // Files already installed before this one stay in place; only the mismatching file
                // is deleted.
                throw new PatchVerificationException(file.Path + " does not match the release manifest");
            }
        }
        return Path.Combine(root, release.Manifest.Exe);
    }
}
