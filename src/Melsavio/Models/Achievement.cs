/*
 * Plain data for one achievement, with no logic; nothing here enforces a range for Progress.
 */
namespace Melsavio.Models;

/// <summary>A career achievement listed in Settings.</summary>
public class Achievement
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public bool IsUnlocked { get; set; }
    public double Progress { get; set; }
    public string ProgressText { get; set; } = string.Empty;
}
