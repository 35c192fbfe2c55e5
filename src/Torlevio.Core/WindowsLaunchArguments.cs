/*
 * Sorts a Windows launch's arguments into a launch kind. A single purchase-return URL yields its
 * validated ticket, and otherwise only known flags count as a normal start. Classify tries the
 * 148-character ticket format first, then the 84-character one. Each is checked by exact length,
 * an ordinal prefix match and a regex on the remainder, before falling back to the flag check.
 */
namespace Torlevio.Core;

using System;
using System.Linq;
using System.Text.RegularExpressions;

public enum WindowsLaunchKind { Invalid, Normal, PurchaseComplete, CreemPurchaseReturn }

public static class WindowsLaunchArguments
{
    private const string PurchaseCompletePrefix = "torlevio-windows://purchase-complete?ticket=";
    private const string WindowsShellPurchaseCompletePrefix = "torlevio-windows://purchase-complete/?ticket=";
    /// <summary>
    /// Matches the regex's fixed width, 4 + 36 + 1 + 43 = 84 characters, so the length test rejects
    /// other input before any regex match runs.
    /// </summary>
    public const int PurchaseTicketLength = 84;
    public const int CreemPurchaseTicketLength = 148;
    private static readonly Regex PurchaseTicketSyntax = new(@"\Aklp_[0-9a-f]{8}-(?:[0-9a-f]{4}-){3}[0-9a-f]{12}\.[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex CreemPurchaseTicketSyntax = new(@"\Acrl1\.[a-f0-9]{64}\.[0-9]{13}\.[a-f0-9]{64}\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    public static bool IsPurchaseTicket(string? ticket) => ticket is not null && ticket.Length == PurchaseTicketLength && PurchaseTicketSyntax.IsMatch(ticket);
    public static bool IsCreemPurchaseTicket(string? ticket) => ticket is not null && ticket.Length == CreemPurchaseTicketLength && CreemPurchaseTicketSyntax.IsMatch(ticket);

    public static WindowsLaunchKind Classify(string[] args, out string? purchaseTicket)
    {
        // Cleared first so every non-purchase result reports null.
        purchaseTicket = null;
        if (args is { Length: 1 })
        {
            var creemUrl = args[0];
            // Chooses the prefix without the slash only when its length plus the ticket length
            // fits exactly. Otherwise it takes the slash form, and the full check below still
            // rejects either mismatch.
            var creemPrefix = creemUrl.Length == "torlevio-windows://creem-purchase-complete?ticket=".Length + CreemPurchaseTicketLength
                ? "torlevio-windows://creem-purchase-complete?ticket="
                : "torlevio-windows://creem-purchase-complete/?ticket=";
            if (creemUrl.Length == creemPrefix.Length + CreemPurchaseTicketLength &&
                creemUrl.StartsWith(creemPrefix, StringComparison.Ordinal) &&
                IsCreemPurchaseTicket(creemUrl[creemPrefix.Length..]))
            {
                purchaseTicket = creemUrl[creemPrefix.Length..];
                return WindowsLaunchKind.CreemPurchaseReturn;
            }
        }

        if (args is { Length: 1 })
        {
            var url = args[0];
            string purchasePrefix = url.Length == PurchaseCompletePrefix.Length + PurchaseTicketLength
                ? PurchaseCompletePrefix
                : WindowsShellPurchaseCompletePrefix;
            if (url.Length == purchasePrefix.Length + PurchaseTicketLength &&
                url.StartsWith(purchasePrefix, StringComparison.Ordinal) &&
                IsPurchaseTicket(url[purchasePrefix.Length..]))
            {
                purchaseTicket = url[purchasePrefix.Length..];
                return WindowsLaunchKind.PurchaseComplete;
            }
        }

        // Also true for an empty array, since All over no elements is true. Any unknown argument
        // makes the launch Invalid.
        return args.All(argument => argument is "--background" or "--smoke-test" or "--require-audio") ? WindowsLaunchKind.Normal : WindowsLaunchKind.Invalid;
    }
}
