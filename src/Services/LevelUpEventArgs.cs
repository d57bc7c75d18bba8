using System;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>Raised when a pilot's level changes after XP was applied.</summary>
public sealed class LevelUpEventArgs : EventArgs
{
    public LevelUpEventArgs(string userId, PilotLevel oldLevel, PilotLevel newLevel)
    {
        UserId = userId;
        OldLevel = oldLevel;
        NewLevel = newLevel;
    }

    public string UserId { get; }

    public PilotLevel OldLevel { get; }

    public PilotLevel NewLevel { get; }
}
