namespace Melsavio.Services;

/// <summary>
/// Simulator-specific camera-to-flight predicates. MSFS 2020 and 2024 use different numeric
/// camera states for an active flight session.
/// </summary>
internal static class SimulatorFlightSession
{
    /// <summary>
    /// The family must match these lowercase strings exactly. Any other family or camera state
    /// counts as not in flight.
    /// </summary>
    internal static bool IsInFlightCamera(int cameraState, string simulatorFamily) => simulatorFamily switch
    {
        // MSFS-2020: states 2-10, 19, 24 and 25 count as in flight.
        "msfs-2020" => cameraState switch { >= 2 and <= 10 or 19 or 24 or 25 => true, _ => false },
        // MSFS-2024: states 2-8, 16, 17 and 20-26 count as in flight.
        "msfs-2024" => cameraState switch { >= 2 and <= 8 or 16 or 17 or >= 20 and <= 26 => true, _ => false },
        _ => false
    };
}
