/*
 * A WebSocket link is turned into an end-to-end encrypted channel. `AuthenticateAsync` swaps
 * ephemeral P-256 public keys as plain binary messages. It then derives 64 bytes with HKDF, using
 * the shared secret as salt and the mapping id plus both keys as info, and splits them by role
 * into two AES-GCM keys. It confirms the keys with one empty encrypted message in each direction.
 * After that, every `SendAsync` or `ReceiveAsync` carries exactly one WebSocket message and
 * advances a per-direction counter used as the nonce. Each direction reuses one buffer and one
 * counter, so sends must not overlap each other, and neither may receives.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace PrivatePortMap;

internal sealed class SecureTunnel : IDisposable
{
    // One WS message is exactly one encrypted datagram.
    public const int MaximumPayload = 65507;
    /// <summary>
    /// The GCM tag goes directly after the ciphertext in each message.
    /// </summary>
    private const int TagSize = 16;
    /// <summary>
    /// 16,777,216 messages per direction, enforced in `WriteNonce`.
    /// </summary>
    private const ulong RecordLimit = 16UL * 1024 * 1024;
    private readonly AesGcm sender, receiver;
    private ulong sendSequence, receiveSequence;
    /// <summary>
    /// Sized for the largest payload plus its tag. A larger plaintext makes `AsSpan` throw.
    /// </summary>
    private readonly byte[] sendBuffer = new byte[MaximumPayload + TagSize];
    private readonly byte[] receiveBuffer = new byte[MaximumPayload + TagSize];

    public WebSocket Socket { get; }

    private SecureTunnel(WebSocket socket, ReadOnlySpan<byte> keys, bool initiator)
    {
        Socket = socket;
        // The initiator sends with the first 32 bytes and receives with the last 32. The responder
        // does the reverse, so each side's sender matches the other side's receiver.
        sender = new(initiator ? keys[..32] : keys[32..], TagSize);
        try { receiver = new(initiator ? keys[32..] : keys[..32], TagSize); } catch { sender.Dispose(); throw; }
    }

    // Connection secret plus ephemeral P-256 ECDH + HKDF. The relay therefore sees only ciphertext.
    // The id binds the session to this link without transmitting it beside the key material.
    public static async Task<SecureTunnel> AuthenticateAsync(WebSocket socket, byte[] secret, Guid mappingId,
        bool initiator, CancellationToken cancellation, Action<string>? trace = null)
    {
        trace?.Invoke("开始 ECDH 密钥交换");
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var local = ephemeral.ExportSubjectPublicKeyInfo();
        // The peer's key is expected to encode to the same length as ours. A longer frame is
        // rejected by `ReadFrameAsync`, and a shorter one fails the length check.
        var remote = new byte[local.Length];
        // Both sides send before reading, so neither waits on the other.
        await socket.SendAsync(local.AsMemory(), WebSocketMessageType.Binary, true, cancellation).ConfigureAwait(false);
        if (await ReadFrameAsync(socket, remote, cancellation).ConfigureAwait(false) != remote.Length)
            throw new InvalidDataException("对端未完成加密握手。");
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(remote, out var read);
        // The key must use up the whole frame and be on P-256.
        if (read != remote.Length || peer.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new InvalidDataException("对端提供了无效的加密公钥。");
        using var peerKey = peer.PublicKey;
        trace?.Invoke("已收到对端公钥");

        var shared = ephemeral.DeriveRawSecretAgreement(peerKey);
        // Layout: the 12-byte label, the 16-byte GUID at offset 12, the initiator's key at 28,
        // then the responder's key. Ordering by role gives both sides the same info.
        var info = new byte[12 + 16 + local.Length + remote.Length];
        "ppm-e2ee-v1:"u8.CopyTo(info);
        mappingId.TryWriteBytes(info.AsSpan(12));
        (initiator ? local : remote).CopyTo(info, 28);
        (initiator ? remote : local).CopyTo(info, 28 + local.Length);
        byte[] keys;
        // The connection secret is the HKDF salt, so the keys match only if both ends hold the
        // same secret.
        try { keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 64, secret, info); }
        finally { CryptographicOperations.ZeroMemory(shared); }
        trace?.Invoke("开始初始化 AES-GCM");
        SecureTunnel tunnel;
        // The key bytes are wiped once the AES-GCM objects hold them, even if construction fails.
        try { tunnel = new(socket, keys, initiator); } finally { CryptographicOperations.ZeroMemory(keys); }
        try
        {
            trace?.Invoke("开始验证加密握手");
            // An empty plaintext sends a tag-only message. If the peer derived different keys, its
            // decrypt fails with `InvalidDataException`.
            await tunnel.SendAsync(ReadOnlyMemory<byte>.Empty, cancellation).ConfigureAwait(false);
            trace?.Invoke("已发送加密握手确认");
            // Here a close returns -1, which also fails this check.
            if (await tunnel.ReceiveAsync(Memory<byte>.Empty, cancellation).ConfigureAwait(false) != 0)
                throw new InvalidDataException("对端未确认加密密钥。");
            trace?.Invoke("加密握手完成");
            return tunnel;
        }
        catch { tunnel.Dispose(); throw; }
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> plaintext, CancellationToken cancellation)
    {
        Span<byte> nonce = stackalloc byte[12];
        WriteNonce(nonce, sendSequence++);
        sender.Encrypt(nonce, plaintext.Span,
            sendBuffer.AsSpan(0, plaintext.Length), sendBuffer.AsSpan(plaintext.Length, TagSize));
        return Socket.SendAsync(sendBuffer.AsMemory(0, plaintext.Length + TagSize),
            WebSocketMessageType.Binary, true, cancellation);
    }

    public async Task<int> ReceiveAsync(Memory<byte> plaintext, CancellationToken cancellation)
    {
        // The frame limit is the caller's capacity plus the tag, so an oversized message throws
        // instead of being truncated.
        var frameLength = await ReadFrameAsync(Socket, receiveBuffer.AsMemory(0, plaintext.Length + TagSize), cancellation)
            .ConfigureAwait(false);
        if (frameLength < 0) return -1;
        if (frameLength < TagSize) throw new InvalidDataException("加密数据格式无效。");
        var length = frameLength - TagSize;
        Span<byte> nonce = stackalloc byte[12];
        // This counter must move in step with the peer's send counter. A skipped or reordered
        // message fails authentication.
        WriteNonce(nonce, receiveSequence++);
        try { receiver.Decrypt(nonce, receiveBuffer.AsSpan(0, length), receiveBuffer.AsSpan(length, TagSize), plaintext.Span[..length]); }
        catch (AuthenticationTagMismatchException error) { throw new InvalidDataException("加密校验失败，请核对两端的传输密钥。", error); }
        return length;
    }

    // Nonces are 96-bit counters (4 zero-bytes + seq). Per key, exceeding ~2^32 GHASH records degrades
    // authentication safety margin; we cap far below this and force a reconnect, which re-keys.
    private static void WriteNonce(Span<byte> nonce, ulong sequence)
    {
        if (sequence >= RecordLimit) throw new IOException("加密会话已达到传输上限，请重新连接。");
        nonce[..4].Clear();
        // Bytes 4–11 hold the sequence in big-endian order. For example, sequence 1 gives eleven
        // zero bytes followed by 0x01.
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], sequence);
    }

    private static async Task<int> ReadFrameAsync(WebSocket socket, Memory<byte> buffer, CancellationToken token)
    {
        var length = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            // Once the buffer is full, the next read goes into a 1-byte scratch array. Any further
            // data then fails the overflow check below.
            var target = length < buffer.Length ? buffer[length..] : new byte[1];
            result = await socket.ReceiveAsync(target, token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return -1;
            if (result.MessageType != WebSocketMessageType.Binary || result.Count > buffer.Length - length)
                throw new InvalidDataException("加密数据格式无效。");
            length += result.Count;
        } while (!result.EndOfMessage);
        return length;
    }

    public void Dispose()
    {
        sender.Dispose();
        receiver.Dispose();
        Socket.Dispose();
    }
}
