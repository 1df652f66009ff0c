using System.Security.Cryptography;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Tests;

public class SmbStorageTests
{
    [Fact]
    public async Task WritesReadsListsRenamesAndDeletesOnTheShare()
    {
        var root = TestNas.NewRoot();
        using var storage = TestNas.Storage(root);
        await storage.ConnectAsync();

        // Several chunks of the negotiated write size, and a stream write beside a byte write.
        var big = RandomNumberGenerator.GetBytes(3 * 1024 * 1024 + 123);
        await storage.WriteFileBytesAsync("docs/big.bin", big);
        long reported = 0;
        await storage.WriteFileAsync("docs/small.bin", new MemoryStream(new byte[] { 1, 2, 3 }),
            progress: new Progress<long>(n => Interlocked.Add(ref reported, n)));
        await storage.CreateDirectoryAsync("docs/sub");

        Assert.Equal(big, await storage.ReadFileBytesAsync("docs/big.bin"));
        Assert.Equal(big.Length, await storage.GetFileSizeAsync("docs/big.bin"));
        Assert.Equal(new[] { "big.bin", "small.bin" }, (await storage.ListFilesAsync("docs")).Order());
        Assert.Equal(new[] { "sub" }, await storage.ListDirectoriesAsync("docs"));

        await storage.RenameFileAsync("docs/small.bin", "docs/renamed.bin");
        Assert.False(await storage.FileExistsAsync("docs/small.bin"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await storage.ReadFileBytesAsync("docs/renamed.bin"));

        await storage.DeleteFileAsync("docs/renamed.bin");
        await storage.DeleteFileAsync("docs/renamed.bin");   // a missing file is not an error
        Assert.Equal(-1, await storage.GetFileSizeAsync("docs/renamed.bin"));

        // A directory that still holds a directory is not removed, and that is reported.
        await Assert.ThrowsAsync<IOException>(() => storage.DeleteDirectoryAsync("docs"));
        Assert.True(await storage.DirectoryExistsAsync("docs/sub"));
        await storage.DeleteDirectoryAsync("docs/sub");
        Assert.False(await storage.DirectoryExistsAsync("docs/sub"));
        await storage.DeleteDirectoryAsync("docs");
        Assert.False(await storage.DirectoryExistsAsync("docs"));

        // A nested root given with forward slashes lies below the outer root.
        using var nested = TestNas.Storage(root + "/inner/");
        await nested.ConnectAsync();
        await nested.WriteFileBytesAsync("a.bin", [7]);
        Assert.Equal(new byte[] { 7 }, await storage.ReadFileBytesAsync("inner/a.bin"));
    }

    [Fact]
    public async Task MissingFileReadsAsFileNotFound()
    {
        using var storage = TestNas.Storage(TestNas.NewRoot());
        await storage.ConnectAsync();
        await Assert.ThrowsAsync<FileNotFoundException>(() => storage.ReadFileBytesAsync("nope.bin"));
    }

    [Fact]
    public async Task WrongPasswordGivesNasConnectionException()
    {
        using var storage = TestNas.Storage(TestNas.NewRoot(), password: "not the password");
        var ex = await Assert.ThrowsAsync<NasConnectionException>(() => storage.ConnectAsync());
        Assert.Contains("authentication failed", ex.Message);
        // The failed login leaves no half-open session, so a retry tries the login again.
        Assert.False(storage.IsConnected);
        await Assert.ThrowsAsync<NasConnectionException>(() => storage.ConnectAsync());

        // A connection saved with no password is stored as an empty array, not a protected blob.
        var vault = new VaultService();
        await vault.InitializeAsync();
        var config = TestNas.Config(TestNas.NewRoot());
        config.EncryptedPassword = [];
        await Assert.ThrowsAsync<NasConnectionException>(() => vault.ConnectAsync(config));
    }
}
