/*
 * Stores user settings as JSON, together with trial bookkeeping. Load creates and saves defaults
 * when no file exists. Save writes to a temporary file and then moves it over the target. The
 * trial methods measure a three-day window from FirstLaunchUtc. TrialTimeRemaining also advances
 * LastObservedUtc, and that mark persists only after a later Save.
 */
using System.Text.Json;

namespace Torlevio.Core;

public sealed class Preferences
{
    public string SoundPackId { get; set; } = "NovelKeys-cream";
    public double Volume { get; set; } = 0.6;
    public bool Enabled { get; set; } = true;
    public bool LaunchAtLogin { get; set; }
    public bool ReduceTrayOpacity { get; set; }
    public bool BackgroundMode { get; set; }
    public string OutputDeviceId { get; set; } = "default";
    public bool ShowNameInTray { get; set; } = true;
    public string Appearance { get; set; } = "System";
    public string Language { get; set; } = "system";
    public int? HotkeyScanCode { get; set; }
    public int HotkeyModifiers { get; set; }
    public DateTimeOffset? FirstLaunchUtc { get; set; }
    public DateTimeOffset? LastObservedUtc { get; set; }
    public DateTimeOffset? LastReminderUtc { get; set; }
    public TrialTipState TrialTip { get; set; } = new();

    /// <summary>
    /// With a prior installation, FirstLaunchUtc is set to MinValue, which leaves no trial time,
    /// and launch at login stays off. Unparsable JSON also gets MinValue. A JSON null gives
    /// defaults with no FirstLaunchUtc, which likewise reports zero time.
    /// </summary>
    public static Preferences Load(string path, bool hasPriorInstallation)
    {
        if (!File.Exists(path))
        {
            var created = new Preferences
            {
                FirstLaunchUtc = hasPriorInstallation ? DateTimeOffset.MinValue : DateTimeOffset.UtcNow,
                LaunchAtLogin = !hasPriorInstallation
            };
            created.Save(path);
            return created;
        }
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path)) ?? new(); }
        catch (JsonException) { return new Preferences { FirstLaunchUtc = DateTimeOffset.MinValue }; }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        // The target is replaced only after the full text has been written to the .tmp file.
        File.Move(temp, path, true);
    }

    public int TrialDaysRemaining(DateTimeOffset now) => Math.Clamp((int)Math.Ceiling(TrialTimeRemaining(now).TotalDays), 0, 3);

    /// <summary>
    /// Returns zero when there is no first launch, when it lies in the future, or when the clock
    /// reads more than five minutes before the last observed time. The observed mark only moves
    /// forward, and time is measured from the later of the mark and now. Example: a first launch at
    /// day 0 and now at day 1.5 leave 1.5 days, which TrialDaysRemaining rounds up to 2.
    /// </summary>
    public TimeSpan TrialTimeRemaining(DateTimeOffset now)
    {
        if (FirstLaunchUtc is not { } firstLaunch || firstLaunch > now ||
            (LastObservedUtc is { } backward && now.AddMinutes(5) < backward))
        {
            return TimeSpan.Zero;
        }
        if (LastObservedUtc is not { } previous || now > previous)
        {
            LastObservedUtc = now;
        }
        var effectiveNow = LastObservedUtc is { } observed && observed > now ? observed : now;
        try
        {
            var remaining = firstLaunch.AddDays(3) - effectiveNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
        catch (ArgumentOutOfRangeException)
        {
            return TimeSpan.Zero;
        }
    }

    public bool CanPlay(DateTimeOffset now, bool purchased) => purchased || TrialDaysRemaining(now) > 0;

    /// <summary>
    /// Succeeds at most once per 24 hours, and only after an unpurchased trial has ended; it stamps
    /// LastReminderUtc.
    /// </summary>
    public bool TryRecordTrialReminder(DateTimeOffset now, bool purchased)
    {
        if (purchased || TrialDaysRemaining(now) > 0 ||
            LastReminderUtc is { } reminded && now - reminded < TimeSpan.FromHours(24))
        {
            return false;
        }
        LastReminderUtc = now;
        return true;
    }
}
