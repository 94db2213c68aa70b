/*
 * Wraps the platform facts the launcher reads: the local app data folder, the UI culture, and
 * starting a process.
 */
using System.Diagnostics;
using System.Globalization;

namespace HLauncher.Core.Windows;

internal sealed class WindowsPlatform
{
    public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public CultureInfo Culture => CultureInfo.CurrentUICulture;

    public void StartProcess(string exe, IEnumerable<string> args)
    {
        // Starts exe directly with args as a list. The Process handle is disposed at once without
        // waiting for exit.
        ProcessStartInfo start = new(exe, args) { UseShellExecute = false };
        using Process? _ = Process.Start(start);
    }
}
