/*
 * Checks Preferences. Load either reads a saved JSON file or starts a new record, and
 * hasPriorInstallation decides whether a fresh record gets a trial. The trial, purchase and
 * reminder checks all take the current time as a parameter, so tests move the clock by hand. Each
 * test works in its own temporary folder, which Dispose deletes.
 */
using Torlevio.Core;

namespace Torlevio.Tests;

public sealed class PreferencesTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void NewInstallationHasThreeTrialDaysThenStops()
    {
        var preferences = Preferences.Load(Path.Combine(folder, "p.json"), hasPriorInstallation: false);
        var start = preferences.FirstLaunchUtc!.Value;

        // A new installation starts with 3 trial days.
        Assert.Equal(3, preferences.TrialDaysRemaining(start));
        Assert.True(preferences.CanPlay(start.AddDays(1), purchased: false));
        // At one day less four minutes, 2 days 0 h 4 min remain, and 2 is reported.
        Assert.Equal(2, preferences.TrialDaysRemaining(start.AddDays(1).AddMinutes(-4)));
        // Once CanPlay has been given a time one full day in, a time four minutes earlier still
        // counts but six minutes earlier gives 0. So going back in time beyond a small allowance
        // ends the trial.
        Assert.Equal(0, preferences.TrialDaysRemaining(start.AddDays(1).AddMinutes(-6)));
        Assert.Equal(0, preferences.TrialDaysRemaining(start.AddDays(3)));
        Assert.False(preferences.CanPlay(start.AddDays(3), purchased: false));
        Assert.True(preferences.CanPlay(start.AddDays(3), purchased: true));
        // A record created for a prior installation gets no trial at all.
        Assert.Equal(0, Preferences.Load(Path.Combine(folder, "q.json"), hasPriorInstallation: true).TrialDaysRemaining(start));
    }

    [Fact]
    public void TrialReminderAtMostOnceADayAfterTrialUnlessPurchased()
    {
        var preferences = Preferences.Load(Path.Combine(folder, "p.json"), hasPriorInstallation: false);
        var expired = preferences.FirstLaunchUtc!.Value.AddDays(4);

        // Two days after first launch the trial is still running, so no reminder is recorded, and
        // a purchase also suppresses it. After expiry one is recorded, and another only once 24
        // hours have passed.
        Assert.False(preferences.TryRecordTrialReminder(expired.AddDays(-2), purchased: false));
        Assert.False(preferences.TryRecordTrialReminder(expired, purchased: true));
        Assert.True(preferences.TryRecordTrialReminder(expired, purchased: false));
        Assert.False(preferences.TryRecordTrialReminder(expired.AddHours(23), purchased: false));
        Assert.True(preferences.TryRecordTrialReminder(expired.AddHours(24), purchased: false));
    }

    [Fact]
    public void SavedPreferencesLoadBackAndDamagedFileGivesNoTrial()
    {
        var path = Path.Combine(folder, "p.json");
        var saved = Preferences.Load(path, hasPriorInstallation: false);
        saved.Volume = 0.25;
        saved.SoundPackId = "Everglide-oreo";
        saved.HotkeyScanCode = 30;
        saved.Save(path);

        // Loading with hasPriorInstallation true keeps the saved FirstLaunchUtc, together with the
        // other saved values.
        var loaded = Preferences.Load(path, hasPriorInstallation: true);
        Assert.Equal((0.25, "Everglide-oreo", (int?)30, saved.FirstLaunchUtc), (loaded.Volume, loaded.SoundPackId, loaded.HotkeyScanCode, loaded.FirstLaunchUtc));

        // Cut-off JSON yields a FirstLaunchUtc of MinValue and no trial days, even with
        // hasPriorInstallation false, so damaging the file cannot restart the trial.
        File.WriteAllText(path, "{\"Volume\":");
        var damaged = Preferences.Load(path, hasPriorInstallation: false);
        Assert.Equal(DateTimeOffset.MinValue, damaged.FirstLaunchUtc);
        Assert.Equal(0, damaged.TrialDaysRemaining(DateTimeOffset.UtcNow));
    }
}
