/*
 * Nested state types for MainViewModel that group values passed between its flight completion
 * steps. Most are immutable records. FlightCompletionBoundary copies identity fields from a
 * FlightOwnerBoundary and takes progress and mastery snapshots once, when it is constructed.
 */
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Keeps a TaskCompletionSource&lt;bool&gt; together with the UI generation value recorded
    /// alongside it.
    /// </summary>
    private sealed record CanceledPmdgPreflight(
        TaskCompletionSource<bool> Completion,
        long UiGeneration);

    private sealed record FlightRewardContext(
        AirlineStarRating EmployerTier,
        PilotLevel CurrentLevel,
        bool OwnsArchiveRoutePack,
        decimal XpMultiplier);

    private sealed record FlightPerformanceCompletionSnapshot(
        RankConfig Grading,
        bool WasAssisted,
        bool WasTimeAccelerated,
        bool WasPaused,
        double ActiveFlightMinutes,
        double ObservedTrackNm,
        double ObservedRouteTrackNm);

    /// <summary>
    /// Its only mutable state is User; all other properties are set once by the constructor.
    /// </summary>
    private sealed class FlightCompletionBoundary
    {
        public FlightCompletionBoundary(
            long generation,
            FlightOwnerBoundary owner,
            FlightMapViewModel? map,
            string completionPage,
            FlightRewardContext rewardContext,
            FlightCompletionReceipt receipt)
        {
            Generation = generation;
            // Session, user, flight and their ids are copied from the owner at construction, so
            // later changes to the owner's properties do not reach this object.
            Session = owner.Session;
            User = owner.User;
            Map = map;
            Flight = owner.Flight;
            FlightId = owner.FlightId;
            UserId = owner.UserId;
            CompletionPage = completionPage;
            RewardContext = rewardContext;
            Receipt = receipt;
            // Both snapshots are taken from owner.User here, and ReplaceUser does not retake them.
            ProgressBefore = CareerProgressSnapshot.Capture(owner.User);
            MasteryBefore = MilestoneMasterySnapshot.Capture(owner.User);
        }

        public long Generation { get; }
        public AuthenticatedSessionBoundary Session { get; }
        public User User { get; private set; }
        public FlightMapViewModel? Map { get; }
        public Flight Flight { get; }
        public string FlightId { get; }
        public string UserId { get; }
        public string CompletionPage { get; }
        public FlightRewardContext RewardContext { get; }
        public FlightCompletionReceipt Receipt { get; }
        public CareerProgressSnapshot ProgressBefore { get; }
        public MilestoneMasterySnapshot MasteryBefore { get; }

        public void ReplaceUser(User user) => User = user;
    }

    private sealed record UsernameGatedCareerState(User User, CareerRestoreResult Restore);
    private sealed record CareerRestoreResult(User User, bool CanCreateWhenMissing);
}
