/*
 * Declares a two-way byte transform, Protect and Unprotect, for license secrets.
 */
namespace Torlevio.Core;

public interface ILicenseSecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
