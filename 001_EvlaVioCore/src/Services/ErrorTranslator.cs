using EvlaVio.Core.Storage;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvlaVio.Core.Services;

// ==============================================================================
// FEATURE 11 — FRIENDLY ERROR TRANSLATOR
// Converts raw .NET exceptions into plain-language messages for end users.
// Call: string msg = ErrorTranslator.Translate(ex, "unlock");
// ==============================================================================
public static class ErrorTranslator
{
    /// <summary>
    /// Translate any exception into a user-readable message.
    /// Always returns a complete sentence suitable for a MessageBox.
    /// </summary>
    public static string Translate(Exception ex, string context = "")
    {
        // This message check runs before any type check, so any exception type whose text mentions
        // these phrases gets the NAS connectivity message.
        var msg = ex.Message ?? "";

        // -- SMB / NAS connectivity --
        if (msg.Contains("logoff", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("login session", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("connection to the server", StringComparison.OrdinalIgnoreCase))
        {
            var host = ExtractHost(msg);
            return !string.IsNullOrEmpty(host)
                ? $"Unable to connect to the NAS ({host}). Please make sure your device and NAS are on the same network."
                : "Unable to connect to the NAS. Please make sure your device and NAS are on the same network.";
        }

        // -- NasConnectionException --
        if (ex is NasConnectionException nex)
        {
            // These checks are case-sensitive, unlike the block above.
            if (nex.Message.Contains("TCP connection") ||
                nex.Message.Contains("timed out") ||
                nex.Message.Contains("resolve host"))
            {
                var host = ExtractHost(nex.Message);
                return !string.IsNullOrEmpty(host)
                    ? $"Unable to connect to the NAS ({host}). Please make sure your device and NAS are on the same network."
                    : "Unable to connect to the NAS. Please make sure your device and NAS are on the same network.";
            }
            if (nex.Message.Contains("authentication") ||
                nex.Message.Contains("logon") ||
                nex.Message.Contains("STATUS_LOGON"))
            {
                return "NAS authentication failed. Verify the username and password in Settings -> NAS Connection.";
            }
            if (nex.Message.Contains("share") || nex.Message.Contains("STATUS_BAD_NETWORK_NAME"))
            {
                return "The NAS share name was not found. Check the share path in Settings -> NAS Connection.";
            }
            // An unmatched NAS message is shown verbatim.
            return nex.Message;
        }

        // -- TCP / Socket --
        if (ex is System.Net.Sockets.SocketException)
            return "Unable to connect to the NAS. Please check your network connection and make sure your device and NAS are on the same network.";

        // -- Decryption errors --
        if (ex is AuthenticationTagMismatchException)
        {
            // This must stay ahead of the CryptographicException branch, because
            // AuthenticationTagMismatchException derives from it.
            if (string.IsNullOrEmpty(context)) return "Authentication failed - the encrypted data may be corrupted or tampered with.";
            var c = context.ToLowerInvariant();
            if (c.Contains("bundle") || c.Contains("import") || c.Contains("share"))
                return "Incorrect one-time key. The key does not match this bundle file. If the file was exported again, make sure to use the latest key.";
            if (c.Contains("unlock") || c.Contains("login") || c.Contains("password") || c.Contains("recovery"))
                return "Authentication failed. Please verify your master password or recovery key.";
            return $"Could not complete {context} - authentication tag mismatch. The encrypted file may be corrupted or tampered with.";
        }

        if (ex is CryptographicException cex)
        {
            var ctx = context.ToLowerInvariant();
            if (ctx.Contains("bundle") || ctx.Contains("import") || ctx.Contains("share"))
                return "Incorrect one-time key or corrupted bundle file. Please ensure the key matches the exported bundle.";
            if (ctx.Contains("unlock") || ctx.Contains("login") || ctx.Contains("password") || ctx.Contains("recovery"))
                return "Authentication failed. Please check your password and try again.";
            if (cex.Message.Contains("padding") || cex.Message.Contains("data"))
                return "Decryption failed - the file may be corrupted. Run Vault -> Integrity Check to identify damaged files.";
            return "A cryptographic error occurred. If this persists, run Vault -> Integrity Check.";
        }

        // -- File system --
        if (ex is FileNotFoundException fex)
        {
            // When FileName is null, the last path segment of the message is used instead.
            var file = Path.GetFileName(fex.FileName ?? fex.Message);
            return $"File not found on NAS: '{file}'. It may have been moved or deleted outside of VaultNX.";
        }

        // FileNotFoundException derives from IOException, so it must be tested first.
        if (ex is IOException ioex)
        {
            var msg2 = ioex.Message;
            if (msg2.Contains("SMB write") || msg2.Contains("open remote file for writing"))
                return "Write to NAS failed. Check that the NAS share has write permissions for this user, and that there is sufficient disk space.";
            if (msg2.Contains("SMB read"))
                return "Read from NAS failed. The NAS may have gone offline mid-transfer. Try again.";
            // Order matters: a message mentioning both delete and disk space is reported as a
            // delete failure.
            if (msg2.Contains("delete") || msg2.Contains("Delete"))
                return "Could not delete the file from NAS. Check that the share allows deletes for this user account.";
            if (msg2.Contains("disk") || msg2.Contains("space") || msg2.Contains("full"))
                return "The NAS storage is full. Free up space on the NAS and try again.";
            // Example with context "exporting": "Storage error while exporting: <message>".
            return $"Storage error{(string.IsNullOrEmpty(context) ? "" : $" while {context}")}: {msg2}";
        }

        if (ex is UnauthorizedAccessException)
            return "Access denied. Check the NAS share permissions for the configured user account.";

        // -- License / connection state --
        if (ex is InvalidOperationException iox)
        {
            var im = iox.Message;
            // License-state messages are assumed to be user-facing already and are returned
            // unchanged.
            if (im.Contains("license") || im.Contains("License") || im.Contains("expired") || im.Contains("revoked"))
                return im;
            // Any message containing "NAS" matches here, before the locked-vault check.
            if (im.Contains("Not connected") || im.Contains("NAS"))
                return "Not connected to NAS. Open the app and unlock the vault first, or check Settings -> NAS Connection.";
            if (im.Contains("locked") || im.Contains("Locked") || im.Contains("Authenticate"))
                return "The vault is locked. Please unlock it before performing this action.";
            return im;
        }

        // -- Corrupted config --
        if (ex is VaultConfigCorruptException)
            return "The vault configuration file appears corrupt. If you have a backup (.avr recovery key), use it to restore access.";

        if (ex is InvalidDataException ide1)
        {
            if (ide1.Message.Contains("vault.cfg"))
                return "Could not read the vault configuration from the NAS. Check your NAS connection and try again. If the problem persists, run Vault -> Integrity Check.";
            return "The vault data is unreadable. Run Vault -> Integrity Check for details.";
        }

        // -- Cancelled --
        if (ex is OperationCanceledException)
        {
            // Covers TaskCanceledException too. Context "unlock" gives "Unlock was cancelled."
            if (!string.IsNullOrEmpty(context)) return $"{Capitalize(context)} was cancelled.";
            return "Operation cancelled.";
        }

        // -- Timeout --
        if (ex is TimeoutException)
            return "The operation timed out. Please check your network connection to the NAS and try again.";

        // -- Generic fallback --
        var inner = ex.InnerException ?? ex;
        var friendly = inner.Message;
        // The result is at most 201 characters: 200 plus the appended period.
        if (friendly.Length > 200) friendly = friendly[..200] + ".";

        if (!string.IsNullOrEmpty(context))
            return $"Error while {context}: {friendly}";

        return $"Unexpected error: {friendly}";
    }

    private static string ExtractHost(string msg)
    {
        // The first " to " wins over "host ". "Could not open TCP connection to nas01." yields
        // "'nas01'", including the quotes the caller wraps in parentheses.
        var i = msg.IndexOf(" to ", StringComparison.Ordinal);
        if (i >= 0)
        {
            var rest = msg[(i + 4)..].TrimEnd('.').Trim();
            if (rest.Length > 0) return $"'{rest}'";
        }
        i = msg.IndexOf("host ", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            var rest = msg[(i + 5)..].TrimEnd('.').Trim();
            if (rest.Length > 0) return $"'{rest}'";
        }
        return "";
    }

    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}

// ==============================================================================
// FEATURE 7 — Password-protected ZIP + Encrypted Multi-File Share Bundle
// ==============================================================================
public sealed class SecureExportService
{
    public SecureExportService(VaultService vault) => _vault = vault;

    // -- Bundle export: AES-GCM encrypted stream, no temp ZIP on disk --

    public async Task<string> ExportBundleAsync(IEnumerable<string> entryIds,
        string destPath, IProgress<(int pct, string file)>? progress = null,
        CancellationToken ct = default)
    {
        // A fresh 32-byte key (AES-256) and 12-byte nonce per export, so a key/nonce pair is never
        // reused. The key leaves this method only as the returned string.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);

        // Step 1: Build ZIP entirely in memory from vault entries.
        // Each file is downloaded to a temp file and copied into the ZIP stream.
        // Using a temp is unavoidable because VaultService only exposes a
        // file-based download API; the temps are zeroed and deleted once the
        // ZIP has been built.
        var zipBytes = await BuildInMemoryZipAsync(entryIds, progress, ct);

        // Step 2: AES-GCM encrypt zipBytes in one shot — no temp ZIP on disk
        byte[] tag = new byte[16];
        byte[] ciphertext = new byte[zipBytes.Length];
        // A 16-byte tag size matches the tag array and the 16-byte tag field in the header that
        // import reads back.
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, zipBytes, ciphertext, tag);
        // The plaintext ZIP is wiped as soon as the ciphertext exists.
        CryptographicOperations.ZeroMemory(zipBytes);

        // Step 3: Write framed output: [Magic 8][Version 1][Nonce 12][Tag 16][Len 8][CT]
        await using var fs = new FileStream(destPath, FileMode.Create,
            FileAccess.Write, FileShare.None, 65536, useAsync: true);
        // The header is 8 + 1 + 12 + 16 + 8 = 45 bytes before the ciphertext. Import must read the
        // fields in this same order.
        await fs.WriteAsync(Magic, ct);
        fs.WriteByte(Version);
        await fs.WriteAsync(nonce, ct);
        await fs.WriteAsync(tag, ct);
        // BitConverter uses machine byte order, and import reads the length back with BitConverter
        // the same way.
        await fs.WriteAsync(BitConverter.GetBytes((long)ciphertext.Length), ct);
        await fs.WriteAsync(ciphertext, ct);

        // Format as 8 groups of 8: XXXXXXXX-XXXXXXXX-...
        var hex = Convert.ToHexString(key);
        CryptographicOperations.ZeroMemory(key);
        // 32 key bytes give 64 hex chars, which make 8 groups and 7 hyphens, so the result is 71
        // chars.
        var sb = new System.Text.StringBuilder(hex.Length + 7);
        for (int i = 0; i < hex.Length; i += 8)
        {
            if (i > 0) sb.Append('-');
            sb.Append(hex, i, 8);
        }
        return sb.ToString();
    }

    public async Task ImportBundleAsync(string bundlePath,
        string keyString, string destDir,
        IProgress<(int pct, string file)>? progress = null,
        CancellationToken ct = default)
    {
        // Whitespace and hyphens are stripped, so both the grouped form and plain hex are
        // accepted. FromHexString takes either case and throws FormatException on non-hex
        // characters.
        var hex = Regex.Replace(keyString, @"[\s\-]", "");
        if (hex.Length != 64) throw new ArgumentException("Invalid key — expected 64 hex chars.");
        var key = Convert.FromHexString(hex);

        await using var fs = new FileStream(bundlePath, FileMode.Open,
            FileAccess.Read, FileShare.Read, 65536, useAsync: true);

        var magic = new byte[8];
        await fs.ReadExactlyAsync(magic, ct);
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Not a valid VaultNX bundle.");

        int version = fs.ReadByte();
        if (version != Version)
            throw new NotSupportedException($"Bundle version {version} not supported.");

        var nonce = new byte[12];
        var tag = new byte[16];
        var lenBytes = new byte[8];
        await fs.ReadExactlyAsync(nonce, ct);
        await fs.ReadExactlyAsync(tag, ct);
        await fs.ReadExactlyAsync(lenBytes, ct);
        long ctLen = BitConverter.ToInt64(lenBytes);
        // The stored length is checked before allocating, so a forged value cannot force a huge or
        // negative array. Bytes after the ciphertext are tolerated.
        if (ctLen < 0 || ctLen > fs.Length - fs.Position || ctLen > Array.MaxLength)
            throw new InvalidDataException("Not a valid VaultNX bundle.");

        var ciphertext = new byte[ctLen];
        var zipBytes = new byte[ctLen];
        await fs.ReadExactlyAsync(ciphertext, ct);

        // Decrypt throws AuthenticationTagMismatchException on a wrong key or altered data.
        // Translate maps that, with a "bundle" or "import" context, to the one-time-key message.
        // Nothing is written to destDir before this check passes.
        using (var gcm = new AesGcm(key, 16))
            gcm.Decrypt(nonce, ciphertext, tag, zipBytes); // throws AuthTagMismatch on bad key
        CryptographicOperations.ZeroMemory(key);

        // Extract ZIP — path-traversal guard on every entry
        Directory.CreateDirectory(destDir);
        var destRoot = Path.GetFullPath(destDir);
        // The trailing separator stops a sibling folder from passing the prefix test, e.g.
        // "C:\out" against "C:\outside\x".
        if (!Path.EndsInDirectorySeparator(destRoot)) destRoot += Path.DirectorySeparatorChar;
        using var ms = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        int total = zip.Entries.Count, done = 0;

        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // SAFETY: Zip-slip guard
            var dest = Path.GetFullPath(
                Path.Combine(destDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(destRoot,
                                 StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Unsafe path in bundle: {entry.FullName}");

            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
            // The loop body only runs when total > 0, so the division is safe.
            progress?.Report(((++done) * 100 / total, entry.Name));
        }

        CryptographicOperations.ZeroMemory(zipBytes);
    }

    // -- ZIP export: plaintext temp files are zeroed and deleted --



    public async Task ExportZipAsync(IEnumerable<string> entryIds,
        string destPath, string password,
        bool useLegacyZipCrypto = false,
        IProgress<(int pct, string file)>? progress = null,
        CancellationToken ct = default)
    {
        // Null or empty passwords are rejected before any download starts.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Password cannot be empty.");

        // Download each file from vault into memory, then write encrypted ZIP.
        // The plaintext temp files are zero-overwritten and deleted afterwards.
        var entriesList = new System.Collections.Generic.List<string>(entryIds);
        int total = entriesList.Count, done = 0;

        // Accumulate (name, bytes) pairs in memory for encryption
        var entries = new System.Collections.Generic.List<(string Name, byte[] Data)>();
        var tempFiles = new System.Collections.Generic.List<string>();

        try
        {
            foreach (var id in entriesList)
            {
                ct.ThrowIfCancellationRequested();
                var e = _vault.GetEntry(id);
                // Missing or non-file entries are skipped without advancing done. The final
                // percentage can then stay below 100.
                if (e == null || !e.IsFile) continue;

                progress?.Report(((done) * 100 / total, e.Name));

                var tmp = Path.Combine(Path.GetTempPath(), $"av_exp_{Guid.NewGuid():N}");
                // The path is recorded before downloading, so the finally block also wipes a
                // partly written temp if the download throws.
                tempFiles.Add(tmp);

                await _vault.DownloadFileAsync(id, tmp, ct: ct);
                var raw = await File.ReadAllBytesAsync(tmp, ct);
                entries.Add((e.Name, raw));
                progress?.Report((++done * 100 / total, e.Name));
            }

            // Write encrypted ZIP to destination
            await Task.Run(() =>
            {
                using var fs = File.Create(destPath);
                if (useLegacyZipCrypto)
                    ZipCryptoWriter.Write(fs, entries, password);
                else
                    ZipAes256Writer.Write(fs, entries, password);
            }, ct);
        }
        finally
        {
            // Zero-delete all plaintext temp files
            foreach (var tmp in tempFiles)
                SecureDeleteTemp(tmp);
        }
    }

    // -- Private helpers --

    /// <summary>
    /// Download all specified entries into memory and build a ZIP in a MemoryStream.
    /// Plaintext temp files are zero+deleted once the ZIP has been built.
    /// </summary>
    private async Task<byte[]> BuildInMemoryZipAsync(
        System.Collections.Generic.IEnumerable<string> entryIds,
        IProgress<(int pct, string file)>? progress,
        System.Threading.CancellationToken ct)
    {
        var list = new System.Collections.Generic.List<string>(entryIds);
        int total = list.Count, done = 0;
        var tempFiles = new System.Collections.Generic.List<string>();
        try
        {
            using var ms = new System.IO.MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed. Disposal writes the central
            // directory, so ToArray must come after this block.
            using (var zip = new System.IO.Compression.ZipArchive(
                ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var id in list)
                {
                    ct.ThrowIfCancellationRequested();
                    var e = _vault.GetEntry(id);
                    if (e == null || !e.IsFile) continue;

                    progress?.Report(((done) * 100 / total, e.Name));
                    var tmp = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), $"av_bnd_{System.Guid.NewGuid():N}");
                    // The path is recorded before the download, so a failed download still has its
                    // temp wiped.
                    tempFiles.Add(tmp);

                    // Download to temp
                    await _vault.DownloadFileAsync(id, tmp, ct: ct);

                    // Copy temp into ZIP
                    var zipEntry = zip.CreateEntry(e.Name, System.IO.Compression.CompressionLevel.Optimal);
                    // This stream is disposed at the end of each iteration, before the next
                    // CreateEntry. In Create mode only one entry can be written at a time.
                    await using var entryStream = zipEntry.Open();
                    await using (var src = System.IO.File.OpenRead(tmp))
                        await src.CopyToAsync(entryStream, ct);

                    progress?.Report(((++done) * 100 / total, e.Name));
                }
            }
            return ms.ToArray();
        }
        finally
        {
            // Zero-delete all plaintext temp files
            foreach (var f in tempFiles) SecureDeleteTemp(f);
        }
    }

    /// <summary>
    /// Overwrite the file with zeros (one pass) then delete it.
    /// Uses a 64 KB buffer, which performs well for large files.
    /// </summary>
    private static void SecureDeleteTemp(string path)
    {
        // All failures are swallowed so the remaining temps are still processed and an exception
        // from the caller's try block is not replaced.
        try
        {
            if (!System.IO.File.Exists(path)) return;
            long len = new System.IO.FileInfo(path).Length;
            if (len > 0)
            {
                using (var fs = new System.IO.FileStream(
                    path, System.IO.FileMode.Open, System.IO.FileAccess.Write))
                {
                    // The buffer is capped at 64 KB. A 100000-byte file is written as 65536 then
                    // 34464 zero bytes.
                    var zeros = new byte[System.Math.Min(65536L, len)];
                    long written = 0;
                    while (written < len)
                    {
                        int chunk = (int)System.Math.Min(zeros.Length, len - written);
                        fs.Write(zeros, 0, chunk);
                        written += chunk;
                    }
                }
            }
            System.IO.File.Delete(path);
        }
        catch { /* best-effort — caller continues */ }
    }

    private readonly VaultService _vault;
    private const byte Version = 1;
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("AVBUNDLE");
}
