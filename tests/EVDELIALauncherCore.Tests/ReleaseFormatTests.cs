using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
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

    static byte[] Sign(byte[] payload, Ed25519PrivateKeyParameters key, byte[]? signed = null)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(signed ?? payload, 0, (signed ?? payload).Length);
        return ReleaseFormat.Serialize(new SignedEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature())));
    }

    static ReleaseManifest Release(string channel = "alpha", int expiresInDays = 30) => new(1, "EVDELIA Co-op", channel, 100, "1.0.0",
        DateTimeOffset.UtcNow.AddDays(-40), DateTimeOffset.UtcNow.AddDays(expiresInDays), true, null, []);

    [Fact]
    public void VerifyReturnsTheSignedRelease()
    {
        var (key, pem) = NewKey();
        var release = ReleaseFormat.Verify(Sign(ReleaseFormat.Serialize(Release()), key), pem, "alpha", false);
        Assert.Equal((100L, "1.0.0", true), (release.Sequence, release.Version, release.Available));
    }

    [Fact]
    public void VerifyRefusesAChangedPayloadAnotherKeyAndAnotherChannel()
    {
        var (key, pem) = NewKey();
        var (otherKey, _) = NewKey();
        byte[] payload = ReleaseFormat.Serialize(Release());
        byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.0.0", "9.9.9"));
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Sign(changed, key, payload), pem, "alpha", false));
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Sign(payload, otherKey), pem, "alpha", false));
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Sign(ReleaseFormat.Serialize(Release("beta")), key), pem, "alpha", false));
    }

    [Fact]
    public void AnExpiredReleaseIsRefusedForAFeedButAcceptedAsInstalled()
    {
        var (key, pem) = NewKey();
        byte[] expired = Sign(ReleaseFormat.Serialize(Release(expiresInDays: -10)), key);
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(expired, pem, "alpha", false));
        Assert.Equal("1.0.0", ReleaseFormat.Verify(expired, pem, "alpha", true).Version);
    }
}
