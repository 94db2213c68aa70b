/*
 * Holds every sentence the setup shows, built from the install root and a culture. Fixed messages
 * are properties, while the methods fill in the root, a failure detail, sizes, a clock offset or
 * download progress.
 */
using System.Globalization;
using HLauncher.Core;
using HLauncher.Core.Windows;

namespace HLauncher.Bootstrap;

/// <summary>The setup's sentences; numbers are formatted in the platform's culture.</summary>
internal sealed class SetupText(string root, CultureInfo culture)
{
    /// <summary>
    /// Uses the current UI culture, so digit grouping follows the UI language, e.g. 1234 prints as
    /// 1,234 under en-US.
    /// </summary>
    public static SetupText For(LauncherPaths paths, WindowsPlatform platform) => new(paths.Root, platform.Culture);

    public string Connecting => "Connecting to the HLauncher servers…";
    public string Installing => "Installing HLauncher";
    public string CheckingSignature => "Checking the release signature…";
    public string Starting => "Starting HLauncher…";
    public string Trust => "The release catalog could not be trusted, so nothing was installed. Please try again later.";
    public string ReleaseInfo => "The release information could not be read.";
    public string Proxy => "Your proxy server asks for a sign-in. Check your proxy settings, then try again.";
    public string Network => "The HLauncher servers could not be reached. Check your internet connection, then try again.";
    public string Verify => "A downloaded file did not match the signed release. Please try again.";
    public string NotFinished => "The install did not finish.";
    public string InstallFailed => "HLauncher could not be installed";
    public string TryAgain => "Try again";
    public string Close => "Close";

    public string Disk(string detail) => $"Could not write to {root}: {detail}";

    public string NotFinishedBecause(string detail) => $"The install did not finish: {detail}";

    /// <summary>
    /// N0 rounds to whole megabytes with group separators. Under en-US, Space(2048, 512) reads
    /// "needs 2,048 MB free for &lt;root&gt;, but only 512 MB are free".
    /// </summary>
    public string Space(long neededMb, long freeMb) => string.Format(culture,
        "HLauncher needs {0:N0} MB free for {1}, but only {2:N0} MB are free.", neededMb, root, freeMb);

    /// <summary>
    /// N0 rounds the offset, so 3.2 and 3 both print as 3 hours.
    /// </summary>
    public string Clock(double hours) => string.Format(culture,
        "Your computer's clock is {0:N0} hours off. Set the correct time, then try again.", hours);

    /// <summary>
    /// The rate keeps one decimal. The eta suffix is added only when etaSeconds has a value: (50,
    /// 200, 2.5, 12.6) gives "Downloading 50 of 200 MB at 2.5 MB/s, 13 s left".
    /// </summary>
    public string Downloading(long doneMb, long totalMb, double mbPerSecond, double? etaSeconds) => string.Format(culture,
        "Downloading {0:N0} of {1:N0} MB at {2:N1} MB/s", doneMb, totalMb, mbPerSecond)
        + (etaSeconds is { } eta ? string.Format(culture, ", {0:N0} s left", eta) : "");
}
