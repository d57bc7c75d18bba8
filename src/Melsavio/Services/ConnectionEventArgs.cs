namespace Melsavio.Services;

/// <summary>
/// Event arguments for simulator connection status changes
/// </summary>
public class ConnectionEventArgs : EventArgs
{
    public bool IsConnected { get; }
    public string Message { get; }

    /// <summary>
    /// Both values are fixed at construction, so handlers only read them.
    /// </summary>
    public ConnectionEventArgs(bool isConnected, string message)
    {
        IsConnected = isConnected;
        Message = message;
    }
}
