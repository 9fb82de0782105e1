/*
 * Immutable records and an enum carry license data: the fields of a parsed license, the result of
 * a validation attempt with a failure reason and message, and the state of a trial period.
 */
using System;
using System.Collections.Generic;

namespace AudioBridge.Core.Models;

/// <summary>The parsed payload of a valid license.</summary>
public sealed record LicenseInfo(
    string LicensedTo,
    int Seats,
    DateOnly ValidUntil,
    DateTimeOffset Issued,
    string Issuer,
    string? LicenseId = null,
    string? CustomerId = null,
    string? Edition = null,
    IReadOnlyDictionary<string, bool>? Features = null);

public enum LicenseFailureReason
{
    None,
    NotFound,
    InvalidFormat,
    MissingSignature,
    InvalidSignature,
    Expired,
    WrongProduct,
    UnknownKeyId,
    UnsupportedAlgorithm,
    NotYetValid,
    WrongStatus,
    FingerprintMismatch,
}

/// <summary>
/// Claims is optional and defaults to null when no runtime claims are supplied.
/// </summary>
public sealed record LicenseValidationResult(
    bool IsValid,
    LicenseFailureReason Reason,
    string Message,
    AudioBridgeRuntimeClaims? Claims = null);

/// <summary>
/// IsActive and IsExpired are separate flags, stored alongside both the remaining day count and the
/// expiry date.
/// </summary>
public sealed record TrialStatus(
    bool IsActive,
    bool IsExpired,
    int DaysRemaining,
    DateOnly ExpiryDate);
