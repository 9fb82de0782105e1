/*
 * Supplies the license verification public key and static entry points for loading, describing and
 * installing a license file. LicenseKeys builds a key ring with one embedded PEM key under a fixed
 * key id. LicenseService sends load and info requests to one shared LicenseManager. Installing a
 * license validates the file first and only then copies it to the standard license path.
 */
using AudioBridge.Core;
using AudioBridge.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace AudioBridge.Core.Services;

public sealed record LicenseVerificationKeyRing(
    string DefaultKeyId,
    IReadOnlyDictionary<string, string> PublicKeys);

public static class LicenseKeys
{
    private const string EmbeddedOpsPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE58s6vqt9Q1u0qTXBo59+FHWdvfRZ\r\n" +
        "Z0cjNoBBOV6x/m/LKpcv/WNwOR4PPc3eNzd4OKaNHBKxPbut6diEzhxjIA==\r\n" +
        "-----END PUBLIC KEY-----";

    public static string PublicKeyPem => EmbeddedOpsPublicKeyPem;

    public static string ResolveVerificationPublicKeyPem()
    {
        var keyRing = ResolveVerificationKeyRing();
        // The embedded key is the fallback if the default id is missing, but the ring built below
        // always holds that id, so the lookup succeeds.
        return keyRing.PublicKeys.TryGetValue(keyRing.DefaultKeyId, out var publicKeyPem)
            ? publicKeyPem
            : EmbeddedOpsPublicKeyPem;
    }

    /// <summary>
    /// Each read builds a new key ring; nothing is cached.
    /// </summary>
    public static LicenseVerificationKeyRing VerificationKeyRing => ResolveVerificationKeyRing();

    public static LicenseVerificationKeyRing ResolveVerificationKeyRing()
    {
        const string defaultKeyId = "sg24-ops-es256-v1";
        return new LicenseVerificationKeyRing(
            defaultKeyId,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [defaultKeyId] = EmbeddedOpsPublicKeyPem
            });
    }
}

public sealed class LicenseService
{
    /// <summary>
    /// A single instance, created when the type initializes, serves every static call.
    /// </summary>
    private static readonly LicenseManager Manager = new(null);

    public static LicenseValidationResult LoadLicense(string? licensePath = null)
    {
        return Manager.LoadLicense(licensePath);
    }

    public static LicenseInfo GetLicenseInfo(LicenseValidationResult validationResult)
    {
        // A null result is replaced with an empty placeholder, so callers never receive null.
        return Manager.GetLicenseInfo(validationResult)
            ?? new LicenseInfo(string.Empty, 0, DateOnly.MinValue, DateTimeOffset.MinValue, string.Empty, null, null, null, null);
    }

    public static string PersistLicense(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        var validationResult = Manager.LoadLicense(sourcePath);
        // Validating first means an invalid file never replaces the installed license; its message
        // becomes the exception text.
        if (!validationResult.IsValid)
        {
            throw new InvalidOperationException(validationResult.Message);
        }

        var destinationPath = LicensePaths.LicenseFilePath;
        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory) && !Directory.Exists(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // Any existing installed license is overwritten, and the source file stays where it was.
        File.Copy(sourcePath, destinationPath, overwrite: true);
        return destinationPath;
    }
}
