/*
 * Google sign-in and token refresh report success as a bool, alongside sign-out and current-user
 * lookup. UserChanged passes the User to listeners.
 */
using System;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IAuthenticationService
{
    event EventHandler<User>? UserChanged;

    User CurrentUser { get; }
    bool IsAuthenticated { get; }

    Task<bool> SignInWithGoogleAsync();
    Task SignOutAsync();
    Task<User> GetCurrentUserAsync();
    Task<bool> RefreshTokenAsync();
}
