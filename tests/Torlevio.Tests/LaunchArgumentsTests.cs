/*
 * Checks how WindowsLaunchArguments.Classify sorts the command line. No arguments or known flags
 * mean a normal start. A single purchase return URL gives its kind and hands out the ticket.
 * Anything else is Invalid with a null ticket.
 */
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class LaunchArgumentsTests
{
    /// <summary>
    /// Ticket shapes built to pass the classifier. One is a klp_ prefix with a GUID, a dot and 43
    /// more characters. The other is a crl1 form of dot-separated parts.
    /// </summary>
    private static readonly string Ticket = $"klp_{Guid.NewGuid()}.{new string('x', 41)}_-";
    private static readonly string CreemTicket = $"crl1.{new string('a', 64)}.1760000000000.{new string('0', 64)}";

    [Fact]
    public void PlainFlagsStartNormally()
    {
        // An empty array and the known flags, alone or combined, all classify as Normal.
        foreach (var args in new[] { [], ["--background"], new[] { "--smoke-test", "--require-audio" } })
        {
            Assert.Equal(WindowsLaunchKind.Normal, WindowsLaunchArguments.Classify(args, out var ticket));
            Assert.Null(ticket);
        }
    }

    [Fact]
    public void PurchaseReturnUrlsGiveTheirTicket()
    {
        // Both forms, with and without a slash before the query, are accepted.
        foreach (var url in new[] { "torlevio-windows://purchase-complete?ticket=", "torlevio-windows://purchase-complete/?ticket=" })
        {
            Assert.Equal(WindowsLaunchKind.PurchaseComplete, WindowsLaunchArguments.Classify([url + Ticket], out var ticket));
            Assert.Equal(Ticket, ticket);
        }
        Assert.Equal(WindowsLaunchKind.CreemPurchaseReturn,
            WindowsLaunchArguments.Classify(["torlevio-windows://creem-purchase-complete?ticket=" + CreemTicket], out var creem));
        Assert.Equal(CreemTicket, creem);
    }

    [Fact]
    public void AnythingElseIsInvalid()
    {
        var url = "torlevio-windows://purchase-complete?ticket=";
        // Each case breaks one rule: an unknown flag, a ticket whose last character becomes '=', a
        // ticket of the other shape on each route, and a valid URL followed by a second argument.
        foreach (var args in new[]
        {
            ["--quiet"],
            [url + Ticket[..^1] + "="],
            [url + CreemTicket],
            ["torlevio-windows://creem-purchase-complete?ticket=" + Ticket],
            new[] { url + Ticket, "--background" }
        })
        {
            Assert.Equal(WindowsLaunchKind.Invalid, WindowsLaunchArguments.Classify(args, out var ticket));
            Assert.Null(ticket);
        }
    }
}
