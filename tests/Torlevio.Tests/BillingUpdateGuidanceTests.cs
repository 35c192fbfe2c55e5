using System.Net;
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class BillingUpdateGuidanceTests
{
    private const string DownloadPage = "https://tryklakk.example/en/download/";

    private static HttpResponseMessage Reply(string url, HttpStatusCode status = HttpStatusCode.Conflict, bool versioned = true, string padding = "")
    {
        var response = new HttpResponseMessage(status)
        {
            Content = new StringContent($$"""{"code":"update_required","download_url":"{{url}}"}{{padding}}""")
        };
        if (versioned) response.Headers.Add("X-Torlevio-Billing-Version", "2");
        return response;
    }

    [Fact]
    public async Task UpdateRequiredReplyThrowsWithDownloadPage()
    {
        var error = await Assert.ThrowsAsync<BillingUpdateRequiredException>(
            () => BillingUpdateGuidance.ThrowIfRequiredAsync(Reply(DownloadPage), CancellationToken.None));

        Assert.Equal(new Uri(DownloadPage), error.DownloadUrl);
    }

    [Fact]
    public async Task OtherRepliesDoNotThrow()
    {
        var undeclared = Reply(DownloadPage, padding: new string(' ', 4096));
        undeclared.Content.Headers.ContentLength = null;
        foreach (var response in new[]
        {
            Reply("https://tryklakk.example.evil/en/download/"),
            Reply("https://tryklakk.example/en/pricing/"),
            Reply(DownloadPage, padding: new string(' ', 4096)),
            undeclared,
            Reply(DownloadPage, versioned: false),
            Reply(DownloadPage, HttpStatusCode.BadRequest)
        })
        {
            await BillingUpdateGuidance.ThrowIfRequiredAsync(response, CancellationToken.None);
        }
    }
}
