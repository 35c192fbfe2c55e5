using System.Drawing.Drawing2D;

namespace Torlevio.Windows;

sealed partial class MainForm : Form
{
    sealed class RoundedFlowPanel : FlowLayoutPanel
    {
        Color border = Color.Gainsboro;

        public void SetBorderColor(Color color)
        {
            border = color;
            Invalidate();
        }

        /// <summary>
        /// The region depends on the size, so it is rebuilt on every resize.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            SetRoundedRegion(this, 24);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedBorderPath(ClientRectangle, 12);
            using var pen = new Pen(border);
            e.Graphics.DrawPath(pen, path);
        }
    }

    // Cards only stand in groups here: the group draws the rounded border, a card the divider below it.
    sealed class SettingsCard : TableLayoutPanel
    {
        Color divider = Color.Gainsboro;
        public bool Grouped { get; set; }
        public bool DrawDivider { get; set; }

        /// <summary>
        /// Forces a repaint on resize so the divider follows the new width.
        /// </summary>
        public SettingsCard() => ResizeRedraw = true;

        /// <summary>
        /// No Invalidate here, so the colour shows on the next paint.
        /// </summary>
        public void SetBorderColor(Color color) => divider = color;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!DrawDivider) return;
            using var pen = new Pen(divider);
            // The divider sits on the bottom pixel row, inset by the horizontal padding.
            e.Graphics.DrawLine(pen, Padding.Left, Height - 1, Width - Padding.Right, Height - 1);
        }
    }

    sealed class StatusBadge : Label
    {
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The radius is capped by the height so a short badge stays a valid pill.
            SetRoundedRegion(this, Math.Min(16, Height));
        }
    }

    sealed class ToggleSwitch : CheckBox
    {
        Color onColor = Color.SteelBlue, offColor = Color.Gray;

        public ToggleSwitch()
        {
            // With UserPaint the whole switch is drawn here. SupportsTransparentBackColor lets it
            // sit on the card's colour.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
            AutoSize = false;
            Size = new Size(48, 28);
            Cursor = Cursors.Hand;
        }

        public void SetColors(Color on, Color off)
        {
            (onColor, offColor) = (on, off);
            Invalidate();
        }

        protected override AccessibleObject CreateAccessibilityInstance() => new SwitchAccessibleObject(this);

        protected override void OnPaint(PaintEventArgs e)
        {
            // UserPaint skips the default background, so it is painted by hand first.
            OnPaintBackground(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 44×22 track is centred vertically and inset 2 px inside the 48 px width.
            var track = new Rectangle(2, (Height - 22) / 2, 44, 22);
            using (var path = RoundedBorderPath(track, 11))
            using (var brush = new SolidBrush(Checked ? onColor : offColor))
                e.Graphics.FillPath(brush, path);
            // The thumb sits right when checked in left-to-right layouts and is mirrored in
            // right-to-left ones. On the right its x is 46 - 19 = 27, so it ends 3 px inside the
            // track.
            var thumbX = Checked == (RightToLeft != RightToLeft.Yes) ? track.Right - 19 : track.Left + 3;
            e.Graphics.FillEllipse(Brushes.White, thumbX, track.Top + 3, 16, 16);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
        }

        /// <summary>
        /// Reports a check button with its checked state, and the default action toggles it.
        /// </summary>
        sealed class SwitchAccessibleObject(ToggleSwitch owner) : ControlAccessibleObject(owner)
        {
            public override AccessibleRole Role => AccessibleRole.CheckButton;
            public override AccessibleStates State => base.State | (owner.Checked ? AccessibleStates.Checked : AccessibleStates.None);
            public override string DefaultAction => "Toggle";
            public override void DoDefaultAction() => owner.Checked = !owner.Checked;
        }
    }

    sealed class ModernComboBox : ComboBox
    {
        public ModernComboBox() => FlatStyle = FlatStyle.Flat;
    }

    sealed partial class KeyboardPreviewPanel
    {
        // The keyboard illustration is art that cannot be had: a blank placeholder in the palette stands in for it.
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent colour makes the corners outside the rounded path blend in.
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedBorderPath(ClientRectangle, 16);
            using var brush = new SolidBrush(dark ? Color.FromArgb(28, 39, 48) : Color.FromArgb(236, 242, 244));
            e.Graphics.FillPath(brush, path);
        }
    }
}
