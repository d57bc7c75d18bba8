/*
 * Reads, claims or changes a username profile, cancellably; IsConfigured reports setup.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface IUsernameService
{
    bool IsConfigured { get; }

    Task<UsernameProfile> ReadAsync(CancellationToken ct = default);
    Task<UsernameProfile> ClaimAsync(string username, CancellationToken ct = default);
    Task<UsernameProfile> ChangeAsync(string username, CancellationToken ct = default);
}
