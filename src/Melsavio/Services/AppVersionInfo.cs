/*
 * Computes the version string once from assembly metadata. It prefers the informational version,
 * then the assembly version, and finally the fixed "0.0.0".
 */
using System.Reflection;

namespace Melsavio.Services;

public static class AppVersionInfo
{
    // The installed app version, e.g. "1.4.2" (build metadata after '+' dropped).
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(AppVersionInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        // ToString(3) keeps major.minor.build and drops the revision number.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
