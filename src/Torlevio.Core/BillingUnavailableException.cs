/*
 * An IOException with a fixed message for temporarily unavailable Windows billing.
 */
namespace Torlevio.Core;

public sealed class BillingUnavailableException : IOException
{
    public BillingUnavailableException()
        : base("Windows billing is temporarily unavailable. Please try again later.") { }
}
