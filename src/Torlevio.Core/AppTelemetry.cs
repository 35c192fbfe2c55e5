/*
 * Queues usage events, keeps them in a JSON file at the given path, and sends them in batches of
 * up to ten through the injected send delegate. Record builds an event with a new ID, a timestamp
 * and filtered parameters, then queues it, saves and flushes on the thread pool. One semaphore
 * guards both the list and the file. A one-minute timer retries sending. A disabled instance
 * records nothing and never starts the timer.
 */
using System.Text.Json;
using System.Threading;

namespace Torlevio.Core;

public sealed record TelemetryEvent(string ID, string Name, string AccessState, DateTimeOffset? OccurredAt = null, IReadOnlyDictionary<string,string>? Parameters = null);

public static class TelemetryParameters
{
    /// <summary>
    /// Current stamps this revision on every event, and Safe keeps a release_revision value only
    /// when it equals this one.
    /// </summary>
    public const string CurrentReleaseRevision = "2026-10-11.1";
    /// <summary>
    /// Overwrites any release_revision after filtering. For example,
    /// {"trigger":"first_100","release_revision":"x"} becomes trigger plus the current revision.
    /// </summary>
    public static Dictionary<string,string> Current(IReadOnlyDictionary<string,string>? parameters = null)
    {
        var result = Safe(parameters);
        result["release_revision"] = CurrentReleaseRevision;
        return result;
    }
    public static Dictionary<string,string> Safe(IReadOnlyDictionary<string,string>? parameters)
    {
        var result = new Dictionary<string,string>();
        if (parameters is null) return result;
        foreach (var (key,value) in parameters)
        {
            // Allow-list: each key accepts only the listed values, and any other key or value is
            // dropped. For example, {"trigger":"repeat_2000","error":"timeout"} keeps only
            // trigger.
            var valid = key is "release_revision"
                ? value == CurrentReleaseRevision
                : key is "error" ? value is "update_required"
                : key is "reminder_policy" ? value is "typing_trial_v1"
                : key is "trigger" ? value is "first_100" or "repeat_2000"
                : key is "remaining_trial_bucket" ? value is "0_6h" or "6_24h" or "24_48h" or "48_72h"
                : key is "entry_point" ? value is "typing_trial_tip" or "menu" or "tray" or "menu_bar" or "settings" or "trial_expired" or "unknown"
                : false;
            if (valid) result[key] = value;
        }
        return result;
    }
}

public sealed class AppTelemetry : IDisposable
{
    private readonly string path;
    private readonly Func<IReadOnlyList<TelemetryEvent>, Task<bool>> send;
    private readonly SemaphoreSlim gate = new(1,1);
    private readonly Timer retry;
    private readonly List<TelemetryEvent> pending;
    private readonly bool enabled;
    private volatile bool disposed;
    /// <summary>
    /// Unix hour of the last reported event for each state; -1 means none yet.
    /// </summary>
    private long activeHour = -1;
    private long expiredHour = -1;

    public AppTelemetry(string path, Func<IReadOnlyList<TelemetryEvent>, Task<bool>> send, bool enabled = true)
    {
        this.path = path;
        this.send = send;
        this.enabled = enabled;
        // A missing, unreadable or corrupt file, or a JSON null, starts an empty queue.
        try { pending = File.Exists(path)
            ? JsonSerializer.Deserialize<List<TelemetryEvent>>(File.ReadAllText(path)) ?? new()
            : new(); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { pending = new(); }
        // Fires every minute starting one minute after construction. An infinite due time keeps it
        // idle when disabled.
        retry = new(_ => _ = FlushAsync(), null, enabled ? TimeSpan.FromMinutes(1) : Timeout.InfiniteTimeSpan, TimeSpan.FromMinutes(1));
    }

    public void RecordActivity(DateTimeOffset now, bool canPlay, string accessState)
    {
        if (!enabled || disposed) return;
        // Hour index, so for example seconds 7200 to 10799 give 2. Exchange returns the previous
        // value atomically, so each state is recorded at most once per hour, even under concurrent
        // calls.
        var hour = now.ToUnixTimeSeconds() / 3600;
        if (canPlay
            ? Interlocked.Exchange(ref activeHour, hour) != hour
            : Interlocked.Exchange(ref expiredHour, hour) != hour)
            Record(canPlay ? "app_active" : "trial_expired", accessState, now);
    }

    public void Record(string name, string? accessState = null, DateTimeOffset? occurredAt = null, IReadOnlyDictionary<string,string>? parameters = null)
    {
        if (!enabled || disposed) return;
        var item = new TelemetryEvent(Guid.NewGuid().ToString(), name, accessState, occurredAt ?? DateTimeOffset.UtcNow, TelemetryParameters.Current(parameters));
        // Not awaited, so callers never wait on the gate or on disk.
        _ = Task.Run(() => EnqueueAsync(item));
    }

    private async Task EnqueueAsync(TelemetryEvent item)
    {
        await gate.WaitAsync();
        try
        {
            // While 100 events are queued, new events are dropped rather than queued.
            if (pending.Count < 100)
            {
                pending.Add(item);
                Save();
            }
        }
        finally { gate.Release(); }
        // Called after Release, because FlushAsync takes the same non-reentrant gate and would
        // otherwise give up at once.
        await FlushAsync();
    }

    public async Task FlushAsync()
    {
        // WaitAsync(0) fails immediately while another enqueue or flush holds the gate. Queued
        // events then wait for the next record or timer tick.
        if (!enabled || disposed || !await gate.WaitAsync(0)) return;
        try
        {
            while (!disposed && pending.Count > 0)
            {
                // Oldest first. For example, 23 pending events go as 10, 10, then 3.
                var batch = pending.Take(10).ToArray();
                bool accepted;
                try { accepted = await send(batch); }
                catch { accepted = false; }
                // A rejected or throwing batch stays at the head in order for a later retry.
                if (!accepted) break;
                pending.RemoveRange(0, batch.Length);
                Save();
            }
        }
        finally { gate.Release(); }
    }

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // If writing fails, Move is never reached and the previous file stays whole.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(pending));
            File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// The flush loop checks disposed between batches, so it stops after the current send.
    /// </summary>
    public void Dispose() { disposed = true; retry.Dispose(); }
}
