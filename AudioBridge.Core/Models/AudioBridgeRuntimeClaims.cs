namespace AudioBridge.Core.Models;

/// <summary>
/// What a license grants, taken from a file whose signature has been checked.
/// </summary>
public sealed record AudioBridgeRuntimeClaims(
    string LicensedTo,
    int Seats,
    DateOnly ValidUntil,
    DateTimeOffset Issued,
    string Issuer);
