/*
 * Makes an HttpClient whose requests time out after 30 seconds instead of the default 100.
 */
namespace HLauncher.Core;

internal static class LauncherHttp
{
    public static HttpClient Create() => new() { Timeout = TimeSpan.FromSeconds(30) };
}
