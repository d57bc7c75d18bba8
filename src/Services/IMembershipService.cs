/*
 * Claims a member number for a user ID and returns a MemberIdentity.
 */
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IMembershipService
{
    Task<MemberIdentity> ClaimMemberNumberAsync(string userId, CancellationToken ct = default);
}
