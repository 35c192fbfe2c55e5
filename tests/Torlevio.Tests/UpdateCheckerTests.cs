/*
 * Checks UpdateChecker, which asks an HTTP feed for the latest release and offers it only when it
 * is newer than the running version and points to the expected download site. LastCheckFailed
 * tells whether the last call could not get a usable answer. Each HttpClient is built on a handler
 * whose Version and DownloadUrl the tests set.
 */
using Torlevio.Stubs;
using Torlevio.Windows.Updates;

namespace Torlevio.Tests;

public sealed class UpdateCheckerTests
{
    [Fact]
    public async Task NewerOfficialReleaseIsOffered()
    {
        using var checker = new UpdateChecker(new Version(1, 0, 0, 0), new HttpClient(new UpdateFeedStandIn { Version = "1.2.0" }));

        var update = await checker.CheckAsync();

        Assert.Equal(new Version(1, 2, 0), update?.Version);
        Assert.Equal("https://tryklakk.example/en/download/?entry=windows_updater", update?.DownloadUrl.AbsoluteUri);
        Assert.False(checker.LastCheckFailed);
    }

    [Fact]
    public async Task SameOlderOrUnofficialReleaseIsNotOffered()
    {
        var feed = new UpdateFeedStandIn();
        using var checker = new UpdateChecker(new Version(1, 2, 0), new HttpClient(feed));

        foreach (var version in new[] { "1.2.0.0", "1.1.9" })
        {
            feed.Version = version;
            Assert.Null(await checker.CheckAsync());
        }
        feed.Version = "2.0.0";
        // A newer release whose download address is on another host is not offered, and that does
        // not count as a failed check.
        feed.DownloadUrl = "https://tryklakk.example.evil/en/download/";
        Assert.Null(await checker.CheckAsync());
        Assert.False(checker.LastCheckFailed);
    }

    [Fact]
    public async Task UnreadableFeedGivesNoUpdateAndIsReported()
    {
        var feed = new UpdateFeedStandIn();
        using var down = new UpdateChecker(new Version(1, 0, 0), new HttpClient(feed));
        // Before a version is set, the check gives null and sets LastCheckFailed. A good answer
        // clears the flag again, and an unparsable version sets it.
        Assert.Null(await down.CheckAsync());
        Assert.True(down.LastCheckFailed);
        feed.Version = "1.2.0";
        Assert.NotNull(await down.CheckAsync());
        Assert.False(down.LastCheckFailed);
        feed.Version = "next";
        Assert.Null(await down.CheckAsync());
        Assert.True(down.LastCheckFailed);

        // A network exception is caught, so the check returns null and reports failure instead of
        // throwing.
        using var offline = new UpdateChecker(new Version(1, 0, 0), new HttpClient(new Unreachable()));
        Assert.Null(await offline.CheckAsync());
        Assert.True(offline.LastCheckFailed);
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("No network.");
    }
}
