/*
 * Checks that an invitation message seals the transfer key under the pairing passphrase and salt,
 * and that tampering, a wrong passphrase or malformed Base64url input is refused.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PrivatePortMap;

public class PairingTests
{
    const string Passphrase = "0123456789AB";
    static readonly byte[] Salt = RandomNumberGenerator.GetBytes(16);
    static readonly string TransferKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    // Reads the message as MainWindow.RedeemInvitation does.
    static Dictionary<string, string> Fields(string message) =>
        message.Split(':')[2].Split(';').ToDictionary(field => field[..field.IndexOf('=')], field => field[(field.IndexOf('=') + 1)..]);

    [Fact]
    public void InvitationMessageCarriesTheTransferKeyToTheGuest()
    {
        var message = ClientInvitationMessage.Create($"PPM1:{Passphrase}:salt={Convert.ToHexString(Salt)}", TransferKey);
        var fields = Fields(message);
        var passphrase = SimplePairingPassphrase.Canonical(message.Split(':')[1]);
        // The separators are not counted: fourteen characters give a length of 12.
        Assert.Equal(12, SimplePairingPassphrase.Length("0123-4567.89ab"));
        // 128 hex characters, so the verifier is 64 bytes.
        Assert.Equal(128, fields["verifier"].Length);
        Assert.Equal(SharedSecretEnvelope.PairingVerifier(passphrase, Salt), Convert.FromHexString(fields["verifier"]));
        Assert.Equal(32, SharedSecretEnvelope.RedemptionSecret(passphrase, Salt).Length);
        var sealedKey = Base64Url.DecodeStrict(fields["encryption"]);
        // The transfer key is 64 ASCII characters; sealed, it takes 80 bytes.
        Assert.Equal(80, sealedKey.Length);
        Assert.Equal(TransferKey, Encoding.ASCII.GetString(SharedSecretEnvelope.OpenForAssociatedData(sealedKey, passphrase, Salt, "ppm-encryption-key")));
    }

    [Fact]
    public void AlteredOrMisreadMessagesAreRefused()
    {
        var message = ClientInvitationMessage.Create($"PPM1:{Passphrase}:salt={Convert.ToHexString(Salt)}", TransferKey);
        var sealedKey = Base64Url.DecodeStrict(Fields(message)["encryption"]);
        // Flipping one bit must break opening; flipping it back restores the bytes, so the next
        // failure comes only from the passphrase differing in its last character.
        sealedKey[5] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => SharedSecretEnvelope.OpenForAssociatedData(sealedKey, Passphrase, Salt, "ppm-encryption-key"));
        sealedKey[5] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => SharedSecretEnvelope.OpenForAssociatedData(sealedKey, "0123456789AC", Salt, "ppm-encryption-key"));
        Assert.NotEqual(SharedSecretEnvelope.PairingVerifier("0123456789AC", Salt), SharedSecretEnvelope.PairingVerifier(Passphrase, Salt));
        // DecodeStrict refuses trailing padding and the standard Base64 characters + and /.
        Assert.Throws<ArgumentException>(() => Base64Url.DecodeStrict(Fields(message)["encryption"] + "="));
        Assert.Throws<ArgumentException>(() => Base64Url.DecodeStrict("ab+/"));
        Assert.Null(SimplePairingPassphrase.Normalized("0123 4567 89AB!"));
    }
}
