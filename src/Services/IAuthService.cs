/*
 * Signs users in with Google or with email and password, and signs new users up. Also sends
 * verification and password-reset emails, restores and refreshes sessions, hands out auth tokens
 * and signs out. CurrentUser, IsSignedIn and SessionGeneration give state synchronously, and
 * AuthChanged notifies listeners. GetAuthenticationTokenAsync may return null and can force a
 * token refresh.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IAuthService
{
    AuthUser CurrentUser { get; }
    bool IsSignedIn { get; }
    long SessionGeneration { get; }

    event Action? AuthChanged;

    Task<AuthUser> SignInWithGoogleAsync(CancellationToken ct = default);
    Task<AuthUser> SignInWithEmailPasswordAsync(string email, string password, CancellationToken ct = default);
    Task<AuthUser> SignUpWithEmailPasswordAsync(string email, string password, CancellationToken ct = default);
    Task SendEmailVerificationEmailAsync(string email, string password, CancellationToken ct = default);
    Task SendPasswordResetEmailAsync(string email, CancellationToken ct = default);
    Task<AuthUser> TryRestoreSessionAsync();
    Task<AuthUser> EnsureFreshSessionAsync(CancellationToken ct = default);
    Task<string?> GetAuthenticationTokenAsync(bool forceRefresh = false, CancellationToken ct = default);
    Task SignOutAsync();
}
