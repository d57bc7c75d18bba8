// Stand-in for the MSFS SimConnect SDK managed assembly (not on NuGet): this internal part is the
// running "simulator" that connections join. One session per script file: its clock starts when
// the first connection opens it and keeps running across reconnects, like a simulator process.
// Once the script is over the session is closed; opening again needs the file to change
// (rewrite or touch it), which starts a new session from t = 0.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

internal sealed class SimSession
{
    private const int FileNotFound = unchecked((int)0x80070002);
    private const int Fail = unchecked((int)0x80004005);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, SimSession> Sessions = new(StringComparer.Ordinal);

    private readonly long _startTimestamp = Stopwatch.GetTimestamp();
    private bool _ended;

    private SimSession(string path, (DateTime, long) stamp, FlightScript script)
    {
        Path = path;
        Stamp = stamp;
        Script = script;
    }

    public string Path { get; }
    public (DateTime WriteTimeUtc, long Length) Stamp { get; }
    public FlightScript Script { get; }

    public double ScriptSeconds => Stopwatch.GetElapsedTime(_startTimestamp).TotalSeconds * Script.Speed;

    public bool Finished
    {
        get
        {
            lock (Gate) return _ended || ScriptSeconds > Script.EndTime;
        }
    }

    public void End()
    {
        lock (Gate) _ended = true;
    }

    /// <summary>Joins the running session for the script, or starts one; throws as an absent sim.</summary>
    public static SimSession Open()
    {
        var configured = Environment.GetEnvironmentVariable(FlightScript.EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(configured))
        {
            throw new COMException(
                $"Microsoft Flight Simulator is not running (no flight script: {FlightScript.EnvironmentVariable} is not set).",
                FileNotFound);
        }
        var path = System.IO.Path.GetFullPath(configured);
        var stamp = StampOf(path) ?? throw new COMException(
            $"Microsoft Flight Simulator is not running (flight script '{path}' does not exist).", FileNotFound);

        lock (Gate)
        {
            if (Sessions.TryGetValue(path, out var running) && running.Stamp == stamp)
            {
                if (running._ended || running.ScriptSeconds > running.Script.EndTime)
                {
                    running._ended = true;
                    throw new COMException(
                        $"Microsoft Flight Simulator is not running (flight script '{path}' has ended; rewrite the file to fly again).",
                        FileNotFound);
                }
                return running;
            }
            var session = new SimSession(path, stamp, LoadOrThrow(path));
            Sessions[path] = session;
            return session;
        }
    }

    /// <summary>
    /// The session a connection to this one should continue with: this one while its file is
    /// unchanged, a fresh session when the file was rewritten, null when the file is gone.
    /// </summary>
    public SimSession? Current()
    {
        var stamp = StampOf(Path);
        if (stamp is null)
        {
            End();
            return null;
        }
        lock (Gate)
        {
            if (Sessions.TryGetValue(Path, out var registered) && registered.Stamp == stamp.Value)
            {
                return registered;
            }
            if (stamp.Value == Stamp)
            {
                return this;
            }
            FlightScript script;
            try
            {
                script = FlightScript.Load(Path);
            }
            catch (Exception)
            {
                // Probably caught mid-write; keep flying the old script and look again later.
                return this;
            }
            var reloaded = new SimSession(Path, stamp.Value, script);
            Sessions[Path] = reloaded;
            _ended = true;
            return reloaded;
        }
    }

    private static FlightScript LoadOrThrow(string path)
    {
        try
        {
            return FlightScript.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       System.Text.Json.JsonException or InvalidDataException)
        {
            throw new COMException($"Flight script '{path}' cannot be used: {ex.Message}", Fail);
        }
    }

    private static (DateTime, long)? StampOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
