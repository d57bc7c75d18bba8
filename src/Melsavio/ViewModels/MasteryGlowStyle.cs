/*
 * Two glow styles; Beam has value 0 and is therefore the default.
 */
namespace Melsavio.ViewModels
{
    public enum MasteryGlowStyle
    {
        Beam = 0,
        PulseOutside = 1,
    }
}
