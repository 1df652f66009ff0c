/*
 * Tests vault key wrapping and password recovery in memory, without the NAS. A key made with "NEW"
 * gives a wrapped master key that a later key unwraps with the same password and salt. Each
 * recovery input is then corrupted in turn to pin down which exception each failure raises.
 */
using System.Security.Cryptography;
using EvlaVio.Core.Crypto;

namespace EvlaVio.Core.Tests;

public class CryptoTests
{
    /// <summary>
    /// Generated once for the whole class; reopening a wrapped key needs the same salt it was
    /// created with.
    /// </summary>
    private static readonly byte[] Salt = KeyDerivation.GenerateSalt();

    [Fact]
    public void WrappedMekOpensAgainWithTheSamePasswordOnly()
    {
        string wrapped;
        byte[] fileKey;
        using (var created = new VaultKey(TestNas.Pw("pw one"), Salt, "NEW"))
        {
            wrapped = created.GetEncryptedMekBase64();
            fileKey = created.DeriveFileKey("file-1");
        }

        using var reopened = new VaultKey(TestNas.Pw("pw one"), Salt, wrapped);
        Assert.Equal(fileKey, reopened.DeriveFileKey("file-1"));
        Assert.NotEqual(fileKey, reopened.DeriveFileKey("file-2"));
        // A wrong password fails to unwrap with some CryptographicException type, hence ThrowsAny.
        Assert.ThrowsAny<CryptographicException>(() => new VaultKey(TestNas.Pw("pw two"), Salt, wrapped));
    }

    [Fact]
    public void NewPasswordKeyDerivesTheSameFileKeys()
    {
        using var key = new VaultKey(TestNas.Pw("pw one"), Salt, "NEW");
        var newSalt = KeyDerivation.GenerateSalt();
        using var changed = key.CreateWithNewPassword(TestNas.Pw("pw two"), newSalt);

        Assert.Equal(key.DeriveFileKey("f"), changed.DeriveFileKey("f"));
        Assert.Equal(key.GetManifestKeyCopy(), changed.GetManifestKeyCopy());
        // The master key carries over but the verification token changes: the old token fails
        // against the changed key. A key reopened from the new password, new salt and new wrapped
        // key matches the changed token.
        Assert.False(changed.VerifyAgainstToken(key.GetVerificationToken()));
        using var reopened = new VaultKey(TestNas.Pw("pw two"), newSalt, changed.GetEncryptedMekBase64());
        Assert.True(reopened.VerifyAgainstToken(changed.GetVerificationToken()));
    }

    [Fact]
    public void DisposedKeyRefusesUse()
    {
        var key = new VaultKey(TestNas.Pw("pw one"), Salt, "NEW");
        key.Dispose();
        Assert.Throws<ObjectDisposedException>(() => key.DeriveFileKey("f"));
        Assert.Throws<ObjectDisposedException>(() => key.GetEncryptedMekBase64());
    }

    [Fact]
    public void RecoveryFileAndCodeGiveThePasswordBack()
    {
        var (code, file) = VaultPasswordRecovery.GenerateRecoveryFile(TestNas.Pw("my vault pw"));
        Assert.True(VaultPasswordRecovery.IsValidCodeFormat(code));
        // Lowercasing the code does not stop the restore.
        Assert.Equal(TestNas.Pw("my vault pw"), VaultPasswordRecovery.RestorePassword(file, code.ToLowerInvariant()));
    }

    [Fact]
    public void RecoveryRefusesWrongCodeAlteredFileAndMalformedCode()
    {
        var (code, file) = VaultPasswordRecovery.GenerateRecoveryFile(TestNas.Pw("my vault pw"));
        // Swaps only the first character between 0 and 1, so the code stays well formed and is
        // refused by decryption instead.
        var other = (code[0] == '0' ? "1" : "0") + code[1..];
        Assert.Throws<CryptographicException>(() => VaultPasswordRecovery.RestorePassword(file, other));

        var altered = (byte[])file.Clone();
        altered[60] ^= 1;
        Assert.Throws<CryptographicException>(() => VaultPasswordRecovery.RestorePassword(altered, code));
        // A file cut to 99 bytes, or one with a changed first byte, is refused as malformed data
        // rather than as a decryption failure.
        Assert.Throws<InvalidDataException>(() => VaultPasswordRecovery.RestorePassword(file[..99], code));
        var badMagic = (byte[])file.Clone();
        badMagic[0] = 0;
        Assert.Throws<InvalidDataException>(() => VaultPasswordRecovery.RestorePassword(badMagic, code));

        // Malformed codes, too short or with letters outside the format, are refused as bad
        // arguments.
        Assert.Throws<ArgumentException>(() => VaultPasswordRecovery.RestorePassword(file, code[..20]));
        Assert.Throws<ArgumentException>(() => VaultPasswordRecovery.RestorePassword(file, "ZZ" + code[2..]));
        Assert.False(VaultPasswordRecovery.IsValidCodeFormat("ZZ" + code[2..]));
    }
}
