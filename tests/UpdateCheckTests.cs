using System.Security.Cryptography;
using System.Text;
using ParentGate.Core;
using Xunit;

namespace ParentGate.Tests;

public class UpdateCheckTests
{
    private const string Base = "https://downloads.example/parentgate/windows/";

    private static readonly byte[] Manifest = Encoding.UTF8.GetBytes(
        """{"version":"2.0.0","url":"https://downloads.example/parentgate/windows/ParentGate-2.0.0.msi","notes":"New","sha256":"ab"}""");

    /// <summary>
    /// The signature file is ASCII base64 of a DER-encoded ECDSA signature over SHA-256 of the
    /// manifest.
    /// </summary>
    private static byte[] Sign(ECDsa key, byte[] data) =>
        Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));

    [Fact]
    public void Signature_verifies_only_the_signed_bytes_with_the_signing_key()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = key.ExportSubjectPublicKeyInfo();
        var signature = Sign(key, Manifest);

        Assert.True(UpdateCheck.VerifySignature(Manifest, signature, spki));
        var changed = (byte[])Manifest.Clone();
        // Flipping one bit of the signed bytes must break verification.
        changed[10] ^= 1;
        Assert.False(UpdateCheck.VerifySignature(changed, signature, spki));
        // A valid signature from a different key must also fail against this public key.
        Assert.False(UpdateCheck.VerifySignature(Manifest, Sign(other, Manifest), spki));
    }

    /// <summary>
    /// Rejected cases: same version, plain http, another host, and a path outside the base.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", Base + "a.msi", true)]
    [InlineData("2.0.0", Base + "a.msi", false)]                                  // not newer
    [InlineData("1.0.0", "http://downloads.example/parentgate/windows/a.msi", false)]
    [InlineData("1.0.0", "https://elsewhere.example/parentgate/windows/a.msi", false)]
    [InlineData("1.0.0", "https://downloads.example/parentgate/other/a.msi", false)]
    public void Evaluate_offers_only_a_newer_https_download_under_the_base(string current, string url, bool offered)
    {
        // The manifest carries only version and url, so notes and sha256 are not needed for the
        // decision.
        var info = UpdateCheck.Evaluate(current, $$"""{"version":"2.0.0","url":"{{url}}"}""", Base);
        Assert.Equal(offered, info is not null);
        if (offered) Assert.Equal(new Version(2, 0, 0), info!.Version);
    }

    [Fact]
    public async Task CheckAsync_fetches_the_manifest_and_its_signature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var files = new Dictionary<string, byte[]>
        {
            ["https://updates.example/m.json"] = Manifest,
            ["https://updates.example/m.json.sig"] = Sign(key, Manifest),
        };
        // An unknown URL throws from the dictionary, so the check can fetch only the manifest and
        // the manifest URL plus ".sig".
        var check = new UpdateCheck((uri, _) => Task.FromResult<byte[]?>(files[uri.AbsoluteUri]), key.ExportSubjectPublicKeyInfo(), Base);

        var info = await check.CheckAsync("https://updates.example/m.json", "1.0.0");

        Assert.NotNull(info);
        Assert.Equal("New", info.Notes);
        // The offered URL is the manifest's url, kept as given.
        Assert.Equal(Base + "ParentGate-2.0.0.msi", info.Url);
    }
}
