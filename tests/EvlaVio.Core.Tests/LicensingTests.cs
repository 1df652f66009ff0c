/*
 * Runs LicenseService against a settings file in the test data folder and checks, through
 * VaultService, how licence status gates unlocking. Each test starts and ends with no settings
 * file, and stored activations are written as the same protected JSON the service reads. Audit
 * events are collected in a list. Server calls go to LicenseServerStub on a free port, or to a
 * free port with nothing listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvlaVio.Core.Licensing;
using EvlaVio.Core.Services;
using EvlaVio.Stubs;

namespace EvlaVio.Core.Tests;

public class LicensingTests : IDisposable
{
    /// <summary>
    /// Collects every audit callback of the service under test, so tests can check which events
    /// were raised.
    /// </summary>
    private readonly List<(AuditEvent Event, string? Detail)> _audit = new();

    public LicensingTests() => File.Delete(TestEnvironment.SettingsPath);
    public void Dispose() => File.Delete(TestEnvironment.SettingsPath);

    private LicenseService NewService(string url = "http://127.0.0.1:9") =>
        new(TestEnvironment.SettingsPath, url, (e, d) => _audit.Add((e, d)));

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. Stopping the listener right away
        // frees it again, either for a server or to be left with nothing listening.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Writes an activation entry as a stored one looks: protected JSON under its own key.</summary>
    private static void StoreActivation(DateTimeOffset? expiry)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new LicenseInfo { Customer = "ACME", ExpiryDate = expiry });
        // The entropy and user scope must match those the service unprotects with, or the theory
        // cases would not load as licensed.
        var sealedInfo = ProtectedData.Protect(json, "EvlaVio-License-v1"u8.ToArray(), DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(TestEnvironment.SettingsPath)!);
        File.WriteAllText(TestEnvironment.SettingsPath,
            new JsonObject { ["autoLockMinutes"] = 5, ["licenseActivation"] = Convert.ToBase64String(sealedInfo) }.ToJsonString());
    }

    [Fact]
    public async Task NoActivationIsNotActivatedAndUnlockStillWorks()
    {
        var license = NewService();
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.NotActivated, license.CurrentStatus);
        Assert.Null(license.CurrentInfo);

        var root = TestNas.NewRoot();
        // The vault is created and disposed first, so the unlock below runs on a fresh connection
        // with the licence service attached.
        await (await TestNas.CreateVaultAsync(root, "pw for licence 1")).DisposeAsync();
        await using var vault = await TestNas.ConnectAsync(root);
        vault.LicenseService = license;
        Assert.True(await vault.UnlockWithPasswordAsync(TestNas.Pw("pw for licence 1")));
    }

    [Fact]
    public async Task TheStandInRefusesActivationAndNothingChanges()
    {
        using var server = new LicenseServerStub(FreePort());
        var license = NewService(server.Url);
        await license.LoadAsync();

        var (ok, message) = await license.ActivateAsync("ABCD-EFGH", "Ann", "ann@example.com", "");
        Assert.False(ok);
        Assert.Contains("refused", message);
        Assert.Equal(LicenseStatus.NotActivated, license.CurrentStatus);
        // The constructor deleted the file, so its absence shows the refused activation stored
        // nothing.
        Assert.False(File.Exists(TestEnvironment.SettingsPath));
        Assert.DoesNotContain(_audit, a => a.Event == AuditEvent.LicenseActivated);
    }

    [Fact]
    public async Task UnreachableServerIsRefusedWithAMessage()
    {
        var license = NewService($"http://127.0.0.1:{FreePort()}");
        var (ok, message) = await license.ActivateAsync("ABCD-EFGH", "Ann", "ann@example.com", "");
        Assert.False(ok);
        Assert.Contains("Could not reach the licence server", message);
        Assert.Equal(LicenseStatus.NotActivated, license.CurrentStatus);
    }

    [Fact]
    public async Task TamperedActivationIsInvalidAndBlocksUnlock()
    {
        StoreActivation(DateTimeOffset.UtcNow.AddYears(1));
        var settings = JsonNode.Parse(File.ReadAllText(TestEnvironment.SettingsPath))!.AsObject();
        var stored = Convert.FromBase64String(settings["licenseActivation"]!.GetValue<string>());
        // Flips one bit five bytes from the end of the protected blob while keeping the settings
        // JSON well formed, so LoadAsync must report Invalid.
        stored[^5] ^= 0x20;
        settings["licenseActivation"] = Convert.ToBase64String(stored);
        File.WriteAllText(TestEnvironment.SettingsPath, settings.ToJsonString());

        var license = NewService();
        await license.LoadAsync();
        Assert.Equal(LicenseStatus.Invalid, license.CurrentStatus);

        var root = TestNas.NewRoot();
        await (await TestNas.CreateVaultAsync(root, "pw for licence 2")).DisposeAsync();
        await using var vault = await TestNas.ConnectAsync(root);
        vault.LicenseService = license;
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => vault.UnlockWithPasswordAsync(TestNas.Pw("pw for licence 2")));
        Assert.Equal("License is invalid or has been tampered with. Re-activate in Settings → License.", ex.Message);
        // ErrorTranslator passes this message through unchanged.
        Assert.Equal(ex.Message, ErrorTranslator.Translate(ex, "unlocking vault"));
        Assert.False(vault.IsUnlocked);
    }

    /// <summary>
    /// Each case stores an expiry that many days ahead, negative for past and null for none. None
    /// and 400 are Valid, 10 is ExpiringSoon, 3 days past is InGrace and 30 days past is Expired.
    /// </summary>
    [Theory]
    [InlineData(null, LicenseStatus.Valid)]
    [InlineData(400, LicenseStatus.Valid)]
    [InlineData(10, LicenseStatus.ExpiringSoon)]
    [InlineData(-3, LicenseStatus.InGrace)]
    [InlineData(-30, LicenseStatus.Expired)]
    public async Task ExpiryDateGivesTheStatus(int? daysLeft, LicenseStatus expected)
    {
        // The extra hour keeps the time left just above a whole number of days, so time passing
        // before LoadAsync cannot push a case across a day boundary.
        StoreActivation(daysLeft is { } d ? DateTimeOffset.UtcNow.AddDays(d).AddHours(1) : null);
        var license = NewService();
        await license.LoadAsync();
        Assert.Equal(expected, license.CurrentStatus);
        Assert.Equal("ACME", license.CurrentInfo!.Customer);
        Assert.Equal(daysLeft is null, license.CurrentInfo.IsPerpetual);
    }
}
