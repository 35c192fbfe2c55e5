using System.Text.Json;
using Torlevio.Core;

namespace Torlevio.Windows.Updates;

internal sealed record AvailableUpdate(Version Version, Uri DownloadUrl);

internal sealed class UpdateChecker : IDisposable
{
    private static readonly Uri Feed = new("https://tryklakk.example/api/updates/windows.json");
    private readonly Version currentVersion;
    private readonly HttpClient http;

    public UpdateChecker(Version currentVersion, HttpClient? client = null)
    {
        this.currentVersion = currentVersion;
        http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public bool LastCheckFailed { get; private set; }

    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await http.GetAsync(Feed, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var version = Version.Parse(document.RootElement.GetProperty("version").GetString()!);
            var page = new Uri(document.RootElement.GetProperty("download_url").GetString()!, UriKind.Absolute);
            LastCheckFailed = false;
            return Full(version) > Full(currentVersion) && BillingUpdateGuidance.IsOfficialPage(page)
                ? new AvailableUpdate(version, page) : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or
            InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException or OverflowException)
        {
            LastCheckFailed = true;
            return null;
        }
    }

    // "1.2.0" and "1.2.0.0" are the same release; Version alone orders the shorter one first.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public void Dispose() => http.Dispose();
}
