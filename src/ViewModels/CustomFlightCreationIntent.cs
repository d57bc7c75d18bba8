/*
 * Plain data holder pairing a flight with user and operation identifiers, timestamped in UTC when
 * created.
 */
using System;
using Melsavio.Models;

namespace Melsavio.ViewModels;

internal sealed class CustomFlightCreationIntent
{
    public string UserId { get; set; } = string.Empty;

    public string OperationId { get; set; } = string.Empty;

    public Flight Flight { get; set; } = new();

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
