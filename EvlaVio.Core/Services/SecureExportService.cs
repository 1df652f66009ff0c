using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvlaVio.Core.Models;

namespace EvlaVio.Core.Services;

/// <summary>
/// Produces password-protected export bundles. Archiving and encryption
/// run in memory — no unencrypted archive is written to disk.
/// Temp files created for download from NAS are deleted after use.
/// </summary>
public sealed class SecureExportService
{
    private const byte Version = 1;
    /// <summary>
    /// Bundle layout: 8 magic bytes, 1 version byte, 12-byte nonce, 16-byte tag and an 8-byte
    /// length, then the ciphertext. That is a 45-byte header.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AVBUNDLE");
    private readonly VaultService _vault;

    public SecureExportService(VaultService vault)
    {
        _vault = vault;
    }

    /// <summary>
    /// Encrypts selected vault entries into an AES-256-GCM bundle.
    /// Returns the plaintext 256-bit key as a 64-char hex string that the
    /// caller must present to the user. Files are downloaded from NAS into
    /// temp files which are securely deleted before this method returns.
    /// </summary>
    public async Task<string> ExportBundleAsync(
        IEnumerable<string> entryIds,
        string destPath,
        IProgress<(int, string)>? progress = null,
        CancellationToken ct = default)
    {
        // Each bundle gets a fresh key, so reusing the 12-byte random nonce never pairs it with
        // the same key.
        var key   = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);

        // Build ZIP in memory — no temp .zip written to disk
        var zipBytes = await BuildInMemoryZipAsync(entryIds, progress, ct);

        // Encrypt ZIP bytes with AES-256-GCM, all in memory
        var tag        = new byte[16];
        // GCM ciphertext is the same length as the plaintext; the 16-byte tag is stored separately
        // in the header.
        var ciphertext = new byte[zipBytes.Length];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, zipBytes, ciphertext, tag);

        // The plaintext archive is wiped as soon as it is encrypted.
        CryptographicOperations.ZeroMemory(zipBytes);

        await using var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write,
            FileShare.None, 65536, useAsync: true);
        await fs.WriteAsync(Magic, ct);
        fs.WriteByte(Version);
        await fs.WriteAsync(nonce, ct);
        await fs.WriteAsync(tag, ct);
        // The length is stored in machine byte order, and ImportBundleAsync reads it back with the
        // same converter.
        await fs.WriteAsync(BitConverter.GetBytes((long)ciphertext.Length), ct);
        await fs.WriteAsync(ciphertext, ct);

        // Format key as hex for the user
        var keyHex = Convert.ToHexString(key);
        // The raw key is wiped here; only the hex string returned below still holds it.
        CryptographicOperations.ZeroMemory(key);

        // 64 hex characters in eight groups of 8 joined by 7 dashes give a 71-character string,
        // e.g. "0A1B2C3D-…".
        var sb = new StringBuilder(64 + 7);
        for (int i = 0; i < 64; i += 8)
        {
            if (i > 0) sb.Append('-');
            sb.Append(keyHex, i, 8);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Imports a previously exported bundle. Decrypts entirely in memory;
    /// no intermediate unencrypted file is written to disk.
    /// </summary>
    public async Task ImportBundleAsync(
        string bundlePath,
        string keyString,
        string destDir,
        IProgress<(int, string)>? progress = null,
        CancellationToken ct = default)
    {
        // Dashes and white space (a key pasted across lines) are removed, so both the grouped and
        // the plain hex forms are accepted. Non-hex characters make FromHexString throw
        // FormatException.
        var hexStr = Regex.Replace(keyString, @"[\s\-]", "");
        if (hexStr.Length != 64)
            throw new ArgumentException("Invalid key — expected 64 hex chars.");
        var key = Convert.FromHexString(hexStr);

        await using var fs = new FileStream(bundlePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536, useAsync: true);

        var magic = new byte[8];
        await fs.ReadExactlyAsync(magic, ct);
        // Checks the file signature before anything else is parsed.
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Not a valid VaultNX bundle.");

        // ReadByte returns -1 at end of file, which also fails this version check.
        var ver = fs.ReadByte();
        if (ver != Version) throw new NotSupportedException($"Bundle version {ver} not supported.");

        var nonce = new byte[12];
        var tag   = new byte[16];
        var lenBytes = new byte[8];
        await fs.ReadExactlyAsync(nonce, ct);
        await fs.ReadExactlyAsync(tag, ct);
        await fs.ReadExactlyAsync(lenBytes, ct);

        var len        = BitConverter.ToInt64(lenBytes);
        // The length must fit in what remains of the file and in one array, so a bad header cannot
        // force a huge allocation.
        if (len < 0 || len > fs.Length - fs.Position || len > Array.MaxLength)
            throw new InvalidDataException("Not a valid VaultNX bundle.");
        var ciphertext = new byte[len];
        var zipBytes   = new byte[len];
        await fs.ReadExactlyAsync(ciphertext, ct);

        using (var gcm = new AesGcm(key, 16))
            gcm.Decrypt(nonce, ciphertext, tag, zipBytes);

        CryptographicOperations.ZeroMemory(key);

        // Extract ZIP from memory — no temp .zip on disk
        Directory.CreateDirectory(destDir);
        var destRoot = Path.GetFullPath(destDir);
        // A destination given with a trailing separator already ends in one; the separator keeps
        // a sibling folder such as "out2" from passing the prefix test for "out".
        if (!Path.EndsInDirectorySeparator(destRoot)) destRoot += Path.DirectorySeparatorChar;
        using var ms  = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

        var total = zip.Entries.Count;
        int done  = 0;
        foreach (var e in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // The entry path is resolved to an absolute path and must stay under destDir plus a
            // separator. Names with ".." or rooted paths are rejected.
            var dest = Path.GetFullPath(Path.Combine(destDir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unsafe path in bundle: " + e.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Existing files with the same name are overwritten.
            e.ExtractToFile(dest, overwrite: true);
            progress?.Report(((++done) * 100 / total, e.Name));
        }

        // Wiping happens only on the success path; an exception above leaves this buffer as it is.
        CryptographicOperations.ZeroMemory(zipBytes);
    }

    /// <summary>
    /// Exports selected vault entries as a ZIP archive protected with either AES-256
    /// (WinZip/7-Zip compatible, default) or legacy ZipCrypto (WinZip 2.x, not recommended).
    /// </summary>
    public async Task ExportZipAsync(
        IEnumerable<string> entryIds,
        string destPath,
        string password,
        bool useLegacyZipCrypto = false,
        IProgress<(int, string)>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Password cannot be empty.");

        // The ids are copied once so total matches the count used for progress percentages.
        var ids   = new List<string>(entryIds);
        int total = ids.Count;
        int done  = 0;

        // Collect source entries — read from NAS into memory
        var entries = new List<(string name, byte[] data)>();
        var tempFiles = new List<string>();
        try
        {
            foreach (var id in ids)
            {
                ct.ThrowIfCancellationRequested();
                var entry = _vault.GetEntry(id);
                // Ids that are missing or are not files are skipped, so progress may end below
                // 100.
                if (entry is null || !entry.IsFile) continue;

                var tmp = Path.Combine(Path.GetTempPath(), $"av_exp_{Guid.NewGuid():N}");
                // The path is recorded before downloading so a partial download is still wiped in
                // the finally block.
                tempFiles.Add(tmp);
                await _vault.DownloadFileAsync(id, tmp, ct);

                // Whole files are held in memory until the archive is written.
                var data = await File.ReadAllBytesAsync(tmp, ct);
                entries.Add((entry.Name, data));
                progress?.Report(((++done) * 100 / total, entry.Name));
            }

            // Write the encrypted ZIP to the destination
            await Task.Run(() =>
            {
                using var stream = File.Create(destPath);
                if (useLegacyZipCrypto)
                    ZipCryptoWriter.Write(stream, entries, password);
                else
                    ZipAes256Writer.Write(stream, entries, password);
            }, ct);
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            foreach (var tmp in tempFiles)
                SecureDeleteTemp(tmp);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private async Task<byte[]> BuildInMemoryZipAsync(
        IEnumerable<string> entryIds,
        IProgress<(int, string)>? progress,
        CancellationToken ct)
    {
        var ids = new List<string>(entryIds);
        int total = ids.Count;
        int done  = 0;
        var tempFiles = new List<string>();

        try
        {
            using var ms  = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes its central directory, which must happen before ToArray.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var id in ids)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = _vault.GetEntry(id);
                    if (entry is null || !entry.IsFile) continue;

                    var tmp = Path.Combine(Path.GetTempPath(), $"av_bnd_{Guid.NewGuid():N}");
                    tempFiles.Add(tmp);
                    await _vault.DownloadFileAsync(id, tmp, ct);

                    var zipEntry = zip.CreateEntry(entry.Name, CompressionLevel.Optimal);
                    // Both streams are disposed at the end of each iteration, closing the temp
                    // file before the finally block wipes it.
                    await using var es = zipEntry.Open();
                    await using var fs = File.OpenRead(tmp);
                    await fs.CopyToAsync(es, ct);

                    progress?.Report(((++done) * 100 / total, entry.Name));
                }
            }
            // ToArray returns a copy, so the stream's internal buffer is never zeroed.
            return ms.ToArray();
        }
        finally
        {
            foreach (var tmp in tempFiles)
                SecureDeleteTemp(tmp);
        }
    }

    /// <summary>Overwrite with zeros then delete — best-effort secure delete.</summary>
    private static void SecureDeleteTemp(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var len = new FileInfo(path).Length;
            if (len > 0)
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Write);
                // The buffer is capped at 64 KiB and is reused for each chunk.
                var zeros = new byte[Math.Min(65536, len)];
                long written = 0;
                while (written < len)
                {
                    var chunk = (int)Math.Min(zeros.Length, len - written);
                    fs.Write(zeros, 0, chunk);
                    written += chunk;
                }
            }
            File.Delete(path);
        }
        catch { /* swallow */ }
    }
}
