namespace Torlevio.Windows;

internal sealed class TrialTipForm : Form
{
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly Localizer text;
    private readonly Label title;
    private readonly Button unlockButton;
    private readonly Button dismissButton;

    public event Action? UnlockRequested;
    public event Action? DismissRequested;

    public TrialTipForm(Localizer text, string fontName)
    {
        this.text = text;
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

        title = new Label { Font = new Font(fontName, 11f, FontStyle.Bold), AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(0, 0, 0, 10) };
        unlockButton = new Button { AutoSize = true, Enabled = false, Margin = new Padding(0, 0, 8, 0) };
        dismissButton = new Button { AutoSize = true, Enabled = false, Margin = Padding.Empty };
        unlockButton.Click += (_, _) => UnlockRequested?.Invoke();
        dismissButton.Click += (_, _) => DismissRequested?.Invoke();

        var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        buttons.Controls.AddRange([unlockButton, dismissButton]);
        var content = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 14, 16, 12), Margin = Padding.Empty };
        content.Controls.AddRange([title, buttons]);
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
        title.Text = text.Get("trial_tip_title");
        unlockButton.Text = text.Get("unlock_full_version");
        dismissButton.Text = text.Get("trial_tip_dismiss");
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
