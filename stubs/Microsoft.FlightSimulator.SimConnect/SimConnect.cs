// Stand-in for the MSFS SimConnect SDK managed assembly (not on NuGet): the SimConnect client
// class with the members Melsavio calls. Instead of a simulator it replays
// the JSON flight script named by the environment variable MELSAVIO_SIM_SCRIPT (FlightScript.cs).
// Without a script it refuses to open, as it does when the simulator is not running. Like the real
// client it raises events only inside ReceiveMessage(), with itself as the sender.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
    public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);
    public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
    public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvSimobjectDataBytypeEventHandler? OnRecvSimobjectDataBytype;
#pragma warning disable CS0067 // client-data areas (PMDG) are not simulated, so this never fires
    public event RecvClientDataEventHandler? OnRecvClientData;
#pragma warning restore CS0067
    public event RecvEventEventHandler? OnRecvEvent;
    public event RecvSystemStateEventHandler? OnRecvSystemState;

    private readonly object _gate = new();
    private readonly Queue<Action<FlightScript.Sample>> _pending = new();
    private readonly Dictionary<uint, List<(string Name, SIMCONNECT_DATATYPE Type)>> _datums = new();
    private readonly Dictionary<uint, Type> _structs = new();
    private readonly Dictionary<string, uint> _systemEvents = new(StringComparer.OrdinalIgnoreCase);
    private SimSession _session;
    private bool _openDelivered;
    private bool _quitDelivered;
    private bool _reportedPaused;
    private bool _disposed;

    /// <summary>
    /// All five arguments are ignored in this stub, while the real client uses hWnd with
    /// UserEventWin32, or hEventHandle, to signal that messages are waiting; nothing is ever
    /// signalled here.
    /// </summary>
    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, object? hEventHandle, uint ConfigIndex)
    {
        _session = SimSession.Open();
    }

    /// <summary>
    /// UnitsName, fEpsilon and DatumID are ignored in this stub, while the real client uses the
    /// units to convert each value.
    /// </summary>
    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName,
        SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        ArgumentNullException.ThrowIfNull(DatumName);
        lock (_gate)
        {
            ThrowIfClosed();
            var id = IdOf(DefineID);
            if (!_datums.TryGetValue(id, out var list)) _datums[id] = list = new();
            list.Add((DatumName, DatumType));
        }
    }

    public void RegisterDataDefineStruct<T>(Enum dwID)
    {
        lock (_gate)
        {
            ThrowIfClosed();
            _structs[IdOf(dwID)] = typeof(T);
        }
    }

    public void RegisterStruct<TRecv, T>(Enum dwID)
    {
        // Client-data areas (PMDG) are not simulated: nothing is ever delivered for them.
        lock (_gate) ThrowIfClosed();
    }

    public void ClearDataDefinition(Enum DefineID)
    {
        lock (_gate)
        {
            ThrowIfClosed();
            var id = IdOf(DefineID);
            _datums.Remove(id);
            _structs.Remove(id);
        }
    }

    public void ClearClientDataDefinition(Enum DefineID)
    {
        lock (_gate) ThrowIfClosed();
    }

    /// <summary>
    /// dwRadiusMeters and type are ignored, and one user-aircraft sample is sent; with a nonzero
    /// radius the real client returns every matching object within it.
    /// </summary>
    public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters,
        SIMCONNECT_SIMOBJECT_TYPE type)
    {
        lock (_gate)
        {
            ThrowIfClosed();
            var requestId = IdOf(RequestID);
            var defineId = IdOf(DefineID);
            // The sim answers with the definition as it stands when the request is made.
            _structs.TryGetValue(defineId, out var structType);
            var datums = _datums.TryGetValue(defineId, out var list)
                ? list.ToArray()
                : Array.Empty<(string, SIMCONNECT_DATATYPE)>();
            _pending.Enqueue(sample =>
            {
                if (structType is null)
                {
                    OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION
                    {
                        dwException = (uint)SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID,
                        dwIndex = 2, // the DefineID argument
                    });
                    return;
                }
                OnRecvSimobjectDataBytype?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
                {
                    dwRequestID = requestId,
                    dwSize = FlightScript.SizeOf(structType),
                    dwData = new[] { sample.Fill(structType, datums) },
                });
            });
        }
    }

    /// <summary>
    /// Only the state name Sim is recognised here, and every other name gets 0; the real client
    /// also answers states such as AircraftLoaded or FlightLoaded with a path string.
    /// </summary>
    public void RequestSystemState(Enum RequestID, string szState)
    {
        lock (_gate)
        {
            ThrowIfClosed();
            var requestId = IdOf(RequestID);
            _pending.Enqueue(_ => OnRecvSystemState?.Invoke(this, new SIMCONNECT_RECV_SYSTEM_STATE
            {
                dwRequestID = requestId,
                // Answered only while the script runs (its end is delivered as a quit instead).
                dwInteger = string.Equals(szState, "Sim", StringComparison.OrdinalIgnoreCase) ? 1u : 0u,
            }));
        }
    }

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
    {
        ArgumentNullException.ThrowIfNull(SystemEventName);
        lock (_gate)
        {
            ThrowIfClosed();
            _systemEvents[SystemEventName] = IdOf(EventID);
        }
    }

    public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID)
    {
        lock (_gate) ThrowIfClosed();
    }

    public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType,
        float fEpsilon, uint DatumID)
    {
        lock (_gate) ThrowIfClosed();
    }

    public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID,
        SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags,
        uint origin, uint interval, uint limit)
    {
        lock (_gate) ThrowIfClosed();
    }

    /// <summary>
    /// Delivers what is waiting: the open on the first call, then a pause change, then the answers
    /// to the requests made before this call. The end of the script is delivered as one quit.
    /// </summary>
    public void ReceiveMessage()
    {
        SIMCONNECT_RECV_OPEN? open = null;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_quitDelivered) return;
            if (!_openDelivered)
            {
                _openDelivered = true;
                var script = _session.Script;
                // The SimConnect version reported here is the script's application major with
                // minor 0, whereas the real client reports its own protocol version.
                open = new SIMCONNECT_RECV_OPEN
                {
                    szApplicationName = script.AppName ?? "Microsoft Flight Simulator",
                    dwApplicationVersionMajor = script.VersionMajor,
                    dwApplicationVersionMinor = script.VersionMinor,
                    dwApplicationBuildMajor = script.BuildMajor,
                    dwApplicationBuildMinor = script.BuildMinor,
                    dwSimConnectVersionMajor = script.VersionMajor,
                    dwSimConnectVersionMinor = 0,
                };
            }
        }
        if (open is not null)
        {
            OnRecvOpen?.Invoke(this, open);
        }

        // A rewritten script is a newly loaded flight: SimStop then SimStart.
        var current = _session.Current();
        if (current is not null && !ReferenceEquals(current, _session))
        {
            _session = current;
            _reportedPaused = false;
            RaiseSystemEvent("SimStop", 0);
            RaiseSystemEvent("SimStart", 0);
        }

        if (current is null || current.Finished)
        {
            _session.End();
            lock (_gate)
            {
                if (_quitDelivered) return;
                _quitDelivered = true;
                _pending.Clear();
            }
            OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
            return;
        }

        var sample = current.Script.SampleAt(current.ScriptSeconds);
        if (sample.Paused != _reportedPaused && IsSubscribed("Pause_EX1"))
        {
            _reportedPaused = sample.Paused;
            RaiseSystemEvent("Pause_EX1", sample.Paused ? 1u : 0u);
        }

        // Requests made by the handlers below are answered on the next call.
        List<Action<FlightScript.Sample>> due;
        lock (_gate)
        {
            due = new List<Action<FlightScript.Sample>>(_pending);
            _pending.Clear();
        }
        foreach (var deliver in due)
        {
            lock (_gate)
            {
                if (_disposed || _quitDelivered) return;
            }
            deliver(sample);
        }
    }

    /// <summary>
    /// Only marks the client closed, and the shared session keeps running; the real client also
    /// closes its connection to the simulator.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _pending.Clear();
        }
        GC.SuppressFinalize(this);
    }

    private bool IsSubscribed(string name)
    {
        lock (_gate) return _systemEvents.ContainsKey(name);
    }

    private void RaiseSystemEvent(string name, uint data)
    {
        uint eventId;
        lock (_gate)
        {
            if (!_systemEvents.TryGetValue(name, out eventId)) return;
        }
        OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = eventId, dwData = data });
    }

    private void ThrowIfClosed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_quitDelivered)
        {
            throw new COMException("The simulator has closed the connection.", unchecked((int)0x80004005));
        }
    }

    /// <summary>The numeric value of an app's ID enum (int- or uint-based), as the wire uint.</summary>
    private static uint IdOf(Enum id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return Convert.GetTypeCode(id) switch
        {
            TypeCode.SByte or TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 =>
                unchecked((uint)Convert.ToInt64(id, CultureInfo.InvariantCulture)),
            _ => unchecked((uint)Convert.ToUInt64(id, CultureInfo.InvariantCulture)),
        };
    }
}
