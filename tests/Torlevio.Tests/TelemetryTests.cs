/*
 * Checks AppTelemetry, which stores recorded events in a JSON file and sends them through a
 * function that reports acceptance. Also checks TelemetryParameters.Safe, which filters event
 * parameters. Events refused by the sender stay on disk for a later instance to send.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class TelemetryTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public async Task RefusedEventsStayOnDiskAndAreSentInBatchesOfTen()
    {
        var path = Path.Combine(folder, "telemetry.json");
        using (var refused = new AppTelemetry(path, _ => Task.FromResult(false), enabled: true))
        {
            // Every send is refused, and Record returns before the file is written, so the loop
            // polls the stored count for up to five seconds.
            for (var i = 0; i < 12; i++) refused.Record("app_active", "trial", parameters: new Dictionary<string, string> { ["trigger"] = "first_100" });
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (Stored(path) < 12 && DateTime.UtcNow < deadline) await Task.Delay(10);
        }

        var batches = new ConcurrentQueue<IReadOnlyList<TelemetryEvent>>();
        Task<bool> Accept(IReadOnlyList<TelemetryEvent> batch) { batches.Enqueue(batch); return Task.FromResult(true); }
        // Two fresh instances flush the same file, and the events arrive as one batch of 10, then
        // one of 2.
        using (var accepting = new AppTelemetry(path, Accept, enabled: true)) await accepting.FlushAsync();
        using (var after = new AppTelemetry(path, Accept, enabled: true)) await after.FlushAsync();

        Assert.Equal([10, 2], batches.Select(b => b.Count));
        // Names and parameters survive storage, and 12 distinct IDs show that no event was lost or
        // sent twice.
        Assert.All(batches.SelectMany(b => b), e => Assert.Equal(("app_active", "first_100"), (e.Name, e.Parameters!["trigger"])));
        Assert.Equal(12, batches.SelectMany(b => b).Select(e => e.ID).Distinct().Count());
    }

    [Fact]
    public void SafeParametersKeepOnlyAllowedKeysAndValues()
    {
        var safe = TelemetryParameters.Safe(new Dictionary<string, string>
        {
            ["trigger"] = "repeat_2000",
            ["entry_point"] = "email",
            ["release_revision"] = "2020-01-01.1",
            ["user"] = "someone@example.com"
        });

        // Of the four entries only trigger survives, and null gives an empty result.
        Assert.Equal(new Dictionary<string, string> { ["trigger"] = "repeat_2000" }, safe);
        Assert.Empty(TelemetryParameters.Safe(null));
    }

    /// <summary>
    /// Counts the events in the file. A missing, locked or half-written file counts as zero, so the
    /// polling loop simply tries again.
    /// </summary>
    private static int Stored(string path)
    {
        try { return JsonSerializer.Deserialize<List<TelemetryEvent>>(File.ReadAllText(path))!.Count; }
        catch (Exception exception) when (exception is IOException or JsonException) { return 0; }
    }
}
