/*
 * Holds display data for one saved PA set card, with every value fixed at construction.
 */
using System;

namespace Melsavio.ViewModels;

/// <summary>One saved PA set.</summary>
public class PaSetCard : ViewModelBase
{
    public string Name { get; }
    public int AssignedCount { get; }
    public bool IsActive { get; }

    /// <summary>
    /// The total is always 12, so 5 assigned reads "5/12".
    /// </summary>
    public string CountLabel => $"{AssignedCount}/{12}";
    /// <summary>
    /// Takes the first non-space character, uppercased, so " cruise" gives "C".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Name)
        ? "?"
        : Name.Trim().Substring(0, 1).ToUpperInvariant();

    public PaSetCard(string name, int assignedCount, bool isActive)
    {
        Name = name;
        AssignedCount = assignedCount;
        IsActive = isActive;
    }
}
