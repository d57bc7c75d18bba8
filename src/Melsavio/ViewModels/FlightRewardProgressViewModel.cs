/*
 * Builds the animated values for a confirmed flight reward. Create checks two progress snapshots
 * against the awarded flight. The constructor decides whether XP and balance may animate, and it
 * splits the XP gain into stages, one for each rank. ApplyAnimationProgress maps a progress value
 * from 0 to 1 onto the displayed XP, rank and balance, then notifies bindings. A frame driver
 * calls AdvanceVisibleFrame with the elapsed time, and it ends through CompleteAnimation, which
 * can also be called directly to jump to the final state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Melsavio.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Melsavio.ViewModels;

/// <summary>
/// Animated presentation of a confirmed flight reward: XP, rank and balance move from the
/// before snapshot to the after snapshot.
/// </summary>
public sealed class FlightRewardProgressViewModel : ObservableObject
{
    private readonly CareerProgressSnapshot _before;
    private readonly CareerProgressSnapshot _after;
    private readonly bool _animateXp;
    private readonly bool _animateBalance;
    private readonly int _awardedXp;
    private readonly decimal _awardedMoney;
    private readonly List<XpStage> _stages = [];

    private FlightRewardProgressViewModel(
        CareerProgressSnapshot before, CareerProgressSnapshot after, int awardedXp, decimal awardedMoney)
    {
        _before = before;
        _after = after;
        _awardedXp = Math.Max(0, awardedXp);
        _awardedMoney = Math.Max(0m, awardedMoney);
        // XP animates only when the snapshot difference equals the award exactly; otherwise the
        // after values are shown statically. The long cast keeps the subtraction from overflowing
        // int.
        _animateXp = awardedXp > 0 && (long)after.Xp - before.Xp == awardedXp;
        _animateBalance = awardedMoney > 0m && after.Balance - before.Balance == awardedMoney;
        if (_animateXp)
        {
            // Equal XP (or an impossible award) is a static final state.
            var displayed = before.Xp;
            // Starts from the higher of the stored rank and the rank that User.LevelForXP gives
            // for the starting XP.
            var level = (PilotLevel)Math.Max((int)before.Level, (int)User.LevelForXP(displayed));
            while (displayed < after.Xp)
            {
                // A throwaway User exists only to ask GetNextLevel for the following rank; a
                // result equal to the current rank is treated as the top rank and ends the chain.
                var next = new User { CurrentLevel = level }.GetNextLevel();
                // Each stage ends at the next rank's threshold, or at the final XP on the top rank.
                var end = next == level ? after.Xp : Math.Min(after.Xp, User.GetXPRequiredForLevel(next));
                // Example, assuming a rank threshold at 1000: going from 900 to 1100 XP gives the
                // stages (900, 1000, old rank) and (1000, 1100, new rank).
                _stages.Add(new XpStage(displayed, end, level));
                displayed = end;
                level = next;
            }
        }
        ApplyAnimationProgress(0);
    }

    public int DisplayedXp { get; private set; }
    public decimal DisplayedBalance { get; private set; }
    public PilotLevel DisplayedLevel { get; private set; }
    public bool AnimationCompleted { get; private set; }
    public bool HasAnimation => _animateXp || _animateBalance;
    private double _visiblePlaybackMilliseconds;
    public string RankDisplay => DisplayedLevel.DisplayName();
    private PilotLevel NextLevel => new User { CurrentLevel = DisplayedLevel }.GetNextLevel();

    public string NextRankLabel => DisplayedLevel == PilotLevel.Chief
        ? "Top rank reached"
        : $"Next rank: {NextLevel.DisplayName()}";

    public string XpDisplay
    {
        get
        {
            // The top rank has no next threshold, so only the XP total is shown.
            return DisplayedLevel == PilotLevel.Chief
                ? $"{DisplayedXp:N0} XP"
                : $"{DisplayedXp:N0} / {User.GetXPRequiredForLevel(NextLevel):N0} XP";
        }
    }

    public double XpProgress
    {
        get
        {
            if (DisplayedLevel == PilotLevel.Chief)
                return 100;
            var start = User.GetXPRequiredForLevel(DisplayedLevel);
            var target = User.GetXPRequiredForLevel(NextLevel);
            // Percentage of the way from the current rank's threshold to the next rank's
            // threshold, clamped to 0–100.
            return Math.Clamp(100.0 * (DisplayedXp - start) / (target - start), 0, 100);
        }
    }

    public string BalanceLabel => "Bank balance";
    public string XpAwardDisplay => $"+{_awardedXp:N0} XP";
    public string MoneyAwardDisplay => "+$" + _awardedMoney.ToString("N2", CultureInfo.InvariantCulture);
    public string BalanceDisplay => "$" + DisplayedBalance.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null unless the reward is confirmed, the flight is awarded with no credit
    /// pending, both snapshots belong to the flight's user, and their values are
    /// non-negative with supported ranks.
    /// </summary>
    public static FlightRewardProgressViewModel? Create(
        CareerProgressSnapshot before, CareerProgressSnapshot after, Flight flight, bool confirmed)
    {
        // Any failed check returns null, so no view model is built from mismatched or invalid
        // data.
        if (!confirmed || flight is null || !flight.IsAwarded || flight.RewardCreditPending ||
            before is null || after is null || string.IsNullOrWhiteSpace(after.UserId) ||
            before.UserId != after.UserId || flight.UserId != after.UserId ||
            before.Xp < 0 || after.Xp < 0 ||
            before.Balance < 0m || after.Balance < 0m ||
            !User.IsSupportedLevel(before.Level) || !User.IsSupportedLevel(after.Level))
        {
            return null;
        }

        return new FlightRewardProgressViewModel(
            before, after, flight.AwardedXP, flight.AwardedSalary);
    }

    internal void ApplyAnimationProgress(double progress)
    {
        // Contain non-finite or out-of-range input from any caller.
        progress = double.IsFinite(progress) ? Math.Clamp(progress, 0, 1) : 1;
        DisplayedXp = _after.Xp;
        DisplayedLevel = _after.Level;
        if (_animateXp && progress < 1)
        {
            // Each rank-up gets a 0.065 pause, and the rest of the timeline is shared among stages
            // by XP span. Example: two stages of 100 XP each give activeFraction 0.935, so stage
            // one runs from 0 to 0.4675 and holds until 0.5325, and stage two runs from 0.5325 to
            // 1.
            var activeFraction = 1.0 - 0.065 * (_stages.Count - 1);
            var cursor = 0.0;
            foreach (var stage in _stages)
            {
                var fraction = activeFraction * (stage.End - stage.Start) / (_after.Xp - _before.Xp);
                var end = cursor + fraction;
                // A progress inside a stage or its following pause selects that stage. During the
                // pause, local clamps to 1, so the XP holds at the stage end under the old rank.
                // In the example above, at 0.7 local is (0.7 − 0.5325) / 0.4675 ≈ 0.358, which
                // shows 1000 + 36 = 1036 XP.
                if (progress <= end + 0.065)
                {
                    var local = Math.Clamp((progress - cursor) / fraction, 0, 1);
                    DisplayedXp = stage.Start + (int)Math.Round((stage.End - stage.Start) * local);
                    DisplayedLevel = stage.Level;
                    break;
                }
                cursor = end + 0.065;
            }
        }
        // The balance interpolates linearly and is rounded to cents; without a matching award it
        // shows the after value.
        DisplayedBalance = _animateBalance
            ? decimal.Round(_before.Balance + (_after.Balance - _before.Balance) * (decimal)progress, 2, MidpointRounding.AwayFromZero)
            : _after.Balance;
        // An empty property name tells bindings that every property may have changed, which covers
        // the derived display strings.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Advances visible playback by one frame. The first 1.5s hold the starting values;
    /// the animation then runs for 5s.
    /// </summary>
    internal void AdvanceVisibleFrame(TimeSpan elapsed)
    {
        if (AnimationCompleted)
            return;
        // Each frame adds at most 100 ms, so a long stall cannot skip ahead and a negative elapsed
        // time cannot rewind.
        _visiblePlaybackMilliseconds += Math.Clamp(elapsed.TotalMilliseconds, 0, 100);
        if (_visiblePlaybackMilliseconds <= 1500)
            return;
        // After the 1500 ms hold, progress runs over 5000 ms; for example, 4000 ms accumulated
        // gives a progress of 0.5.
        var progress = (_visiblePlaybackMilliseconds - 1500) / 5000;
        if (progress >= 1)
            CompleteAnimation();
        else
            ApplyAnimationProgress(progress);
    }

    internal void CompleteAnimation()
    {
        // Repeated calls are ignored, and the flag set below also stops AdvanceVisibleFrame.
        if (AnimationCompleted)
            return;
        ApplyAnimationProgress(1);
        AnimationCompleted = true;
    }

    private sealed record XpStage(int Start, int End, PilotLevel Level);
}
