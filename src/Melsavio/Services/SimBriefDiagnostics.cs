/*
 * Appends timestamped, length-capped lines to a debug text file. Write picks the file under the
 * application root and swallows every exception. WriteToPath formats the line and bounds the file
 * size under a shared lock, but lets its own exceptions reach the caller.
 */
namespace Melsavio.Services;

using System;
using System.IO;
using System.Text;

/// <summary>
/// Low-volume support diagnostics for SimBrief export and setup.
/// Writes are best-effort and bounded.
/// </summary>
internal static class SimBriefDiagnostics
{
    internal const long MaxLogBytes = 256 * 1024;
    private static readonly object Gate = new();

    internal static void Write(string source, string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            WriteToPath(Path.Combine(AppPaths.Root, "simbrief_debug.txt"), source, message);
        }
        catch { /* diagnostics must never affect flights */ }
    }

    internal static void WriteToPath(string path, string source, string message)
    {
        // The source is cut to 16 characters and the message to 1024, so each line stays small. A
        // blank source becomes "log".
        var safeSource = string.IsNullOrWhiteSpace(source) ? "log" : source[..Math.Min(source.Length, 16)];
        var safeMessage = message ?? string.Empty;
        if (safeMessage.Length > 1024) safeMessage = safeMessage[..1024];
        var line = $"{DateTime.Now:HH:mm:ss} [{safeSource}] {safeMessage}{Environment.NewLine}";
        var lineBytes = Encoding.UTF8.GetByteCount(line);

        lock (Gate)
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                // If the next append would pass 256 KiB, the whole file is emptied first, so only
                // the newest lines survive.
                if (info.Length + lineBytes > MaxLogBytes) File.WriteAllText(path, string.Empty);
            }
            File.AppendAllText(path, line);
        }
    }
}
