/*
 * Runs the form's startup sequence and lays out the purchase page. StartupCheck either runs a
 * self-check that loads every sound pack, plays a sound through each one, replays window messages
 * and exercises settings, then exits with any failure stored in error, or runs normal startup:
 * purchase returns, launch-at-login, update check, license refresh and trial reminder.
 * PurchasePageLayout holds the purchase page's controls and keeps their sizes and scrolling in
 * step with the window width and purchase state. Its adjusting flags stop its layout handlers from
 * re-entering themselves.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using Torlevio.Core;

namespace Torlevio.Windows;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// In check mode every failure stores a message in error and exits right away, so the first
    /// failure is what gets reported.
    /// </summary>
    private async void StartupCheck()
    {
        // The field is read and cleared in one step, so the ticket is handled by at most one run.
        string? purchaseTicket = this.purchaseTicket; this.purchaseTicket = null;
        if (startupCheck)
        {
            // The check needs exactly 14 packs; any other count fails before any pack is loaded.
            if (packs.Count != 14) { error = $"Expected 14 sound packs, found {packs.Count}"; Application.Exit(); return; }
            // Taken once: without an output device each pack is only loaded and the playback part
            // is skipped.
            bool outputAvailable = audio.OutputAvailable;
            if (requireAudio && !outputAvailable) { error = "An audio output device is required for the playback check."; Application.Exit(); return; }
            // Kept so the preference in use before the check can be put back at 41, since every
            // load replaces it.
            string originalPackId = preferences.SoundPackId;
            foreach (var pack in packs)
            {
                await SelectPackAsync(pack.Id);
                // A load counts as failed if it set error or did not change SoundPackId to the
                // requested id.
                if (error != null || preferences.SoundPackId != pack.Id) { error = $"Could not load sound pack {pack.Id}: {error}"; Application.Exit(); return; }
                if (outputAvailable)
                {
                    if (!audio.OutputAvailable) { error = $"Audio output stopped while checking {pack.Id}."; Application.Exit(); return; }
                    long before = audio.RenderedSoundCount;
                    audio.Play(30);
                    // Waits in 25 ms steps, up to 80 times (about 2 seconds), for the
                    // rendered-sound counter to move past its value from before Play.
                    for (int i = 0; i < 80 && audio.RenderedSoundCount == before; ++i) await Task.Delay(25);
                    if (audio.RenderedSoundCount == before) { error = $"Audio callback did not receive the A-key sound from {pack.Id}."; Application.Exit(); return; }
                    ++audioSmokePackCount;
                }
            }
            await SelectPackAsync(originalPackId);
            if (error != null) { error = $"Could not restore sound pack {originalPackId}: {error}"; Application.Exit(); return; }
            // Synthetic messages go straight to WndProc, so the form's own handlers for these two
            // messages run without the system sending them.
            var resume = Message.Create(Handle, WmPowerBroadcast, (nint)18, IntPtr.Zero);
            WndProc(ref resume);
            var session = Message.Create(Handle, WmWtsSessionChange, (nint)8, IntPtr.Zero);
            WndProc(ref session);
            try { ValidateSettingsInteractions(); } catch (Exception exception) { error = $"Settings interaction check failed: {exception.Message}"; Application.Exit(); return; }
            string? screenshotDirectory = Environment.GetEnvironmentVariable("TORLEVIO_SMOKE_SCREENSHOT_DIR");
            // A screenshot failure sets error but does not return early; the exit on the next line
            // still runs.
            if (!string.IsNullOrWhiteSpace(screenshotDirectory)) try { CaptureSettingsScreenshots(screenshotDirectory); } catch (Exception exception) { error = $"Settings screenshot check failed: {exception.Message}"; }
            Application.Exit(); return;
        }
        // Hiding happens before the first await, so a hidden start should not show the window
        // while startup work runs.
        if (startHidden) Hide();
        if (creemPurchaseReturn)
        {
            // The flag is cleared before the await, so this branch cannot run twice.
            creemPurchaseReturn = false;
            await HandleCreemPurchaseReturnAsync(purchaseTicket);
            purchaseTicket = null;
            // If the purchase return still needs more steps, the form closes with quitting set;
            // otherwise the chosen pack is loaded.
            if (waitingForPurchaseReturn) { quitting = true; Close(); return; }
            await SelectPackAsync(preferences.SoundPackId);
            return;
        }
        // Launch-at-login is only applied when no ticket is present. If registration fails with
        // one of the listed errors, the preference is switched off, saved and shown, so the
        // failure is not retried on each start.
        if (purchaseTicket == null && preferences.LaunchAtLogin)
        {
            try { WindowsIntegration.EnsureLaunchAtLogin(); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException or InvalidOperationException)
            {
                preferences.LaunchAtLogin = false; SavePreferences(); SyncLaunchAtLoginSelection();
            }
        }
        if (purchaseTicket != null)
        {
            await HandlePurchaseReturnAsync(purchaseTicket);
            if (waitingForPurchaseReturn) { quitting = true; Close(); return; }
            await SelectPackAsync(preferences.SoundPackId);
            return;
        }
        // The update check runs without being awaited; its task is discarded.
        _ = CheckUpdatesAsync(false);
        await SelectPackAsync(preferences.SoundPackId);
        // When identity recovery is needed, the settings page opens on its restore entry and the
        // license refresh below is skipped.
        if (license.IdentityRecoveryRequired)
        {
            SelectPage(2, "settings", null);
            if (restoreEntryControls?[1] is TextBox field) field.Focus();
            return;
        }
        // Only the listed network, data and crypto errors become a billing message; any other
        // exception is not caught here.
        try { await license.RefreshAsync(); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or JsonException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { error = BillingErrorMessage(exception); UpdateAccess(); }
        if (license.AwaitingActivation) license.StartPolling();
        // The reminder only shows when the app is disabled and TryRecordTrialReminder returns
        // true; the preferences are saved before the page opens.
        if (!preferences.Enabled && preferences.TryRecordTrialReminder(DateTimeOffset.UtcNow, license.IsPurchased))
        {
            SavePreferences();
            ShowSettings();
            SelectPage(2, "trial_expired", null);
        }
    }

    /// <summary>
    /// The first-launch time goes out as Unix milliseconds, or null when it is not set.
    /// </summary>
    private Task<bool> ReportTelemetryAsync(IReadOnlyList<TelemetryEvent> events)
        => license.ReportTelemetryAsync(events, analyticsSession, analyticsVersion, preferences.FirstLaunchUtc?.ToUnixTimeMilliseconds());

    /// <summary>
    /// The new combination goes to both the stored preferences and the live keyboard hook, so it
    /// works without a restart. The button label only changes while the button exists and is not
    /// disposed.
    /// </summary>
    private void SaveHotkey(int scan, int modifiers)
    {
        preferences.HotkeyScanCode = scan; preferences.HotkeyModifiers = modifiers;
        keyboard.HotkeyScan = scan; keyboard.HotkeyModifiers = modifiers;
        if (hotkeyButton is { IsDisposed: false } button) button.Text = KeyboardHook.HotkeyLabel(scan, modifiers);
        SavePreferences();
    }

    /// <summary>
    /// For Arabic ("ar") the text alignment and padding are mirrored to the right. The click
    /// handler keeps index, so each button opens its own page.
    /// </summary>
    private NavigationButton SettingsMenuButton(string name, int index)
    {
        // WinForms has no native vertical-tab control; use a navigation rail of buttons.
        var button = new NavigationButton { Text = name, Width = 176, Height = 44, FlatStyle = FlatStyle.Flat, Font = new Font(UiFontName, 10.5f), TextAlign = text.Code == "ar" ? System.Drawing.ContentAlignment.MiddleRight : System.Drawing.ContentAlignment.MiddleLeft, Padding = text.Code == "ar" ? new Padding(10, 0, 18, 0) : new Padding(18, 0, 10, 0), Margin = new Padding(0, 0, 0, 4), Tag = "navigation-button", TabStop = true };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => SelectPage(index, null, null);
        nav.Controls.Add(button);
        return button;
    }

    private sealed partial class PurchasePageLayout
    {
        /// <summary>
        /// Set while this code changes story.AutoScroll, because that change raises a new layout,
        /// and the layout handler would otherwise call back in.
        /// </summary>
        public bool adjustingStoryScroll;
        public FlowLayoutPanel story;
        public MainForm form;
        public KeyboardPreviewPanel preview;
        public bool adjustingOfferScroll;
        public RoundedFlowPanel offer;
        public ActionButton buy;
        public ActionButton restore;
        public TextBox keyBox;
        public Panel priceCluster;
        public StatusBadge offerTitle;
        public Label price;
        public TableLayoutPanel secondaryLinks;
        public LinkLabel check;
        public LinkLabel restoreHeading;
        public bool adjustingPurchase;
        public TableLayoutPanel layout;
        /// <summary>
        /// Holds the last narrow decision, so padding and visibility are only redone when the width
        /// crosses 760.
        /// </summary>
        public bool compact;
        public Label trialCopy;
        /// <summary>
        /// Null until the first ShowPurchaseState call, so the first call always applies a state.
        /// </summary>
        public bool? displayedPurchaseState;
        public Label activeBenefits;
        public ActionButton startUsing;
        public Label storyTitle;
        public Label storySubtitle;

        internal void UpdateStoryScroll()
        {
            // Returns early when the panel is under 100 px tall or empty; Max would throw on an
            // empty list.
            if (adjustingStoryScroll || story.ClientSize.Height < 100 || story.Controls.Count == 0) return;
            // AutoScrollPosition.Y is zero or negative, so subtracting it gives content positions.
            // Example: Bottom 300, margin 6, scrolled by 50 (Y = -50) gives 356, compared with the
            // client height minus the bottom padding.
            bool overflow = story.Controls.Cast<Control>().Max(control => control.Bottom + control.Margin.Bottom - story.AutoScrollPosition.Y)
                > story.ClientSize.Height - story.Padding.Bottom;
            // AutoScroll is only set when the result differs, which avoids a new layout pass when
            // nothing changed.
            if (story.AutoScroll == overflow) return;
            adjustingStoryScroll = true;
            try { story.AutoScroll = overflow; }
            finally { adjustingStoryScroll = false; }
        }

        internal void StoryLayout(object? sender, LayoutEventArgs e) => UpdateStoryScroll();

        internal Label StoryLabel(string value, bool heading = false)
        {
            Label label = form.Label(value, heading);
            label.MaximumSize = new Size(340, 0);
            label.Margin = new Padding(2, heading ? 8 : 6, 2, heading ? 14 : 6);
            return label;
        }

        internal void StoryResized(object? sender, EventArgs e)
        {
            if (preview.Parent != story) return;
            // The width is kept between 250 and 340. Example: client 400, horizontal padding 40
            // gives 400-40-8 = 352, capped to 340. The preview and the story labels share that
            // width.
            int width = Math.Min(340, Math.Max(250, story.ClientSize.Width - story.Padding.Horizontal - 8));
            preview.Width = width;
            foreach (Label label in story.Controls.OfType<Label>()) label.MaximumSize = new Size(width, 0);
            story.PerformLayout();
            UpdateStoryScroll();
        }

        internal void UpdateOfferScroll()
        {
            if (adjustingOfferScroll || offer.ClientSize.Height < 100) return;
            // Only visible controls count. DefaultIfEmpty(0) lets an empty or fully hidden panel
            // report no overflow instead of throwing.
            bool overflow = offer.Controls.Cast<Control>()
                .Where(control => control.Visible)
                .Select(control => control.Bottom + control.Margin.Bottom - offer.AutoScrollPosition.Y)
                .DefaultIfEmpty(0).Max() > offer.ClientSize.Height - offer.Padding.Bottom;
            if (offer.AutoScroll == overflow) return;
            adjustingOfferScroll = true;
            try { offer.AutoScroll = overflow; }
            finally { adjustingOfferScroll = false; }
        }

        internal void OfferLayout(object? sender, LayoutEventArgs e) => UpdateOfferScroll();

        internal void OfferResized(object? sender, EventArgs e)
        {
            offer.PerformLayout();
            UpdateOfferScroll();
        }

        internal void OfferContentChanged(object? sender, EventArgs e)
        {
            offer.PerformLayout();
            UpdateOfferScroll();
        }

        internal Label OfferLabel(string value, bool heading = false)
        {
            Label label = form.Label(value, heading);
            label.MaximumSize = new Size(245, 0);
            label.Margin = new Padding(2, heading ? 5 : 4, 2, heading ? 9 : 6);
            return label;
        }

        internal void ShowPurchasePage(object? sender, EventArgs e) => form.SelectPage(1, null, null);

        internal void LayoutPriceCluster(int width)
        {
            priceCluster.Width = width;
            // The title badge is its text width plus 20, at least 88 and at most the cluster
            // width. The price sits below it at y 29 with height 49, which fills the fixed 78 px
            // height.
            int titleWidth = Math.Min(width, Math.Max(88, TextRenderer.MeasureText(offerTitle.Text, offerTitle.Font).Width + 20));
            offerTitle.Width = titleWidth;
            offerTitle.Location = Point.Empty;
            price.SetBounds(0, 29, width, 49);
            priceCluster.Height = 78;
        }

        internal void ToggleRestore(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            form.restoreExpanded = !form.restoreExpanded;
            // On collapse the offer scrolls back to the top. On expand, access and layout are
            // updated first so the restore controls exist at their final positions before the
            // scroll and focus.
            if (!form.restoreExpanded) offer.AutoScrollPosition = Point.Empty;
            form.UpdateAccess();
            LayoutPurchase();
            if (form.restoreExpanded)
            {
                offer.ScrollControlIntoView(restore);
                keyBox.Focus();
            }
        }

        internal void LayoutOffer()
        {
            // The width stays between 185 and 320, even if the panel is narrower than 185.
            // Example: client 300 and padding 36 gives 256.
            int width = Math.Max(185, Math.Min(320, offer.ClientSize.Width - offer.Padding.Horizontal - 8));
            secondaryLinks.Width = width;
            // Each of the two link columns gets half the width less 6, and never less than 1.
            int column = Math.Max(1, width / 2 - 6);
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
            int linkHeight = Math.Max(
                TextRenderer.MeasureText(check.Text, check.Font, new Size(column, int.MaxValue), flags).Height,
                TextRenderer.MeasureText(restoreHeading.Text, restoreHeading.Font, new Size(column, int.MaxValue), flags).Height);
            // The link row is at least 32 px scaled by DPI (48 at 144 DPI), or the taller wrapped
            // link text plus 8.
            secondaryLinks.Height = Math.Max((int)Math.Ceiling(32 * form.DeviceDpi / 96d), linkHeight + 8);
            foreach (Control control in offer.Controls)
            {
                if (control == preview) control.Width = width;
                else if (control == priceCluster) LayoutPriceCluster(width);
                else if (control is LinkLabel link) link.Width = width;
                else if (control is Label label) label.MaximumSize = new Size(width, 0);
                else if (control is Button or TextBox) control.Width = width;
            }
        }

        internal void LayoutPurchase()
        {
            // Under 100 px wide the layout is skipped. The flag stops the size and layout events
            // raised below from calling back in.
            if (adjustingPurchase || layout.ClientSize.Width < 100) return;
            adjustingPurchase = true;
            try
            {
                bool narrow = layout.ClientSize.Width < 760;
                if (narrow != compact)
                {
                    compact = narrow;
                    layout.SuspendLayout();
                    layout.Padding = narrow ? new Padding(22, 18, 22, 28) : new Padding(32, 18, 32, 28);
                    preview.Height = narrow ? 148 : 174;
                    preview.Margin = narrow ? new Padding(2, 4, 2, 10) : new Padding(2, 4, 2, 16);
                    trialCopy.Visible = !narrow && !form.restoreExpanded && !form.license.IsPurchased;
                    form.accessLabel.Visible = !narrow && !form.license.IsPurchased;
                    layout.ResumeLayout(true);
                }
                // Narrow padding is reduced further while restore is expanded, leaving the bottom
                // padding at zero to make room for the key entry.
                Padding offerPadding = narrow
                    ? form.restoreExpanded ? new Padding(18, 8, 18, 0) : new Padding(18, 14, 18, 8)
                    : new Padding(22, 22, 22, 16);
                if (offer.Padding != offerPadding) offer.Padding = offerPadding;
                // The offer is at most 360 px tall when purchased and 500 otherwise, and at most
                // the free height, which counts as at least 240.
                int available = Math.Max(240, layout.ClientSize.Height - layout.Padding.Vertical);
                offer.Height = Math.Min(form.license.IsPurchased ? 360 : 500, available);
                LayoutOffer();
                // The offer is laid out before the story, and both are laid out before the scroll
                // checks so those see the final sizes.
                offer.PerformLayout();
                story.PerformLayout();
                UpdateStoryScroll();
                UpdateOfferScroll();
            }
            finally { adjustingPurchase = false; }
        }

        internal void OfferSizeChanged(object? sender, EventArgs e) => LayoutOffer();

        internal void LayoutResized(object? sender, EventArgs e) => LayoutPurchase();

        internal void ShowPurchaseState(bool purchased)
        {
            // Repeats of the same state are ignored, so scroll positions and texts are only reset
            // when the state really changes.
            if (layout.IsDisposed || displayedPurchaseState == purchased) return;
            displayedPurchaseState = purchased;
            // Restore starts expanded only for an unpurchased license that needs identity
            // recovery.
            form.restoreExpanded = !purchased && form.license.IdentityRecoveryRequired;
            offer.AutoScrollPosition = Point.Empty;
            story.AutoScrollPosition = Point.Empty;
            priceCluster.Visible = !purchased;
            activeBenefits.Visible = purchased;
            startUsing.Visible = purchased;
            // The 760 px threshold matches LayoutPurchase, so the access label stays hidden in the
            // narrow layout.
            form.accessLabel.Visible = !purchased && !(layout.ClientSize.Width < 760);
            storyTitle.Text = form.text.Get(purchased ? "paywall_active_title" : "paywall_hero_title");
            storySubtitle.Text = form.text.Get(purchased ? "thank_you_for_purchasing" : "paywall_hero_subtitle");
            LayoutPurchase();
        }
    }
}
