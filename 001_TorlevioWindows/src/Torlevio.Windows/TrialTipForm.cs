namespace Torlevio.Windows;

internal sealed class TrialTipForm : Form
{
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly Localizer text;
    private readonly Func<TimeSpan> remaining;
    private readonly Label remainingLabel;
    private readonly Button unlockButton;
    private readonly Button dismissButton;

    public event Action? UnlockRequested;
    public event Action? DismissRequested;

    public TrialTipForm(Localizer text, string fontName, Func<TimeSpan> remaining)
    {
        this.text = text;
        this.remaining = remaining;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.Window;
        ForeColor = SystemColors.WindowText;
        Font = new Font(fontName, 9.75f);
        if (text.Code == "ar")
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }

        var title = new Label { Text = text.Get("trial_tip_title"), Font = new Font(fontName, 11f, FontStyle.Bold), AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(0, 0, 0, 4) };
        remainingLabel = new Label { AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(0, 0, 0, 10) };
        unlockButton = new Button { Text = text.Get("unlock_full_version"), AutoSize = true, Enabled = false, Margin = new Padding(0, 0, 8, 0) };
        dismissButton = new Button { Text = text.Get("trial_tip_dismiss"), AutoSize = true, Enabled = false, Margin = Padding.Empty };
        unlockButton.Click += (_, _) => UnlockRequested?.Invoke();
        dismissButton.Click += (_, _) => DismissRequested?.Invoke();

        var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        buttons.Controls.AddRange([unlockButton, dismissButton]);
        var content = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 14, 16, 12), Margin = Padding.Empty };
        content.Controls.AddRange([title, remainingLabel, buttons]);
        content.Paint += (_, e) => e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, content.Width - 1, content.Height - 1);
        Controls.Add(content);
        UpdateCopy();
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            return parameters;
        }
    }

    public void UpdateCopy()
    {
        var hours = Math.Max(0, (int)Math.Ceiling(remaining().TotalHours));
        remainingLabel.Text = text.Get("trial_tip_remaining").Replace("%d", hours.ToString());
    }

    public void SetActionsEnabled(bool enabled)
    {
        unlockButton.Enabled = enabled;
        dismissButton.Enabled = enabled;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (Screen.PrimaryScreen is not { } screen) return;
        var area = screen.WorkingArea;
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
    }
}
