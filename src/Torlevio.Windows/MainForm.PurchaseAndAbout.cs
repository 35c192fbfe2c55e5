/*
 * Builds the purchase and about pages of the main window, paints every control in a light or dark
 * palette, and reacts to window messages for theme, power, session and single-instance activation.
 * The purchase page stores many of its controls in form fields and publishes updatePurchaseState.
 * That closure refills the offer's text and visibility from the license whenever it is called.
 * ApplyAppearance walks the whole control tree and then restyles navigation. OnHandleCreated runs
 * it after registering for session notifications, which OnHandleDestroyed undoes. UpdateTrayIcon
 * swaps the tray icon between the window icon and a half-transparent copy it owns.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using Torlevio.Core;
using Torlevio.Windows.Updates;
using NAudio.CoreAudioApi;

namespace Torlevio.Windows;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Two columns split 52/48: a story column on the left and a rounded offer panel on the right.
    /// Fields such as accessLabel, purchaseButton, restoreLink and errorLabel point into this tree.
    /// The license-dependent offer text is only filled in when updatePurchaseState runs.
    /// </summary>
    private Control BuildPurchase()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(32, 18, 32, 28), Tag = "purchase-layout" };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));

        var story = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(0, 8, 20, 4) };
        keyboardPreview = new KeyboardPreviewPanel { Width = 340, Height = 174, Margin = new Padding(2, 4, 2, 16), AccessibleName = "Torlevio keyboard sound illustration" };
        story.Controls.Add(keyboardPreview);
        var wordmark = Label("Torlevio  /  Windows", false);
        wordmark.Tag = "muted";
        story.Controls.Add(wordmark);
        var storyTitle = Label(text.Get("paywall_hero_title"), true);
        var storySubtitle = Label(text.Get("paywall_hero_subtitle"), false);
        story.Controls.Add(storyTitle);
        story.Controls.Add(storySubtitle);
        // Captured in a local so the resize handler keeps sizing this page's preview even if the
        // keyboardPreview field is later reassigned.
        var preview = keyboardPreview;
        story.Resize += (_, _) =>
        {
            // Labels wrap at the column width less 40 px but never below 360. The preview is
            // clamped to 260..420, so a 500 px column gives 460 px labels and a 420 px preview
            // (446 clamped).
            storyTitle.MaximumSize = new Size(Math.Max(360, story.ClientSize.Width - 40), 0);
            storySubtitle.MaximumSize = new Size(Math.Max(360, story.ClientSize.Width - 40), 0);
            foreach (var label in new[] { wordmark, storyTitle, storySubtitle })
            {
                label.MaximumSize = new Size(Math.Max(360, story.ClientSize.Width - 40), 0);
            }
            preview.Width = Math.Min(420, Math.Max(260, story.ClientSize.Width - 54));
        };
        var offer = new RoundedFlowPanel { Dock = DockStyle.Top, Height = 500, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(22, 22, 22, 16), Margin = new Padding(8, 0, 0, 0) };
        // Caps each offer child at the panel's inner width minus 44 px, with a floor of 1, so
        // auto-sized labels wrap instead of widening the panel. The price cluster is centred
        // instead: a 333 px panel with the 245 px cluster gives edgeGap 44 and a left margin of
        // 22. Negative gaps clamp to zero.
        static void SizeWrappingControl(Panel parent, Control control)
        {
            control.MaximumSize = new Size(Math.Max(1, parent.ClientSize.Width - 44), 0);
            if (control.Tag?.ToString() == "offer-price-cluster")
            {
                var edgeGap = parent.ClientSize.Width - control.Width - 44;
                control.Margin = new Padding(Math.Max(0, edgeGap / 2), 2, 0, 10);
            }
        }

        // Sizing is reapplied on layout, resize and visibility changes, so wrap widths hold from
        // the first time the panel is shown.
        offer.Layout += (_, _) => { foreach (Control control in offer.Controls) SizeWrappingControl(offer, control); };
        offer.Resize += (_, _) => { foreach (Control control in offer.Controls) SizeWrappingControl(offer, control); };
        offer.VisibleChanged += (_, _) => Invoke(() => { foreach (Control control in offer.Controls) SizeWrappingControl(offer, control); });
        // The tag is matched by SizeWrappingControl for centring and by ApplyAppearance to give
        // the cluster the surface colour.
        var priceCluster = new Panel { Width = 245, Height = 78, Margin = new Padding(2, 2, 2, 10), Tag = "offer-price-cluster" };
        var badge = new StatusBadge { Name = "one-time-purchase-badge", Text = text.Get("paywall_one_time"), Width = 184, Height = 29, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiFontName, 9, FontStyle.Bold), Tag = "status-badge", Margin = Padding.Empty };
        // Placeholder text that updatePurchaseState overwrites with the localized price.
        var price = Label("US$6.99", true);
        price.AutoSize = false;
        price.Font = new Font(UiFontName, 28, FontStyle.Bold);
        price.TextAlign = ContentAlignment.MiddleLeft;
        price.Margin = Padding.Empty;
        priceCluster.Controls.Add(price);
        priceCluster.Controls.Add(badge);
        offer.Controls.Add(priceCluster);
        offer.Controls.Add(Label(text.Get("paywall_benefit_sounds"), false));
        offer.Controls.Add(Label(text.Get("paywall_benefit_apps_windows"), false));
        var trialCopy = Label(text.Get("paywall_trial_subtitle"), false);
        purchaseTrialCopy = trialCopy;
        offer.Controls.Add(trialCopy);
        // Left empty here; updatePurchaseState writes the license status into it. The "status" tag
        // gives it the accent colour.
        accessLabel = Label("", false);
        accessLabel.Tag = "status";
        offer.Controls.Add(accessLabel);
        var activeBenefits = Label(text.Get("paywall_benefit_control"), false);
        offer.Controls.Add(activeBenefits);
        var startUsing = new ActionButton { Text = text.StartUsing, Width = 245, Height = 46, Tag = "primary", Margin = new Padding(2, 18, 2, 8) };
        startUsing.Click += (_, _) => ShowSettings();
        offer.Controls.Add(startUsing);
        var buy = new ActionButton { Text = $"{text.Get("paywall_direct_cta")} · US$6.99", Width = 245, Height = 46, Tag = "primary", Margin = new Padding(2, 8, 2, 8) };
        purchaseButton = buy;
        buy.Click += async (_, _) => await RunBillingAsync(BuyAsync);
        offer.Controls.Add(buy);
        // Two equal columns put the activation check on the left and restore on the right. Each
        // link sets its own right-to-left reading for the "ar" text code.
        var secondaryLinks = new TableLayoutPanel { Name = "purchase-secondary-links", Width = 245, Height = 30, ColumnCount = 2, RowCount = 1, RightToLeft = RightToLeft.No, Margin = new Padding(2, 0, 2, 8), Padding = Padding.Empty };
        secondaryLinks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        secondaryLinks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        secondaryLinks.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var check = new LinkLabel { Text = text.Get("paywall_check_activation"), Dock = DockStyle.Fill, Font = new Font(UiFontName, 9.5f, FontStyle.Regular), LinkBehavior = LinkBehavior.HoverUnderline, AutoEllipsis = false, TextAlign = ContentAlignment.TopLeft, RightToLeft = text.Code == "ar" ? RightToLeft.Yes : RightToLeft.No, Margin = new Padding(0, 4, 6, 4), AccessibleName = text.Get("paywall_check_activation") };
        purchaseCheckButton = check;
        // The link stays disabled for the whole pending-checkout refresh and is re-enabled even if
        // it throws. Passing true afterwards only refreshes price and badge, because the
        // access-dependent block below runs for false or null.
        check.LinkClicked += async (_, _) => { check.Enabled = false; try { await RunBillingAsync(license.RefreshPendingCheckoutAsync); } finally { check.Enabled = true; } updatePurchaseState?.Invoke(true); };
        var restoreHeading = new LinkLabel
        {
            Text = text.Get("restore_purchase"), Dock = DockStyle.Fill, Font = new Font(UiFontName, 9.5f, FontStyle.Regular), LinkBehavior = LinkBehavior.HoverUnderline, AutoEllipsis = false,
            TextAlign = ContentAlignment.TopLeft, RightToLeft = text.Code == "ar" ? RightToLeft.Yes : RightToLeft.No,
            Margin = new Padding(6, 4, 0, 4), AccessibleName = text.Get("restore_purchase")
        };
        secondaryLinks.Controls.Add(check, 0, 0);
        secondaryLinks.Controls.Add(restoreHeading, 1, 0);
        offer.Controls.Add(secondaryLinks);
        var hint = Label(text.WindowsRestoreHint, false);
        hint.Tag = "muted";
        // The key is masked with the system password character while typed.
        var keyBox = new TextBox { Width = 245, Height = 32, PlaceholderText = text.Get("enter_license_key"), AccessibleName = text.Get("enter_license_key"), UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiFontName, 9.5f), Margin = new Padding(2, 4, 2, 8) };
        var restore = new ActionButton { Text = text.Get("activate"), Width = 245, Height = 38, Margin = new Padding(2, 0, 2, 8) };
        // Blank keys are ignored. The result goes into the shared error field: null on success,
        // the not-active text when ActivateKeyAsync returns false, and dedicated texts for a
        // refused activation or an ArgumentException.
        restore.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(keyBox.Text)) return;
            restore.Enabled = false;
            await RunBillingAsync(async () =>
            {
                try { error = await license.ActivateKeyAsync(keyBox.Text) ? null : text.Get("purchase_not_active"); }
                catch (LicenseActivationRefusedException) { error = text.WindowsActivationRefused; }
                catch (ArgumentException) { error = text.WindowsRestoreHint; }
            });
            restore.Enabled = true;
        };
        offer.Controls.Add(hint);
        offer.Controls.Add(keyBox);
        offer.Controls.Add(restore);
        // restoreEntryControls groups hint, key box and activate button so they can be shown or
        // hidden together through restoreExpanded.
        restoreLink = restoreHeading; restoreEntryControls = [hint, keyBox, restore];
        // compact becomes true once a purchase is seen and keeps the trial copy hidden on later
        // refreshes. adjustingPurchase guards ResizePurchase against re-entry.
        var compact = false; var adjustingPurchase = false;

        // Resizing children can raise layout and resize events on the offer panel, which call back
        // here. The flag ends that recursion, and the finally clears it even if sizing throws.
        void ResizePurchase()
        {
            if (adjustingPurchase) return;
            adjustingPurchase = true;
            try
            {
                foreach (Control control in offer.Controls) SizeWrappingControl(offer, control);
            }
            finally { adjustingPurchase = false; }
        }

        // Applies the restore toggle, re-sizes the wrap widths, then forces the flow panel to lay
        // out again so hidden controls release their space.
        void Relayout()
        {
            foreach (var c in restoreEntryControls) c.Visible = restoreExpanded;
            ResizePurchase();
            offer.PerformLayout();
        }

        // Each click flips the expanded state of the key entry and lays the panel out again.
        restoreHeading.LinkClicked += (_, _) => { restoreExpanded = !restoreExpanded; Relayout(); };
        foreach (var c in restoreEntryControls) c.Visible = restoreExpanded;
        errorLabel = Label("", false);
        errorLabel.ForeColor = Color.DarkRed;
        offer.Controls.Add(errorLabel);
        purchaseCheckoutNote = Label(text.WindowsCheckoutNote, false);
        purchaseCheckoutNote.Tag = "muted";
        offer.Controls.Add(purchaseCheckoutNote);
        layout.Controls.Add(story, 0, 0);
        layout.Controls.Add(offer, 1, 0);
        offer.Resize += (_, _) => ResizePurchase();
        layout.Resize += (_, _) => ResizePurchase();
        // Remembers the last access value shown. Repeated calls with the same value return at
        // once, so two calls with false do the work only once; null means nothing has been shown
        // yet.
        bool? displayedPurchaseState = null;
        updatePurchaseState = (access) =>
        {
            if (displayedPurchaseState == access) return;
            displayedPurchaseState = access;
            // For the "ar" text code the price text is empty, so the price label falls back to the
            // one-time wording.
            var type = text.Code == "ar" ? "primary access" : text.Get("offer_type");
            var priceText = text.Code == "ar" ? "" : text.Get("one_time_price");
            price.Text = priceText.Length == 0 ? text.Get("paywall_one_time") : priceText;
            // Badge width is the measured text of the offer type plus 48 px of padding. The
            // minimum size pins that width.
            var badgeWidth = TextRenderer.MeasureText(type, badge.Font).Width + 48;
            badge.Width = badgeWidth;
            badge.MinimumSize = new Size(badgeWidth, 0);
            badge.Margin = Padding.Empty;
            // Only false or null reach this block; true refreshes just the price and badge above.
            if (access != true)
            {
                var ok = license.IsPurchased;
                // Status priority: purchased first, then identity recovery required, then not
                // active.
                accessLabel.Text = ok ? text.Get("license_active") : license.IdentityRecoveryRequired ? text.Get("license_recovery_required") : text.Get("purchase_not_active");
                accessLabel.Visible = true;
                // When not purchased, a pending error replaces the buy caption, and the next line
                // disables the button while that error is set.
                buy.Text = ok ? text.Get("update_purchase") : (error?.Length > 0 ? error : $"{text.Get("paywall_direct_cta")} · US$6.99");
                buy.Enabled = ok || string.IsNullOrEmpty(error);
                check.Text = text.Get("paywall_check_activation");
                check.Visible = !ok;
                keyBox.Visible = false; restore.Visible = false;
                activeBenefits.Visible = false;
                trialCopy.Text = text.Get("paywall_trial_subtitle");
                trialCopy.Visible = !compact;
                secondaryLinks.Visible = !ok;
                restoreHeading.Visible = !ok || restoreExpanded;
                // A purchase collapses the key entry and sets compact, so later refreshes also
                // hide the trial copy.
                if (ok)
                {
                    keyBox.Visible = false; restore.Visible = false;
                    compact = true;
                    restoreExpanded = false; foreach (var c in restoreEntryControls) c.Visible = false;
                }
                Relayout();
            }
        };
        return layout;
    }

    /// <summary>
    /// Stacks the name, tagline, version row with an update check, site links and a recovery-code
    /// copier. The recovery controls are also stored in fields so other code can show them.
    /// </summary>
    private Control BuildAbout()
    {
        var page = Stack();
        page.Controls.Add(Label("Torlevio", true));
        var tagline = Label("Mechanical Keyboard Sounds", false); tagline.Tag = "muted"; page.Controls.Add(tagline);
        page.Controls.Add(Label("Authentic mechanical keyboard sound on every keystroke.", false));
        var checkUpdates = new ActionButton { Text = text.Get("check_for_updates"), AutoSize = true };
        // The button is disabled during the interactive check and re-enabled in finally, so a
        // failed check cannot leave it disabled.
        checkUpdates.Click += async (_, _) => { checkUpdates.Enabled = false; try { await CheckUpdatesAsync(interactive: true); } finally { checkUpdates.Enabled = true; } };
        // Version shows three components; if the assembly has no version, the label ends after the
        // prefix and a space.
        page.Controls.Add(Group(Row(text.Get("version") + " " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3), checkUpdates)));
        var links = new RoundedFlowPanel { Width = 760, Height = 82, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(14, 20, 14, 12), Margin = new Padding(0, 8, 0, 0) };
        (string key, string page)[] items = [("terms", "terms"), ("privacy", "privacy"), ("support", "support")];
        // Each link builds its address from a fixed site root plus the localized website code.
        // Privacy adds a windows segment and a trailing slash; the other keys append their path
        // directly.
        foreach (var (id, sitePath) in items)
        {
            var item = new LinkLabel { Text = text.Get(id), AutoSize = true, Font = new Font("Segoe UI", 10F), Margin = new Padding(4, 8, 10, 8) };
            item.Click += (_, _) =>
            {
                const string website = "https://website.example/";
                var url = sitePath == "privacy" ? $"{website}{text.WebsiteCode}/windows/privacy/" : $"{website}{text.WebsiteCode}/{sitePath}";
                WindowsIntegration.Open(url);
            };
            links.Controls.Add(item);
        }
        // Starts hidden; other code reaches it through aboutRecoveryLink to show it.
        var copyRecovery = new LinkLabel
        {
            Name = "copy-recovery-code", Text = text.CopyRecoveryCode, AutoSize = true, Visible = false,
            Font = new Font("Segoe UI", 10F), Margin = new Padding(4, 8, 10, 8)
        };
        var recoveryFeedback = Label("", false);
        recoveryFeedback.Tag = "muted";
        recoveryFeedback.Visible = false;
        aboutRecoveryLink = copyRecovery;
        aboutRecoveryFeedback = recoveryFeedback;
        // Disables the link and hides old feedback while the code is read. The message defaults to
        // the unavailable text and changes to copied only when a non-empty code exists and the
        // license is purchased.
        copyRecovery.LinkClicked += async (_, _) =>
        {
            copyRecovery.Enabled = false; recoveryFeedback.Visible = false;
            var message = text.RecoveryCodeUnavailable;
            try
            {
                var code = await license.ReadRecoveryCodeAsync();
                // The page can be disposed while the read is awaited, so nothing is touched after
                // that.
                if (copyRecovery.IsDisposed) return;
                if (!string.IsNullOrEmpty(code) && license.IsPurchased)
                {
                    // Clipboard access can throw ExternalException when another process holds the
                    // clipboard. That is caught and leaves the unavailable message.
                    Clipboard.SetText(code);
                    message = text.RecoveryCodeCopied;
                }
            }
            catch (ExternalException) { }
            catch (ObjectDisposedException) { return; }
            finally { if (!copyRecovery.IsDisposed) copyRecovery.Enabled = true; }
            if (recoveryFeedback.IsDisposed) return;
            recoveryFeedback.Text = message;
            // Feedback appears only while the license reports that a recovery code can be copied.
            recoveryFeedback.Visible = license.CanCopyRecoveryCode;
        };
        links.Controls.Add(copyRecovery);
        page.Controls.Add(links);
        page.Controls.Add(recoveryFeedback);
        return page;
    }

    /// <summary>
    /// Dark applies for the "Dark" setting, or for "System" when the OS is dark; &amp;&amp; binds
    /// tighter than ||. Six palette colours are picked once and used for every control.
    /// </summary>
    private void ApplyAppearance()
    {
        var dark = preferences.Appearance == "Dark" || preferences.Appearance == "System" && WindowsIntegration.IsSystemDark();
        var background = dark ? Color.FromArgb(17, 25, 32) : Color.FromArgb(247, 249, 249);
        var sidebar = dark ? Color.FromArgb(12, 20, 27) : Color.FromArgb(18, 45, 56);
        var surface = dark ? Color.FromArgb(28, 39, 48) : Color.White;
        var foreground = dark ? Color.FromArgb(238, 246, 248) : Color.FromArgb(22, 35, 45);
        var muted = dark ? Color.FromArgb(154, 174, 185) : Color.FromArgb(104, 122, 133);
        var accent = dark ? Color.FromArgb(113, 215, 230) : Color.FromArgb(12, 119, 148);
        // Recursive: styles each child and then its descendants, so the whole tree under the form
        // is covered.
        void Paint(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // First match wins: brand mark, status badges, transparent labels and check boxes,
                // sidebar or navigation, cards and rounded panels, the price cluster or track bars
                // inside cards, input and button fill, and otherwise the page background.
                control.BackColor = Equals(control.Tag, "brand-mark") ? dark ? accent : Color.FromArgb(39, 164, 184) : control is StatusBadge ? (dark ? Color.FromArgb(29, 65, 76) : Color.FromArgb(222, 239, 244)) : control is System.Windows.Forms.Label or CheckBox ? Color.Transparent : Equals(control.Tag, "sidebar") || Equals(control.Tag, "navigation") ? sidebar : control is SettingsCard or RoundedFlowPanel ? surface : Equals(control.Tag, "offer-price-cluster") || (control is TrackBar && parent is SettingsCard) ? surface : control is ComboBox or Button or TextBox ? dark ? Color.FromArgb(39, 54, 64) : Color.FromArgb(236, 242, 244) : background;
                // Error and audio-status labels are checked first, so their red wins over any tag.
                control.ForeColor = control == errorLabel || control == audioStatusLabel ? Color.IndianRed : Equals(control.Tag, "brand-mark") || Equals(control.Tag, "brand") ? Color.White : Equals(control.Tag, "sidebar-muted") ? Color.FromArgb(151, 180, 190) : Equals(control.Tag, "status") || Equals(control.Tag, "status-badge") ? accent : control is TrackBar ? accent : Equals(control.Tag, "muted") ? muted : foreground;
                // Applied after the chain, so picture boxes always get the surface colour whatever
                // the chain chose.
                if (control is PictureBox) control.BackColor = surface;
                if (control is SettingsCard settingsCard) settingsCard.SetBorderColor(dark ? Color.FromArgb(50, 66, 75) : Color.FromArgb(224, 232, 235));
                if (control is RoundedFlowPanel roundedPanel) roundedPanel.SetBorderColor(dark ? Color.FromArgb(50, 66, 75) : Color.FromArgb(224, 232, 235));
                if (control is ToggleSwitch toggle) toggle.SetColors(accent, dark ? Color.FromArgb(96, 111, 126) : Color.FromArgb(168, 181, 192));
                // Navigation buttons are skipped here because StyleNavigation sets their colours
                // from the selected page.
                if (control is Button flatButton && !Equals(flatButton.Tag, "navigation-button"))
                {
                    flatButton.FlatStyle = FlatStyle.Flat;
                    flatButton.FlatAppearance.BorderSize = 0;
                    flatButton.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(51, 70, 80) : Color.FromArgb(222, 236, 240);
                    if (Equals(flatButton.Tag, "primary"))
                    {
                        flatButton.BackColor = accent;
                        flatButton.ForeColor = dark ? Color.FromArgb(10, 37, 48) : Color.White;
                        flatButton.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(146, 229, 239) : Color.FromArgb(8, 103, 129);
                    }
                }
                if (control is LinkLabel link)
                {
                    link.LinkColor = accent;
                }
                Paint(control);
            }
        }
        BackColor = background;
        ForeColor = foreground;
        Paint(this);
        // The preview may not exist yet if the purchase page has not been built.
        keyboardPreview?.SetPalette(dark);
        StyleNavigation();
        // The native call needs a window handle. It passes 1 for dark or 0 for light with a 4-byte
        // size, and its result is discarded.
        if (IsHandleCreated)
        {
            var use = dark ? 1 : 0;
            _ = DwmSetWindowAttribute(Handle, 20, ref use, 4);
        }
    }

    /// <summary>
    /// Recomputes the same dark test as ApplyAppearance. It then marks the button at
    /// selectedPageIndex with the active colours and the others with the sidebar colours.
    /// </summary>
    private void StyleNavigation()
    {
        if (navButtons is null)
        {
            return;
        }
        var dark = preferences.Appearance == "Dark" || preferences.Appearance == "System" && WindowsIntegration.IsSystemDark();
        var activeForeground = dark ? Color.FromArgb(113, 215, 230) : Color.FromArgb(136, 225, 236);
        var activeBackground = dark ? Color.FromArgb(28, 61, 72) : Color.FromArgb(36, 80, 95);
        var sidebar = dark ? Color.FromArgb(12, 20, 27) : Color.FromArgb(18, 45, 56);
        var inactiveForeground = dark ? Color.FromArgb(167, 188, 198) : Color.FromArgb(189, 211, 218);
        for (var index = 0; index < navButtons.Length; index++)
        {
            var button = navButtons[index];
            // Buttons from a torn-down page may still sit in the array; disposed ones are skipped.
            if (button.IsDisposed)
            {
                continue;
            }
            button.BackColor = index == selectedPageIndex ? activeBackground : sidebar;
            button.ForeColor = index == selectedPageIndex ? activeForeground : inactiveForeground;
            button.FlatAppearance.MouseOverBackColor = activeBackground;
            button.FlatAppearance.MouseDownBackColor = activeBackground;
            button.SetSelected(index == selectedPageIndex);
        }
    }

    /// <summary>
    /// The base call runs first so Handle is valid before registering and painting with it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        EnsureSessionNotifications();
        ApplyAppearance();
    }

    /// <summary>
    /// Unregisters before the base call, while Handle still refers to the live window.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (sessionNotificationsRegistered)
        {
            _ = WTSUnRegisterSessionNotification(Handle);
            sessionNotificationsRegistered = false;
        }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Returns early when already registered or when there is no handle. The flag takes the native
    /// result, so a failed registration can be retried by a later call.
    /// </summary>
    private void EnsureSessionNotifications()
    {
        if (sessionNotificationsRegistered || !IsHandleCreated)
        {
            return;
        }
        lastSessionRegistrationAttempt = DateTime.UtcNow;
        sessionNotificationsRegistered = WTSRegisterSessionNotification(Handle, 0);
    }

    /// <summary>
    /// Does nothing until the keyboard hook exists. Otherwise it aborts hotkey capture, clears
    /// held-key state and queued audio, and sets lastDeviceCheck to its earliest value.
    /// </summary>
    private void ResetInputAfterSystemChange()
    {
        if (keyboard is null)
        {
            return;
        }
        CancelHotkeyRecording();
        keyboard.ResetKeys();
        audio.ClearPlayback();
        lastDeviceCheck = DateTime.MinValue;
    }

    /// <summary>
    /// Restores the hotkey button caption to the saved shortcut, or to the record prompt when none
    /// is saved.
    /// </summary>
    private void CancelHotkeyRecording()
    {
        keyboard?.CancelRecording();
        if (hotkeyButton is not null && !hotkeyButton.IsDisposed)
        {
            hotkeyButton.Text = preferences.HotkeyScanCode is { } scanCode
                ? KeyboardHook.HotkeyLabel(scanCode, preferences.HotkeyModifiers)
                : text.Get("record_hotkey");
        }
    }

    protected override void WndProc(ref Message message)
    {
        var wParam = (int)message.WParam;
        // Theme rebuilds only apply with the "System" appearance. BeginInvoke defers the rebuild
        // until after this message is processed.
        if (message.Msg is WmSettingChange or WmThemeChanged && preferences?.Appearance == "System" && IsHandleCreated)
        {
            BeginInvoke(() => RebuildUi(selectedPageIndex));
        }
        // The listed power and session codes reset keyboard and audio state. Precedence groups
        // each message test with its own wParam codes.
        if (message.Msg == WmPowerBroadcast && wParam is 0x0004 or 0x0012 || message.Msg == WmWtsSessionChange && wParam is >= 0x0001 and <= 0x0004 or 0x0007 or 0x0008)
        {
            ResetInputAfterSystemChange();
        }
        // An activation message of 0 means none is registered. A match is handled here and not
        // passed to the base procedure.
        if (SingleInstance.ActivationMessage != 0 && message.Msg == SingleInstance.ActivationMessage)
        {
            BeginInvoke(() => ShowSettings());
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// With reduced opacity off, the tray uses the window icon and the faded copy is released.
    /// </summary>
    private void UpdateTrayIcon()
    {
        if (!preferences.ReduceTrayOpacity)
        {
            tray.Icon = Icon;
            fadedTrayIcon?.Dispose();
            fadedTrayIcon = null;
            return;
        }
        // Halves every pixel's alpha, e.g. 255 becomes 127, keeping colour channels unchanged.
        using var bitmap = Icon.ToBitmap();
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                bitmap.SetPixel(x, y, Color.FromArgb(pixel.A / 2, pixel.R, pixel.G, pixel.B));
            }
        }
        // GetHicon creates a native icon that Icon.FromHandle does not own. The icon is cloned,
        // and the handle is destroyed in finally. The old faded icon is disposed only after the
        // tray holds the new one.
        var handle = bitmap.GetHicon();
        try
        {
            using var source = Icon.FromHandle(handle);
            var faded = (Icon)source.Clone();
            tray.Icon = faded;
            fadedTrayIcon?.Dispose();
            fadedTrayIcon = faded;
        }
        finally { DestroyIcon(handle); }
    }
}
