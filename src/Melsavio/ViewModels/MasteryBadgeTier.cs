/*
 * Six badge tiers with ascending values, from None at 0 up to Master at 5.
 */
namespace Melsavio.ViewModels
{
    public enum MasteryBadgeTier
    {
        None = 0,
        Bronze = 1,
        Silver = 2,
        Gold = 3,
        Platinum = 4,
        Master = 5,
    }
}
