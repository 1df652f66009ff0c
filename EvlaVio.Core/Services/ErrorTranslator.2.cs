/*
 * Turns an exception and an optional context phrase into a message for the UI. It tests the
 * exception's type in a fixed order, then looks for substrings in its message, and the first match
 * wins. Subclasses are tested before their bases: tag mismatch before CryptographicException, and
 * FileNotFoundException before IOException. Anything unmatched falls back to a shortened raw
 * message.
 */
using System;

namespace EvlaVio.Core.Services;

/// <summary>
/// Converts raw .NET exceptions from storage/crypto operations into
/// user-readable, actionable messages for the UI layer.
/// </summary>
public static class ErrorTranslator
{
    /// <summary>
    /// Translates the given exception into a plain-English message.
    /// <paramref name="context"/> is an optional human-readable description
    /// of what was being attempted (e.g. "upload file", "read entry").
    /// </summary>
    public static string Translate(Exception ex, string context = "")
    {
        // ── NAS / networking ──────────────────────────────────────────────────
        if (ex is Core.Storage.NasConnectionException nce)
        {
            var msg = nce.Message;
            // Contains(string) is ordinal and case-sensitive. Reachability checks come first, so a
            // message holding both "timed out" and "authentication" reports an unreachable NAS.
            if (msg.Contains("TCP connection") || msg.Contains("timed out") || msg.Contains("resolve host"))
                return $"Cannot reach the NAS ({ExtractHost(msg)}). Check that the device is online and the IP/hostname in Settings is correct.";
            if (msg.Contains("authentication") || msg.Contains("logon") || msg.Contains("STATUS_LOGON"))
                return "NAS authentication failed. Verify the username and password in Settings → NAS Connection.";
            if (msg.Contains("share") || msg.Contains("STATUS_BAD_NETWORK_NAME"))
                return "The NAS share name was not found. Check the share path in Settings → NAS Connection.";
            return $"NAS connection error: {msg}\n\nOpen Settings to verify your NAS configuration.";
        }

        // Only socket errors thrown directly land here; those wrapped in NasConnectionException
        // were handled above.
        if (ex is System.Net.Sockets.SocketException sex)
            return $"Network error reaching the NAS (code {sex.SocketErrorCode}). Check your network connection and the NAS IP address in Settings.";

        // ── Crypto / file integrity ───────────────────────────────────────────
        if (ex is System.Security.Cryptography.AuthenticationTagMismatchException)
        {
            // The context is placed after "could not be", so a phrase such as "decrypted" yields
            // "could not be decrypted".
            if (!string.IsNullOrEmpty(context))
                return $"The file could not be {context} — authentication tag mismatch. The .avd file may be corrupted.";
            return "File authentication failed — the encrypted data may be corrupted or tampered with. The original file has not been modified.";
        }

        // Only reached by cryptographic errors other than a tag mismatch, because that subclass
        // was tested first.
        if (ex is System.Security.Cryptography.CryptographicException cex)
        {
            if (cex.Message.Contains("padding") || cex.Message.Contains("data"))
                return "Decryption failed — the file may be corrupted. Run Vault → Integrity Check to identify damaged files.";
            return "A cryptographic error occurred. If this persists, run Vault → Integrity Check.";
        }

        // ── File / path errors ────────────────────────────────────────────────
        if (ex is System.IO.FileNotFoundException fnf)
        {
            // FileName may be null, and then the text after the last path separator in the message
            // is shown instead.
            var fileName = System.IO.Path.GetFileName(fnf.FileName ?? fnf.Message);
            return $"File not found on NAS: '{fileName}'. It may have been moved or deleted outside of VaultNX.";
        }

        if (ex is System.IO.IOException ioex)
        {
            var msg = ioex.Message;
            // Checks run in order, so "SMB write failed: disk full" reports a write failure, not
            // full storage.
            if (msg.Contains("SMB write") || msg.Contains("open remote file for writing"))
                return "Write to NAS failed. Check that the NAS share has write permissions for this user, and that there is sufficient disk space.";
            if (msg.Contains("SMB read"))
                return "Read from NAS failed. The NAS may have gone offline mid-transfer. Try again.";
            if (msg.Contains("delete") || msg.Contains("Delete"))
                return "Could not delete the file from NAS. Check that the share allows deletes for this user account.";
            if (msg.Contains("disk") || msg.Contains("space") || msg.Contains("full"))
                return "The NAS storage is full. Free up space on the NAS and try again.";
            // With context "uploading" this gives "Storage error while uploading: <message>"; with
            // no context the clause is omitted.
            return $"Storage error{(string.IsNullOrEmpty(context) ? "" : $" while {context}")}: {msg}";
        }

        // UnauthorizedAccessException is not an IOException, so it is tested separately.
        if (ex is UnauthorizedAccessException)
            return "Access denied. Check the NAS share permissions for the configured user account.";

        // ── Vault state ───────────────────────────────────────────────────────
        if (ex is InvalidOperationException ioe2)
        {
            var msg = ioe2.Message;
            // These messages are returned unchanged. Subclasses such as ObjectDisposedException
            // also arrive in this branch.
            if (msg.Contains("license") || msg.Contains("License") || msg.Contains("expired") || msg.Contains("revoked"))
                return msg; // License messages already user-friendly
            if (msg.Contains("Not connected") || msg.Contains("NAS"))
                return "Not connected to NAS. Open the app and unlock the vault first, or check Settings → NAS Connection.";
            if (msg.Contains("locked") || msg.Contains("Locked") || msg.Contains("Authenticate"))
                return "The vault is locked. Please unlock it before performing this action.";
            return msg;
        }

        // InvalidDataException is a SystemException rather than an IOException, so the IOException
        // branch above does not take it.
        if (ex is System.IO.InvalidDataException ide)
        {
            if (ide.Message.Contains("vault.cfg"))
                return "The vault configuration file appears corrupt. If you have a backup (.avr recovery key), use it to restore access.";
            return $"The vault data is unreadable. Run Vault → Integrity Check for details.";
        }

        // ── Catch-all ─────────────────────────────────────────────────────────
        if (ex is System.OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException and also lands here.
            // Context "export" gives "Export was cancelled."
            if (!string.IsNullOrEmpty(context))
                return $"{Capitalize(context)} was cancelled.";
            return "Operation cancelled.";
        }

        if (ex is TimeoutException)
            return "The operation timed out. The NAS may be under heavy load or the network is slow. Try again.";

        // Fall back to basic message with context
        var rawMsg = ex.InnerException?.Message ?? ex.Message;
        // The inner exception's message is preferred. Text over 200 characters is cut to its first
        // 200 plus an ellipsis.
        if (rawMsg.Length > 200) rawMsg = rawMsg[..200] + "…";
        if (!string.IsNullOrEmpty(context))
            return $"Error while {context}: {rawMsg}";
        return $"Unexpected error: {rawMsg}";
    }

    private static string ExtractHost(string msg)
    {
        // Pull hostname/IP out of messages like "Cannot connect to 192.168.1.100 on port 445."
        var toIdx = msg.IndexOf(" to ", StringComparison.Ordinal);
        if (toIdx < 0) return "";
        var rest = msg[(toIdx + 4)..].TrimEnd('.').Trim();
        return rest.Length > 0 ? $"'{rest}'" : "";
    }

    /// <summary>
    /// Only the first character is uppercased, using the current culture. Null or empty input is
    /// returned as is.
    /// </summary>
    private static string Capitalize(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}
