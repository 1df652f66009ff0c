using System.Text;

namespace EvlaVio.Core.Crypto;

/// <summary>Helpers for password buffers and for clearing the clipboard after a download.</summary>
public static class SecureMemory
{
    private static Action? _clipboardClear;
    private static SynchronizationContext? _clipboardContext;

    /// <summary>UTF-8 bytes of the characters; the caller owns and zeroes the result.</summary>
    public static byte[] CharArrayToBytes(char[] chars) => Encoding.UTF8.GetBytes(chars);

    /// <summary>
    /// Registers the action that clears the clipboard. It runs on the context current at
    /// registration (the UI thread in the app), since the clipboard belongs to that thread.
    /// </summary>
    public static void RegisterClipboardClear(Action clear)
    {
        _clipboardClear   = clear;
        _clipboardContext = SynchronizationContext.Current;
    }

    /// <summary>Runs the registered action once, after the delay.</summary>
    public static void ScheduleClipboardClear(TimeSpan delay)
    {
        var clear = _clipboardClear;
        if (clear is null) return;
        var ctx = _clipboardContext;
        _ = Task.Delay(delay).ContinueWith(_ =>
        {
            if (ctx is not null) ctx.Post(_ => clear(), null);
            else clear();
        }, TaskScheduler.Default);
    }
}
