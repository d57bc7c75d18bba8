/*
 * Backs a User's career up to the cloud and fetches it by uid. RequestBackup returns void, while
 * FlushAsync can be awaited. FetchResultAsync wraps the fetch in a result type.
 */
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface ICloudCareerService
{
    bool IsConfigured { get; }

    void RequestBackup(User user);
    Task FlushAsync(User user, CancellationToken ct = default);
    Task<CloudCareer> FetchAsync(string uid, CancellationToken ct = default);
    Task<CloudCareerFetchResult> FetchResultAsync(string uid, CancellationToken ct = default);
    void ResetSession(string uid);
}
