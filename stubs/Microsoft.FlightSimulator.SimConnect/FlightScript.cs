// Stand-in for the MSFS SimConnect SDK managed assembly (not on NuGet): this internal part is the
// "simulator" behind the stand-in, a JSON flight script replayed by wall-clock time.
//
// Script file (path in the environment variable MELSAVIO_SIM_SCRIPT):
// {
//   "title": "Airbus A320 Neo Asobo",   // default for the TITLE datum
//   "appName": "KittyHawk",             // SIMCONNECT_RECV_OPEN.szApplicationName
//   "versionMajor": 11, "versionMinor": 0, "buildMajor": 0, "buildMinor": 0,
//   "speed": 1.0,                       // script seconds per wall-clock second
//   "interpolate": false,               // true: double/float fields are linear between frames
//   "frames": [ { "t": 0, "PLANE LATITUDE": 47.45, "SIM ON GROUND": 1, "CAMERA STATE": 2,
//                 "paused": false, ... }, ... ]
// }
// A frame is keyed by the datum names AddToDataDefinition receives (case-insensitive; "X:1" and
// "X" stand for each other). A value not given in a frame carries over from the earlier frames.
// The frame in effect is the last one whose "t" has been reached (the first one before that);
// the script is over once the elapsed script time passes the last frame's "t".
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Microsoft.FlightSimulator.SimConnect;

internal sealed class FlightScript
{
    public const string EnvironmentVariable = "MELSAVIO_SIM_SCRIPT";

    private const string TimeKey = "t";
    private const string PausedKey = "paused";

    private readonly List<(double T, Dictionary<string, object> Values)> _frames = new();

    public string? Title { get; private set; }
    public string? AppName { get; private set; }
    public uint VersionMajor { get; private set; } = 11;
    public uint VersionMinor { get; private set; }
    public uint BuildMajor { get; private set; }
    public uint BuildMinor { get; private set; }
    public double Speed { get; private set; } = 1.0;
    public bool Interpolate { get; private set; }

    public double EndTime => _frames[^1].T;

    public static FlightScript Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("the flight script must be a JSON object");
        }

        var script = new FlightScript
        {
            Title = OptionalString(root, "title"),
            AppName = OptionalString(root, "appName"),
            VersionMajor = OptionalUInt(root, "versionMajor") ?? 11,
            VersionMinor = OptionalUInt(root, "versionMinor") ?? 0,
            BuildMajor = OptionalUInt(root, "buildMajor") ?? 0,
            BuildMinor = OptionalUInt(root, "buildMinor") ?? 0,
            Speed = root.TryGetProperty("speed", out var speed) && speed.ValueKind == JsonValueKind.Number
                ? speed.GetDouble() : 1.0,
            Interpolate = root.TryGetProperty("interpolate", out var interp) &&
                interp.ValueKind == JsonValueKind.True,
        };
        if (!(script.Speed > 0) || double.IsInfinity(script.Speed))
        {
            throw new InvalidDataException("\"speed\" must be a positive number");
        }

        if (!root.TryGetProperty("frames", out var frames) || frames.ValueKind != JsonValueKind.Array ||
            frames.GetArrayLength() == 0)
        {
            throw new InvalidDataException("the flight script needs a non-empty \"frames\" array");
        }

        var raw = new List<(double T, int Order, Dictionary<string, object> Values)>();
        var order = 0;
        foreach (var frame in frames.EnumerateArray())
        {
            if (frame.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("every frame must be a JSON object");
            }
            double t = frame.TryGetProperty(TimeKey, out var time) && time.ValueKind == JsonValueKind.Number
                ? time.GetDouble()
                : throw new InvalidDataException("every frame needs a numeric \"t\" (seconds)");
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in frame.EnumerateObject())
            {
                if (property.NameEquals(TimeKey)) continue;
                values[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.Number => property.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                    _ => throw new InvalidDataException(
                        $"frame value \"{property.Name}\" must be a number, boolean or string"),
                };
            }
            raw.Add((t, order++, values));
        }

        // Sorted by time; each frame carries the values of the frames before it.
        var carried = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (t, _, values) in raw.OrderBy(f => f.T).ThenBy(f => f.Order))
        {
            foreach (var (key, value) in values) carried[key] = value;
            script._frames.Add((t, new Dictionary<string, object>(carried, StringComparer.OrdinalIgnoreCase)));
        }
        return script;
    }

    public Sample SampleAt(double scriptSeconds)
    {
        var index = 0;
        while (index + 1 < _frames.Count && _frames[index + 1].T <= scriptSeconds) index++;
        var current = _frames[index];
        if (!Interpolate || index + 1 >= _frames.Count || scriptSeconds <= current.T)
        {
            return new Sample(this, current.Values, null, 0);
        }
        var next = _frames[index + 1];
        var span = next.T - current.T;
        var fraction = span > 0 ? Math.Clamp((scriptSeconds - current.T) / span, 0, 1) : 0;
        return new Sample(this, current.Values, next.Values, fraction);
    }

    private static string? OptionalString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static uint? OptionalUInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetUInt32(out var number)
            ? number
            : null;

    /// <summary>The script's state at one moment.</summary>
    internal sealed class Sample
    {
        private readonly FlightScript _script;
        private readonly Dictionary<string, object> _current;
        private readonly Dictionary<string, object>? _next;
        private readonly double _fraction;

        public Sample(FlightScript script, Dictionary<string, object> current,
            Dictionary<string, object>? next, double fraction)
        {
            _script = script;
            _current = current;
            _next = next;
            _fraction = fraction;
        }

        public bool Paused => _current.TryGetValue(PausedKey, out var value) && ToDouble(value) != 0;

        /// <summary>Fills a fresh boxed <paramref name="structType"/>, field i from datum i.</summary>
        public object Fill(Type structType, IReadOnlyList<(string Name, SIMCONNECT_DATATYPE Type)> datums)
        {
            var boxed = Activator.CreateInstance(structType)!;
            var fields = structType
                .GetFields(System.Reflection.BindingFlags.Instance |
                           System.Reflection.BindingFlags.Public |
                           System.Reflection.BindingFlags.NonPublic)
                .OrderBy(f => f.MetadataToken)
                .ToArray();
            for (var i = 0; i < fields.Length && i < datums.Count; i++)
            {
                var field = fields[i];
                var (name, datumType) = datums[i];
                var interpolate = field.FieldType == typeof(double) || field.FieldType == typeof(float);
                var value = Lookup(name, interpolate && datumType == SIMCONNECT_DATATYPE.FLOAT64);
                field.SetValue(boxed, ConvertTo(value, field.FieldType, datumType));
            }
            return boxed;
        }

        private object? Lookup(string datum, bool interpolate)
        {
            var value = Find(_current, datum);
            if (value is null && string.Equals(datum, "TITLE", StringComparison.OrdinalIgnoreCase))
            {
                return _script.Title;
            }
            if (interpolate && value is not null && _next is not null && _fraction > 0 &&
                Find(_next, datum) is { } nextValue)
            {
                var a = ToDouble(value);
                var b = ToDouble(nextValue);
                return a + (b - a) * _fraction;
            }
            return value;
        }

        private static object? Find(Dictionary<string, object> values, string datum)
        {
            if (values.TryGetValue(datum, out var value)) return value;
            // "NAME:1" and "NAME" name the same first-index variable.
            if (datum.EndsWith(":1", StringComparison.Ordinal) &&
                values.TryGetValue(datum[..^2], out value)) return value;
            if (!datum.Contains(':') && values.TryGetValue(datum + ":1", out value)) return value;
            return null;
        }

        private static object? ConvertTo(object? value, Type target, SIMCONNECT_DATATYPE datumType)
        {
            if (target == typeof(string))
            {
                var text = value switch
                {
                    null => string.Empty,
                    string s => s,
                    bool b => b ? "1" : "0",
                    double d => d.ToString("R", CultureInfo.InvariantCulture),
                    _ => value.ToString() ?? string.Empty,
                };
                return datumType == SIMCONNECT_DATATYPE.STRING256 && text.Length > 255 ? text[..255] : text;
            }

            var number = value is null ? 0.0 : ToDouble(value);
            if (datumType == SIMCONNECT_DATATYPE.INT32)
            {
                number = Math.Round(number);
            }
            if (target == typeof(double)) return number;
            if (target == typeof(float)) return (float)number;
            if (target == typeof(bool)) return number != 0;
            var whole = Math.Round(number);
            if (target == typeof(int)) return (int)Math.Clamp(whole, int.MinValue, int.MaxValue);
            if (target == typeof(uint)) return (uint)Math.Clamp(whole, uint.MinValue, uint.MaxValue);
            if (target == typeof(long)) return (long)Math.Clamp(whole, long.MinValue, long.MaxValue);
            if (target == typeof(short)) return (short)Math.Clamp(whole, short.MinValue, short.MaxValue);
            if (target == typeof(byte)) return (byte)Math.Clamp(whole, byte.MinValue, byte.MaxValue);
            // A field type the sim cannot fill stays at its default.
            return target.IsValueType ? Activator.CreateInstance(target) : null;
        }

        private static double ToDouble(object value) => value switch
        {
            double d => d,
            bool b => b ? 1 : 0,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => 0,
        };
    }

    /// <summary>Marshal.SizeOf of the struct, as the real transport reports the payload size.</summary>
    public static uint SizeOf(Type structType)
    {
        try
        {
            return (uint)Marshal.SizeOf(structType);
        }
        catch (ArgumentException)
        {
            // Not marshalable (e.g. a string field without MarshalAs): 8 bytes per field.
            return (uint)(structType.GetFields(System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Length * 8);
        }
    }
}
