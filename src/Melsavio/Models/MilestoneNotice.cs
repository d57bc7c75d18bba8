/*
 * Immutable record pairing a key with reveal data and a destination; Target defaults to empty.
 */
namespace Melsavio.Models;

public sealed record MilestoneNotice(
    string Key,
    MilestoneRevealData Data,
    MilestoneDestination Destination,
    string Target = "");
