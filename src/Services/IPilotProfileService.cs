/*
 * Reads and sets the pilot's home country code; both calls return a PilotCountryProfile.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface IPilotProfileService
{
    bool IsConfigured { get; }

    Task<PilotCountryProfile> ReadCountryAsync(CancellationToken ct = default);
    Task<PilotCountryProfile> SetCountryAsync(string homeCountryCode, CancellationToken ct = default);
}
