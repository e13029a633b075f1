/*
 * Verifies licence keys made of a base64 payload, a dot and a base64 signature. The payload bytes
 * must carry a valid RSA SHA-256 PKCS#1 v1.5 signature under the embedded public key before they
 * are parsed as JSON into a LicencePayload. Validate checks the key stored in a machine-wide file,
 * and Activate checks a typed key and writes it to that file only when it passes. Format,
 * signature and JSON failures come back as an invalid LicenceInfo carrying a message.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RetailERP.Presentation.BackOffice.Licence;

/// <summary>
/// Shape of the signed JSON. IssuedUtc stays as text and is parsed in Check, and CipcNumber is an
/// optional constructor parameter that defaults to null.
/// </summary>
public sealed record LicencePayload(
    string CustomerName,
    string Tier,
    int MaxCompanies,
    int MaxUsers,
    string IssuedUtc,
    string? CipcNumber = null);

/// <summary>
/// Result handed to the dialog and the feature gates. When IsValid is false, the other fields are
/// empty or zero and Message says why.
/// </summary>
public sealed record LicenceInfo(
    string CustomerName,
    string Tier,
    int MaxCompanies,
    int MaxUsers,
    DateTime IssuedUtc,
    bool IsValid,
    string Message,
    string? CipcNumber = null);

/// <summary>
/// Checks a licence key — base64 JSON <see cref="LicencePayload"/>, a dot, then the base64 RSA-SHA256
/// signature of that payload — against the publisher's public key, and keeps the activated key on this machine.
/// </summary>
public static class LicenceValidator
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo, imported afresh in Check for every verification.
    /// </summary>
    private const string PublicKey =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEApt3gTG8VC9kOAeCTdoMdnRxCsMuEekyLiaIm3tW7jzHBdau33CeVOESuhliTHvtSzEG3BExbd3q5H0E23Dn1b6i7pygN4WbYurac/EFQcmIRc26SW9++x4k9nbueYRdnI1DnNKKj3fkis/ltLqd0Pwt7HS2MhNbcNHo3Xofg1FPaKI1VSkgLricH7FrYO0k0fGXzTANidSCSTam8NWbPBn1K8nhbGkW7WJm/+y1IQGX/IaKwR1Dv2XtH3hiZNm/+Sb8V3IY3tTnpHG5f+mE+dVAPYET5zoFLLMVitDrrebJx1qDNhKSn+dBZ3PAWIjLDhIsXDnIURKcrU1nySGe3awIDAQAB";

    /// <summary>
    /// Lives under the common application data folder rather than a per-user one, so one activation
    /// covers every account on the computer.
    /// </summary>
    public static string LicenceFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RetailERP",
        "licence.key");

    /// <summary>Validates the licence key stored on this machine.</summary>
    public static LicenceInfo Validate()
    {
        if (!File.Exists(LicenceFilePath))
            return Invalid("No licence has been activated on this computer.");

        // Trimmed the same way Activate trims before storing, so a stored key and a typed key are
        // checked alike.
        return Check(File.ReadAllText(LicenceFilePath).Trim());
    }

    /// <summary>Validates a licence key and, when it is genuine, stores it for later starts.</summary>
    public static LicenceInfo Activate(string key)
    {
        var info = Check((key ?? string.Empty).Trim());
        if (!info.IsValid)
            return info;

        // Creates the RetailERP folder if it is missing. The key is written only after Check
        // accepted it, so a failed activation leaves any earlier file untouched.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenceFilePath)!);
        File.WriteAllText(LicenceFilePath, key.Trim());
        return info;
    }

    private static LicenceInfo Check(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return Invalid("Please enter your licence key.");

        // Exactly one dot is required. A key such as "a.b.c" splits into three parts and is
        // rejected before any decoding.
        var parts = key.Split('.');
        if (parts.Length != 2)
            return Invalid("The licence key is not in the expected format.");

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            return Invalid("The licence key is not in the expected format.");
        }

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signature covers the raw payload bytes, so verification runs before JSON parsing and
        // any changed byte makes the key "not genuine".
        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return Invalid("The licence key is not genuine.");

        LicencePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicencePayload>(payloadBytes);
        }
        catch (JsonException)
        {
            return Invalid("The licence key could not be read.");
        }

        if (payload is null)
            return Invalid("The licence key could not be read.");

        // The TryParse result is not checked. If IssuedUtc can't be parsed, issuedUtc stays
        // DateTime.MinValue and the licence is still returned as valid.
        DateTime.TryParse(payload.IssuedUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var issuedUtc);

        return new LicenceInfo(
            payload.CustomerName,
            payload.Tier,
            payload.MaxCompanies,
            payload.MaxUsers,
            issuedUtc,
            true,
            $"Licensed to {payload.CustomerName} ({payload.Tier}).",
            payload.CipcNumber);
    }

    /// <summary>
    /// All fields are blank, IsValid is false and CipcNumber is left at its null default.
    /// </summary>
    private static LicenceInfo Invalid(string message) =>
        new(string.Empty, string.Empty, 0, 0, DateTime.MinValue, false, message);
}
