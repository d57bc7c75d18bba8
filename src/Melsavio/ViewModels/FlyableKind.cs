/*
 * Four flyable kinds numbered 0 to 3; Employer is the default.
 */
namespace Melsavio.ViewModels
{
    public enum FlyableKind
    {
        Employer = 0,
        OwnedAirline = 1,
        Concorde = 2,
        Gig = 3,
    }
}
