using System.Buffers.Binary;
using System.Security.Cryptography;

namespace EvlaVio.Core.IO;

/// <summary>
/// The encrypted form of one vault file, written and read as a stream.
///
/// LAYOUT:
///   header  "AVF1" (4) | chunk size (4, big-endian) | random nonce prefix (8)
///   chunks  ciphertext (chunk size; the last one may be shorter, or empty) | GCM tag (16)
///
/// Chunk i is sealed with AES-256-GCM under the file's key, nonce = prefix || i (big-endian), and
/// AAD = header || i (8 bytes, big-endian) || last flag. Reordered chunks fail on the index, a blob
/// cut at a chunk boundary fails on the last flag, and an altered header fails every chunk.
/// </summary>
public static class VaultBlob
{
    public const int DefaultChunkSize = 64 * 1024;
    public const int HeaderSize = 16;
    private const int TagSize = 16;
    private static readonly byte[] Magic = "AVF1"u8.ToArray();

    /// <summary>The blob size for a file of the given plaintext size.</summary>
    public static long EncryptedLength(long plainLength, int chunkSize = DefaultChunkSize)
    {
        long chunks = Math.Max(1, (plainLength + chunkSize - 1) / chunkSize);
        return HeaderSize + plainLength + chunks * TagSize;
    }

    public static async Task EncryptAsync(Stream plain, Stream output, byte[] key,
        CancellationToken ct = default, int chunkSize = DefaultChunkSize)
    {
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), chunkSize);
        RandomNumberGenerator.Fill(header.AsSpan(8, 8));
        await output.WriteAsync(header, ct);

        using var gcm = new AesGcm(key, TagSize);
        var current = new byte[chunkSize];
        var next    = new byte[chunkSize];
        var sealedChunk = new byte[chunkSize + TagSize];
        int currentLen = await plain.ReadAtLeastAsync(current, chunkSize, throwOnEndOfStream: false, ct);
        try
        {
            for (uint index = 0; ; index++)
            {
                // Reading one chunk ahead tells whether this one is the last.
                int nextLen = currentLen == chunkSize
                    ? await plain.ReadAtLeastAsync(next, chunkSize, throwOnEndOfStream: false, ct)
                    : 0;
                bool last = nextLen == 0;

                gcm.Encrypt(Nonce(header, index), current.AsSpan(0, currentLen),
                    sealedChunk.AsSpan(0, currentLen), sealedChunk.AsSpan(currentLen, TagSize),
                    Aad(header, index, last));
                await output.WriteAsync(sealedChunk.AsMemory(0, currentLen + TagSize), ct);

                if (last) return;
                (current, next) = (next, current);
                currentLen = nextLen;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(current);
            CryptographicOperations.ZeroMemory(next);
        }
    }

    /// <summary>
    /// Writes each chunk's plaintext only after its tag has verified. Throws
    /// AuthenticationTagMismatchException for a wrong key or an altered, reordered or cut blob,
    /// and InvalidDataException for something that is not a blob; output may then hold the chunks
    /// that verified before, which the caller discards.
    /// </summary>
    public static async Task DecryptAsync(Stream blob, Stream output, byte[] key,
        CancellationToken ct = default)
    {
        var header = new byte[HeaderSize];
        if (await blob.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, ct) != HeaderSize
            || !header.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Not an encrypted vault file.");
        int chunkSize = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4));
        if (chunkSize <= 0 || chunkSize > 16 * 1024 * 1024)
            throw new InvalidDataException("Not an encrypted vault file.");

        using var gcm = new AesGcm(key, TagSize);
        int blockSize = chunkSize + TagSize;
        var current = new byte[blockSize];
        var next    = new byte[blockSize];
        var plain   = new byte[chunkSize];
        int currentLen = await blob.ReadAtLeastAsync(current, blockSize, throwOnEndOfStream: false, ct);
        try
        {
            for (uint index = 0; ; index++)
            {
                int nextLen = currentLen == blockSize
                    ? await blob.ReadAtLeastAsync(next, blockSize, throwOnEndOfStream: false, ct)
                    : 0;
                bool last = nextLen == 0;
                if (currentLen < TagSize)
                    throw new AuthenticationTagMismatchException("The encrypted file is truncated.");

                int dataLen = currentLen - TagSize;
                gcm.Decrypt(Nonce(header, index), current.AsSpan(0, dataLen),
                    current.AsSpan(dataLen, TagSize), plain.AsSpan(0, dataLen),
                    Aad(header, index, last));
                await output.WriteAsync(plain.AsMemory(0, dataLen), ct);

                if (last) return;
                (current, next) = (next, current);
                currentLen = nextLen;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] Nonce(byte[] header, uint index)
    {
        var nonce = new byte[12];
        header.AsSpan(8, 8).CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
        return nonce;
    }

    private static byte[] Aad(byte[] header, uint index, bool last)
    {
        var aad = new byte[HeaderSize + 9];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(HeaderSize), index);
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }
}
