/*
 * Runs the vault's file work end to end against the test NAS, each test in a fresh root with a
 * newly created, unlocked vault. Files come from a TempDir, and tests damage the share's copies
 * through vault.Storage. They then check downloads, unlocking, integrity reports and cleanup.
 */
using EvlaVio.Core.Models;

namespace EvlaVio.Core.Tests;

/// <summary>File, folder, integrity and bulk jobs of the vault against the test NAS.</summary>
public class VaultFilesTests
{
    /// <summary>
    /// Flips the lowest bit of the byte at offset and writes the whole file back, so the length
    /// stays the same and only that byte differs.
    /// </summary>
    private static async Task AlterByteAsync(Services.VaultService vault, string path, int offset)
    {
        var bytes = await vault.Storage!.ReadFileBytesAsync(path);
        bytes[offset] ^= 0x01;
        await vault.Storage.WriteFileBytesAsync(path, bytes);
    }

    [Fact]
    public async Task UploadDownloadAndDeleteRoundTripOverSeveralChunks()
    {
        using var tmp = new TempDir();
        var local = tmp.File("report.pdf", 200_000);   // four chunks of the blob format
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());

        var entry = await vault.UploadFileAsync(local, "/");
        Assert.Equal("report.pdf", entry.Name);
        // 200,000 bytes / 1024 = 195.3125, shown with one decimal as 195.3 KB.
        Assert.Equal("195.3 KB", entry.SizeFormatted);
        Assert.Equal(entry.Id, Assert.Single(vault.ListFolder("/")).Id);

        // The name lies only inside the encrypted index.
        Assert.DoesNotContain("report", System.Text.Encoding.UTF8.GetString(await vault.Storage!.ReadFileBytesAsync("vault.db")));

        var back = Path.Combine(tmp.Path, "back.pdf");
        await vault.DownloadFileAsync(entry.Id, back);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));

        await vault.DeleteFileAsync(entry.Id);
        Assert.Empty(vault.ListFolder("/"));
        Assert.Null(vault.GetEntry(entry.Id));
        // Deleting the entry also removes its blob under data/, not only the index record.
        Assert.Empty(await vault.Storage!.ListFilesAsync("data"));
    }

    [Fact]
    public async Task AlteredBlobThrowsAndLeavesNoPlaintext()
    {
        using var tmp = new TempDir();
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());
        var entry = await vault.UploadFileAsync(tmp.File("a.bin", 150_000), "/");
        await AlterByteAsync(vault, $"data/{entry.Id}.avd", 100_000);

        var target = Path.Combine(tmp.Path, "out.bin");
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(
            () => vault.DownloadFileAsync(entry.Id, target));
        // Only the source file remains: the failed download left neither the target nor any other
        // file beside it.
        Assert.Equal(new[] { "a.bin" }, Directory.GetFiles(tmp.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task FoldersNestRenameWithTheirChildrenAndDeleteWithTheirBlobs()
    {
        using var tmp = new TempDir();
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());
        // A null parent puts the folder at the root, as the listing of "/" below shows.
        var docs = await vault.CreateFolderAsync("docs", null);
        var year = await vault.CreateFolderAsync("2024", "/docs");
        Assert.Equal(docs.Id, (await vault.CreateFolderAsync("docs", "/")).Id);   // no twin folder
        var file = await vault.UploadFileAsync(tmp.File("tax.pdf", 3000), "/docs/2024");
        await vault.UploadFileAsync(tmp.File("top.txt", 1000), "/");

        Assert.Equal(new[] { "docs", "top.txt" }, vault.ListFolder("/").Select(e => e.Name));
        // Folder size counts nested files: /docs holds only tax.pdf two levels down, 3000 bytes,
        // and null means the whole vault, 3000 + 1000 = 4000.
        Assert.Equal(3000, vault.GetFolderSize("/docs"));
        Assert.Equal(4000, vault.GetFolderSize(null));

        await vault.RenameEntryAsync(docs.Id, "papers");
        Assert.Equal("papers", vault.GetEntry(docs.Id)!.Name);
        // Renaming a folder rewrites the FolderPath of everything beneath it, two levels deep
        // here, and the old path then lists nothing.
        Assert.Equal("/papers", vault.GetEntry(year.Id)!.FolderPath);
        Assert.Equal("/papers/2024", vault.GetEntry(file.Id)!.FolderPath);
        Assert.Empty(vault.ListFolder("/docs"));
        // GetAwaiter().GetResult() rethrows the ArgumentException itself, so Assert.Throws sees
        // it; a name climbing with .. is refused.
        Assert.Throws<ArgumentException>(() => vault.RenameEntryAsync(file.Id, "../x").GetAwaiter().GetResult());

        Assert.True(await vault.ToggleStarAsync(file.Id));
        Assert.Equal(file.Id, Assert.Single(vault.ListStarred()).Id);
        Assert.Equal("top.txt", vault.ListRecent(1).Single().Name);

        await vault.DeleteFolderAsync(docs.Id);
        Assert.Equal(new[] { "top.txt" }, vault.ListFolder("/").Select(e => e.Name));
        Assert.Null(vault.GetEntry(year.Id));
        // Deleting docs also removed 2024 and tax.pdf's blob; the one blob left belongs to
        // top.txt.
        Assert.Single(await vault.Storage!.ListFilesAsync("data"));
    }

    [Fact]
    public async Task IndexChangesSurviveALockAndMissingBlobsArePruned()
    {
        using var tmp = new TempDir();
        var root = TestNas.NewRoot();
        await using var vault = await TestNas.CreateVaultAsync(root, "pw for prune 1");
        var keep = await vault.UploadFileAsync(tmp.File("keep.txt", 10), "/");
        var lost = await vault.UploadFileAsync(tmp.File("lost.txt", 10), "/");
        await vault.Storage!.DeleteFileAsync($"data/{lost.Id}.avd");

        vault.LockVault();
        Assert.True(await vault.UnlockWithPasswordAsync(TestNas.Pw("pw for prune 1")));
        // Unlock reloads the saved index and keeps the entry whose blob is gone. Only the prune
        // call removes it, and it returns how many entries it removed.
        Assert.Equal(2, vault.ListFolder("/").Count);
        Assert.Equal(1, await vault.PruneMissingEntriesAsync());
        Assert.Equal(keep.Id, Assert.Single(vault.ListFolder("/")).Id);
    }

    [Fact]
    public async Task AlteredIndexDoesNotUnlock()
    {
        var root = TestNas.NewRoot();
        await using var vault = await TestNas.CreateVaultAsync(root, "pw for index 1");
        await vault.CreateFolderAsync("a", "/");
        vault.LockVault();
        await AlterByteAsync(vault, "vault.db", 60);

        // Unlock reports the damaged index by returning false rather than throwing, and the vault
        // stays locked.
        Assert.False(await vault.UnlockWithPasswordAsync(TestNas.Pw("pw for index 1")));
        Assert.False(vault.IsUnlocked);
    }

    [Fact]
    public async Task IntegrityReportsNameRemovedAndAlteredBlobs()
    {
        using var tmp = new TempDir();
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());
        await vault.UploadFileAsync(tmp.File("fine.txt", 70_000), "/");
        var gone = await vault.UploadFileAsync(tmp.File("gone.txt", 100), "/");
        var bad = await vault.UploadFileAsync(tmp.File("bad.txt", 100), "/");
        var cut = await vault.UploadFileAsync(tmp.File("cut.txt", 70_000), "/");
        await vault.Storage!.DeleteFileAsync($"data/{gone.Id}.avd");
        await AlterByteAsync(vault, $"data/{bad.Id}.avd", 40);
        // Cut at the chunk boundary: what is left is a well-formed first chunk that is not the last.
        var whole = await vault.Storage.ReadFileBytesAsync($"data/{cut.Id}.avd");
        // Keeps 16 + 65536 + 16 = 65568 bytes and drops the rest of cut.txt's blob.
        await vault.Storage.WriteFileBytesAsync($"data/{cut.Id}.avd", whole[..(16 + 65536 + 16)]);

        // The data check flags the missing and the truncated blobs but not bad.txt, whose flipped
        // byte only the cryptographic check below finds.
        var data = await vault.VerifyDataIntegrityAsync();
        Assert.Equal(4, data.FilesChecked);
        Assert.Equal(new[] { "/gone.txt" }, data.MissingFiles);
        Assert.Equal(new[] { "/cut.txt" }, data.CorruptFiles);

        var percents = new List<int>();
        // SyncProgress puts every report in the list before the call returns, so the last value
        // can be checked at once.
        var crypto = await vault.VerifyCryptographicIntegrityAsync(new SyncProgress<int>(percents.Add));
        Assert.Equal(new[] { "/gone.txt" }, crypto.MissingFiles);
        // Sorted before comparing, so the test does not depend on the order the report lists them
        // in.
        Assert.Equal(new[] { "/bad.txt", "/cut.txt" }, crypto.CorruptFiles.Order());
        Assert.False(crypto.IsHealthy);
        Assert.Equal(100, percents.Last());
    }

    [Fact]
    public async Task LeftoverPartIsCleanedOnUnlock()
    {
        var root = TestNas.NewRoot();
        await using var vault = await TestNas.CreateVaultAsync(root, "pw for parts 1");
        await vault.Storage!.WriteFileBytesAsync("data/0123.avd.part", new byte[10]);
        vault.LockVault();

        // The event may arrive after the unlock call returns, so the test waits for it through a
        // TaskCompletionSource for up to ten seconds.
        var detected = new TaskCompletionSource<int>();
        vault.IncompleteSessionDetected += (_, n) => detected.TrySetResult(n);
        Assert.True(await vault.UnlockWithPasswordAsync(TestNas.Pw("pw for parts 1")));

        Assert.Equal(1, await detected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(await vault.Storage.ListFilesAsync("data"));
    }

    [Fact]
    public async Task BulkTransfersMoveWholeFoldersWithTotals()
    {
        using var tmp = new TempDir();
        var src = Path.Combine(tmp.Path, "photos");
        tmp.File("photos/a.jpg", 80_000);
        tmp.File("photos/2023/b.jpg", 1_000);
        // An empty file two folders down still counts as one of the three files, and its folders
        // are kept.
        tmp.File("photos/2023/x/c.jpg", 0);
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot());

        var up = new BulkTransferProgress();
        await vault.UploadFolderAsync(src, "/", up);
        Assert.Equal(3, up.CompletedFiles);
        // When a bulk job ends, every counted byte has been transferred and no item is left
        // active.
        Assert.Equal(up.TotalBytes, up.TransferredBytes);
        Assert.Empty(up.ActiveItems);
        Assert.Equal(new[] { "2023", "a.jpg" }, vault.ListFolder("/photos").Select(e => e.Name));
        Assert.Equal("c.jpg", Assert.Single(vault.ListFolder("/photos/2023/x")).Name);

        var down = new BulkTransferProgress();
        var dest = Path.Combine(tmp.Path, "restored");
        await vault.DownloadFolderAsync("/photos", dest, down);
        Assert.Equal(3, down.CompletedFiles);
        Assert.Equal(down.TotalBytes, down.TransferredBytes);
        foreach (var rel in new[] { "a.jpg", "2023/b.jpg", "2023/x/c.jpg" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(src, rel)), File.ReadAllBytes(Path.Combine(dest, "photos", rel)));

        var some = new BulkTransferProgress();
        var ids = vault.ListFolder("/photos/2023").Where(e => e.IsFile).Select(e => e.Id).Append("unknown-id");
        await vault.DownloadFilesAsync(ids, Path.Combine(tmp.Path, "some"), some);
        // The unknown id is skipped, so only b.jpg is counted, and it lands directly in the target
        // folder.
        Assert.Equal(1, some.TotalFiles);
        Assert.True(File.Exists(Path.Combine(tmp.Path, "some", "b.jpg")));
    }
}

/// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
