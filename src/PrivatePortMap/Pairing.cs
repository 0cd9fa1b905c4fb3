/*
 * Builds the host's pairing message from a relay code and wraps secrets with keys derived from the
 * pairing passphrase. The passphrase is reduced to uppercase hex digits and the salt is decoded
 * from hex. SharedSecretEnvelope runs PBKDF2-SHA256 over "purpose:passphrase", so each purpose
 * gets its own output: a verifier, a redemption secret, or an AES-GCM key and nonce. A sealed
 * envelope opens only with the same passphrase, salt and associated-data string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrivatePortMap;

// The relay hands out "PPM1:<passphrase>:salt=<hex>"; the host adds the verifier and its sealed transfer key:
// "PPM1:<passphrase>:salt=<hex>;verifier=<hex>;encryption=<base64url>".
internal static class ClientInvitationMessage
{
    public static string Create(string code, string encryptionKey)
    {
        var parts = code.Split(':');
        // The code must split into exactly three fields, so a passphrase field containing ':' is
        // rejected here even though Canonical would strip it.
        if (parts.Length != 3 || !parts[2].StartsWith("salt=", StringComparison.Ordinal)) throw new InvalidDataException("中继返回的配对码格式无效。");
        // Canonicalising first makes "ab-cd" and "ABCD" derive identical verifier and key.
        var passphrase = SimplePairingPassphrase.Canonical(parts[1]);
        var salt = Convert.FromHexString(parts[2]["salt=".Length..]);
        // Create pays for two 600,000-iteration derivations: this verifier and the envelope key.
        var verifier = Convert.ToHexString(SharedSecretEnvelope.PairingVerifier(passphrase, salt));
        var encryption = Base64Url.Encode(SharedSecretEnvelope.Seal(Encoding.ASCII.GetBytes(encryptionKey), passphrase, salt, "ppm-encryption-key"));
        return $"{code};verifier={verifier};encryption={encryption}";
    }
}

internal static class SimplePairingPassphrase
{
    public static int Length(string text) => Canonical(text).Length;

    /// <summary>
    /// Keeps only hex digits and uppercases them, e.g. "ab-12:cd" becomes "AB12CD".
    /// </summary>
    public static string Canonical(string text) => string.Concat(text.Where(Uri.IsHexDigit)).ToUpperInvariant();

    /// <summary>
    /// After trimming, any character besides hex digits or "-:." gives null, so "ab cd" is rejected
    /// rather than silently merged.
    /// </summary>
    public static string? Normalized(string text) =>
        text.Trim().All(character => Uri.IsHexDigit(character) || "-:.".Contains(character)) ? Canonical(text) : null;
}

internal static class Base64Url
{
    public static string Encode(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    public static byte[] DecodeStrict(string text)
    {
        try
        {
            var data = System.Buffers.Text.Base64Url.DecodeFromChars(text);
            // Only text equal to the encoder's own output is accepted, so other spellings that
            // decode to the same bytes are refused.
            if (Encode(data) == text) return data;
        }
        catch (FormatException) { }
        throw new ArgumentException("粘贴的口令配对消息中的传输密钥参数不是有效的 Base64URL。");
    }
}

// Keys derived from the pairing passphrase and salt with PBKDF2, one per purpose.
internal static class SharedSecretEnvelope
{
    private const int Iterations = 600_000;
    private const int TagSize = 16;

    public static byte[] PairingVerifier(string passphrase, byte[] salt) => Derive(passphrase, salt, "ppm-pairing-verifier", 64);

    public static byte[] RedemptionSecret(string passphrase, byte[] salt) => Derive(passphrase, salt, "ppm-redemption-secret", 32);

    public static byte[] Seal(byte[] plaintext, string passphrase, byte[] salt, string associatedData)
    {
        // Envelope layout is ciphertext (same length as plaintext) followed by the 16-byte tag.
        var envelope = new byte[plaintext.Length + TagSize];
        using var aes = CreateCipher(passphrase, salt, out var nonce);
        aes.Encrypt(nonce, plaintext, envelope.AsSpan(0, plaintext.Length), envelope.AsSpan(plaintext.Length), Encoding.UTF8.GetBytes(associatedData));
        return envelope;
    }

    public static byte[] OpenForAssociatedData(byte[] envelope, string passphrase, byte[] salt, string associatedData)
    {
        if (envelope.Length < TagSize) throw new CryptographicException("配对数据长度不正确。");
        var plaintext = new byte[envelope.Length - TagSize];
        using var aes = CreateCipher(passphrase, salt, out var nonce);
        // A wrong passphrase, salt, associated data or altered byte fails the tag check and throws
        // instead of returning plaintext.
        aes.Decrypt(nonce, envelope.AsSpan(0, plaintext.Length), envelope.AsSpan(plaintext.Length), plaintext, Encoding.UTF8.GetBytes(associatedData));
        return plaintext;
    }

    private static AesGcm CreateCipher(string passphrase, byte[] salt, out byte[] nonce)
    {
        // Each salt is used for one message only, so the derived nonce never repeats under its key.
        var material = Derive(passphrase, salt, "ppm-envelope", 32 + 12);
        // Bytes 0–31 become the AES-256 key and bytes 32–43 the 12-byte nonce, copied out by the
        // range slice.
        nonce = material[32..];
        try { return new AesGcm(material.AsSpan(0, 32), TagSize); }
        finally { CryptographicOperations.ZeroMemory(material); }
    }

    private static byte[] Derive(string passphrase, byte[] salt, string purpose, int length) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes($"{purpose}:{passphrase}"), salt, Iterations, HashAlgorithmName.SHA256, length);
}
