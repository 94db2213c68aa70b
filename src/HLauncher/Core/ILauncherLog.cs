/*
 * Sink for warnings: an event string plus an optional exception.
 */
namespace HLauncher.Core;

internal interface ILauncherLog
{
    void Warn(string evt, Exception? error = null);
}
