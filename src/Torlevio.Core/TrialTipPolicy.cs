namespace Torlevio.Core;

/// <summary>
/// A tip only applies while time remains, nothing is purchased, the feature is enabled and it is
/// active on the current clock. PaywallOpen is just EntrypointVisible.
/// </summary>
public sealed record TrialTipContext(TimeSpan Remaining, bool Purchased, bool Enabled, bool ActiveOnCurrentClock, bool EntrypointVisible, bool TipVisible)
{
    public bool Active => Remaining > TimeSpan.Zero && !Purchased && Enabled && ActiveOnCurrentClock;
    public bool PaywallOpen => EntrypointVisible;
}

public sealed class TrialTipPolicy
{
    private const int FirstTipKeys = 100;
    private const int RepeatTipKeys = 2000;

    public TrialTipPolicy(TrialTipState state)
    {
        State = state;
    }

    public TrialTipState State { get; }

    /// <summary>
    /// The label names whichever threshold CanShow is currently using.
    /// </summary>
    public string Trigger => State.HasShown ? "repeat_2000" : "first_100";

    public void RecordEligibleKeys(int count, DateTimeOffset now, TrialTipContext context)
    {
        // If the clock moved backwards, keys are ignored and LastObservedUtc is not moved back.
        if (ClockWentBack(now)) return;
        State.LastObservedUtc = now;
        if (context.Active && !context.PaywallOpen && !context.TipVisible) State.EligibleKeysSinceTip += count;
    }

    /// <summary>
    /// The first tip comes after 100 counted keys, and each later one after 2000.
    /// </summary>
    public bool CanShow(DateTimeOffset now, TrialTipContext context) =>
        context.Active && !context.PaywallOpen && !context.TipVisible && !ClockWentBack(now) &&
        State.EligibleKeysSinceTip >= (State.HasShown ? RepeatTipKeys : FirstTipKeys);

    public bool RecordShown(DateTimeOffset now, TrialTipContext context)
    {
        // An inactive trial leaves the count and history untouched.
        if (!context.Active) return false;
        State.EligibleKeysSinceTip = 0;
        State.HasShown = true;
        State.ShownAtUtc.Add(now);
        return true;
    }

    /// <summary>
    /// For example, 30 hours falls in "24_48h". Everything from 48 hours up, including more than
    /// 72, is "48_72h".
    /// </summary>
    public static string RemainingBucket(TimeSpan remaining) =>
        remaining < TimeSpan.FromHours(6) ? "0_6h"
        : remaining < TimeSpan.FromHours(24) ? "6_24h"
        : remaining < TimeSpan.FromHours(48) ? "24_48h"
        : "48_72h";

    private bool ClockWentBack(DateTimeOffset now) => State.LastObservedUtc is { } observed && now < observed;
}
