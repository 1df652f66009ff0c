// The core's example: connect to a NAS share, create the vault there or unlock it, upload the file
// given on the command line, list the vault's root and download the file back.
//   set -a; . tests/test-nas.env; set +a
//   dotnet run --project examples/EvlaVio.Example -- README.md
using System.Security.Cryptography;
using System.Text;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;

// Exit code 2 means bad usage, 1 a failure or a mismatch, 0 a round trip that matches.
if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: EvlaVio.Example <file to upload>   (NAS_HOST, NAS_SHARE, NAS_USER, NAS_PASSWORD from the environment)");
    return 2;
}
// A set variable wins, then the fallback; with neither, this throws, and these lookups run before
// the try below, so that error is not translated.
string Env(string name, string? fallback = null) =>
    Environment.GetEnvironmentVariable(name) ?? fallback ?? throw new InvalidOperationException($"{name} is not set.");

var vaultPassword = Encoding.UTF8.GetBytes(Env("VAULT_PASSWORD", "example vault password"));
var connection = new NasConnectionConfig
{
    Host              = Env("NAS_HOST"),
    ShareName         = Env("NAS_SHARE"),
    Username          = Env("NAS_USER"),
    VaultRoot         = Env("VAULT_ROOT", "example"),
    EncryptedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(Env("NAS_PASSWORD")), null,
                            DataProtectionScope.CurrentUser),
};

await using var vault = new VaultService();
try
{
    await vault.InitializeAsync();
    await vault.ConnectAsync(connection);
    Console.WriteLine($"Connected to \\\\{connection.Host}\\{connection.ShareName}\\{connection.VaultRoot}");

    if (await vault.VaultExistsAsync())
    {
        // Each call gets its own copy of the password bytes, so vaultPassword itself is never the
        // array handed over.
        if (!await vault.UnlockWithPasswordAsync((byte[])vaultPassword.Clone()))
            throw new InvalidOperationException("Wrong vault password.");
        Console.WriteLine("Unlocked the vault.");
    }
    else
    {
        await vault.CreateVaultAsync((byte[])vaultPassword.Clone());
        Console.WriteLine("Created a new vault.");
    }

    var entry = await vault.UploadFileAsync(args[0], "/");
    Console.WriteLine($"Uploaded {entry.Name} ({entry.SizeFormatted}) as entry {entry.Id}");

    Console.WriteLine("Vault root:");
    foreach (var e in vault.ListFolder("/"))
        Console.WriteLine($"  {(e.IsFile ? "     " : "[dir]")} {e.Name,-40} {e.SizeFormatted}");

    // The copy goes to the temp folder under a name built from the entry id and is deleted after
    // the comparison.
    var back = Path.Combine(Path.GetTempPath(), $"evlavio-example-{entry.Id}");
    await vault.DownloadFileAsync(entry.Id, back);
    // Reads both files whole into memory and compares them byte for byte.
    bool same = File.ReadAllBytes(back).AsSpan().SequenceEqual(File.ReadAllBytes(args[0]));
    File.Delete(back);
    Console.WriteLine(same ? "Downloaded it back: identical, byte for byte." : "Downloaded it back: CONTENT DIFFERS.");
    return same ? 0 : 1;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ErrorTranslator.Translate(ex, "running the example"));
    return 1;
}
