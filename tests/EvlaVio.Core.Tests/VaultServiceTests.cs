/*
 * Tests for VaultService run against vaults built under a new TestNas root in each test except the
 * settings test. They cover creating and connecting, unlocking by password or through the password
 * provider, a config without encryptedMek, lockout after repeated failures, changing the master
 * password, locking and idle expiry, and keeping unknown settings keys on save. Several tests
 * create a vault with one service instance, dispose it, then connect a second instance to the same
 * root, so the unlock checks read what the first instance wrote to storage.
 */
using System.Text;
using System.Text.Json.Nodes;
using EvlaVio.Core.Crypto;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Tests;

/// <summary>Unlock, password and lock jobs of VaultService against the test NAS.</summary>
public class VaultServiceTests
{
    /// <summary>
    /// Shared master password for every vault these tests create; the wrong-password checks rely on
    /// "wrong password" differing from it.
    /// </summary>
    private const string Password = "correct horse 42";

    [Fact]
    public async Task CreatedVaultUnlocksWithItsPasswordOnly()
    {
        var root = TestNas.NewRoot();
        // The creator is disposed before the second connection, so the checks below start from a
        // freshly connected, locked vault.
        await using (var creator = await TestNas.CreateVaultAsync(root, Password))
        {
            Assert.True(creator.IsUnlocked);
            Assert.True(await creator.VaultExistsAsync());
        }

        await using var vault = await TestNas.ConnectAsync(root);
        // VerifyPasswordAsync answers both ways without unlocking, as the IsUnlocked check right
        // after it confirms.
        Assert.True(await vault.VerifyPasswordAsync(TestNas.Pw(Password)));
        Assert.False(await vault.VerifyPasswordAsync(TestNas.Pw("wrong password")));
        Assert.False(vault.IsUnlocked);

        // A failed unlock must leave the vault locked; only the right password then sets
        // IsUnlocked.
        Assert.False(await vault.UnlockWithPasswordAsync(TestNas.Pw("wrong password")));
        Assert.False(vault.IsUnlocked);
        Assert.True(await vault.UnlockWithPasswordAsync(TestNas.Pw(Password)));
        Assert.True(vault.IsUnlocked);
    }

    [Fact]
    public async Task OldVaultWithoutWrappedMekGetsItOnlyFromTheRightPassword()
    {
        var root = TestNas.NewRoot();
        // The salt is made here because this vault is built directly with VaultFileSystem and a
        // VaultKey rather than through TestNas.CreateVaultAsync.
        var salt = KeyDerivation.GenerateSalt();
        using (var storage = TestNas.Storage(root))
        {
            await storage.ConnectAsync();
            using var legacy = new VaultKey(TestNas.Pw(Password), salt);   // MEK = master key
            await new VaultFileSystem(storage).CreateVaultAsync(legacy, salt);
            // Removing encryptedMek from vault.cfg and writing it back imitates an older vault
            // without a wrapped MEK, so the unlocks below must work from the password alone.
            var cfg = JsonNode.Parse(await storage.ReadFileBytesAsync("vault.cfg"))!.AsObject();
            cfg.Remove("encryptedMek");
            await storage.WriteFileBytesAsync("vault.cfg", Encoding.UTF8.GetBytes(cfg.ToJsonString()));
        }

        await using var vault = await TestNas.ConnectAsync(root);
        Assert.False(await vault.UnlockWithPasswordAsync(TestNas.Pw("wrong password")));
        Assert.True(await vault.UnlockWithPasswordAsync(TestNas.Pw(Password)));
    }

    [Fact]
    public async Task ThirdFailedUnlockLocksOut()
    {
        var root = TestNas.NewRoot();
        await (await TestNas.CreateVaultAsync(root, Password)).DisposeAsync();
        await using var vault = await TestNas.ConnectAsync(root);

        // Two failures stay under the threshold, and the lockout flag is checked after each so it
        // cannot trip early.
        for (int i = 0; i < 2; i++)
        {
            Assert.False(await vault.UnlockWithPasswordAsync(TestNas.Pw("wrong password")));
            Assert.False(vault.IsUnlockLockedOut);
        }
        Assert.False(await vault.UnlockWithPasswordAsync(TestNas.Pw("wrong password")));
        Assert.True(vault.IsUnlockLockedOut);
        // Right after the third failure the remaining lockout must fall between 1 and 30 seconds.
        Assert.InRange(vault.LockoutRemaining.TotalSeconds, 1, 30);

        // Even the right password is refused while the lockout lasts.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => vault.UnlockWithPasswordAsync(TestNas.Pw(Password)));
        // Only the start of the message is compared, so any detail after that prefix does not
        // affect the test.
        Assert.StartsWith("Too many failed attempts", ex.Message);
    }

    [Fact]
    public async Task UnlockThroughThePasswordProvider()
    {
        var root = TestNas.NewRoot();
        await (await TestNas.CreateVaultAsync(root, Password)).DisposeAsync();
        await using var vault = await TestNas.ConnectAsync(root);
        int unlockedEvents = 0;
        // The failed provider attempt must not raise VaultUnlocked, so the count after the
        // successful one is exactly 1.
        vault.VaultUnlocked += (_, _) => unlockedEvents++;

        // UnlockVaultAsync takes its password from PasswordFunc, so swapping the function changes
        // what the next unlock tries.
        vault.PasswordProvider.PasswordFunc = () => Task.FromResult("wrong password".ToCharArray());
        Assert.False(await vault.UnlockVaultAsync());

        vault.PasswordProvider.PasswordFunc = () => Task.FromResult(Password.ToCharArray());
        Assert.True(await vault.UnlockVaultAsync());
        Assert.True(vault.IsUnlocked);
        Assert.Equal(1, unlockedEvents);
    }

    [Fact]
    public async Task ChangedMasterPasswordOpensTheSameFiles()
    {
        var root = TestNas.NewRoot();
        using var tmp = new TempDir();
        var local = tmp.File("a.bin", 5000);
        string id;
        await using (var vault = await TestNas.CreateVaultAsync(root, Password))
        {
            // The file is uploaded before the change and downloaded after it, so equal bytes show
            // the existing file still opens under the new password.
            id = (await vault.UploadFileAsync(local, "/")).Id;

            // A wrong current password throws here instead of returning false as
            // UnlockWithPasswordAsync does.
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => vault.ChangeMasterPasswordAsync(TestNas.Pw("wrong password"), TestNas.Pw("new secret 77")));
            Assert.True(await vault.ChangeMasterPasswordAsync(TestNas.Pw(Password), TestNas.Pw("new secret 77")));
            Assert.False(vault.IsUnlocked);   // the change locks, so the next unlock uses the new password
        }

        await using var again = await TestNas.ConnectAsync(root);
        // The old password must fail on a new connection, showing the change reached storage.
        Assert.False(await again.UnlockWithPasswordAsync(TestNas.Pw(Password)));
        Assert.True(await again.UnlockWithPasswordAsync(TestNas.Pw("new secret 77")));
        var back = Path.Combine(tmp.Path, "back.bin");
        await again.DownloadFileAsync(id, back);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
    }

    [Fact]
    public async Task LockForgetsTheKeyAndIdleTimeExpires()
    {
        await using var vault = await TestNas.CreateVaultAsync(TestNas.NewRoot(), Password);
        var locked = new TaskCompletionSource();
        // TrySetResult tolerates the event firing more than once; the 5-second wait below fails
        // the test if it never fires.
        vault.VaultLocked += (_, _) => locked.TrySetResult();

        vault.LockVault();
        Assert.False(vault.IsUnlocked);
        await locked.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Once locked, ListFolder throws, and ErrorTranslator turns that exception into the
        // user-facing message.
        var ex = Assert.Throws<InvalidOperationException>(() => vault.ListFolder("/"));
        Assert.Equal("The vault is locked. Please unlock it before performing this action.",
            ErrorTranslator.Translate(ex));

        // The auto-lock timer locks once the key has been idle past the setting.
        using var key = new VaultKey(TestNas.Pw(Password), KeyDerivation.GenerateSalt(), "NEW");
        // A new key is not idle against a one-minute limit, but after a 60 ms delay it is past a
        // 30 ms limit.
        Assert.False(key.IsIdleExpired(TimeSpan.FromMinutes(1)));
        await Task.Delay(60);
        Assert.True(key.IsIdleExpired(TimeSpan.FromMilliseconds(30)));
        key.DeriveFileKey("f");   // use counts as activity
        Assert.False(key.IsIdleExpired(TimeSpan.FromMilliseconds(30)));
    }

    [Fact]
    public async Task SavedSettingsKeepKeysTheyDoNotHold()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TestEnvironment.SettingsPath)!);
        // The settings file holds futureOption, which the test never sets through Settings, to
        // check that saving keeps it next to the changed AutoLockMinutes.
        File.WriteAllText(TestEnvironment.SettingsPath, """{ "licenseKey": "K-1", "futureOption": { "a": 1 } }""");

        var vault = new VaultService();
        await vault.InitializeAsync();
        Assert.Equal("K-1", vault.Settings.LicenseKey);
        vault.Settings.AutoLockMinutes = 7;
        await vault.SaveSettingsAsync();
        await vault.DisposeAsync();

        // The raw file must still contain futureOption after saving, and a new service must read
        // back both the saved and the original values.
        Assert.Contains("futureOption", File.ReadAllText(TestEnvironment.SettingsPath));
        var reloaded = new VaultService();
        await reloaded.InitializeAsync();
        Assert.Equal(7, reloaded.Settings.AutoLockMinutes);
        Assert.Equal("K-1", reloaded.Settings.LicenseKey);
        await reloaded.DisposeAsync();
        // The file is removed so later runs do not start from these settings.
        File.Delete(TestEnvironment.SettingsPath);
    }
}
