/*
 * Raised when a downloaded file's size or hash disagrees with its manifest entry.
 */
namespace HLauncher.Patch;

internal sealed class PatchVerificationException(string message) : Exception(message);
