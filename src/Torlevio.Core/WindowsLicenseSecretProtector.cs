/*
 * Protects license secrets with WindowsDataProtection on Windows and otherwise returns an
 * unchanged copy. Also defines the device-limit refusal exception.
 */
namespace Torlevio.Core;

internal sealed class WindowsLicenseSecretProtector : ILicenseSecretProtector
{
    public byte[] Protect(byte[] data) => OperatingSystem.IsWindows()
        ? WindowsDataProtection.Protect(data)
        : data.ToArray();

    public byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows()
        ? WindowsDataProtection.Unprotect(data)
        : data.ToArray();
}

public sealed class LicenseActivationRefusedException : Exception
{
    public LicenseActivationRefusedException()
        : base("This license has reached its device limit.") { }
}
