using System.Text.Json;
using AudioBridge.Core;
using AudioBridge.Core.Models;
using AudioBridge.Core.Services;

namespace AudioBridge.Tests;

/// <summary>
/// No key pair exists for these tests: every file here must be refused, and for its own reason.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    private readonly TempDirectory _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void InstallingAForgedLicenseIsRefusedAndNothingIsCopied()
    {
        // 64 bytes has the size of r||s, so the refusal comes from verification and not from
        // format.
        var path = Write(License(signature: Convert.ToBase64String(new byte[64])));

        var result = LicenseService.LoadLicense(path);
        // PersistLicense refuses with exactly the message LoadLicense reported.
        var error = Assert.Throws<InvalidOperationException>(() => LicenseService.PersistLicense(path));

        Assert.False(result.IsValid);
        Assert.Equal(LicenseFailureReason.InvalidSignature, result.Reason);
        Assert.Equal(result.Message, error.Message);
        // LicenseService gives an empty name for an invalid result, whereas LicenseManager gives
        // null (see below).
        Assert.Equal(string.Empty, LicenseService.GetLicenseInfo(result).LicensedTo);
    }

    [Fact]
    public void MissingFileIsNotFound()
    {
        Assert.Equal(LicenseFailureReason.NotFound, LicenseService.LoadLicense(_dir.File("absent.json")).Reason);
    }

    /// <summary>
    /// Broken JSON, a JSON null, a validUntil that is not yyyy-MM-dd and an issued that is not a
    /// timestamp all stop at format, before any claim check.
    /// </summary>
    [Theory]
    [InlineData("{ kaputt")]
    [InlineData("null")]
    [InlineData("""{"product":"AudioBridge","validUntil":"31.12.2099","issued":"2026-01-01T00:00:00Z","signature":"AA=="}""")]
    [InlineData("""{"product":"AudioBridge","validUntil":"2099-12-31","issued":"gestern","signature":"AA=="}""")]
    public void UnreadableFileIsInvalidFormat(string content)
    {
        var path = _dir.File("license.json");
        File.WriteAllText(path, content);

        Assert.Equal(LicenseFailureReason.InvalidFormat, LicenseService.LoadLicense(path).Reason);
    }

    [Fact]
    public void EachClaimIsCheckedBeforeTheSignature()
    {
        // The default signature is never valid, so each case shows that its claim is refused
        // before the signature is looked at.
        Assert.Equal(LicenseFailureReason.MissingSignature, Load(License(signature: " ")).Reason);
        Assert.Equal(LicenseFailureReason.WrongProduct, Load(License(product: "OtherProduct")).Reason);
        // DateTime.Today is local, and yesterday already counts as expired.
        Assert.Equal(LicenseFailureReason.Expired, Load(License(validUntil: DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"))).Reason);
    }

    [Fact]
    public void TamperedOrMalformedSignatureIsInvalid()
    {
        var log = new List<string>();
        var manager = new LicenseManager(log.Add);
        // A correctly shaped r||s value that was not made with the embedded key: the key loads and
        // the check itself says no.
        var tampered = Convert.ToBase64String(Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());

        Assert.Equal(LicenseFailureReason.InvalidSignature, manager.LoadLicense(Write(License(signature: tampered))).Reason);
        // A well-formed but wrong signature is refused without logging.
        Assert.DoesNotContain(log, line => line.Contains("signature check failed", StringComparison.Ordinal));
        Assert.Equal(LicenseFailureReason.InvalidSignature, manager.LoadLicense(Write(License(signature: "kein base64!"))).Reason);
        // Only a value that cannot be checked at all, here one that is not base64, writes the log
        // line.
        Assert.Contains(log, line => line.Contains("signature check failed", StringComparison.Ordinal));
    }

    [Fact]
    public void OnlyAValidResultYieldsLicenseInfo()
    {
        // A null log callback is accepted.
        var manager = new LicenseManager(null);
        var claims = new AudioBridgeRuntimeClaims("Firma", 3, new DateOnly(2099, 12, 31), DateTimeOffset.UnixEpoch, "Aussteller");

        // An invalid result yields no info even when it carries claims.
        Assert.Null(manager.GetLicenseInfo(new LicenseValidationResult(false, LicenseFailureReason.Expired, "abgelaufen", claims)));
        Assert.Equal(new LicenseInfo("Firma", 3, new DateOnly(2099, 12, 31), DateTimeOffset.UnixEpoch, "Aussteller"),
            manager.GetLicenseInfo(new LicenseValidationResult(true, LicenseFailureReason.None, "ok", claims)));
    }

    private LicenseValidationResult Load(LicenseFile license) => LicenseService.LoadLicense(Write(license));

    private string Write(LicenseFile license)
    {
        var path = _dir.File($"{Guid.NewGuid():N}.json");
        // Web defaults write camelCase names, matching the raw JSON in the format cases above.
        File.WriteAllText(path, JsonSerializer.Serialize(license, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return path;
    }

    /// <summary>
    /// The defaults are correct in every claim except the signature, so each test changes one field
    /// to reach one reason.
    /// </summary>
    private static LicenseFile License(string product = "AudioBridge", string validUntil = "2099-12-31", string signature = "AAAA") => new()
    {
        Product = product,
        LicensedTo = "Musterfirma GmbH",
        ValidUntil = validUntil,
        Seats = 5,
        Issued = "2026-01-15T00:00:00Z",
        Issuer = "AudioBridge Lizenzstelle",
        Signature = signature,
    };
}
