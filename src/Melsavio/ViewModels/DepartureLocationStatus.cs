/*
 * Departure check result: Ready at 0, or one of three other named states.
 */
namespace Melsavio.ViewModels
{
    internal enum DepartureLocationStatus
    {
        Ready = 0,
        SimulatorNotReady = 1,
        AircraftAirborne = 2,
        IncorrectAirport = 3,
    }
}
