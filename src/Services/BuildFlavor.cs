/*
 * Compile-time build markers: IsDevelopment is false, and DevelopmentLabel holds display text.
 */
namespace Melsavio.Services;

public static class BuildFlavor
{
    public const string DevelopmentLabel = "DEV BUILD";
    public const bool IsDevelopment = false;
}
