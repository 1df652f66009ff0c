// STAND-IN: the Windows Hello prompt is a device and is not rebuilt here. This plain stand-in
// reports that no Hello device is present, so Windows Hello unlock is never available and the
// master password is the way in. On a Windows build it is where the platform's user-consent
// verifier would be called.
namespace EvlaVio.Core.Auth;

internal enum WindowsHelloVerification { Verified, Canceled, Failed, DeviceNotPresent }

internal static class WindowsHelloDevice
{
    public static Task<bool> IsAvailableAsync(CancellationToken ct = default) => Task.FromResult(false);

    public static Task<WindowsHelloVerification> RequestVerificationAsync(string message, CancellationToken ct = default) =>
        Task.FromResult(WindowsHelloVerification.DeviceNotPresent);
}
