/*
 * Checks a billing HTTP response for an update demand and throws BillingUpdateRequiredException
 * with the download link. It throws only when the version header is exactly "2", the status is
 * 409, the body is at most 4096 bytes, and the JSON body names update_required with a URL that
 * IsOfficialPage accepts. Every other case returns normally.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torlevio.Core;

public sealed class BillingUpdateRequiredException : IOException
{
    internal BillingUpdateRequiredException(Uri downloadUrl)
        : base("Update Torlevio before starting a new purchase.") => DownloadUrl = downloadUrl;
    public Uri DownloadUrl { get; }
}

internal static class BillingUpdateGuidance
{
    private const int MaximumResponseBytes = 4096;
    private static readonly Regex OfficialPage = new(
        @"\A/(?:en|zh|ja|ko|de|fr|es|pt|ru|hi|ar)/(?:download|windows)/\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static async Task ThrowIfRequiredAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The header must exist and hold exactly one value, "2".
        var gate = response.Headers.TryGetValues("X-Torlevio-Billing-Version", out var versions) &&
            versions.SequenceEqual(["2"]);
        var declaredLength = response.Content.Headers.ContentLength;
        // A missing Content-Length is allowed here, and the read below still limits the size.
        if (!gate || response.StatusCode != HttpStatusCode.Conflict ||
            declaredLength is > MaximumResponseBytes) return;

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // One byte larger than the limit, so a body of 4097 or more bytes fills the buffer and is
        // rejected.
        var bytes = new byte[MaximumResponseBytes + 1];
        var length = 0;
        while (length < bytes.Length)
        {
            var count = await stream.ReadAsync(bytes.AsMemory(length), cancellationToken);
            if (count == 0) break;
            length += count;
        }
        if (length > MaximumResponseBytes) return;

        try
        {
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("code", out var code) ||
                code.ValueKind != JsonValueKind.String ||
                code.GetString() != "update_required" ||
                !root.TryGetProperty("download_url", out var url) ||
                url.ValueKind != JsonValueKind.String ||
                !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var download) ||
                url.GetString() != download.AbsoluteUri ||
                !IsOfficialPage(download)) return;
            throw new BillingUpdateRequiredException(download);
        }
        catch (JsonException) { return; }
    }

    /// <summary>
    /// Requires HTTPS, the fixed host in any case, the default port, no user info or fragment, a
    /// listed language plus download or windows with a trailing slash, and either no query or
    /// exactly the updater one. For example, /en/download/ passes and /en/download fails.
    /// </summary>
    internal static bool IsOfficialPage(Uri url) =>
        url.Scheme == Uri.UriSchemeHttps &&
        url.Host.Equals("tryklakk.example", StringComparison.OrdinalIgnoreCase) &&
        url.IsDefaultPort && string.IsNullOrEmpty(url.UserInfo) &&
        string.IsNullOrEmpty(url.Fragment) && OfficialPage.IsMatch(url.AbsolutePath) &&
        (string.IsNullOrEmpty(url.Query) || url.Query == "?entry=windows_updater");
}
