using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Runs the initializer only after a non-blank username resolves. A blank or whitespace
        /// username returns (false, string.Empty, default) and the initializer is never called. A
        /// successful result can still carry a null Value.
        /// </summary>
        private static async Task<(
            bool Succeeded,
            string Username,
            T? Value
            )> InitializeWithNetworkingUsernameAsync<T>(
            Func<Task<string>> resolveUsername,
            Func<string, Task<T?>> initializeBusinessState)
        {
            ArgumentNullException.ThrowIfNull(resolveUsername);
            ArgumentNullException.ThrowIfNull(initializeBusinessState);

            string username = await resolveUsername();
            if (string.IsNullOrWhiteSpace(username))
            {
                return (false, string.Empty, default);
            }

            T? value = await initializeBusinessState(username);

            return (true, username, value);
        }

        /// <summary>
        /// Every await can outlive the map display, so currency and a pending completion
        /// presentation are re-checked after each one. Any failure ends without surfacing,
        /// including cancellation of a stale operation.
        /// </summary>
        private async Task OpenNextScheduledFlightMapAsync(
            FlightMapOperationBoundary operation,
            FlightMapViewModel vm)
        {
            try
            {
                if (!IsFlightMapDisplayCurrent(operation, vm) ||
                    vm.HasPendingCompletionPresentation)
                {
                    return;
                }

                var schedule = await _flightService.GetCurrentScheduleAsync(operation.User.Id);

                // Re-checked because the schedule fetch may finish after the operation or map has
                // been replaced.
                if (!IsFlightMapDisplayCurrent(operation, vm) ||
                    vm.HasPendingCompletionPresentation)
                {
                    return;
                }

                // A schedule owned by a different session (trimmed, ordinal match) is dropped
                // rather than shown. A null schedule falls through and leaves next null.
                if (schedule != null &&
                    !string.Equals(
                        schedule.UserId?.Trim(),
                        operation.Session.Uid,
                        StringComparison.Ordinal))
                {
                    return;
                }

                // Takes the first Scheduled flight in the order the schedule lists them.
                Flight? next = schedule?.Flights?
                    .Where(f => f.Status == FlightStatus.Scheduled)
                    .FirstOrDefault();

                // The chosen flight must also belong to the session, even when its schedule
                // matched.
                if (next != null &&
                    !string.Equals(
                        next.UserId?.Trim(),
                        operation.Session.Uid,
                        StringComparison.Ordinal))
                {
                    return;
                }

                bool openPreparedMap = false;

                // Boarding touches view state, so it runs on the UI thread. openPreparedMap is a
                // captured local that the call sets by ref.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    BoardFlightOnPreparedMap(operation, vm, next, ref openPreparedMap);
                });

                // ReferenceEquals makes sure the map still routes the exact flight chosen here,
                // not one boarded in the meantime.
                if (!openPreparedMap ||
                    !IsFlightMapDisplayCurrent(operation, vm) ||
                    !ReferenceEquals(vm.MapRouteFlight, next))
                {
                    return;
                }

                await vm.OpenBoardFlightMapAsync();
            }
            catch (OperationCanceledException) when (!IsFlightMapOperationCurrent(operation))
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// While the session stays current, the viewer's retry state is reset on every failed path
        /// and confirmed only after the refreshed user is published. If the session goes stale
        /// mid-way, the viewer is left as it is.
        /// </summary>
        private async Task RetryEmailNetworkingAsync(
            string airlineId,
            AuthenticatedSessionBoundary session,
            User operationUser,
            EmailViewerViewModel? sourceViewer)
        {
            if (string.IsNullOrWhiteSpace(airlineId) ||
                !IsAuthenticatedUserOperationCurrent(session, operationUser, true))
            {
                sourceViewer?.ResetNetworkingRetry();
                return;
            }

            try
            {
                var airline = await _serviceProvider
                    .GetRequiredService<IAirlineService>()
                    .GetAirlineByIdAsync(airlineId);

                if (!IsAuthenticatedUserOperationCurrent(session, operationUser, true))
                {
                    return;
                }

                if (airline == null)
                {
                    sourceViewer?.ResetNetworkingRetry();
                    return;
                }

                NetworkingRetryResult retry = await _serviceProvider
                    .GetRequiredService<ICareerService>()
                    .NetworkingRetryAsync(operationUser, airline);

                if (!IsAuthenticatedUserOperationCurrent(session, operationUser, true))
                {
                    return;
                }

                if (!retry.Performed)
                {
                    sourceViewer?.ResetNetworkingRetry();
                    return;
                }

                // Falls back to the operation's user when the reload returns null.
                User refreshedUser = await _userService.GetUserAsync(operationUser.Id) ?? operationUser;

                // The currency check and the publish share the session gate, so a session switch
                // cannot slip between them.
                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(session, refreshedUser, true))
                    {
                        return;
                    }

                    CurrentUser = refreshedUser;
                    OnPropertyChanged(nameof(CurrentUser));
                    // These displays derive from CurrentUser and are raised by name alongside it.
                    OnPropertyChanged("JobNetworkingCountDisplay");
                    OnPropertyChanged("ContractGigCountDisplay");
                    sourceViewer?.ConfirmNetworkingRetry();
                }
            }
            catch (Exception ex)
            {
                if (IsAuthenticatedUserOperationCurrent(session, operationUser, true))
                {
                    sourceViewer?.ResetNetworkingRetry();
                }

                Console.Error.WriteLine("[Melsavio] email networking retry failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same reset/confirm rules as the networking retry. A blank offer id resets
        /// immediately.
        /// </summary>
        private async Task RejectOfferAsync(
            string offerId,
            AuthenticatedSessionBoundary session,
            User operationUser,
            EmailViewerViewModel? sourceViewer)
        {
            if (string.IsNullOrEmpty(offerId) ||
                !IsAuthenticatedUserOperationCurrent(session, operationUser, true))
            {
                sourceViewer?.ResetOfferRejection();
                return;
            }

            try
            {
                await _serviceProvider
                    .GetRequiredService<ICareerService>()
                    .DeclineOfferAsync(operationUser, offerId);

                if (!IsAuthenticatedUserOperationCurrent(session, operationUser, true))
                {
                    return;
                }

                User refreshedUser = await _userService.GetUserAsync(operationUser.Id) ?? operationUser;

                lock (_authenticatedSessionGate)
                {
                    if (!IsAuthenticatedUserOperationCurrent(session, refreshedUser, true))
                    {
                        return;
                    }

                    CurrentUser = refreshedUser;
                    OnPropertyChanged(nameof(CurrentUser));
                    sourceViewer?.ConfirmOfferRejected();
                }
            }
            catch (Exception ex)
            {
                if (IsAuthenticatedUserOperationCurrent(session, operationUser, true))
                {
                    sourceViewer?.ResetOfferRejection();
                }

                Console.Error.WriteLine("[hire] reject exception: " + ex.Message);
            }
        }

        /// <summary>
        /// async void, so every exception is swallowed here. Navigation is refused while a flight
        /// is finalizing, and each visit builds a fresh schedule view model.
        /// </summary>
        private async void NavigateToSchedule()
        {
            try
            {
                if (IsFinalizing)
                {
                    LogToFile("Navigation to Schedule blocked: Finalizing in progress");
                    return;
                }

                var scheduleViewModel = new ScheduleViewModel(_flightService, _userService, _airlineService, _simConnectService);

                if (CurrentUser != null)
                {
                    scheduleViewModel.SetCurrentUser(CurrentUser);
                }

                CurrentViewModel = scheduleViewModel;
                CurrentPage = "Schedule";
            }
            catch (Exception)
            {
            }
        }
    }
}
