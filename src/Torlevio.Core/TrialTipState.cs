/*
 * Holds trial-tip counters: eligible keys since the last tip, and the times it was shown.
 */
namespace Torlevio.Core;

public sealed class TrialTipState
{
    public int EligibleKeysSinceTip { get; set; }
    public bool HasShown { get; set; }
    public DateTimeOffset? LastObservedUtc { get; set; }
    public List<DateTimeOffset> ShownAtUtc { get; set; } = new();
}
