/*
 * Async user records: get, create, update and delete by ID, plus XP, earnings, airline
 * applications and airline changes. LeveledUp passes LevelUpEventArgs to listeners, and
 * LocalCareerLoadFailed reports a failed local load.
 */
using System;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IUserService
{
    event EventHandler<LevelUpEventArgs>? LeveledUp;

    bool LocalCareerLoadFailed { get; }

    Task<User> GetUserAsync(string userId);
    Task<User> CreateUserAsync(User user);
    Task<User> UpdateUserAsync(User user);
    Task DeleteUserAsync(string userId);
    Task<bool> ApplyToAirlineAsync(string userId, string airlineId);
    Task AddXPAsync(string userId, int xp);
    Task AddEarningsAsync(string userId, decimal amount);
    Task<string> SpendEarningsAsync(string userId, decimal amount, string reason, string? operationId = null);
    /// <summary>
    /// Returns the XP and money actually awarded as a tuple, separate from the xp and money
    /// arguments.
    /// </summary>
    Task<(int xpAwarded, decimal moneyAwarded)> CreditFlightRewardOnceAsync(string userId, Flight flight, int xp, decimal money, double gradePercent, double activeSeconds);
    Task<bool> CanChangeAirlineAsync(string userId);
    Task ChangeAirlineAsync(string userId, string newAirlineId);
}
