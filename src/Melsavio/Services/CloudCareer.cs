using System.Collections.Generic;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>A career restored from the cloud backup, with its mirrored logbook.</summary>
public sealed class CloudCareer
{
    public User Career { get; set; } = new();

    public List<Flight> Flights { get; set; } = new();
}

/// <summary>The outcome of a cloud career read; <see cref="Value"/> is set only when Found.</summary>
public sealed class CloudCareerFetchResult
{
    public CloudCareerFetchStatus Status { get; set; }

    public CloudCareer? Value { get; set; }
}

/// <summary>
/// Whether a backup writes the logbook mirror: <see cref="Omit"/> leaves the cloud
/// copy unchanged, <see cref="Replace"/> overwrites it with the given JSON array.
/// </summary>
public sealed class CloudFlightsPayloadUpdate
{
    public static CloudFlightsPayloadUpdate Omit { get; } = new(false, string.Empty);

    public static CloudFlightsPayloadUpdate Replace(string payload) => new(true, payload ?? string.Empty);

    private CloudFlightsPayloadUpdate(bool shouldUpdate, string payload)
    {
        ShouldUpdate = shouldUpdate;
        Payload = payload;
    }

    public bool ShouldUpdate { get; }

    public string Payload { get; }
}
