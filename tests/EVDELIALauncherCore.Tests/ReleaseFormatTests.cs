using System.Text.Json;
using EVDELIA.Launcher.Stubs;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace EVDELIA.Launcher.Core.Tests;

public class ReleaseFormatTests
{
    static (Ed25519PrivateKeyParameters Key, string PublicPem) NewKey()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(pair.Public);
        return ((Ed25519PrivateKeyParameters)pair.Private, pem.ToString());
    }

    static byte[] Sign(ReleaseManifest release, Ed25519PrivateKeyParameters key) => ReleaseHost.Sign(ReleaseFormat.Serialize(release), key);

    /// <summary>
    /// Issued 40 days ago with a default expiry 30 days ahead; a negative expiresInDays puts the
    /// expiry before now.
    /// </summary>
    static ReleaseManifest Release(string channel = "alpha", int expiresInDays = 30) => new(1, "EVDELIA Co-op", channel, 100, "1.0.0",
        DateTimeOffset.UtcNow.AddDays(-40), DateTimeOffset.UtcNow.AddDays(expiresInDays), true, null, []);

    [Fact]
    public void VerifyReturnsTheSignedRelease()
    {
        var (key, pem) = NewKey();
        var release = ReleaseFormat.Verify(Sign(Release(), key), pem, "alpha", false);
        Assert.Equal((100L, "1.0.0", true), (release.Sequence, release.Version, release.Available));
    }

    [Fact]
    public void VerifyRefusesAChangedPayloadAnotherKeyAndAnotherChannel()
    {
        var (key, pem) = NewKey();
        var (otherKey, _) = NewKey();
        var envelope = JsonSerializer.Deserialize<SignedEnvelope>(Sign(Release(), key), ReleaseFormat.Json)!;
        // The original signature is kept but the payload is swapped, so only the signature check
        // over the payload can refuse it.
        byte[] changed = ReleaseFormat.Serialize(envelope with { Payload = Convert.ToBase64String(ReleaseFormat.Serialize(Release() with { Version = "9.9.9" })) });
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(changed, pem, "alpha", false));
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Sign(Release(), otherKey), pem, "alpha", false));
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Sign(Release("beta"), key), pem, "alpha", false));
    }

    [Fact]
    public void AnExpiredReleaseIsRefusedForAFeedButAcceptedAsInstalled()
    {
        var (key, pem) = NewKey();
        byte[] expired = Sign(Release(expiresInDays: -10), key);
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(expired, pem, "alpha", false));
        // With the last argument true, the same expired release is accepted.
        Assert.Equal("1.0.0", ReleaseFormat.Verify(expired, pem, "alpha", true).Version);
    }
}
