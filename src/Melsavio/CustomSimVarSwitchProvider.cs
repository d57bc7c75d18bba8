/*
 * Base for providers that read a fixed list of SimVars as FLOAT64 values into one struct for the
 * user aircraft, decode it through a subclass, and publish the result only while it is fresh.
 * Attach rebuilds the data definition and marks the provider attached, and Request asks for data
 * only after that. OnSimObjectData casts the first payload entry to TFrame, decodes it, and stores
 * the result with its receive time under the shared lock. Read returns the stored state only
 * inside the freshness window and clears it otherwise. Detach resets all state, including the
 * sample counter.
 */
using System;
using System.Collections.Generic;
using Microsoft.FlightSimulator.SimConnect;

namespace Melsavio.Services;

/// <summary>
/// Base provider for a non-parametric contiguous SimVar struct. Subclasses own
/// their authenticity and decoding; the base owns generation and invalidation.
/// </summary>
public abstract class CustomSimVarSwitchProvider<TFrame> : IAircraftSwitchProvider
    where TFrame : struct
{
    private readonly CustomSwitchDefinition _definition;
    private readonly CustomSwitchRequest _request;
    private readonly (string Name, string? Unit)[] _variables;
    private readonly object _stateGate = new();
    private AuthenticSwitchState? _latest;
    private DateTime _latestReceivedUtc = DateTime.MinValue;
    private long _validatedSampleGeneration;
    private bool _attached;

    public abstract string FamilyId { get; }
    public abstract bool Matches(string aircraftTitle);
    protected abstract AuthenticSwitchState? Decode(TFrame frame);

    protected CustomSimVarSwitchProvider(
        CustomSwitchDefinition definition,
        CustomSwitchRequest request,
        IReadOnlyList<(string Name, string? Unit)> variables)
    {
        _definition = definition;
        _request = request;
        // Both constructors copy the caller's list into an array, so later changes to that list do
        // not alter the definition.
        _variables = new (string, string?)[variables.Count];
        for (var i = 0; i < variables.Count; i++)
            _variables[i] = (variables[i].Name, variables[i].Unit);
    }

    protected CustomSimVarSwitchProvider(
        CustomSwitchDefinition definition,
        CustomSwitchRequest request,
        IReadOnlyList<string> variablesWithoutUnits)
    {
        _definition = definition;
        _request = request;
        _variables = new (string, string?)[variablesWithoutUnits.Count];
        for (var i = 0; i < variablesWithoutUnits.Count; i++)
            _variables[i] = (variablesWithoutUnits[i], null);
    }

    public virtual bool UseStockForUnavailableFields => false;

    /// <summary>
    /// Available goes through Read, so checking it can also clear a stale sample.
    /// </summary>
    public bool Available => Read() is not null;

    public long ValidatedSampleGeneration
    {
        get
        {
            lock (_stateGate) return _validatedSampleGeneration;
        }
    }

    public void Attach(SimConnect simConnect)
    {
        // Detaching first means a re-attach starts with no stored sample and a zero counter.
        Detach();
        try
        {
            // Any exception from clearing the previous definition is ignored, so the new
            // definition is still built.
            simConnect.ClearDataDefinition(_definition);
        }
        catch
        {
        }

        // Variables are added as FLOAT64 in list order, so TFrame's fields must match that order
        // and count.
        foreach (var (name, unit) in _variables)
            simConnect.AddToDataDefinition(_definition, name, unit,
                SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
        simConnect.RegisterDataDefineStruct<TFrame>(_definition);
        lock (_stateGate) _attached = true;
    }

    public void Request(SimConnect simConnect)
    {
        lock (_stateGate)
            if (!_attached) return;
        simConnect.RequestDataOnSimObjectType(_request, _definition, 0,
            SIMCONNECT_SIMOBJECT_TYPE.USER);
    }

    public void OnSimObjectData(SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        lock (_stateGate)
            if (!_attached) return;
        // Only responses carrying this provider's request ID and at least one payload entry are
        // processed.
        if (data.dwRequestID != (uint)_request || data.dwData is null || data.dwData.Length == 0)
            return;
        TFrame frame;
        try
        {
            // A payload entry that is not a TFrame fails the cast and is dropped without changing
            // state.
            frame = (TFrame)data.dwData[0];
        }
        catch
        {
            return;
        }

        // Decode runs outside the lock, so attachment is checked again below in case Detach ran in
        // the meantime.
        var decoded = Decode(frame);
        lock (_stateGate)
        {
            if (!_attached) return;
            _latest = decoded;
            // A null decode clears the receive time, so Read reports nothing until a later frame
            // decodes successfully.
            _latestReceivedUtc = decoded is not null ? DateTime.UtcNow : DateTime.MinValue;
            // Count only integrity-checked samples, not identical request frames.
            if (decoded is not null) _validatedSampleGeneration++;
        }
    }

    /// <summary>
    /// Example: Whole(1.004, 0, 1) is true, 0.5 fails the 0.01 tolerance, and NaN or infinity fails
    /// the finiteness check.
    /// </summary>
    protected static bool Whole(double value, int min, int max) =>
        double.IsFinite(value) && value >= min && value <= max &&
        Math.Abs(value - Math.Round(value)) < 0.01;

    protected static bool Bit(double value) => Whole(value, 0, 1);

    // Inbound SimConnect data is still the only input boundary; unexpected
    // client-data callbacks are harmless and must not tear down the transport.
    public void OnClientData(SIMCONNECT_RECV_CLIENT_DATA data)
    {
    }

    // A family frame is one atomic runtime sample, not a scenario this process
    // already observed. Background cadence jitter must not clear authority.
    internal static readonly TimeSpan FreshnessWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Example: a frame received at 10.0 s is fresh when read at 11.5 s and stale at 12.1 s; a
    /// current time earlier than the receive time also counts as stale.
    /// </summary>
    internal static bool IsFreshSample(DateTime receivedUtc, DateTime nowUtc) =>
        receivedUtc != DateTime.MinValue && nowUtc >= receivedUtc &&
        nowUtc - receivedUtc <= FreshnessWindow;

    public AuthenticSwitchState? Read()
    {
        lock (_stateGate)
        {
            if (_latest is null || !IsFreshSample(_latestReceivedUtc, DateTime.UtcNow))
            {
                // Clearing here keeps later reads null until a new valid frame arrives.
                _latest = null;
                _latestReceivedUtc = DateTime.MinValue;
                return null;
            }
            return _latest;
        }
    }

    public void Detach()
    {
        lock (_stateGate)
        {
            _attached = false;
            _latest = null;
            _latestReceivedUtc = DateTime.MinValue;
            // The generation counter restarts at zero, so it counts validated samples only since
            // the last attach.
            _validatedSampleGeneration = 0;
        }
    }
}
