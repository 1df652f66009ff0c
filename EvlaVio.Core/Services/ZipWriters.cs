using ICSharpCode.SharpZipLib.Zip;

namespace EvlaVio.Core.Services;

/// <summary>Writes a password-protected ZIP with WinZip AES-256 encryption (7-Zip opens it).</summary>
public static class ZipAes256Writer
{
    public static void Write(Stream output, IEnumerable<(string Name, byte[] Data)> entries, string password) =>
        ZipEntryWriter.Write(output, entries, password, aesKeySize: 256);
}

/// <summary>Writes a password-protected ZIP with legacy ZipCrypto encryption.</summary>
public static class ZipCryptoWriter
{
    /// <summary>
    /// An AES key size of 0 leaves the library's ZipCrypto encryption in effect for the password.
    /// </summary>
    public static void Write(Stream output, IEnumerable<(string Name, byte[] Data)> entries, string password) =>
        ZipEntryWriter.Write(output, entries, password, aesKeySize: 0);
}

internal static class ZipEntryWriter
{
    public static void Write(Stream output, IEnumerable<(string Name, byte[] Data)> entries,
        string password, int aesKeySize)
    {
        // Because IsStreamOwner is false, disposing the zip stream leaves output open for the
        // caller, who owns it.
        using var zip = new ZipOutputStream(output) { IsStreamOwner = false, Password = password };
        zip.SetLevel(6);
        foreach (var (name, data) in entries)
        {
            // CleanName normalises the entry path, for example turning backslashes into forward
            // slashes. The size of each in-memory entry is known up front and is set before its
            // data is written.
            zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(name))
            {
                DateTime   = DateTime.Now,
                Size       = data.Length,
                AESKeySize = aesKeySize,
            });
            zip.Write(data, 0, data.Length);
            zip.CloseEntry();
        }
        // Finish writes the central directory; without it the archive could not be opened.
        zip.Finish();
    }
}
