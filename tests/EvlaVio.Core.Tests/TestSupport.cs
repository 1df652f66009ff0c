using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

// Tests share the app's data folder (settings.json, the Hello secret) and static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvlaVio.Core.Tests;

internal static class TestEnvironment
{
    /// <summary>The app's data folder (ApplicationData) lies in a temporary folder, never the user's own.</summary>
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), $"evlavio-tests-{Guid.NewGuid():N}");

    public static string SettingsPath => Path.Combine(AppData, "VaultNX", "settings.json");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(AppData, "VaultNX"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }
}

/// <summary>The test NAS that tests/start-test-nas.sh starts; its values come from test-nas.env.</summary>
internal static class TestNas
{
    private static readonly Dictionary<string, string> Values = File.ReadAllLines(
            Path.Combine(AppContext.BaseDirectory, "test-nas.env"))
        .Where(l => l.Contains('=') && !l.TrimStart().StartsWith('#'))
        .ToDictionary(l => l[..l.IndexOf('=')].Trim(), l => l[(l.IndexOf('=') + 1)..].Trim());

    public static string Host     => Values["NAS_HOST"];
    public static string Share    => Values["NAS_SHARE"];
    public static string User     => Values["NAS_USER"];
    public static string Password => Values["NAS_PASSWORD"];

    /// <summary>A vault root of its own for each test, so tests never see each other's files.</summary>
    public static string NewRoot() => "t" + Guid.NewGuid().ToString("N")[..12];

    public static SmbStorage Storage(string root, string? password = null) =>
        new(Host, Share, root, User, password ?? Password);

    public static NasConnectionConfig Config(string root) => new()
    {
        Host              = Host,
        ShareName         = Share,
        VaultRoot         = root,
        Username          = User,
        EncryptedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null,
                                DataProtectionScope.CurrentUser),
        DisplayName       = $"{Host}\\{Share}",
    };

    /// <summary>A VaultService connected to the vault root, as the app connects it.</summary>
    public static async Task<VaultService> ConnectAsync(string root)
    {
        var vault = new VaultService();
        await vault.InitializeAsync();
        await vault.ConnectAsync(Config(root));
        return vault;
    }

    /// <summary>A connected VaultService with a new vault under the root, unlocked.</summary>
    public static async Task<VaultService> CreateVaultAsync(string root, string password = "correct horse 42")
    {
        var vault = await ConnectAsync(root);
        await vault.CreateVaultAsync(Pw(password));
        return vault;
    }

    public static byte[] Pw(string password) => Encoding.UTF8.GetBytes(password);
}

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"evlavio-t-{Guid.NewGuid():N}");

    public TempDir() => Directory.CreateDirectory(Path);

    public string File(string name, int size)
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}
