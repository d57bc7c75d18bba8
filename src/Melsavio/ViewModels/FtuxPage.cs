namespace Melsavio.ViewModels;

/// <summary>One screen of the first-time walkthrough.</summary>
public class FtuxPage
{
    /// <summary>
    /// The empty defaults mean an unset page never yields null text.
    /// </summary>
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string Action { get; init; } = "";
}
