/*
 * Exports files from a vault on the test NAS in two forms and reads them back. One is a bundle
 * that ImportBundleAsync opens with the one-time key ExportBundleAsync returns. The other is a
 * password-protected zip read with SharpZipLib, once with AES and once with legacy ZipCrypto.
 */
using EvlaVio.Core.Services;
using ICSharpCode.SharpZipLib.Zip;

namespace EvlaVio.Core.Tests;

public class SecureExportTests
{
    [Fact]
    public async Task BundleImportsWithItsKeyOnly()
    {
        using var tmp = new TempDir();
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());
        var a = await vault.UploadFileAsync(tmp.File("a.txt", 3000), "/");
        var folder = await vault.CreateFolderAsync("f", "/");
        var export = new SecureExportService(vault);
        var bundle = Path.Combine(tmp.Path, "share.avb");

        // An unknown id is passed beside a file and a folder, and the export still completes and
        // returns a key.
        var key = await export.ExportBundleAsync(new[] { a.Id, folder.Id, "unknown-id" }, bundle);
        // Eight groups of eight hex digits joined by dashes, 64 digits in all.
        Assert.Matches("^([0-9A-F]{8}-){7}[0-9A-F]{8}$", key);

        // A wrong key is refused before anything is written.
        var wrongDest = Path.Combine(tmp.Path, "wrong");
        // Changes only the first digit, so the key keeps its format and is refused for not
        // matching.
        var wrongKey = (key[0] == 'A' ? "B" : "A") + key[1..];
        var ex = await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(
            () => export.ImportBundleAsync(bundle, wrongKey, wrongDest));
        Assert.StartsWith("Incorrect one-time key", ErrorTranslator.Translate(ex, "bundle import"));
        Assert.False(Directory.Exists(wrongDest));

        // The key pasted across lines, into a folder given with a trailing separator.
        var dest = Path.Combine(tmp.Path, "in") + Path.DirectorySeparatorChar;
        // Dashes replaced by a line break and a space are still accepted as the same key.
        await export.ImportBundleAsync(bundle, key.Replace("-", "\n "), dest);
        Assert.Equal(File.ReadAllBytes(Path.Combine(tmp.Path, "a.txt")), File.ReadAllBytes(Path.Combine(dest, "a.txt")));
        Assert.Single(Directory.GetFiles(dest));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ZipOpensWithItsPassword(bool legacyZipCrypto)
    {
        using var tmp = new TempDir();
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());
        var local = tmp.File("notes.txt", 5000);
        var entry = await vault.UploadFileAsync(local, "/");
        var zipPath = Path.Combine(tmp.Path, "out.zip");

        await new SecureExportService(vault).ExportZipAsync(new[] { entry.Id }, zipPath, "zip pw", legacyZipCrypto);

        using var zip = new ZipFile(zipPath) { Password = "zip pw" };
        var zipEntry = zip.GetEntry("notes.txt");
        Assert.True(zipEntry.IsCrypted);
        // AESKeySize reads 256 for an AES entry and 0 for a ZipCrypto one, which shows the
        // encryption the export chose.
        Assert.Equal(legacyZipCrypto ? 0 : 256, zipEntry.AESKeySize);
        using var ms = new MemoryStream();
        zip.GetInputStream(zipEntry).CopyTo(ms);
        Assert.Equal(File.ReadAllBytes(local), ms.ToArray());

        using var locked = new ZipFile(zipPath) { Password = "other" };
        // Only the failure is checked, not its exception type.
        Assert.ThrowsAny<Exception>(() => locked.GetInputStream(locked.GetEntry("notes.txt")).CopyTo(Stream.Null));
    }
}
