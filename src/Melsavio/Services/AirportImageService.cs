namespace Melsavio.Services;

/// <summary>One ready-to-show airport photograph and its source attribution.</summary>
public sealed record AirportImageResult(
    string LocalFilePath,
    string AttributionText,
    string AttributionUrl);
