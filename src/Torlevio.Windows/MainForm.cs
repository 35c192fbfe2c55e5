/*
 * Main window that creates and wires the app's services: license, preferences, localizer,
 * telemetry, audio, keyboard hook, trial tip policy, update checker and sound packs. It then
 * builds the UI and tray and starts a one-second heartbeat. Keyboard events arrive off the UI
 * thread: OnKeyTyped uses volatile flags and Interlocked counters, and UI work is marshalled with
 * BeginInvoke. UpdateAccess turns license and trial state into playback flags and labels.
 * Heartbeat drives periodic checks. Billing calls go through RunBillingAsync, which turns expected
 * failures into error text.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Torlevio.Core;
using Torlevio.Windows.Updates;

namespace Torlevio.Windows;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Standard Win32 window message identifiers.
    /// </summary>
    const int WmSettingChange = 0x001A, WmThemeChanged = 0x031A, WmPowerBroadcast = 0x0218, WmWtsSessionChange = 0x02B1;
    /// <summary>
    /// ToString(3) below gives major.minor.build.
    /// </summary>
    static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version!;

    readonly Localizer text;
    readonly Preferences preferences;
    readonly DirectLicense license;
    readonly AudioEngine audio;
    readonly KeyboardHook keyboard;
    readonly AppTelemetry telemetry;
    readonly TrialTipPolicy trialTipPolicy;
    readonly UpdateChecker updateChecker;
    readonly NotifyIcon tray;
    readonly IReadOnlyList<SoundPack> packs;
    readonly System.Windows.Forms.Timer heartbeat;
    /// <summary>
    /// NextInt64's upper bound is exclusive, so the session id is never 0 or long.MaxValue.
    /// </summary>
    readonly long analyticsSession = Random.Shared.NextInt64(1, long.MaxValue);
    readonly string analyticsVersion = CurrentVersion.ToString(3);
    readonly bool startupCheck, startHidden, requireAudio;
    string? purchaseTicket;
    bool creemPurchaseReturn, waitingForPurchaseReturn, quitting;
    internal string? error;
    int audioSmokePackCount;
    AvailableUpdate? availableUpdate;
    TrialTipForm? trialTip;
    bool building, syncingVolume, selectingOutputDevice, restoreExpanded;
    int selectedPageIndex;
    Panel? pageHost;
    Control[]? pageControls;
    NavigationButton[]? navButtons;
    FlowLayoutPanel nav = null!;
    Label? pageTitleLabel, audioVolumeCaption;
    StatusBadge headerStatusLabel = null!;
    Label accessLabel = null!, errorLabel = null!, audioStatusLabel = null!, purchaseTrialCopy = null!, purchaseCheckoutNote = null!, aboutRecoveryFeedback = null!;
    TrackBar? audioVolumeSlider, trayVolumeSlider;
    ToolStripMenuItem? trayVolumeMenu, trayLaunchAtLoginMenu;
    bool trayMenuPurchased;
    int trayMenuTrialDays;
    ToggleSwitch? enabledCheckbox, loginCheckbox;
    ActionButton? hotkeyButton, purchaseButton;
    ModernComboBox languageCombo = null!;
    ModernComboBox? soundPackCombo, outputDeviceCombo;
    KeyboardPreviewPanel? keyboardPreview;
    LinkLabel? restoreLink, purchaseCheckButton;
    LinkLabel aboutRecoveryLink = null!;
    Control[]? restoreEntryControls;
    Action<bool>? updatePurchaseState;
    Icon? fadedTrayIcon;
    Dictionary<string, string>? trialTipMetadata;
    string? trialTipTrigger;
    bool trialTipPersistenceFailed;
    /// <summary>
    /// Incremented on the hook thread and drained with Interlocked.Exchange on the UI thread.
    /// </summary>
    long pendingEligibleTyping, typedKeys;
    /// <summary>
    /// Written on the UI thread and read in OnKeyTyped on the hook thread.
    /// </summary>
    volatile bool eligibleForTrialTip, enabledForHook;
    DateTime lastLicenseCheck = DateTime.UtcNow, lastDeviceCheck, lastSessionRegistrationAttempt;
    bool sessionNotificationsRegistered;

    string WindowTitle => "Torlevio";
    bool CanTrackTrialTip => !startupCheck && !waitingForPurchaseReturn;
    /// <summary>
    /// Uses the language's font when it is installed, e.g. "ja" → Yu Gothic UI. Otherwise, or for
    /// unlisted languages, it falls back to LatinUiFontName.
    /// </summary>
    string UiFontName => (text.Code switch
    {
        "zh-Hans" => "Microsoft YaHei UI", "ja" => "Yu Gothic UI", "ko" => "Malgun Gothic", "hi" => "Nirmala UI", "ar" => "Segoe UI", _ => null
    }) is { } font && InstalledFontNames.Contains(font) ? font : LatinUiFontName;

    internal MainForm(bool startHidden, bool startupCheck, bool requireAudio, string? purchaseTicket, bool creemPurchaseReturn)
    {
        (this.startHidden, this.startupCheck, this.requireAudio, this.purchaseTicket, this.creemPurchaseReturn) =
            (startHidden, startupCheck, requireAudio, purchaseTicket, creemPurchaseReturn);
        // A purchase ticket keeps the window invisible and defers startup telemetry until
        // ShowSettings runs.
        waitingForPurchaseReturn = purchaseTicket is not null;
        var licensePath = Path.Combine(DataDirectory, "license.json");
        // An earlier installation is detected by the license file or its .bak copy, checked before
        // the license object is created, and passed to Preferences.Load.
        var hasPriorInstallation = File.Exists(licensePath) || File.Exists(licensePath + ".bak");
        license = new DirectLicense(licensePath, allowIdentityRecovery: true);
        // Changed may fire off the UI thread, so it is marshalled with BeginInvoke and skipped
        // before the handle exists.
        license.Changed += () => { if (IsHandleCreated) BeginInvoke(UpdateAccess); };
        preferences = Preferences.Load(Path.Combine(DataDirectory, "preferences.json"), hasPriorInstallation);
        text = new Localizer { Language = preferences.Language };
        telemetry = new AppTelemetry(Path.Combine(DataDirectory, "telemetry.json"), ReportTelemetryAsync, enabled: !startupCheck);
        audio = new AudioEngine(preferences.OutputDeviceId, preferences.Volume, collectPlaybackDiagnostics: startupCheck);
        audio.SetBackgroundMode(preferences.BackgroundMode);
        keyboard = new KeyboardHook(preferences.HotkeyScanCode, preferences.HotkeyModifiers);
        keyboard.KeyTyped += OnKeyTyped;
        // The hotkey clicks the first tray item, the enable toggle.
        keyboard.HotkeyPressed += () => BeginInvoke(() => tray.ContextMenuStrip?.Items[0].PerformClick());
        keyboard.HotkeyRecorded += (scan, modifiers) => BeginInvoke(() => SaveHotkey(scan, modifiers));
        enabledForHook = preferences.Enabled;
        trialTipPolicy = new TrialTipPolicy(preferences.TrialTip);
        updateChecker = new UpdateChecker(CurrentVersion);
        packs = SoundPackCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "sounds"));

        MinimumSize = new Size(860, 560);
        Size = new Size(1040, 700);
        StartPosition = FormStartPosition.CenterScreen;
        if (waitingForPurchaseReturn) { Opacity = 0; ShowInTaskbar = false; }
        // The tray icon must exist before RebuildUi, UpdateTrayIcon and BuildTrayMenu use it.
        tray = new NotifyIcon { Visible = true };
        tray.DoubleClick += (_, _) => ShowSettings();
        RebuildUi();
        UpdateTrayIcon();
        BuildTrayMenu();
        heartbeat = new System.Windows.Forms.Timer { Interval = 1000 };
        heartbeat.Tick += (_, _) => Heartbeat();
        heartbeat.Start();
        if (!waitingForPurchaseReturn) RecordStartupTelemetry();
        Shown += (_, _) => StartupCheck();
    }

    void OnKeyTyped(int code)
    {
        Interlocked.Increment(ref typedKeys);
        // Every key is counted for activity, but sound plays only when enabled and entitled.
        // Eligible keys also feed the trial tip.
        if (enabledForHook && preferences.CanPlay(DateTimeOffset.UtcNow, license.IsPurchased)) audio.Play(code);
        if (eligibleForTrialTip) Interlocked.Increment(ref pendingEligibleTyping);
    }

    void UpdateAccess()
    {
        var now = DateTimeOffset.UtcNow;
        var purchased = license.IsPurchased;
        var days = preferences.TrialDaysRemaining(now);
        var status = purchased ? text.Get("license_active") : days > 0 ? text.TrialDaysRemaining(days) : text.Get("trial_ended");
        // Combines the user's toggle with entitlement, so an ended trial mutes playback even while
        // it is enabled.
        enabledForHook = preferences.Enabled && preferences.CanPlay(now, purchased);
        eligibleForTrialTip = TrialTipContextAt(now).Active;
        tray.Text = preferences.ShowNameInTray ? $"Torlevio · {status}" : status;
        headerStatusLabel.Text = status;
        // Requires RebuildUi to have created the nav buttons.
        navButtons![2].Visible = !purchased;
        // Only ever set to true here, so once opened the restore controls stay visible.
        if (license.IdentityRecoveryRequired && !purchased) restoreExpanded = true;
        accessLabel.Text = purchased ? text.Get("license_active") : license.IdentityRecoveryRequired ? text.Get("license_recovery_required") : text.Get("purchase_not_active");
        errorLabel.Text = error ?? "";
        audioStatusLabel.Text = audio.OutputAvailable ? "" : text.AudioUnavailable;
        aboutRecoveryLink.Visible = license.CanCopyRecoveryCode;
        updatePurchaseState?.Invoke(!purchased);
        purchaseTrialCopy.Visible = purchaseCheckoutNote.Visible = !purchased;
        foreach (var control in restoreEntryControls ?? []) control.Visible = restoreExpanded;
    }

    void SavePreferences() => preferences.Save(Path.Combine(DataDirectory, "preferences.json"));

    /// <summary>
    /// Loads the pack on the thread pool. The preference changes only on success, and any failure,
    /// including an unknown id from First, becomes the error text. The settings selection and tray
    /// menu are refreshed either way.
    /// </summary>
    async Task SelectPackAsync(string id)
    {
        try
        {
            var pack = packs.First(item => item.Id == id);
            await Task.Run(() => audio.LoadPack(pack));
            preferences.SoundPackId = id;
            error = null;
            SavePreferences();
        }
        catch (Exception exception)
        {
            error = exception.Message;
        }
        SyncSoundPackSelection();
        BuildTrayMenu();
    }

    void Heartbeat()
    {
        var now = DateTime.UtcNow;
        // Output devices are checked at most every 5 seconds, and session registration is retried
        // each minute until it succeeds.
        if (now - lastDeviceCheck > TimeSpan.FromSeconds(5))
        {
            lastDeviceCheck = now;
            audio.EnsureOutput();
        }
        if (!sessionNotificationsRegistered && now - lastSessionRegistrationAttempt > TimeSpan.FromMinutes(1)) EnsureSessionNotifications();
        // License refresh runs every 6 hours, except while waiting for a purchase return or
        // needing identity recovery.
        if (now - lastLicenseCheck > TimeSpan.FromHours(6) && !waitingForPurchaseReturn && !license.IdentityRecoveryRequired)
        {
            lastLicenseCheck = now;
            _ = RunBillingAsync(() => license.RefreshAsync());
        }
        UpdateTrialTip();
        var purchased = license.IsPurchased;
        var days = preferences.TrialDaysRemaining(DateTimeOffset.UtcNow);
        // The exchange resets the counter. Activity is recorded only for ticks with typing,
        // labelled purchased, trial or expired.
        if (Interlocked.Exchange(ref typedKeys, 0) > 0)
            telemetry.RecordActivity(DateTimeOffset.UtcNow, purchased || days > 0, purchased ? "purchased" : days > 0 ? "trial" : "expired");
        // Rebuilds only on a change, e.g. when the remaining trial days drop at a day boundary.
        if (trayMenuPurchased != purchased || trayMenuTrialDays != days) BuildTrayMenu();
    }

    static bool IsBillingError(Exception exception) => exception is HttpRequestException or TaskCanceledException or IOException
        or InvalidDataException or JsonException or UnauthorizedAccessException or CryptographicException;

    // Runs a billing call from an event handler: its errors become the form's error state, never an exception.
    async Task RunBillingAsync(Func<Task> call)
    {
        // Clears any earlier error first. Update-required opens the download page, and the listed
        // billing errors become a message. Any other exception propagates and skips UpdateAccess.
        error = null;
        try
        {
            await call();
        }
        catch (BillingUpdateRequiredException exception)
        {
            error = text.BillingUpdateRequired;
            WindowsIntegration.Open(exception.DownloadUrl.AbsoluteUri);
        }
        catch (Exception exception) when (IsBillingError(exception))
        {
            error = BillingErrorMessage(exception);
        }
        UpdateAccess();
    }

    async Task BuyAsync()
    {
        // Without a checkout link, the license is refreshed instead. Otherwise the checkout opens
        // in the browser and polling starts.
        if (await license.BeginCheckoutAsync(text.WebsiteCode) is not { } checkout)
        {
            await license.RefreshAsync();
            return;
        }
        WindowsIntegration.Open(checkout.AbsoluteUri);
        license.StartPolling();
    }

    internal async Task HandlePurchaseReturnAsync(string ticket)
    {
        // Accept and refresh run as one billing call, so a failure in either sets the error. The
        // purchase page opens only if the license ends up purchased.
        await RunBillingAsync(async () =>
        {
            await license.AcceptPurchaseReturnAsync(ticket);
            await license.RefreshAsync();
        });
        ShowPurchaseIfActive();
    }

    internal async Task HandleCreemPurchaseReturnAsync(string? ticket)
    {
        await RunBillingAsync(() => license.RefreshAfterCreemPurchaseReturnAsync(ticket));
        ShowPurchaseIfActive();
    }

    void ShowPurchaseIfActive()
    {
        if (!license.IsPurchased) return;
        ShowSettings();
        SelectPage(2);
    }

    async Task CheckUpdatesAsync(bool interactive)
    {
        availableUpdate = await updateChecker.CheckAsync();
        // The form may have closed during the await.
        if (IsDisposed) return;
        BuildTrayMenu();
        // A background check only refreshes the tray. An interactive check also shows a dialog,
        // with "%s" replaced by the version.
        if (!interactive) return;
        if (availableUpdate is { } update)
        {
            if (MessageBox.Show(this, text.Get("update_available").Replace("%s", update.Version.ToString()), WindowTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
                WindowsIntegration.Open(update.DownloadUrl.AbsoluteUri);
        }
        else MessageBox.Show(this, text.Get(updateChecker.LastCheckFailed ? "update_check_failed" : "up_to_date"), WindowTitle);
    }

    bool TrySetLaunchAtLogin(bool enable)
    {
        try
        {
            // The preference changes only after the system change succeeds. The listed errors
            // return false, and the finally block resyncs the UI either way.
            if (enable) WindowsIntegration.EnsureLaunchAtLogin();
            else WindowsIntegration.RemoveLaunchAtLogin();
            preferences.LaunchAtLogin = enable;
            SavePreferences();
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException or InvalidOperationException)
        {
            return false;
        }
        finally { SyncLaunchAtLoginSelection(); }
    }

    void SyncLaunchAtLoginSelection()
    {
        if (trayLaunchAtLoginMenu is not null) trayLaunchAtLoginMenu.Checked = preferences.LaunchAtLogin;
        if (loginCheckbox is null or { IsDisposed: true } || loginCheckbox.Checked == preferences.LaunchAtLogin) return;
        // building is set while the checkbox changes so its handler sees a programmatic change.
        // The previous value is restored to support nesting.
        var wasBuilding = building;
        building = true;
        try { loginCheckbox.Checked = preferences.LaunchAtLogin; } finally { building = wasBuilding; }
    }

    /// <summary>
    /// Native entry points for window attributes, session change notifications and icon handle
    /// release.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    [DllImport("wtsapi32.dll")]
    static extern bool WTSRegisterSessionNotification(nint window, int flags);

    [DllImport("wtsapi32.dll")]
    static extern bool WTSUnRegisterSessionNotification(nint window);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(nint icon);
}
