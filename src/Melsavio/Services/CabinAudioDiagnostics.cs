namespace Melsavio.Services;

/// <summary>A tiny local log for the cabin PA's audio graph, cleared once it would grow
/// past <see cref="MaxLogBytes"/>.</summary>
internal static class CabinAudioDiagnostics
{
    internal const long MaxLogBytes = 512L * 1024;
    private static readonly object Gate = new();

    internal static string LogPath =>
        Path.Combine(AppPaths.Root, "logs", "cabin-audio.log");

    internal static void Write(string source, string message)
    {
        try { WriteToPath(LogPath, source, message); }
        catch { /* diagnostics must never become a playback dependency */ }
    }

    internal static void WriteToPath(string path, string source, string message)
    {
        // Keep source and message deliberately small.
        var safeSource = string.IsNullOrWhiteSpace(source)
            ? "audio"
            : source[..Math.Min(source.Length, 16)];
        var safeMessage = message ?? string.Empty;
        if (safeMessage.Length > 2048)
            safeMessage = safeMessage[..2048];
        // Timestamps here are local time.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{safeSource}] {safeMessage}{Environment.NewLine}";
        var bytes = System.Text.Encoding.UTF8.GetByteCount(line);

        // The lock serialises writers within this process only.
        lock (Gate)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // When the next line would push the file past 512 KiB, the whole log is emptied, not
            // rotated, and earlier entries are lost.
            if (File.Exists(path) && new FileInfo(path).Length + bytes > MaxLogBytes)
                File.WriteAllText(path, string.Empty);
            File.AppendAllText(path, line);
        }
    }
}
