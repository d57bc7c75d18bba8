/*
 * Keeps the signed-in user in memory and reports changes through an event. Whether anyone is
 * authenticated depends only on a user being held, so sign-out clears the user and then notifies
 * subscribers.
 */
using Melsavio.Models;
using Melsavio.Services;
using System;
using System.Threading.Tasks;

namespace Melsavio
{
    public class AuthenticationService : IAuthenticationService
    {
        public User CurrentUser { get; private set; }
        public bool IsAuthenticated => CurrentUser != null;

        public event EventHandler<User> UserChanged;

        public Task<bool> SignInWithGoogleAsync()
        {
            return Task.FromResult(false);
        }

        public Task SignOutAsync()
        {
            CurrentUser = null;
            // Subscribers receive null as the user, which marks the signed-out state.
            UserChanged?.Invoke(this, null);
            return Task.CompletedTask;
        }

        public Task<User> GetCurrentUserAsync()
        {
            return Task.FromResult(CurrentUser);
        }

        public Task<bool> RefreshTokenAsync()
        {
            return Task.FromResult(true);
        }
    }
}
