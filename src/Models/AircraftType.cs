/*
 * Plain data holder for an aircraft model, its maker, category and a count.
 */
using Melsavio.Services;

namespace Melsavio.Models;

public class AircraftType
{
    public string Model { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int Count { get; set; } = 0;
}
