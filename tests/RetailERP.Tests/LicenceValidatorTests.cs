/*
 * Checks that LicenceValidator.Activate refuses empty or malformed text, and a well-formed key
 * whose payload was signed by an RSA key made inside the test, each with a message for the user.
 */
using System.Security.Cryptography;
using System.Text;
using RetailERP.Presentation.BackOffice.Licence;

namespace RetailERP.Tests;

public sealed class LicenceValidatorTests
{
    [Theory]
    [InlineData("")]
    [InlineData("not-a-licence-key")]
    [InlineData("abc.def.ghi")]
    [InlineData("%%%.$$$")]
    public void ActivateRefusesEmptyAndMalformedKeys(string key)
    {
        var result = LicenceValidator.Activate(key);

        Assert.False(result.IsValid);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    [Fact]
    public void ActivateRefusesForgedKeyAndStoresNothing()
    {
        var payload = Encoding.UTF8.GetBytes(
            """{"CustomerName":"FORGED (PTY) LTD","Tier":"RepoPlus","MaxCompanies":10,"MaxUsers":50,"IssuedUtc":"2026-01-01T00:00:00Z"}""");
        // The key is built as Base64 payload, a dot, then Base64 signature. It parses, but its
        // SHA-256 PKCS#1 signature comes from a key the validator does not hold.
        using var forger = RSA.Create(2048);
        var signature = forger.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Records whether a licence file already existed, so the last assert shows that a refused
        // key neither creates nor removes it.
        var existed = File.Exists(LicenceValidator.LicenceFilePath);

        var result = LicenceValidator.Activate(Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature));

        Assert.False(result.IsValid);
        Assert.Equal("The licence key is not genuine.", result.Message);
        Assert.Equal(existed, File.Exists(LicenceValidator.LicenceFilePath));
    }
}
