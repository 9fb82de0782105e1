using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AudioBridge.Core.Models;
using AudioBridge.Core.Services;

namespace AudioBridge.Core;

/// <summary>
/// Reads a license file and checks it against the embedded public key. Only a file whose ES256
/// signature verifies is valid; there is no other way in.
/// </summary>
public sealed class LicenseManager
{
    public const string ProductName = "AudioBridge";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Action<string> _log;

    public LicenseManager(Action<string>? log)
    {
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// The readable claims are checked before the signature, so each refusal names its own
    /// reason; none of them makes a file valid.
    /// </summary>
    public LicenseValidationResult LoadLicense(string? licensePath)
    {
        var path = string.IsNullOrWhiteSpace(licensePath) ? LicensePaths.LicenseFilePath : licensePath;
        if (!File.Exists(path))
        {
            return Fail(LicenseFailureReason.NotFound, $"Keine Lizenzdatei gefunden: {path}");
        }

        LicenseFile? license;
        try
        {
            license = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log($"License read failed: {ex.Message}");
            license = null;
        }

        if (license is null ||
            !DateOnly.TryParseExact(license.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var validUntil) ||
            !DateTimeOffset.TryParse(license.Issued, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var issued))
        {
            return Fail(LicenseFailureReason.InvalidFormat, "Die Lizenzdatei hat kein gültiges Format.");
        }

        if (string.IsNullOrWhiteSpace(license.Signature))
        {
            return Fail(LicenseFailureReason.MissingSignature, "Die Lizenzdatei ist nicht signiert.");
        }

        if (!string.Equals(license.Product, ProductName, StringComparison.Ordinal))
        {
            return Fail(LicenseFailureReason.WrongProduct, $"Die Lizenz gilt nicht für {ProductName}.");
        }

        if (validUntil < DateOnly.FromDateTime(DateTime.Today))
        {
            return Fail(LicenseFailureReason.Expired, $"Die Lizenz ist am {validUntil:dd.MM.yyyy} abgelaufen.");
        }

        if (!VerifySignature(license))
        {
            return Fail(LicenseFailureReason.InvalidSignature, "Die Signatur der Lizenz ist ungültig.");
        }

        _log($"License valid for {license.LicensedTo} until {validUntil:yyyy-MM-dd}");
        return new LicenseValidationResult(true, LicenseFailureReason.None, "Lizenz gültig.",
            new AudioBridgeRuntimeClaims(license.LicensedTo, license.Seats, validUntil, issued, license.Issuer));
    }

    public LicenseInfo? GetLicenseInfo(LicenseValidationResult validationResult)
    {
        if (validationResult is not { IsValid: true, Claims: { } claims })
        {
            return null;
        }

        return new LicenseInfo(claims.LicensedTo, claims.Seats, claims.ValidUntil, claims.Issued, claims.Issuer);
    }

    /// <summary>
    /// The signed bytes are the UTF-8 of Product, LicensedTo, ValidUntil, Seats, Issued and Issuer
    /// exactly as written in the file, joined by "\n" with none at the end; the signature is the
    /// base64 of the 64-byte r||s value.
    /// </summary>
    private static byte[] GetSignedBytes(LicenseFile license)
    {
        var payload = string.Join('\n',
            license.Product,
            license.LicensedTo,
            license.ValidUntil,
            license.Seats.ToString(CultureInfo.InvariantCulture),
            license.Issued,
            license.Issuer);
        return Encoding.UTF8.GetBytes(payload);
    }

    private bool VerifySignature(LicenseFile license)
    {
        try
        {
            var signature = Convert.FromBase64String(license.Signature);
            using var key = ECDsa.Create();
            key.ImportFromPem(LicenseKeys.ResolveVerificationPublicKeyPem());
            return key.VerifyData(GetSignedBytes(license), signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            _log($"License signature check failed: {ex.Message}");
            return false;
        }
    }

    private LicenseValidationResult Fail(LicenseFailureReason reason, string message)
    {
        _log($"License refused: {reason}");
        return new LicenseValidationResult(false, reason, message);
    }
}
