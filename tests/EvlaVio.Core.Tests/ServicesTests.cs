/*
 * Checks small services without the NAS. It covers how ErrorTranslator words each kind of
 * exception for each context and how ActiveTransferItem turns byte counts into a percent and
 * status text while raising change notifications. It also checks that the app integrity check
 * passes and audits once.
 */
using System.Security.Cryptography;
using EvlaVio.Core.Models;
using EvlaVio.Core.Services;
using EvlaVio.Core.Storage;

namespace EvlaVio.Core.Tests;

public class ServicesTests
{
    [Fact]
    public void ErrorTranslatorSpeaksForEachContext()
    {
        var tag = new AuthenticationTagMismatchException();
        Assert.StartsWith("Incorrect one-time key", ErrorTranslator.Translate(tag, "bundle import"));
        // The same exception gets a different message under a different context string; "bundle
        // import" and "importing bundle" both lead to the bundle wording.
        Assert.StartsWith("Authentication failed. Please verify", ErrorTranslator.Translate(tag, "unlocking vault"));
        Assert.StartsWith("Incorrect one-time key or corrupted bundle",
            ErrorTranslator.Translate(new CryptographicException("x"), "importing bundle"));

        // The host and port are lifted from the exception message into the friendly text.
        Assert.Equal("Unable to connect to the NAS ('nas01:445'). Please make sure your device and NAS are on the same network.",
            ErrorTranslator.Translate(new NasConnectionException("Could not establish TCP connection to nas01:445.")));
        Assert.StartsWith("NAS authentication failed",
            ErrorTranslator.Translate(new NasConnectionException("SMB authentication failed for user 'W\\u'.")));
        Assert.StartsWith("The NAS share name was not found",
            ErrorTranslator.Translate(new NasConnectionException("Could not connect to share '\\\\h\\s'. Status: STATUS_BAD_NETWORK_NAME")));

        // The context is capitalised into the cancellation message; with no context the message is
        // generic.
        Assert.Equal("Upload file was cancelled.", ErrorTranslator.Translate(new OperationCanceledException(), "upload file"));
        Assert.Equal("Operation cancelled.", ErrorTranslator.Translate(new TaskCanceledException()));
        Assert.StartsWith("The vault configuration file appears corrupt",
            ErrorTranslator.Translate(new VaultConfigCorruptException("vault.cfg is not valid JSON.")));

        var fallback = ErrorTranslator.Translate(new Exception(new string('x', 300)), "exporting");
        // A 300-character message is cut to its first 200 characters and ends with a full stop.
        Assert.Equal("Error while exporting: " + new string('x', 200) + ".", fallback);
        // With no context, the inner exception's message is shown, not the outer one.
        Assert.Equal("Unexpected error: boom", ErrorTranslator.Translate(new Exception("outer", new Exception("boom"))));
    }

    [Fact]
    public void ActiveTransferItemReportsClampedProgress()
    {
        var item = new ActiveTransferItem("a.bin", 2048);
        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        item.AddProgressDelta(512);
        // 512 of 2048 bytes is 25 percent, and the text uses B and KB with one decimal.
        Assert.Equal(25, item.Percent);
        Assert.Equal("512 B / 2.0 KB • 25%", item.StatusText);
        Assert.Contains(nameof(ActiveTransferItem.Percent), changed);

        item.AddProgressDelta(4096);
        // 512 + 4096 = 4608 bytes is past the 2048 total, yet the percent stops at 100. The
        // absolute update then sets the count to 1536, which is 75 percent.
        Assert.Equal(100, item.Percent);
        item.UpdateProgressAbsolute(1536);
        Assert.Equal(1536, item.BytesTransferred);
        Assert.Equal(75, item.Percent);
        Assert.Equal(0, new ActiveTransferItem("empty", 0).Percent);
    }

    [Fact]
    public async Task AppIntegrityCheckPassesOnThisMachine()
    {
        var audited = new List<(AuditEvent, string?)>();
        await new AppIntegrityChecker((e, d) => audited.Add((e, d))).VerifyAsync();
        Assert.False(AppIntegrityChecker.IsCorrupted);
        Assert.Equal((AuditEvent.AppIntegrityCheck, "Passed"), Assert.Single(audited));
    }
}
