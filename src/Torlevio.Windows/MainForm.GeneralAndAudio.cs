/*
 * Builds the General and Audio settings pages of the main form, plus a routine that renders the
 * whole settings window to PNG files in every language and checks that compact layouts fit.
 * Controls made by the build methods write changes straight into preferences, save them, and then
 * call UpdateAccess, RebuildUi or the tray methods. A shared building flag makes those handlers
 * return early while the code sets selections itself. The sync and refresh methods raise that flag
 * around their own updates and then restore its earlier value, so they still work when called
 * during a rebuild.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Torlevio.Core;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Security.Cryptography;

using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsOrientation = System.Windows.Forms.Orientation;

namespace Torlevio.Windows;

sealed partial class MainForm : Form
{
    /// <summary>
    /// For each of eleven languages, picks the language through the real combo box and saves a
    /// full-size PNG of all four pages. It also saves minimum-size versions of pages 0 to 2 and
    /// restore-section versions of the purchase page, then makes a dark-appearance pass for English
    /// and Arabic. Any layout check that fails throws InvalidOperationException, which ends the
    /// run.
    /// </summary>
    private void CaptureSettingsScreenshots(string directory)
    {
        Directory.CreateDirectory(directory);
        // Size, language and appearance are saved here so the finally block can put them back,
        // whether the run completes or a check throws.
        var originalSize = Size;
        var originalText = text.Language;
        var originalLanguage = preferences.Language;
        var originalAppearance = preferences.Appearance;
        var languages = new[] { "en", "zh-Hans", "ja", "ko", "de", "fr", "es", "pt", "ru", "hi", "ar" };
        var pages = new[] { "general", "audio", "purchase", "about" };
        // Finds the lowest visible child edge, including its bottom margin, in content coordinates
        // by subtracting AutoScrollPosition.Y, which is zero or negative. Example: Bottom 300,
        // margin 6, scroll -40 gives 346. The check passes only if there is no vertical scrollbar
        // and that edge is within the client height minus bottom padding. With no visible
        // children, DefaultIfEmpty gives 0.
        void AssertCompactOfferFits(RoundedFlowPanel offer, string state)
        {
            var bottom = offer.Controls.Cast<Control>().Where(control => control.Visible)
                .Select(control => control.Bottom + control.Margin.Bottom - offer.AutoScrollPosition.Y).DefaultIfEmpty(0).Max();
            if (!offer.VerticalScroll.Visible && bottom <= offer.ClientSize.Height - offer.Padding.Bottom) return;

            throw new InvalidOperationException(
                $"Compact {text.Code} {state} content does not fit: " +
                $"client={offer.ClientSize}, bottom={bottom}, padding={offer.Padding}, scroll={offer.VerticalScroll.Visible}; " +
                string.Join("; ", offer.Controls.Cast<Control>().Where(control => control.Visible)
                    .Select(control => $"{control.GetType().Name}:{control.Top}-{control.Bottom}")));
        }

        // Expands the restore-purchase section and captures it, then collapses it again. The offer
        // panel is taken from column 1, row 0 of the page at index 2. The fit check runs only for
        // the compact restore file.
        void CaptureRestore(string filename)
        {
            restoreExpanded = true;
            UpdateAccess();
            var offer = (RoundedFlowPanel)((TableLayoutPanel)pageControls![2]).GetControlFromPosition(1, 0)!;
            offer.PerformLayout();
            if (filename.EndsWith("purchase-restore-compact.png", StringComparison.Ordinal))
                AssertCompactOfferFits(offer, "restore");
            // When all three restore entry controls exist, the input is scrolled into view and the
            // row is focused, so the entry area shows in the image.
            if (restoreEntryControls is { Length: 3 } entry)
            {
                var (row, input) = (entry[1], entry[2]);
                offer.ScrollControlIntoView(input);
                row.Focus();
            }
            using var bitmap = new Bitmap(Width, Height);
            DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
            bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
            // Scroll is reset before collapsing and again after layout, because the layout pass
            // after the collapse can leave the panel scrolled.
            offer.AutoScrollPosition = Point.Empty;
            restoreExpanded = false;
            UpdateAccess();
            offer.PerformLayout();
            offer.AutoScrollPosition = Point.Empty;
        }
        try
        {
            foreach (var language in languages)
            {
                // Single throws if a language id is missing from the combo or appears twice, so
                // each id in the list must match exactly one option.
                var item = languageCombo.Items.Cast<Option>().Single(item => item.Id == language);
                // Setting SelectedItem runs the combo's change handler. The check below confirms
                // that the handler really switched both the text and the preferences language. The
                // combo field is read again on each pass.
                languageCombo.SelectedItem = item;
                if (text.Language != language || preferences.Language != language)
                    throw new InvalidOperationException("Language selection did not update the settings UI");
                var languageDirectory = Path.Combine(directory, language);
                Directory.CreateDirectory(languageDirectory);
                for (var page = 0; page < pages.Length; page++)
                {
                    SelectPage(page);
                    pageHost.PerformLayout();
                    // Writes diagnostic scroll figures for the English purchase story to standard
                    // error only; it has no effect on the screenshots.
                    if (language == "en" && page == 2 && pageControls![page] is TableLayoutPanel purchasePage)
                    {
                        var story = (FlowLayoutPanel)purchasePage.GetControlFromPosition(0, 0)!;
                        Console.Error.WriteLine(
                            $"Purchase story: client={story.ClientSize}, display={story.DisplayRectangle}, " +
                            $"auto={story.AutoScroll}, vertical={story.VerticalScroll.Visible}, scrollY={story.AutoScrollPosition.Y}");
                    }
                    using (var bitmap = new Bitmap(Width, Height))
                    {
                        DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                        bitmap.Save(Path.Combine(languageDirectory, pages[page] + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        // `is "en" or "zh-Hans" or "ar"` tests only the language, so restore
                        // captures run on page 2 for just these three languages.
                        if (page == 2 && language is "en" or "zh-Hans" or "ar")
                            CaptureRestore(Path.Combine(languageDirectory, "purchase-restore.png"));
                        // The general and audio pages must fit at MinimumSize without scrolling.
                        // After the compact capture the size goes back to its original value, so
                        // the next page renders at full size.
                        if (page <= 1)
                        {
                            Size = MinimumSize;
                            pageHost.PerformLayout();
                            var scrollPage = (FlowLayoutPanel)pageControls![page];
                            scrollPage.PerformLayout();
                            if (scrollPage.VerticalScroll.Visible)
                                throw new InvalidOperationException($"Compact {language} {pages[page]} page scrolls");
                            using var compactBitmap = new Bitmap(Width, Height);
                            DrawToBitmap(compactBitmap, new Rectangle(Point.Empty, Size));
                            compactBitmap.Save(Path.Combine(languageDirectory, pages[page] + "-compact.png"), System.Drawing.Imaging.ImageFormat.Png);
                            Size = originalSize;
                        }
                        // At minimum size, the purchase page must still show the one-time badge
                        // (at least 25 px tall, inside its parent) and the restore link (at least
                        // 20 px tall, in a row that ends within the offer). The offer must fit,
                        // and neither column may end up with its own scrollbar.
                        if (page == 2)
                        {
                            var compactTable = (TableLayoutPanel)pageControls![page];
                            var compactStory = (FlowLayoutPanel)compactTable.GetControlFromPosition(0, 0)!;
                            var compactOffer = (RoundedFlowPanel)compactTable.GetControlFromPosition(1, 0)!;
                            Size = MinimumSize;
                            pageHost.PerformLayout();
                            using (var compactBitmap = new Bitmap(Width, Height))
                            {
                                DrawToBitmap(compactBitmap, new Rectangle(Point.Empty, Size));
                                compactBitmap.Save(Path.Combine(languageDirectory, "purchase-compact.png"), System.Drawing.Imaging.ImageFormat.Png);
                                // Find searches all descendants; SingleOrDefault throws if two
                                // badges share the name.
                                var compactBadge = compactOffer.Controls.Find("one-time-purchase-badge", true)
                                    .OfType<StatusBadge>().SingleOrDefault();
                                if (compactBadge == null || !compactBadge.Visible || compactBadge.Height < 25 ||
                                    compactBadge.Top < 0 || compactBadge.Left < 0 ||
                                    compactBadge.Bottom > compactBadge.Parent!.ClientSize.Height ||
                                    compactBadge.Right > compactBadge.Parent.ClientSize.Width)
                                    throw new InvalidOperationException(
                                        "Compact " + language + " purchase page hides the one-time offer badge");
                                if (restoreLink is not { Visible: true, Height: >= 20 } ||
                                    restoreLink.Parent is not TableLayoutPanel restoreRow ||
                                    restoreRow.Bottom > compactOffer.ClientSize.Height)
                                    throw new InvalidOperationException(
                                        "Compact " + language + " purchase page hides the restore purchase action");
                                AssertCompactOfferFits(compactOffer, "purchase");
                                CaptureRestore(Path.Combine(languageDirectory, "purchase-restore-compact.png"));
                                // The nested-scrollbar check comes after CaptureRestore, so it
                                // tests the collapsed state with the scroll reset.
                                if (compactStory.VerticalScroll.Visible || compactOffer.VerticalScroll.Visible)
                                    throw new InvalidOperationException(
                                        $"Compact {language} purchase page has nested scrollbars: " +
                                        $"storyScroll={compactStory.VerticalScroll.Visible}, " +
                                        $"offerScroll={compactOffer.VerticalScroll.Visible}, " +
                                        $"story={compactStory.ClientSize}/{compactStory.DisplayRectangle}, " +
                                        $"offer={compactOffer.ClientSize}/{compactOffer.DisplayRectangle}; " +
                                        $"offerBottom={compactOffer.Controls.Cast<Control>().Where(control => control.Visible).Select(control => control.Bottom + control.Margin.Bottom - compactOffer.AutoScrollPosition.Y).DefaultIfEmpty(0).Max()}; " +
                                        string.Join("; ", compactStory.Controls.Cast<Control>()
                                            .Where(control => control.Visible)
                                            .Select(control => $"{control.GetType().Name}:{control.Top}-{control.Bottom}")));
                            }
                            Size = originalSize;
                        }
                    }
                }
            }
            // The dark pass sets language and appearance directly and rebuilds, without going
            // through the combo. It saves into the en and ar folders made in the first pass.
            preferences.Appearance = "Dark";
            foreach (var language in new[] { "en", "ar" })
            {
                preferences.Language = language;
                text.Language = language;
                RebuildUi(0);
                for (var page = 0; page < pages.Length; page++)
                {
                    SelectPage(page);
                    pageHost.PerformLayout();
                    using var bitmap = new Bitmap(Width, Height);
                    DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                    bitmap.Save(Path.Combine(directory, language, "dark-" + pages[page] + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    if (page == 2 && language == "en")
                        CaptureRestore(Path.Combine(directory, language, "dark-purchase-restore.png"));
                }
            }
        }
        finally
        {
            // The combo handler saved each language it switched to, so the original values are
            // written back and saved, and the UI is rebuilt on page 0.
            Size = originalSize;
            preferences.Appearance = originalAppearance;
            preferences.Language = originalLanguage;
            text.Language = originalText;
            SavePreferences();
            RebuildUi(0);
        }
    }

    /// <summary>
    /// Returns a stack of three setting groups followed by a muted hint. It also stores the enable
    /// toggle and language combo in fields that other methods read.
    /// </summary>
    private Control BuildGeneral()
    {
        var panel = Stack();
        var enabled = new ToggleSwitch { Checked = preferences.Enabled };
        enabledCheckbox = enabled;
        // The enable handler keeps enabledForHook in step with the preference. It saves before
        // refreshing access state and the tray menu, so both show the new value.
        enabled.CheckedChanged += (_, _) =>
        {
            if (building) return;
            preferences.Enabled = enabled.Checked;
            enabledForHook = preferences.Enabled;
            SavePreferences();
            UpdateAccess();
            BuildTrayMenu();
        };

        var login = new ToggleSwitch { Checked = preferences.LaunchAtLogin };
        loginCheckbox = login;
        login.CheckedChanged += (_, _) =>
        {
            if (building) return;
            // If the launch-at-login change cannot be applied, the toggle is put back to match the
            // stored state.
            if (!TrySetLaunchAtLogin(login.Checked)) SyncLaunchAtLoginSelection();
        };

        var trayName = new ToggleSwitch { Checked = preferences.ShowNameInTray };
        trayName.CheckedChanged += (_, _) =>
        {
            preferences.ShowNameInTray = trayName.Checked;
            SavePreferences();
            UpdateAccess();
        };

        var opacity = new ToggleSwitch { Checked = preferences.ReduceTrayOpacity };
        opacity.CheckedChanged += (_, _) =>
        {
            preferences.ReduceTrayOpacity = opacity.Checked;
            UpdateTrayIcon();
            SavePreferences();
        };

        var theme = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
        foreach (var (id, key) in (IEnumerable<(string, string)>)
        [ ("System", "theme_system"), ("Light", "theme_light"), ("Dark", "theme_dark") ])
            theme.Items.Add(new Option(id, text.Get(key)));
        // If the stored appearance matches none of the three ids, FirstOrDefault gives null and
        // nothing is selected.
        theme.SelectedItem = theme.Items.Cast<Option>().FirstOrDefault(item => item.Id == preferences.Appearance);
        theme.SelectedIndexChanged += (_, _) =>
        {
            if (building || theme.SelectedItem is not Option option) return;
            preferences.Appearance = option.Id;
            SavePreferences();
            // Changing the theme rebuilds the whole UI and stays on the current page.
            RebuildUi(selectedPageIndex);
        };
        var themeRow = Row(text.Get("theme"), theme);

        // ids and labels are parallel arrays paired by index. Language names appear in their own
        // script; only the system entry is localized. An unknown stored language falls back to
        // index 0, "system".
        string[] ids = ["system", "en", "zh-Hans", "es", "fr", "ar", "ru", "de", "ja", "pt", "hi", "ko"];
        string[] labels = [
            text.Get("language_system"), "English", "简体中文", "Español", "Français", "العربية", "Русский", "Deutsch", "日本語", "Português", "हिन्दी", "한국어"];
        var language = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
        languageCombo = language;
        for (var i = 0; i < ids.Length; i++) language.Items.Add(new Option(ids[i], labels[i]));
        var selectedLanguage = Array.IndexOf(ids, preferences.Language);
        language.SelectedIndex = selectedLanguage >= 0 ? selectedLanguage : 0;
        language.SelectedIndexChanged += (_, _) =>
        {
            if (building || language.SelectedItem is not Option option) return;
            // The page index is read before RebuildUi, so the rebuilt window opens on the same
            // page.
            var page = selectedPageIndex;
            preferences.Language = option.Id;
            text.Language = option.Id;
            SavePreferences();
            RebuildUi(page);
            BuildTrayMenu();
        };
        var languageRow = Row(text.Get("language"), language);

        // The caption has three states: a press-keys prompt while recording, the label of the
        // current hotkey, or a record prompt when none is set.
        hotkeyButton = new ActionButton
        {
            Text = keyboard.IsRecording ? text.Get("press_keys") :
                preferences.HotkeyScanCode is { } scanCode ? KeyboardHook.HotkeyLabel(scanCode, preferences.HotkeyModifiers) :
                text.Get("record_hotkey"),
            Width = 260,
            Height = 30
        };
        // A click while recording cancels it and restores the previous label; otherwise it starts
        // recording and shows the prompt. This handler does not update the label when a recording
        // finishes.
        hotkeyButton.Click += (_, _) =>
        {
            if (keyboard.IsRecording)
            {
                keyboard.CancelRecording();
                hotkeyButton.Text = preferences.HotkeyScanCode is { } code ? KeyboardHook.HotkeyLabel(code, preferences.HotkeyModifiers) :
                    text.Get("record_hotkey");
            }
            else { keyboard.RecordNextHotkey(); hotkeyButton.Text = text.Get("press_keys"); }
        };
        var hotkeyRow = Row(text.Get("enable_torlevio_hotkey"), hotkeyButton);

        panel.Controls.Add(Group(Row(text.Get("enable_torlevio"), enabled), Row(text.Get("launch_at_login"), login)));
        panel.Controls.Add(Group(
            Row(text.TrayName, trayName),
            Row(text.TrayOpacity, opacity)));
        panel.Controls.Add(Group(themeRow, languageRow, hotkeyRow));
        var hotkeyHint = Label(text.Get("click_to_rerecord_hotkey"), false);
        hotkeyHint.Tag = "muted";
        panel.Controls.Add(hotkeyHint);
        return panel;
    }

    /// <summary>
    /// Pushes the stored enabled state into the toggle with building raised, so its change handler
    /// does not save again. Returns early if the toggle is missing, disposed, or already matches.
    /// </summary>
    private void SyncEnabledSelection()
    {
        if (enabledCheckbox is null or { IsDisposed: true } || enabledCheckbox.Checked == preferences.Enabled) return;
        var wasBuilding = building;
        building = true;
        try { enabledCheckbox.Checked = preferences.Enabled; } finally { building = wasBuilding; }
    }

    /// <summary>
    /// Returns a stack holding the sound-pack and volume group, the background-mode and
    /// output-device group, an info hint and an empty status label. Several controls are stored in
    /// fields for the sync methods.
    /// </summary>
    private Control BuildAudio()
    {
        var panel = Stack();
        var packCombo = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
        soundPackCombo = packCombo;
        // Packs are sorted by where their category sits in CategoryOrder, then by id in ordinal
        // order. A category not in that list gets index -1 and sorts first.
        foreach (var pack in packs.OrderBy(p => SoundPack.CategoryOrder.ToList().IndexOf(p.Category)).ThenBy(p => p.Id, StringComparer.Ordinal))
            packCombo.Items.Add(new Option(pack.Id, pack.Category + " · " + pack.ShortDisplayName));
        packCombo.SelectedItem = packCombo.Items.Cast<Option>().FirstOrDefault(p => p.Id == preferences.SoundPackId);
        packCombo.SelectedIndexChanged += async (_, _) =>
        {
            if (building || packCombo.SelectedItem is not Option option) return;
            await SelectPackAsync(option.Id);
        };

        // Volume is a 0 to 1 fraction mapped to slider steps, e.g. 0.37 becomes 37. A stored value
        // outside 0 to 1 would fall outside the TrackBar range, and the Value setter throws.
        var volume = new TrackBar
        {
            Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 265, Value = (int)Math.Round(preferences.Volume * 100)
        };
        audioVolumeSlider = volume;
        var volumeRow = Row(text.Get("volume") + $" · {volume.Value}%", volume);
        // The caption is the first control in the row and starts at the current percentage; it is
        // kept in a field so it can be rewritten later.
        var volumeCaption = (WinFormsLabel)volumeRow.Controls[0];
        audioVolumeCaption = volumeCaption;
        volume.ValueChanged += (_, _) =>
        {
            // syncingVolume stops slider updates made by code from calling SetVolume again.
            if (!syncingVolume) SetVolume(volume.Value);
        };
        panel.Controls.Add(Group(Row(text.Get("sound_pack"), packCombo), volumeRow));

        var background = new ToggleSwitch { Checked = preferences.BackgroundMode };
        background.CheckedChanged += (_, _) =>
        {
            preferences.BackgroundMode = background.Checked;
            audio.SetBackgroundMode(preferences.BackgroundMode);
            SavePreferences();
        };

        var device = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
        outputDeviceCombo = device;
        // The list is filled before the handler is attached, so the first fill cannot switch the
        // device.
        RefreshOutputDevices();
        device.SelectedIndexChanged += async (_, _) =>
        {
            // selectingOutputDevice and the disabled combo block a second switch while one is
            // still running.
            if (building || selectingOutputDevice || device.SelectedItem is not Option selected) return;
            selectingOutputDevice = true;
            device.Enabled = false;
            try
            {
                // The device switch runs on the thread pool; after the await, the form may already
                // be closed, so the code stops there if it is.
                await Task.Run(() => audio.SelectDevice(selected.Id));
                if (IsDisposed || Disposing) return;
                // The device audio actually ended up on is what gets saved. If it differs from the
                // one picked, the list is refilled so the combo shows the real device.
                preferences.OutputDeviceId = audio.CurrentDeviceId;
                SavePreferences();
                if (selected.Id != audio.CurrentDeviceId && !device.IsDisposed) RefreshOutputDevices();
                lastDeviceCheck = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                {
                    // A BillingUnavailableException shows localized text; any other failure shows
                    // its own message. UpdateAccess then shows the error.
                    error = ex is BillingUnavailableException ? text.BillingUnavailable : ex.Message;
                    UpdateAccess();
                }
            }
            finally
            {
                selectingOutputDevice = false;
                if (!device.IsDisposed) device.Enabled = true;
            }
        };
        panel.Controls.Add(Group(Row(text.Get("background_mode"), background),
                                 Row(text.Get("output_device"), device)));
        var backgroundInfo = Label(text.Get("background_mode_info"), false);
        backgroundInfo.Tag = "muted";
        panel.Controls.Add(backgroundInfo);
        // The dark-red status label starts empty; other code fills it through the field.
        audioStatusLabel = Label("", false);
        audioStatusLabel.ForeColor = Color.DarkRed;
        panel.Controls.Add(audioStatusLabel);
        return panel;
    }

    /// <summary>
    /// Selects the stored pack with building raised, so the change handler does not load it again.
    /// Nothing happens if the id is not listed or is already selected.
    /// </summary>
    private void SyncSoundPackSelection()
    {
        if (soundPackCombo is null or { IsDisposed: true }) return;
        var selected = soundPackCombo.Items.Cast<Option>().FirstOrDefault(item => item.Id == preferences.SoundPackId);
        if (selected is null || soundPackCombo.SelectedItem == selected) return;
        var wasBuilding = building;
        building = true;
        try { soundPackCombo.SelectedItem = selected; } finally { building = wasBuilding; }
    }

    /// <summary>
    /// Fills the device combo with the system-default entry first, then each device except one
    /// whose id is "default", which would be a duplicate. It selects the current device, or the
    /// first entry if that device is not listed. If enumeration throws, the existing items stay as
    /// they are, or a lone default entry is added when the combo is empty.
    /// </summary>
    private void RefreshOutputDevices()
    {
        if (outputDeviceCombo is null or { IsDisposed: true }) return;
        IReadOnlyList<(string Id, string Name)> devices;
        try
        {
            devices = audio.Devices();
        }
        catch
        {
            if (outputDeviceCombo.Items.Count == 0)
            {
                outputDeviceCombo.Items.Add(new Option("default", text.Get("system_default")));
                outputDeviceCombo.SelectedIndex = 0;
            }
            return;
        }
        var wasBuilding = building;
        building = true;
        try
        {
            outputDeviceCombo.Items.Clear();
            outputDeviceCombo.Items.Add(new Option("default", text.Get("system_default")));
            foreach (var (id, name) in devices.Where(item => item.Id != "default")) outputDeviceCombo.Items.Add(new Option(id, name));
            outputDeviceCombo.SelectedItem = outputDeviceCombo.Items.Cast<Option>().FirstOrDefault(item => item.Id == audio.CurrentDeviceId) ?? outputDeviceCombo.Items[0];
        }
        finally { building = wasBuilding; }
    }
}
