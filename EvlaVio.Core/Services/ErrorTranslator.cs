/*
 * Turns an exception plus an optional free-text context into one sentence for a message box.
 * Translate first looks for connection-loss phrases in the message, then tests the exception's
 * type in a fixed order, and within a type matches substrings of the message or the lowercased
 * context; the first match returns. ExtractHost pulls a host fragment out of connection messages
 * so it can be quoted, and Capitalize formats the cancellation sentence. Anything unmatched falls
 * back to the inner exception's message, cut to 200 characters.
 */
using EvlaVio.Core.Storage;
using System;
using System.IO;
using System.Security.Cryptography;

namespace EvlaVio.Core.Services;

// Converts raw .NET exceptions into plain-language messages for end users.
// Call: string msg = ErrorTranslator.Translate(ex, "unlock");
public static class ErrorTranslator
{
    /// <summary>
    /// Translate any exception into a user-readable message.
    /// Always returns a complete sentence suitable for a MessageBox.
    /// </summary>
    public static string Translate(Exception ex, string context = "")
    {
        // This message check runs before any type check, so any exception whose text mentions
        // these phrases, a NasConnectionException included, gets the generic connect sentence.
        var msg = ex.Message ?? "";

        // -- SMB / NAS connectivity --
        if (msg.Contains("logoff", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("login session", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("connection to the server", StringComparison.OrdinalIgnoreCase))
        {
            // For "Lost connection to nas01." ExtractHost gives "'nas01'", which becomes the text
            // inside the parentheses.
            var host = ExtractHost(msg);
            return !string.IsNullOrEmpty(host)
                ? $"Unable to connect to the NAS ({host}). Please make sure your device and NAS are on the same network."
                : "Unable to connect to the NAS. Please make sure your device and NAS are on the same network.";
        }

        // -- NasConnectionException --
        if (ex is NasConnectionException nex)
        {
            // Unlike the block above, these Contains calls are ordinal and case-sensitive, so
            // "Timed out" would not match "timed out".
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
            // A NasConnectionException matching none of the groups is shown with its own message
            // unchanged.
            return nex.Message;
        }

        // -- TCP / Socket --
        if (ex is System.Net.Sockets.SocketException)
            return "Unable to connect to the NAS. Please check your network connection and make sure your device and NAS are on the same network.";

        // -- Decryption errors --
        if (ex is AuthenticationTagMismatchException)
        {
            // With no context, the sentence cannot say whether a key or a password was wrong.
            if (string.IsNullOrEmpty(context)) return "Authentication failed - the encrypted data may be corrupted or tampered with.";
            // Lowercasing lets "Import bundle" match "import"; the bundle/import/share group is
            // tested first, so a context such as "share unlock" gets the one-time-key sentence.
            var c = context.ToLowerInvariant();
            if (c.Contains("bundle") || c.Contains("import") || c.Contains("share"))
                return "Incorrect one-time key. The key does not match this bundle file. If the file was exported again, make sure to use the latest key.";
            if (c.Contains("unlock") || c.Contains("login") || c.Contains("password") || c.Contains("recovery"))
                return "Authentication failed. Please verify your master password or recovery key.";
            return $"Could not complete {context} - authentication tag mismatch. The encrypted file may be corrupted or tampered with.";
        }

        // AuthenticationTagMismatchException derives from CryptographicException, so it has to be
        // tested above this branch or it would never be reached.
        if (ex is CryptographicException cex)
        {
            // Context defaults to "", which matches neither group and leaves the choice to the
            // exception message.
            var ctx = context.ToLowerInvariant();
            if (ctx.Contains("bundle") || ctx.Contains("import") || ctx.Contains("share"))
                return "Incorrect one-time key or corrupted bundle file. Please ensure the key matches the exported bundle.";
            if (ctx.Contains("unlock") || ctx.Contains("login") || ctx.Contains("password") || ctx.Contains("recovery"))
                return "Authentication failed. Please check your password and try again.";
            // "data" is a broad match, so many messages from the cryptographic library land on the
            // integrity-check advice.
            if (cex.Message.Contains("padding") || cex.Message.Contains("data"))
                return "Decryption failed - the file may be corrupted. Run Vault -> Integrity Check to identify damaged files.";
            return "A cryptographic error occurred. If this persists, run Vault -> Integrity Check.";
        }

        // -- File system --
        if (ex is FileNotFoundException fex)
        {
            // FileName can be null, so the message is used instead; Path.GetFileName keeps only
            // the text after the last directory separator. FileNotFoundException is an
            // IOException, so it must come before the IOException branch.
            var file = Path.GetFileName(fex.FileName ?? fex.Message);
            return $"File not found on NAS: '{file}'. It may have been moved or deleted outside of VaultNX.";
        }

        if (ex is IOException ioex)
        {
            var ioMsg = ioex.Message;
            // Write and read checks come before the delete and disk-space checks, so "SMB write
            // failed: disk full" gets the write sentence.
            if (ioMsg.Contains("SMB write") || ioMsg.Contains("open remote file for writing"))
                return "Write to NAS failed. Check that the NAS share has write permissions for this user, and that there is sufficient disk space.";
            if (ioMsg.Contains("SMB read"))
                return "Read from NAS failed. The NAS may have gone offline mid-transfer. Try again.";
            // Both spellings are listed because Contains is case-sensitive here.
            if (ioMsg.Contains("delete") || ioMsg.Contains("Delete"))
                return "Could not delete the file from NAS. Check that the share allows deletes for this user account.";
            if (ioMsg.Contains("disk") || ioMsg.Contains("space") || ioMsg.Contains("full"))
                return "The NAS storage is full. Free up space on the NAS and try again.";
            // With context "uploading" this yields "Storage error while uploading: " followed by
            // the raw message.
            return $"Storage error{(string.IsNullOrEmpty(context) ? "" : $" while {context}")}: {ioMsg}";
        }

        if (ex is UnauthorizedAccessException)
            return "Access denied. Check the NAS share permissions for the configured user account.";

        // -- License / connection state --
        if (ex is InvalidOperationException iox)
        {
            var opMsg = iox.Message;
            // License text passes through unchanged, and it is tested before "NAS", so a license
            // message that mentions the NAS is still shown verbatim.
            if (opMsg.Contains("license") || opMsg.Contains("License") || opMsg.Contains("expired") || opMsg.Contains("revoked"))
                return opMsg;
            if (opMsg.Contains("Not connected") || opMsg.Contains("NAS"))
                return "Not connected to NAS. Open the app and unlock the vault first, or check Settings -> NAS Connection.";
            if (opMsg.Contains("locked") || opMsg.Contains("Locked") || opMsg.Contains("Authenticate"))
                return "The vault is locked. Please unlock it before performing this action.";
            return opMsg;
        }

        // -- Corrupted config --
        if (ex is VaultConfigCorruptException)
            return "The vault configuration file appears corrupt. If you have a backup (.avr recovery key), use it to restore access.";

        if (ex is InvalidDataException ide)
        {
            // Only messages naming vault.cfg get the connection advice; other
            // InvalidDataExceptions are treated as damaged vault data.
            if (ide.Message.Contains("vault.cfg"))
                return "Could not read the vault configuration from the NAS. Check your NAS connection and try again. If the problem persists, run Vault -> Integrity Check.";
            return "The vault data is unreadable. Run Vault -> Integrity Check for details.";
        }

        // -- Cancelled --
        if (ex is OperationCanceledException)
        {
            // Context "import" gives "Import was cancelled."
            if (!string.IsNullOrEmpty(context)) return $"{Capitalize(context)} was cancelled.";
            return "Operation cancelled.";
        }

        // -- Timeout --
        if (ex is TimeoutException)
            return "The operation timed out. Please check your network connection to the NAS and try again.";

        // -- Generic fallback --
        var inner = ex.InnerException ?? ex;
        // Only one level of InnerException is used; a 250-character message keeps its first 200
        // characters and ends with a period.
        var friendly = inner.Message;
        if (friendly.Length > 200) friendly = friendly[..200] + ".";

        // The context is inserted as written, for example "Error while syncing: ...".
        if (!string.IsNullOrEmpty(context))
            return $"Error while {context}: {friendly}";

        return $"Unexpected error: {friendly}";
    }

    /// <summary>
    /// Returns the host already wrapped in single quotes, or "" when nothing follows either marker,
    /// so callers pick the sentence without a host.
    /// </summary>
    private static string ExtractHost(string msg)
    {
        // Only the first " to " is used and everything after it is kept, trailing periods and
        // spaces trimmed; "Lost connection to nas01." gives "'nas01'".
        var i = msg.IndexOf(" to ", StringComparison.Ordinal);
        if (i >= 0)
        {
            var rest = msg[(i + 4)..].TrimEnd('.').Trim();
            if (rest.Length > 0) return $"'{rest}'";
        }
        // Case-insensitive fallback; "Could not resolve host nas01." has no " to ", so the text
        // after "host " gives "'nas01'".
        i = msg.IndexOf("host ", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            var rest = msg[(i + 5)..].TrimEnd('.').Trim();
            if (rest.Length > 0) return $"'{rest}'";
        }
        return "";
    }

    /// <summary>
    /// Only the first character is upper-cased and the rest is left as given.
    /// </summary>
    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];
}
