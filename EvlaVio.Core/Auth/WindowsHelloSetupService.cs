using System.Security.Cryptography;
using EvlaVio.Core.Services;

namespace EvlaVio.Core.Auth;

/// <summary>
/// The Windows Hello secret: a ProtectedData copy of the master password in the app's data folder.
/// Hello unlock is set up while it is there.
/// </summary>
public static class WindowsHelloSetupService
{
    private static readonly byte[] Entropy = "EvlaVio-Hello-v1"u8.ToArray();
    private static string SecretPath => AppDataFolder.File("hello.secret");

    public static bool IsSetup => File.Exists(SecretPath);

    /// <summary>Deletes the stored secret; Hello unlock is then off until set up again.</summary>
    public static void Disable()
    {
        if (File.Exists(SecretPath)) File.Delete(SecretPath);
    }

    /// <summary>The stored password bytes; throws CryptographicException when they no longer unprotect.</summary>
    internal static byte[] ReadPassword() =>
        ProtectedData.Unprotect(File.ReadAllBytes(SecretPath), Entropy, DataProtectionScope.CurrentUser);
}
