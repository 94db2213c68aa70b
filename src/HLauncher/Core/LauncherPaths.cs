/*
 * Derives the install root under a given folder and the state folder inside it, where
 * CatalogClient caches the verified catalog.
 */
using HLauncher.Core.Windows;

namespace HLauncher.Core;

internal sealed class LauncherPaths(string root)
{
    public string Root { get; } = root;

    public string State => Path.Combine(Root, "state");

    public static LauncherPaths Default(WindowsPlatform platform) => new(Path.Combine(platform.LocalAppData, "HLauncher"));
}
