/*
 * Checks asynchronously, and cancellably, whether the pilot with a given CID is online.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface IVatsimStatusService
{
    Task<bool> IsPilotOnlineAsync(string cid, CancellationToken cancellationToken);
}
