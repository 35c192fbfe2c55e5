/*
 * Builds and drives the settings window. RebuildUi throws away the whole control tree and
 * recreates the sidebar, header and four pages, using the Label, Row, Group and Stack factories,
 * whose resize handlers re-flow rows as the window changes size. SelectPage switches between pages
 * by index; index 2 is the purchase page and records a paywall view. SetVolume pushes one volume
 * value to preferences, audio, both sliders and the caption. ValidateSettingsInteractions
 * exercises navigation, the enable switch and tray volume syncing, and throws on the first
 * mismatch.
 */
using System.Drawing;
using System.Windows.Forms;
using Torlevio.Core;

namespace Torlevio.Windows;

internal sealed partial class MainForm : Form
{
    private void SetVolume(int percent)
    {
        // Out-of-range input is clamped first, so 150 becomes 100 and -5 becomes 0, before it is
        // stored as a fraction (37 becomes 0.37).
        percent = Math.Clamp(percent, 0, 100);
        preferences.Volume = percent / 100d;
        audio.SetVolume(preferences.Volume);
        // syncingVolume is true only while the sliders and caption below are updated, and the
        // finally block resets it even if one of those updates throws.
        syncingVolume = true;
        try
        {
            // Disposed controls are skipped, such as those left from before a RebuildUi. A slider
            // is written only when its value differs, so setting the same value twice does
            // nothing.
            if (audioVolumeSlider is { IsDisposed: false } slider && slider.Value != percent) slider.Value = percent;
            if (trayVolumeSlider is { IsDisposed: false } traySlider && traySlider.Value != percent) traySlider.Value = percent;
            if (audioVolumeCaption is { IsDisposed: false } caption) caption.Text = $"{text.Get("volume")} · {percent}%";
            SyncTrayVolumeSelection();
        }
        finally
        {
            syncingVolume = false;
        }
        // Preferences are saved only after the flag is cleared and every control shows the new
        // value.
        SavePreferences();
    }

    /// <summary>
    /// A MaximumSize of 760 wide and 0 high lets an AutoSize label wrap at 760 pixels while growing
    /// to any height. Headings are 18pt bold with larger margins; body text is 10.5pt regular.
    /// </summary>
    private Label Label(string value, bool heading = false) => new()
    {
        Text = value, AutoSize = true, MaximumSize = new Size(760, 0),
        Font = new Font(UiFontName, heading ? 18 : 10.5f, heading ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(4, heading ? 6 : 7, 4, heading ? 12 : 9)
    };

    private static FlowLayoutPanel Stack()
    {
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(32, 14, 32, 24) };
        stack.Resize += (_, _) =>
        {
            // Height 0 counts as non-compact, as does anything 600 or taller; only heights from 1
            // to 599 switch to the tighter spacing.
            var compact = stack.ClientSize.Height is > 0 and < 600;
            stack.SuspendLayout();
            stack.Padding = compact ? new Padding(32, 8, 32, 8) : new Padding(32, 14, 32, 24);
            // Only groups holding SettingsCard rows are resized. Their height is recomputed from
            // the row count, so for 3 rows compact gives 3*50+12=162 and normal gives 3*62+16=202,
            // matching Group's initial size.
            foreach (var panel in stack.Controls.OfType<RoundedFlowPanel>().Where(panel => panel.Controls.OfType<SettingsCard>().Any()))
            {
                var rowHeight = compact ? 50 : 62;
                var padding = compact ? 6 : 8;
                panel.Padding = new Padding(padding);
                panel.Margin = new Padding(0, 0, 0, compact ? 8 : 16);
                foreach (Control row in panel.Controls) row.Height = rowHeight;
                panel.Height = panel.Controls.Count * rowHeight + padding * 2;
            }
            // Below 400 pixels wide, widths are left as they are, but layout must still be resumed
            // because it was suspended above.
            if (stack.ClientSize.Width < 400)
            {
                stack.ResumeLayout(true);
                return;
            }
            // Width is capped at 760. For example, a 700-pixel client with normal padding (64
            // horizontal) gives 700-64-18=618.
            var preferredWidth = Math.Min(760, stack.ClientSize.Width - stack.Padding.Horizontal - 18);
            foreach (var row in stack.Controls.OfType<SettingsCard>()) row.Width = preferredWidth;
            foreach (var panel in stack.Controls.OfType<RoundedFlowPanel>()) panel.Width = preferredWidth;
            foreach (var label in stack.Controls.OfType<Label>()) label.MaximumSize = new Size(preferredWidth, 0);
            stack.ResumeLayout(true);
        };
        return stack;
    }

    /// <summary>
    /// Builds a two-column card: the label takes 56% on the left, capped at 410 wide, and the
    /// control takes 44% anchored right. A ToggleSwitch takes its accessible name from the label
    /// text.
    /// </summary>
    private TableLayoutPanel Row(string label, Control control)
    {
        var row = new SettingsCard { Width = 760, Height = 62, ColumnCount = 2, RowCount = 1, Padding = new Padding(18, 4, 18, 4), Margin = new Padding(0) };
        row.ColumnStyles.Add(new(SizeType.Percent, 56));
        row.ColumnStyles.Add(new(SizeType.Percent, 44));
        var labelControl = Label(label);
        labelControl.MaximumSize = new(410, 0);
        labelControl.Anchor = AnchorStyles.Left;
        row.Controls.Add(labelControl, 0, 0);
        control.Anchor = AnchorStyles.Right;
        if (control is ToggleSwitch) control.AccessibleName = label;
        row.Controls.Add(control, 1, 0);
        return row;
    }

    /// <summary>
    /// Initial height is 62 per row plus 8 padding top and bottom, e.g. 2 rows give 140. Every row
    /// but the last draws a divider. Rows are sized to the inner width, 760-16=744, and the Resize
    /// handler keeps them at the group's client width minus padding.
    /// </summary>
    private static RoundedFlowPanel Group(params TableLayoutPanel[] rows)
    {
        var group = new RoundedFlowPanel { Width = 760, Height = rows.Length * 62 + 16, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 16) };
        for (var index = 0; index < rows.Length; index++)
        {
            if (rows[index] is SettingsCard card)
            {
                card.Grouped = true;
                card.DrawDivider = index < rows.Length - 1;
            }
            rows[index].Width = group.Width - group.Padding.Horizontal;
            group.Controls.Add(rows[index]);
        }
        group.Resize += (_, _) =>
        {
            foreach (Control row in group.Controls) row.Width = group.ClientSize.Width - group.Padding.Horizontal;
        };
        return group;
    }

    private void RebuildUi(int selectedTab = 0)
    {
        // building stays true until the new tree is complete; UpdateAccess runs only after it is
        // cleared again.
        building = true;
        WindowsIntegration.SetNativeColorMode(preferences.Appearance);
        SuspendLayout();
        // The old controls are copied out and removed from the form before being disposed, so the
        // form never holds a disposed child while the new tree is built.
        var previous = Controls.Cast<Control>().ToArray();
        Controls.Clear();
        foreach (var control in previous) control.Dispose();

        Text = WindowTitle;
        // Only the "ar" language code switches the form, and the nav button alignment and padding
        // below, to right-to-left.
        RightToLeft = text.Code == "ar" ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = text.Code == "ar";
        Font = new Font(UiFontName, 10.5f);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 208));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pageHost = new Panel { Dock = DockStyle.Fill };
        // The order here must match the pages array below: a nav button's index selects the page
        // at the same position, and index 2 is the purchase page.
        pageControls = [BuildGeneral(), BuildAudio(), BuildPurchase(), BuildAbout()];
        foreach (var page in pageControls)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            pageHost.Controls.Add(page);
        }
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16, 8, 16, 8), WrapContents = false, Tag = "navigation" };
        string[] pages = [text.Get("general"), text.Get("audio"), text.Get("purchase_torlevio"), text.Get("about")];
        navButtons = pages.Select((name, index) =>
        {
            var navButton = new NavigationButton
            {
                Text = name, Width = 176, Height = 44, FlatStyle = FlatStyle.Flat,
                Font = new Font(UiFontName, 10.5f),
                TextAlign = text.Code == "ar" ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft,
                Padding = text.Code == "ar" ? new Padding(10, 0, 18, 0) : new Padding(18, 0, 10, 0),
                Margin = new Padding(0, 0, 0, 4), Tag = "navigation-button", TabStop = true
            };
            navButton.FlatAppearance.BorderSize = 0;
            // index is the Select lambda's own parameter, so each button's handler keeps its own
            // page number.
            navButton.Click += (_, _) => SelectPage(index);
            nav.Controls.Add(navButton);
            return navButton;
        }).ToArray();

        var sidebarHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(20, 20, 12, 12), Tag = "sidebar" };
        sidebarHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
        sidebarHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        sidebarHeader.Controls.Add(new StatusBadge { Text = "K", Width = 40, Height = 40, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiFontName, 18, FontStyle.Bold), Tag = "brand-mark", Anchor = AnchorStyles.Left }, 0, 0);
        sidebarHeader.Controls.Add(new Label { Text = "Torlevio\nWindows", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(UiFontName, 12, FontStyle.Bold), Tag = "brand" }, 1, 0);

        var sidebar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Tag = "sidebar" };
        sidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        sidebar.Controls.Add(sidebarHeader, 0, 0);
        sidebar.Controls.Add(nav, 0, 1);
        // ToString(3) shows three version fields, e.g. 1.4.2.
        sidebar.Controls.Add(new Label { Text = $"v{CurrentVersion.ToString(3)}", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Tag = "sidebar-muted", Font = new Font(UiFontName, 8, FontStyle.Bold) }, 0, 2);

        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 88, ColumnCount = 2, RowCount = 1, Padding = new Padding(32, 20, 32, 10), Tag = "content-header" };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        pageTitleLabel = new Label { Text = pages[0], AutoSize = true, Font = new Font(UiFontName, 22, FontStyle.Bold), Anchor = AnchorStyles.Left };
        header.Controls.Add(pageTitleLabel, 0, 0);
        headerStatusLabel = new StatusBadge { Width = 184, Height = 34, AutoEllipsis = true, Font = new Font(UiFontName, 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Right, Tag = "status-badge" };
        header.Controls.Add(headerStatusLabel, 1, 0);
        var content = new Panel { Dock = DockStyle.Fill, Tag = "content" };
        content.Controls.Add(pageHost);
        content.Controls.Add(header);
        root.Controls.Add(sidebar, 0, 0);
        root.Controls.Add(content, 1, 0);
        Controls.Add(root);
        // The requested tab is clamped, so RebuildUi(9) opens the last page instead of being
        // silently ignored by SelectPage.
        SelectPage(Math.Clamp(selectedTab, 0, pageControls.Length - 1));
        ApplyAppearance();
        ResumeLayout();
        building = false;
        UpdateAccess();
    }

    private void SelectPage(
        int index,
        string? source = null,
        IReadOnlyDictionary<string, string>? sourceMetadata = null)
    {
        // Before RebuildUi has run, or with an out-of-range index, the call returns without
        // changing anything.
        if (pageHost is null || navButtons is null || pageControls is null || index < 0 || index >= pageControls.Length) return;
        // Opening the purchase page hides the trial tip. A paywall_view is recorded unless a
        // purchase return is awaited, and only when arriving from another page or when a source is
        // given. Re-clicking the purchase button therefore records nothing, and entry_point falls
        // back to "settings".
        if (index == 2)
        {
            HideTrialTip();
            if (!waitingForPurchaseReturn && (selectedPageIndex != 2 || source is not null))
            {
                var properties = TelemetryParameters.Safe(sourceMetadata);
                properties["entry_point"] = source ?? "settings";
                telemetry.Record("paywall_view", parameters: properties);
            }
        }
        selectedPageIndex = index;
        if (pageTitleLabel is { IsDisposed: false }) pageTitleLabel.Text = navButtons[index].Text;
        // Exactly one page is left visible, the one at index.
        for (var page = 0; page < pageControls.Length; page++) pageControls[page].Visible = page == index;
        pageControls[index].BringToFront();
        StyleNavigation();
    }

    private string BillingErrorMessage(Exception exception)
    {
        // The exception is not inspected; every billing failure maps to the same localized
        // message.
        return text.BillingUnavailable;
    }

    private void ValidateSettingsInteractions()
    {
        // Each check throws InvalidOperationException at the first mismatch, so the routine either
        // passes completely or stops at the first failing step.
        if (navButtons is null || pageControls is null || enabledCheckbox is null) throw new InvalidOperationException("Settings controls are missing");
        // More than two buttons are required because index 2, the purchase page, is treated
        // specially below.
        if (navButtons.Length != pageControls.Length || navButtons.Length <= 2) throw new InvalidOperationException("Settings navigation is incomplete");
        var purchased = license.IsPurchased;
        for (var index = 0; index < navButtons.Length; index++)
        {
            // The purchase button must be hidden exactly when the licence is purchased. Hidden
            // buttons are not clicked.
            var shouldBeVisible = index != 2 || !purchased;
            if (navButtons[index].Visible != shouldBeVisible) throw new InvalidOperationException("Navigation visibility did not match access state for page " + index);
            if (!shouldBeVisible) continue;
            navButtons[index].PerformClick();
            // A click must select that index, show its page and leave no other page visible.
            if (selectedPageIndex != index || !pageControls[index].Visible || pageControls.Count(page => page.Visible) != 1) throw new InvalidOperationException("Navigation did not display page " + index);
        }
        SelectPage(0);

        var initial = preferences.Enabled;
        // The switch is toggled twice through its accessibility action: the first toggle must flip
        // preferences.Enabled and the second must restore it.
        enabledCheckbox.AccessibilityObject.DoDefaultAction();
        if (preferences.Enabled == initial) throw new InvalidOperationException("Enable switch did not respond to its accessibility action");
        enabledCheckbox.AccessibilityObject.DoDefaultAction();
        if (preferences.Enabled != initial) throw new InvalidOperationException("Enable switch could not restore its initial setting");
        if (trayVolumeSlider is null || audioVolumeSlider is null || trayLaunchAtLoginMenu is null) throw new InvalidOperationException("Tray volume or login control is missing");
        var initialVolume = trayVolumeSlider.Value;
        try
        {
            // 37 or 38 is chosen so the new value always differs from the current one, which
            // forces a real change.
            trayVolumeSlider.Value = initialVolume == 37 ? 38 : 37;
            // The audio slider and preferences.Volume are expected to follow the tray slider, with
            // a tolerance of 0.001 for the fraction.
            if (audioVolumeSlider.Value != trayVolumeSlider.Value || Math.Abs(preferences.Volume - trayVolumeSlider.Value / 100d) > 0.001) throw new InvalidOperationException("Tray volume did not sync with audio settings");
        }
        finally
        {
            // The original tray volume is put back even when the sync check throws.
            trayVolumeSlider.Value = initialVolume;
        }
    }
}
