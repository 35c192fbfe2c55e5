/*
 * Builds the tray icon's context menu and runs the typing trial tip. BuildTrayMenu builds a fresh
 * menu from preferences, license and trial state each time it is called, then swaps it onto the
 * tray icon. UpdateTrialTip asks trialTipPolicy whether to show the tip, shows a TrialTipForm, and
 * records it. HideTrialTip clears the shared tip fields. Closing the window from the UI only hides
 * it to the tray unless quitting is set, while OnFormClosed stops the heartbeat and disposes the
 * owned services. Also defines owner-drawn buttons with rounded regions and a keyboard preview
 * control with a switchable palette.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;
using Torlevio.Core;
using SystemColors = System.Drawing.SystemColors;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace Torlevio.Windows;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Uses "Segoe UI Variable" on Windows build 22000 or later and "Segoe UI" otherwise;
    /// UiFontName falls back to this.
    /// </summary>
    static readonly string LatinUiFontName = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ? "Segoe UI Variable" : "Segoe UI";
    /// <summary>
    /// Font names are read once when the type initializes and compared case-insensitively, so a
    /// font installed while the app runs is not seen.
    /// </summary>
    static readonly HashSet<string> InstalledFontNames = FontFamily.Families.Select(family => family.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-user local application data folder holding license.json, preferences.json and
    /// telemetry.json.
    /// </summary>
    static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torlevio");

    /// <summary>
    /// Called at startup, after a pack is selected, after an update check, and whenever Heartbeat
    /// sees a change in purchase state or trial days.
    /// </summary>
    void BuildTrayMenu()
    {
        var purchased = license.IsPurchased;
        var trialDays = preferences.TrialDaysRemaining(DateTimeOffset.UtcNow);
        // Records the state this menu was built from, so Heartbeat rebuilds only when one of these
        // values changes.
        trayMenuPurchased = purchased;
        trayMenuTrialDays = trialDays;
        var menu = new ContextMenuStrip();
        var enabled = new ToolStripMenuItem("Torlevio") { Checked = preferences.Enabled, CheckOnClick = true };
        // The keyboard hotkey clicks Items[0], so this toggle must stay the first item.
        // UpdateAccess then recomputes enabledForHook with the trial and license check applied.
        enabled.CheckedChanged += (_, _) => { preferences.Enabled = enabled.Checked; enabledForHook = preferences.Enabled; SavePreferences(); SyncEnabledSelection(); UpdateAccess(); };
        menu.Items.Add(enabled);
        if (!purchased)
        {
            // During the trial this is a disabled status line. Once the trial ends it becomes an
            // entry that opens settings on the purchase page.
            if (trialDays > 0)
            {
                var status = new ToolStripMenuItem(text.TrialDaysRemaining(trialDays)) { Enabled = false };
                menu.Items.Add(status);
            }
            else
            {
                menu.Items.Add(text.Get("unlock_full_version"), null, (_, _) =>
                {
                    ShowSettings();
                    // Page 2 is the page whose nav button UpdateAccess hides once purchased.
                    SelectPage(2, "tray");
                });
            }
        }
        menu.Items.Add(new ToolStripSeparator());
        var trayVolume = new ToolStripMenuItem(text.Get("volume"));
        trayVolumeMenu = trayVolume;
        // Maps the 0–1 volume fraction to 0–100, e.g. 0.634 → 63.4 → 63, clamped in case the
        // stored value falls outside that range.
        var volumeSlider = new TrackBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = Math.Clamp((int)Math.Round(preferences.Volume * 100), 0, 100),
            TickStyle = TickStyle.None,
            AutoSize = false,
            Width = 180,
            Height = 32,
            AccessibleName = text.Get("volume")
        };
        trayVolumeSlider = volumeSlider;
        // While syncingVolume is set, a programmatic change to the slider does not call SetVolume
        // again.
        volumeSlider.ValueChanged += (_, _) => { if (!syncingVolume) SetVolume(volumeSlider.Value); };
        trayVolume.DropDownItems.Add(new ToolStripControlHost(volumeSlider) { AutoSize = false, Size = new Size(190, 36), Padding = new Padding(4, 2, 4, 2) });
        trayVolume.DropDownItems.Add(new ToolStripSeparator());
        // Each preset stores its level as a double in Tag. SyncTrayVolumeSelection finds the
        // presets by that Tag type.
        foreach (var (key, level) in new[] { ("volume_soft", 0.3), ("volume_medium", 0.6), ("volume_loud", 1.0) })
        {
            var levelItem = new ToolStripMenuItem(text.Get(key)) { Tag = level };
            // E.g. medium: 0.6 × 100 → 60.
            levelItem.Click += (_, _) => SetVolume((int)Math.Round(level * 100));
            trayVolume.DropDownItems.Add(levelItem);
        }
        // Must run after the presets are added, because it marks them through their Tag.
        SyncTrayVolumeSelection();
        menu.Items.Add(trayVolume);
        var launchAtLogin = new ToolStripMenuItem(text.Get("launch_at_login")) { Checked = preferences.LaunchAtLogin };
        trayLaunchAtLoginMenu = launchAtLogin;
        // This item has no CheckOnClick. Its check mark is set only by SyncLaunchAtLoginSelection,
        // so a failed change leaves the mark matching preferences.
        launchAtLogin.Click += (_, _) => TrySetLaunchAtLogin(!preferences.LaunchAtLogin);
        menu.Items.Add(launchAtLogin);
        var packsMenu = new ToolStripMenuItem(text.Get("sound_pack"));
        // Categories follow their position in SoundPack.CategoryOrder. A category missing from
        // that list gets index -1 and sorts first. GroupBy keeps that order, and packs inside a
        // category sort by Id ordinally.
        foreach (var category in packs.OrderBy(p => SoundPack.CategoryOrder.ToList().IndexOf(p.Category)).GroupBy(p => p.Category))
        {
            var categoryMenu = new ToolStripMenuItem(category.Key);
            foreach (var pack in category.OrderBy(p => p.Id, StringComparer.Ordinal))
            {
                var item = new ToolStripMenuItem(pack.ShortDisplayName) { Checked = preferences.SoundPackId == pack.Id };
                // SelectPackAsync rebuilds this menu when it finishes, which moves the check mark.
                item.Click += async (_, _) => await SelectPackAsync(pack.Id);
                categoryMenu.DropDownItems.Add(item);
            }
            packsMenu.DropDownItems.Add(categoryMenu);
        }
        menu.Items.Add(packsMenu);
        menu.Items.Add(new ToolStripSeparator());
        // Shown only when CheckUpdatesAsync found an update.
        if (availableUpdate is { } update)
            menu.Items.Add($"{text.Get("new_update")} · {update.Version}", null, (_, _) => WindowsIntegration.Open(update.DownloadUrl.AbsoluteUri));
        menu.Items.Add(text.Get("settings_ellipsis"), null, (_, _) => ShowSettings());
        // Setting quitting lets OnFormClosing proceed with the close instead of hiding the window.
        menu.Items.Add(text.Get("quit_torlevio"), null, (_, _) => { quitting = true; Close(); });
        // The new menu is attached before the old one is disposed, so the icon is never left
        // pointing at a disposed menu.
        var oldMenu = tray.ContextMenuStrip;
        tray.ContextMenuStrip = menu;
        oldMenu?.Dispose();
        UpdateAccess();
    }

    /// <summary>
    /// Sets the label, e.g. Volume 0.6 → "· 60%". A preset is checked when it is within 0.05 of the
    /// volume, so 0.58 checks medium and 0.5 checks none.
    /// </summary>
    void SyncTrayVolumeSelection()
    {
        // Nothing to sync until BuildTrayMenu has run.
        if (trayVolumeMenu is null) return;
        trayVolumeMenu.Text = text.Get("volume") + $" · {(int)Math.Round(preferences.Volume * 100)}%";
        foreach (var item in trayVolumeMenu.DropDownItems.OfType<ToolStripMenuItem>())
            if (item.Tag is double level) item.Checked = Math.Abs(preferences.Volume - level) < 0.05;
    }

    /// <summary>
    /// Refreshes the pack and device selection before showing. A window that started invisible for
    /// a purchase return is made visible here, and its deferred startup telemetry is recorded.
    /// </summary>
    void ShowSettings()
    {
        SyncSoundPackSelection();
        RefreshOutputDevices();
        if (waitingForPurchaseReturn)
        {
            waitingForPurchaseReturn = false;
            Opacity = 1;
            // Resetting the timestamp delays Heartbeat's next 6-hour license refresh.
            lastLicenseCheck = DateTime.UtcNow;
            RecordStartupTelemetry();
        }
        Show();
        WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }

    void RecordStartupTelemetry()
    {
        // Always records app_launch. It also records trial_start when the first launch was under 5
        // minutes ago, e.g. 2 minutes.
        telemetry.Record("app_launch");
        var first = preferences.FirstLaunchUtc;
        if (first.HasValue && DateTimeOffset.UtcNow - first.Value < TimeSpan.FromMinutes(5))
            telemetry.Record("trial_start", "trial");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close that is not a quit cancels the close, stops any hotkey recording and hides
        // to the tray. Other close reasons and explicit quits close normally.
        if (!quitting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            CancelHotkeyRecording();
            Hide();
            ShowInTaskbar = false;
            return;
        }
        base.OnFormClosing(e);
    }

    // Released once the form really closes: a shutdown that another program cancels raises FormClosing but not FormClosed.
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopped first, so no tick runs against the services disposed below.
        heartbeat.Stop();
        HideTrialTip();
        eligibleForTrialTip = false;
        // Not saved while a purchase return is pending. IO and access errors are swallowed so
        // shutdown continues.
        if (!waitingForPurchaseReturn)
            try { SavePreferences(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        // Hidden before disposal so the icon is removed from the notification area.
        tray.Visible = false;
        tray.Dispose();
        fadedTrayIcon?.Dispose();
        keyboard.Dispose();
        audio.Dispose();
        telemetry.Dispose();
        license.Dispose();
        updateChecker.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Clips a control to a rounded rectangle built from four quarter arcs. A control smaller than
    /// the diameter keeps its current region. E.g. 100×40 with diameter 12 puts the arcs at x 0 and
    /// 88, y 0 and 28.
    /// </summary>
    static void SetRoundedRegion(Control control, int diameter)
    {
        if (control.Width < diameter || control.Height < diameter) return;
        using var path = new GraphicsPath();
        path.AddArc(0, 0, diameter, diameter, 180, 90);
        path.AddArc(control.Width - diameter, 0, diameter, diameter, 270, 90);
        path.AddArc(control.Width - diameter, control.Height - diameter, diameter, diameter, 0, 90);
        path.AddArc(0, control.Height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        // The previous region is disposed before it is replaced.
        control.Region?.Dispose();
        control.Region = new Region(path);
    }

    /// <summary>
    /// Outline for drawing a border. Right-1 and Bottom-1 keep a 1-pixel stroke inside the bounds,
    /// e.g. bounds 0,0,100,40 with radius 6 place the right arcs at x 87. The caller owns and
    /// disposes the returned path.
    /// </summary>
    static GraphicsPath RoundedBorderPath(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var right = bounds.Right - 1;
        var bottom = bounds.Bottom - 1;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(right - diameter, bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Snapshots the state the policy decides on. Tracking is inactive during a startup check,
    /// while waiting for a purchase return, when identity recovery is needed, or when the clock
    /// reads earlier than the policy's last observed time.
    /// </summary>
    TrialTipContext TrialTipContextAt(DateTimeOffset now)
    {
        var remaining = preferences.TrialTimeRemaining(now);
        var purchased = license.IsPurchased;
        var enabled = preferences.Enabled;
        var activeOnCurrentClock =
            CanTrackTrialTip &&
            !license.IdentityRecoveryRequired &&
            (!trialTipPolicy.State.LastObservedUtc.HasValue || now >= trialTipPolicy.State.LastObservedUtc.Value);
        // The purchase entry point counts as visible only when the settings window is open on page
        // 2.
        var entrypointVisible = Visible && selectedPageIndex == 2;
        var tipVisible = trialTip is { Visible: true };
        return new(remaining, purchased, enabled, activeOnCurrentClock, entrypointVisible, tipVisible);
    }

    void DrainTrialTipActivity(DateTimeOffset now)
    {
        // Atomically takes and zeroes the count the hook thread increments, so keys typed during
        // the drain are kept for the next tick. The count is clamped to 0..int.MaxValue before it
        // is passed on.
        var pending = Interlocked.Exchange(ref pendingEligibleTyping, 0);
        trialTipPolicy.RecordEligibleKeys(
            (int)Math.Min(int.MaxValue, Math.Max(0L, pending)), now, TrialTipContextAt(now));
    }

    void UpdateTrialTip()
    {
        var now = DateTimeOffset.UtcNow;
        // Runs on every heartbeat tick. The context is captured before queued keys are handed to
        // the policy.
        var baseContext = TrialTipContextAt(now);
        DrainTrialTipActivity(now);
        if (!baseContext.Active || baseContext.PaywallOpen)
        {
            HideTrialTip();
            return;
        }
        // A tip that is already visible only refreshes its text.
        if (trialTip is { Visible: true } visibleTip)
        {
            visibleTip.UpdateCopy();
            return;
        }
        // A tip that exists but is hidden, an earlier persistence failure, or the policy's refusal
        // stops here. After a failure, no tip appears again in this process.
        if (trialTip is not null || trialTipPersistenceFailed || !trialTipPolicy.CanShow(now, baseContext)) return;
        var candidate = new TrialTipForm(text, UiFontName);
        // The trigger is captured now but stored only once the show is confirmed.
        var candidateTrigger = trialTipPolicy.Trigger;
        candidate.DismissRequested += () =>
        {
            if (TrialTipContextAt(DateTimeOffset.UtcNow).Active) RecordTrialTipEvent("trial_tip_dismissed");
            HideTrialTip();
        };
        candidate.UnlockRequested += () =>
        {
            if (!TrialTipContextAt(DateTimeOffset.UtcNow).Active) { HideTrialTip(); return; }
            // The metadata is copied because HideTrialTip clears the field, and the event is
            // recorded before the hide for the same reason.
            var metadata = trialTipMetadata;
            RecordTrialTipEvent("trial_tip_unlock_clicked");
            HideTrialTip();
            ShowSettings();
            SelectPage(2, source: "typing_trial_tip", sourceMetadata: metadata);
        };
        try
        {
            // State is rechecked just before showing, since it may have changed while the form and
            // handlers were set up.
            var shownContext = TrialTipContextAt(DateTimeOffset.UtcNow);
            if (!shownContext.Active) { candidate.Dispose(); return; }
            // Assigned before Show, so a hide raised during Show disposes this candidate. The
            // IsDisposed check below catches that case.
            trialTip = candidate;
            candidate.Show();
            var shownAt = DateTimeOffset.UtcNow;
            // TipVisible is forced to false although the new tip is now visible, so RecordShown
            // sees the state apart from this tip.
            var postRenderContext = TrialTipContextAt(shownAt) with { TipVisible = false };
            if (candidate.IsDisposed || !candidate.Visible || !trialTipPolicy.RecordShown(shownAt, postRenderContext))
            {
                HideTrialTip();
                return;
            }
            // Keys typed while the tip appeared are discarded and do not count toward the next
            // one.
            Interlocked.Exchange(ref pendingEligibleTyping, 0);
            trialTip = candidate;
            trialTipTrigger = candidateTrigger;
            // Sent with every tip event. The bucket comes from the remaining trial time measured
            // after rendering.
            trialTipMetadata = new Dictionary<string, string>
            {
                ["reminder_policy"] = "typing_trial_v1",
                ["trigger"] = candidateTrigger,
                ["remaining_trial_bucket"] = TrialTipPolicy.RemainingBucket(postRenderContext.Remaining),
                ["entry_point"] = "typing_trial_tip"
            };
            // A save failure throws into the catch below, which disables tips for the rest of the
            // run.
            SavePreferences();
            // Buttons are enabled only once the metadata is set, so an early click still has
            // metadata to record.
            candidate.SetActionsEnabled(true);
            RecordTrialTipEvent("trial_tip_shown", shownAt);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            trialTipPersistenceFailed = true;
            candidate.Dispose();
            trialTip = null;
            trialTipTrigger = null;
            trialTipMetadata = null;
        }
    }

    void RecordTrialTipEvent(string name, DateTimeOffset? occurredAt = null)
    {
        // Events are recorded only while a shown tip's metadata exists. After HideTrialTip they
        // are dropped.
        if (trialTipMetadata is not null)
            telemetry.Record(name, "trial", occurredAt ?? DateTimeOffset.UtcNow, trialTipMetadata);
    }

    void HideTrialTip()
    {
        // The fields are cleared before Dispose, so handlers running during disposal see no tip.
        var visible = trialTip;
        trialTip = null;
        trialTipTrigger = null;
        trialTipMetadata = null;
        visible?.Dispose();
    }

    /// <summary>
    /// ToString returns Name, so list controls display the name while Id identifies the choice.
    /// </summary>
    sealed record Option(string Id, string Name) { public override string ToString() => Name; }

    /// <summary>
    /// Owner-drawn button. Hover and press flags select the FlatAppearance colors used when
    /// painting.
    /// </summary>
    abstract class PaintedButton : Button
    {
        bool hovered, pressed;

        protected PaintedButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            Cursor = Cursors.Hand;
        }

        protected override CreateParams CreateParams
        {
            // Implicit theming is switched off whenever creation parameters are read, before the
            // handle exists.
            get { SetStyle(ControlStyles.ApplyThemingImplicitly, false); return base.CreateParams; }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving also clears pressed, so dragging out of the button does not leave it in the
            // pressed color.
            hovered = pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            var color = BackColor;
            // Pressed beats hover, and an empty FlatAppearance color falls back to BackColor. A
            // disabled button is lightened by 25% on top of that.
            if (pressed && !FlatAppearance.MouseDownBackColor.IsEmpty) color = FlatAppearance.MouseDownBackColor;
            else if (hovered && !FlatAppearance.MouseOverBackColor.IsEmpty) color = FlatAppearance.MouseOverBackColor;
            if (!Enabled) color = ControlPaint.Light(color, 0.25f);

            using var brush = new SolidBrush(color);
            pevent.Graphics.FillRectangle(brush, ClientRectangle);
            // Text is inset by the horizontal padding, and the width is clamped at 0 for very
            // narrow buttons.
            Rectangle textBounds = new(Padding.Left, 0, Math.Max(0, Width - Padding.Horizontal), Height);
            // Only MiddleLeft and MiddleRight are honoured, and every other alignment is centred.
            // NoPrefix draws '&' literally instead of as a mnemonic.
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | (TextAlign switch
            {
                ContentAlignment.MiddleLeft => TextFormatFlags.Left,
                ContentAlignment.MiddleRight => TextFormatFlags.Right,
                _ => TextFormatFlags.HorizontalCenter
            });
            if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(pevent.Graphics, Text, Font, textBounds, Enabled ? ForeColor : SystemColors.GrayText, flags);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(pevent.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4), ForeColor, color);
        }
    }

    sealed class NavigationButton : PaintedButton
    {
        bool isSelected;

        /// <summary>
        /// Repaints only when the value actually changes.
        /// </summary>
        public void SetSelected(bool value)
        {
            if (isSelected == value) return;
            isSelected = value;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The region depends on the size, so it is rebuilt on every resize.
            SetRoundedRegion(this, 12);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            if (!isSelected) return;
            using var brush = new SolidBrush(ForeColor);
            // The selection bar is 3 px wide, at x 2, or at Width-5 for right-to-left. It leaves
            // 11 px top and bottom, e.g. Height 44 → 22 px tall.
            var indicatorX = RightToLeft == RightToLeft.Yes ? Width - 5 : 2;
            pevent.Graphics.FillRectangle(brush, indicatorX, 11, 3, Height - 22);
        }
    }

    sealed class ActionButton : PaintedButton
    {
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            SetRoundedRegion(this, 12);
        }
    }

    sealed partial class KeyboardPreviewPanel : Control
    {
        bool dark;

        /// <summary>
        /// Not a tab stop, and reported to accessibility tools as a graphic.
        /// </summary>
        public KeyboardPreviewPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
        }

        public void SetPalette(bool useDarkPalette)
        {
            // Stored, then invalidated so the next paint uses the new palette.
            dark = useDarkPalette;
            Invalidate();
        }
    }
}
