using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Torlevio.Core;

[SupportedOSPlatform("windows")]
internal static class WindowsDataProtection
{
    /// <summary>
    /// CurrentUser scope with no extra entropy means only the same Windows user account can
    /// unprotect the data.
    /// </summary>
    public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
