/*
 * Checks TrialTipPolicy, which counts keys typed during an active trial and decides when a tip may
 * appear: first after 100 keys, then after every further 2000. It reads and updates a
 * TrialTipState, the same type Preferences exposes as TrialTip. Each call takes the current time
 * and a TrialTipContext describing the trial and what is on screen.
 */
using Torlevio.Core;

namespace Torlevio.Tests;

public class TrialTipPolicyTests
{
    static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A context the policy treats as active, with 50 hours of trial left and neither the tip nor
    /// the entry point showing.
    /// </summary>
    static readonly TrialTipContext Active = new(TimeSpan.FromHours(50), false, true, true, false, false);

    [Fact]
    public void FirstTipAfter100KeysThenEvery2000()
    {
        var policy = new TrialTipPolicy(new Preferences().TrialTip);
        // 99 keys stay below the first threshold, and the hundredth key makes the tip available
        // with trigger first_100.
        policy.RecordEligibleKeys(99, Start, Active);
        Assert.False(policy.CanShow(Start, Active));
        policy.RecordEligibleKeys(1, Start.AddMinutes(1), Active);
        Assert.True(policy.CanShow(Start.AddMinutes(1), Active));
        Assert.Equal("first_100", policy.Trigger);
        // A tip already on screen blocks another.
        Assert.False(policy.CanShow(Start.AddMinutes(1), Active with { TipVisible = true }));

        // RecordShown logs the time and starts counting afresh, so the tip cannot show again at
        // once.
        Assert.True(policy.RecordShown(Start.AddMinutes(2), Active));
        Assert.Equal([Start.AddMinutes(2)], policy.State.ShownAtUtc);
        Assert.False(policy.CanShow(Start.AddMinutes(2), Active));
        // Keys typed while the tip is on screen or the paywall is open do not bring the next tip.
        policy.RecordEligibleKeys(2000, Start.AddMinutes(2), Active with { TipVisible = true });
        policy.RecordEligibleKeys(2000, Start.AddMinutes(2), Active with { EntrypointVisible = true });
        Assert.False(policy.CanShow(Start.AddMinutes(2), Active));
        // Neither batch of 2000 counted, so these 1999 keys still fall short, and the next key
        // brings repeat_2000.
        policy.RecordEligibleKeys(1999, Start.AddMinutes(3), Active);
        Assert.False(policy.CanShow(Start.AddMinutes(3), Active));
        policy.RecordEligibleKeys(1, Start.AddMinutes(4), Active);
        Assert.True(policy.CanShow(Start.AddMinutes(4), Active));
        Assert.Equal("repeat_2000", policy.Trigger);
    }

    [Fact]
    public void NoTipWhileInactivePaywallOpenOrClockSetBack()
    {
        // Active is false when no time is left, when the policy is disabled, or when the trial is
        // not active on the current clock.
        Assert.False((Active with { Remaining = TimeSpan.Zero }).Active);
        Assert.False((Active with { Enabled = false }).Active);
        Assert.False((Active with { ActiveOnCurrentClock = false }).Active);

        var policy = new TrialTipPolicy(new TrialTipState());
        // Keys typed after a purchase are not counted.
        policy.RecordEligibleKeys(500, Start, Active with { Purchased = true });
        Assert.Equal(0, policy.State.EligibleKeysSinceTip);

        policy.RecordEligibleKeys(100, Start, Active);
        // A purchase or a visible entry point blocks the tip even when enough keys have been
        // typed.
        Assert.False(policy.CanShow(Start, Active with { Purchased = true }));
        Assert.False(policy.CanShow(Start, Active with { EntrypointVisible = true }));
        Assert.True(policy.CanShow(Start, Active));

        var earlier = Start.AddHours(-1);
        // An hour before the last observed time, the tip is refused and keys are ignored, and
        // LastObservedUtc keeps the later time.
        Assert.False(policy.CanShow(earlier, Active));
        policy.RecordEligibleKeys(100, earlier, Active);
        Assert.Equal(100, policy.State.EligibleKeysSinceTip);
        Assert.Equal(Start, policy.State.LastObservedUtc);
    }

    [Fact]
    public void RecordShownRefusesInactiveContext()
    {
        var policy = new TrialTipPolicy(new TrialTipState());
        policy.RecordEligibleKeys(100, Start, Active);
        // An inactive context makes RecordShown return false and leaves the state as it was, so
        // the tip is still pending.
        Assert.False(policy.RecordShown(Start, Active with { Purchased = true }));
        Assert.False(policy.State.HasShown);
        Assert.Empty(policy.State.ShownAtUtc);
        Assert.Equal("first_100", policy.Trigger);
        Assert.True(policy.CanShow(Start, Active));
    }

    [Fact]
    public void RemainingBucketEdges()
    {
        var tick = TimeSpan.FromTicks(1);
        // Each bucket includes its lower edge and excludes its upper edge: one tick under 6 hours
        // is 0_6h, and exactly 6 hours is 6_24h.
        Assert.Equal("0_6h", TrialTipPolicy.RemainingBucket(TimeSpan.FromHours(6) - tick));
        Assert.Equal("6_24h", TrialTipPolicy.RemainingBucket(TimeSpan.FromHours(6)));
        Assert.Equal("6_24h", TrialTipPolicy.RemainingBucket(TimeSpan.FromHours(24) - tick));
        Assert.Equal("24_48h", TrialTipPolicy.RemainingBucket(TimeSpan.FromHours(24)));
        Assert.Equal("24_48h", TrialTipPolicy.RemainingBucket(TimeSpan.FromHours(48) - tick));
        Assert.Equal("48_72h", TrialTipPolicy.RemainingBucket(TimeSpan.FromHours(48)));
    }
}
