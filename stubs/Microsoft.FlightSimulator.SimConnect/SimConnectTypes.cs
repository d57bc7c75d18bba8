// Stand-in for the MSFS SimConnect SDK managed assembly (not on NuGet): the enums and the
// received-message classes, with only the members Melsavio's code names.
namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    INT32 = 1,
    FLOAT64 = 4,
    STRING256 = 10,
}

public enum SIMCONNECT_SIMOBJECT_TYPE
{
    USER = 0,
}

public enum SIMCONNECT_CLIENT_DATA_PERIOD
{
    VISUAL_FRAME = 2,
}

public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG
{
    DEFAULT = 0,
}

// uint-based so that Enum.GetName(typeof(SIMCONNECT_EXCEPTION), uint) and
// (uint)SIMCONNECT_EXCEPTION.X both work as the callers use them.
public enum SIMCONNECT_EXCEPTION : uint
{
    ERROR = 1,
    SIZE_MISMATCH = 2,
    UNRECOGNIZED_ID = 3,
    UNOPENED = 4,
    VERSION_MISMATCH = 5,
}

/// <summary>Base of every received message (OnRecvQuit passes exactly this type).</summary>
public class SIMCONNECT_RECV
{
}

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string? szApplicationName;
    public uint dwApplicationVersionMajor;
    public uint dwApplicationVersionMinor;
    public uint dwApplicationBuildMajor;
    public uint dwApplicationBuildMinor;
    public uint dwSimConnectVersionMajor;
    public uint dwSimConnectVersionMinor;
}

/// <summary>
/// The real exception message also carries dwSendID; this one has only these two fields.
/// </summary>
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
    public uint dwIndex;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public uint dwSize;
    public object[] dwData = Array.Empty<object>();
}

public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = Array.Empty<object>();
}

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
{
    public uint uEventID;
    public uint dwData;
}

public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public uint dwInteger;
}
