/*
 * The installer's own controls: the two mode choices, the flat buttons, the framed surfaces around
 * the folder field and the requirements, the side panel that shows the brand and the current stage,
 * and the progress bar. In high contrast they use the system colours.
 */
using System.Drawing;
using System.Windows.Forms;

internal sealed class InstallChoice : RadioButton {
    public InstallChoice(string text, bool selected) {
        Text = text;
        Checked = selected;
        AutoSize = true;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI Semibold", 10.5F);
    }
}

internal sealed class InstallButton : Button {
    /// <summary>
    /// Primary buttons are a plain accent block; the others keep a one-pixel frame.
    /// </summary>
    public InstallButton(bool primary) {
        Cursor = Cursors.Hand;
        FlatAppearance.BorderSize = primary ? 0 : 1;
        FlatAppearance.BorderColor = InstallSurface.Frame;
    }
}

internal sealed class InstallSurface : TableLayoutPanel {
    internal static readonly Color Frame = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(214, 212, 228);
    private readonly bool accented;

    /// <summary>
    /// An accented surface is tinted; a plain one is framed, and its frame takes the accent colour
    /// while a control inside it has the focus.
    /// </summary>
    public InstallSurface(bool accented) {
        this.accented = accented;
        DoubleBuffered = true;
        BackColor = SystemInformation.HighContrast ? SystemColors.Window : accented ? Color.FromArgb(245, 243, 255) : Color.White;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (accented) return;
        var focused = ContainsFocus;
        using (var pen = new Pen(focused && !SystemInformation.HighContrast ? Installer.Accent : Frame, focused ? 2 : 1))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

internal sealed class SetupSignal : Control {
    private Bitmap brand;
    private string stage = "";
    private int percent;
    private bool done;

    public SetupSignal() {
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.StatusBar;
        BackColor = Installer.Accent;
        ForeColor = SystemInformation.HighContrast ? SystemColors.HighlightText : Color.White;
    }

    /// <summary>
    /// False when the system asks for fewer animations; the installer then shows a still progress
    /// bar instead of a marquee.
    /// </summary>
    public static bool MotionEnabled { get { return SystemInformation.UIEffectsEnabled; } }

    public void LoadBrand(Icon icon) {
        brand = icon == null ? null : new Icon(icon, 64, 64).ToBitmap();
        Invalidate();
    }

    /// <summary>
    /// A negative percent means the amount of work is unknown and shows no number; done adds a
    /// check mark.
    /// </summary>
    public void SetStage(string text, int percent, bool done) {
        stage = text;
        this.percent = percent;
        this.done = done;
        AccessibleName = percent < 0 ? text : text + " · " + percent + " %";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        var g = e.Graphics;
        if (brand != null) g.DrawImage(brand, 32, 36, 64, 64);
        using (var title = new Font("Segoe UI Semibold", 20F))
        using (var body = new Font("Segoe UI", 10.5F))
        using (var ink = new SolidBrush(ForeColor)) {
            g.DrawString("TALRETO", title, ink, 28, 112);
            var bottom = Height - 40;
            if (percent >= 0) g.DrawString(done ? "✓" : percent + " %", title, ink, 28, bottom - 84);
            g.DrawString(stage, body, ink, new RectangleF(30, bottom - 36, Width - 60, 40));
            g.FillRectangle(ink, 32, bottom, (Width - 64) * (done ? 100 : System.Math.Max(0, percent)) / 100, 3);
        }
    }
}

internal sealed class SetupMeter : ProgressBar {
    public SetupMeter() {
        Dock = DockStyle.Top;
        Height = 8;
        Minimum = 0;
        Maximum = 100;
    }
}
