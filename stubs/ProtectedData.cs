// REPLACEMENT: System.Security.Cryptography.ProtectedData (Windows DPAPI) for machines other than
// Windows, compiled into the core only there (EvlaVio.Core.csproj). Same names and calls as the
// Windows API; the work is handed on to ASP.NET Core Data Protection, with its keys in the app's
// data folder (ApplicationData/VaultNX/keys). Data protected on one machine unprotects only there;
// altered data throws CryptographicException, as DPAPI does.
using EvlaVio.Core.Services;
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly object Gate = new();
    private static string? _keyDirectory;
    private static IDataProtectionProvider? _provider;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Unprotect(encryptedData);

    /// <summary>The entropy and scope become the protector's purposes, so each unprotects only its own data.</summary>
    private static IDataProtector Protector(byte[]? entropy, DataProtectionScope scope)
    {
        var dir = Path.Combine(AppDataFolder.Path, "keys");
        IDataProtectionProvider provider;
        lock (Gate)
        {
            if (_provider is null || _keyDirectory != dir)
            {
                _provider = DataProtectionProvider.Create(new DirectoryInfo(dir),
                    builder => builder.SetApplicationName("VaultNX"));
                _keyDirectory = dir;
            }
            provider = _provider;
        }
        return provider.CreateProtector("ProtectedData", scope.ToString(), Convert.ToHexString(entropy ?? []));
    }
}
