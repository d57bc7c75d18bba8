/*
 * Fetches the latest route or a full briefing by alias or user ID, cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface ISimBriefService
{
    Task<SimBriefRoute> FetchLatestAsync(string aliasOrUserId, CancellationToken ct = default);
    Task<SimBriefBriefing> FetchBriefingAsync(string aliasOrUserId, CancellationToken ct = default);
}
