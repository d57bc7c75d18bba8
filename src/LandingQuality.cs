/*
 * Grades a landing on four levels, ordered Poor (0) to Excellent (3).
 */
namespace Melsavio;

public enum LandingQuality
{
    Poor,
    Fair,
    Good,
    Excellent
}
