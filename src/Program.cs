/*
 * Installs the launcher behind a progress dialog and, on success, starts the installed executable
 * with --finish-install plus an optional forwarded --uri. A "--self-test <absolute dir>" mode
 * installs into that directory without a dialog, writes the outcome to self-test.txt and returns 0
 * or 1. Otherwise, each loop pass runs one install attempt on the thread pool. The attempt shares
 * a fresh State and cancellation source with the dialog, and a failure offers a retry.
 */
using System.IO;
using HLauncher.Bootstrap;
using HLauncher.Core;
using HLauncher.Core.Windows;

/// <summary>
/// The Windows HLauncher setup entry: installs the launcher, then hands over to it.
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        WindowsPlatform platform = new();
        LauncherPaths paths = LauncherPaths.Default(platform);
        // Only the exact two-argument form with a URI accepted by IsForwardableUri is forwarded.
        // Any other arguments forward nothing.
        string[] forwarded = args is ["--uri", var uri] && SetupRunner.IsForwardableUri(uri)
            ? ["--uri", uri]
            : [];
        SetupLog log = new(Path.Combine(paths.State, "setup.log"));
        SetupText text = SetupText.For(paths, platform);
        // A relative path does not match, so setup falls through to the normal interactive
        // install.
        if (args is ["--self-test", var output] && Path.IsPathFullyQualified(output))
        {
            paths = new LauncherPaths(Path.Combine(output, "HLauncher"));
            string result;
            try
            {
                result = "ok " + await BootstrapInstall.RunAsync(
                    paths,
                    new ProgressDialog.State(),
                    text,
                    new SetupLog(Path.Combine(output, "setup.log")),
                    CancellationToken.None);
            }
            catch (Exception e)
            {
                // Every exception, including BootstrapException, is recorded as its type name and
                // message instead of a Failure sentence.
                result = "failed " + e.GetType().Name + ": " + e.Message;
            }
            // The output directory is created here because the install may have failed before
            // creating anything.
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "self-test.txt"), result + Environment.NewLine);
            // Returns 0 only when the result starts with "ok".
            return result.StartsWith("ok", StringComparison.Ordinal) ? 0 : 1;
        }

        while (true)
        {
            ProgressDialog.State state = new() { Text = text.Connecting };
            using CancellationTokenSource cts = new();
            string? rootExe = null;
            Failure? failure = null;
            // rootExe and failure are written inside the task and read only after it is awaited.
            Task work = Task.Run(async () =>
            {
                try
                {
                    rootExe = await BootstrapInstall.RunAsync(paths, state, text, log, cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // The user closed the dialog.
                }
                catch (BootstrapException stop)
                {
                    // The Failure is already classified, and its logged inner exception may be
                    // null.
                    failure = stop.Failure;
                    log.Warn("setup.failed " + stop.Failure.Kind, stop.InnerException);
                }
                catch (Exception e)
                {
                    // Cancellation the user did not request also lands here and is classified by
                    // Failure.From.
                    failure = Failure.From(e, text);
                    log.Warn("setup.failed " + failure.Kind, e);
                }
                finally
                {
                    // Set in finally so the dialog sees the end on success, failure and
                    // cancellation alike.
                    state.Finished = true;
                }
            });

            // The dialog receives cts.Cancel. A false result means it was closed.
            bool proceed = ProgressDialog.Run("Seltavik Games", text.Installing, state, cts.Cancel);
            if (!proceed)
            {
                // Close during a (still finishing) install is only a request.
                cts.Cancel();
                try
                {
                    // Waits for the attempt to stop before exiting.
                    await work;
                }
                catch (OperationCanceledException)
                {
                    // The user closed the dialog; no error to report.
                }
                return 1;
            }
            await work;
            if (rootExe is not null)
            {
                platform.StartProcess(rootExe, ["--finish-install", .. forwarded]);
                return 0;
            }
            // A cancelled attempt with no result exits without asking to retry.
            if (cts.IsCancellationRequested)
            {
                return 1;
            }
            Failure stop = failure ?? new Failure("unknown", text.NotFinished);
            // Declining exits with 1. Accepting loops with a new State and token.
            if (!ProgressDialog.AskRetry("Seltavik Games", text.InstallFailed, stop.Text, text.TryAgain, text.Close))
            {
                return 1;
            }
        }
    }
}
