/*
 * Store item and purchase result models, where items carry display-ready cost and category strings
 * and results report success with a message.
 */
namespace Melsavio.Models;

public class StoreItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public StoreCategory Category { get; set; }
    /// <summary>
    /// Items built without an Icon keep this default.
    /// </summary>
    public string Icon { get; set; } = "🛒";

    /// <summary>
    /// N0 adds group separators with no decimals using the current culture, so Cost 8000 gives
    /// "$8,000".
    /// </summary>
    public string CostDisplay => $"${Cost:N0}";
    /// <summary>
    /// Enum ToString gives the member name, or the number for an undefined value.
    /// </summary>
    public string CategoryDisplay => Category.ToString();
}

/// <summary>
/// Success and Message are init-only, so a result can't change after creation; Ok and Fail set
/// Success true or false.
/// </summary>
public class PurchaseResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static PurchaseResult Ok(string message) => new() { Success = true, Message = message };
    public static PurchaseResult Fail(string message) => new() { Success = false, Message = message };
}
