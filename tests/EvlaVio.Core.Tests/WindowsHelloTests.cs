/*
 * Tests the Windows Hello path on a machine without a Hello device, and checks that disabling
 * setup deletes the stored secret file.
 */
using System.Security.Cryptography;
using EvlaVio.Core.Auth;

namespace EvlaVio.Core.Tests;

public class WindowsHelloTests
{
    [Fact]
    public async Task WithoutAHelloDeviceUnlockIsUnavailable()
    {
        var provider = new WindowsHelloAuthProvider();
        Assert.False(await provider.IsAvailableAsync());

        var result = await provider.AuthenticateAsync();
        // Without a device, AuthenticateAsync returns BiometricUnavailable with no key bytes but a
        // non-empty message instead of throwing.
        Assert.Equal(AuthResultStatus.BiometricUnavailable, result.Status);
        Assert.Null(result.KeyBytes);
        Assert.NotEmpty(result.Message);
    }

    [Fact]
    public void DisableRemovesTheStoredSecret()
    {
        var secret = Path.Combine(TestEnvironment.AppData, "VaultNX", "hello.secret");
        Directory.CreateDirectory(Path.GetDirectoryName(secret)!);
        // The secret is written as current-user DPAPI data with the entropy shown, and its
        // presence is enough for IsSetup to report true before Disable runs.
        File.WriteAllBytes(secret, ProtectedData.Protect("pw"u8.ToArray(), "EvlaVio-Hello-v1"u8.ToArray(),
            DataProtectionScope.CurrentUser));
        Assert.True(WindowsHelloSetupService.IsSetup);

        WindowsHelloSetupService.Disable();
        Assert.False(WindowsHelloSetupService.IsSetup);
        Assert.False(File.Exists(secret));
    }
}
