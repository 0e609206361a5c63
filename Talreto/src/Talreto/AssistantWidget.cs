/*
 * Shows a borderless, topmost status pill that stays out of the taskbar and does not take focus,
 * laid out in 96-DPI units and scaled to the monitor. ShowStatus is the entry point: it updates
 * the text, and only on a show from hidden it sizes for DPI, places the widget top-right on first
 * use, and clamps it to the working area. Left-dragging moves it, clamped to whichever monitor
 * holds the cursor, and later DPI or display messages re-run the layout and clamping. The stop
 * button and a user close both call requestStop instead of closing the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Talreto
{
    /// <summary>
    /// A small independent voice-session indicator that never takes focus away from the user's work.
    /// It has an accessible stop control.
    /// </summary>
    internal sealed class AssistantWidget : Form
    {
        /// <summary>
        /// Called by the stop button and by a user close; the form never hides or closes itself on
        /// those paths.
        /// </summary>
        private readonly Action requestStop;
        /// <summary>
        /// May be null, so painting and disposal check for it.
        /// </summary>
        private readonly Bitmap logo = StartupScreen.SignalMark.LoadMark();
        private readonly Font titleFont = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font statusFont = new Font("Segoe UI", 13.5F, GraphicsUnit.Pixel);
        private readonly Font buttonFont = new Font("Segoe UI", 16F);
        private readonly ToolTip hint = new ToolTip();
        private readonly Button stop = new Button();
        /// <summary>
        /// Read once here, so a later switch of high-contrast mode does not restyle the widget.
        /// </summary>
        private readonly bool highContrast = SystemInformation.HighContrast;
        private string status;
        /// <summary>
        /// Ratio of current DPI to 96; Pixels multiplies layout values by it, and OnPaint applies
        /// it as a transform.
        /// </summary>
        private float scale = 1F;
        /// <summary>
        /// Cursor position inside the client area at mouse down, subtracted from the screen cursor
        /// so the grabbed point stays under the pointer.
        /// </summary>
        private Point dragOffset;
        private bool dragging;
        /// <summary>
        /// Set after the first placement so later shows keep the position the user dragged to.
        /// </summary>
        private bool positioned;

        public AssistantWidget(Action requestStop)
        {
            this.requestStop = requestStop;
            Text = "TALRETO — голосовой эфир";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            Cursor = Cursors.SizeAll;
            BackColor = highContrast ? SystemColors.Window : Color.FromArgb(249, 248, 255);

            stop.AccessibleName = "Остановить эфир и скрыть виджет";
            stop.Text = "×"; stop.Font = buttonFont; stop.Cursor = Cursors.Hand;
            stop.FlatStyle = FlatStyle.Flat; stop.FlatAppearance.BorderSize = 0;
            stop.BackColor = Color.Transparent;
            stop.ForeColor = highContrast ? SystemColors.WindowText : Color.FromArgb(78, 70, 114);
            if (!highContrast) stop.FlatAppearance.MouseOverBackColor = Color.FromArgb(228, 223, 249);
            stop.Click += delegate { requestStop(); };
            Controls.Add(stop);
            hint.SetToolTip(stop, stop.AccessibleName);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            // Together with ShowWithoutActivation, this keeps focus in the user's window when the
            // widget appears or is clicked.
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080; return p; } // noactivate + toolwindow
        }

        /// <summary>Displays a new user-readable state. Repeated identical states are not repainted or announced.</summary>
        public void ShowStatus(string value, Screen screen)
        {
            // Null, empty or whitespace input falls back to the default text.
            if (string.IsNullOrWhiteSpace(value)) value = "Эфир включён";
            // Line breaks become spaces because the status is painted on one unwrapped line with
            // an ellipsis.
            value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (status != value)
            {
                // The tooltip and accessible description carry the full text when the painted line
                // is trimmed.
                status = value; AccessibleDescription = value; hint.SetToolTip(this, value); Invalidate();
            }
            // If already visible, only the text changes; size and position stay as they are.
            if (Visible) return;
            using (Graphics g = CreateGraphics()) ResizeForDpi(g.DpiX);
            if (!positioned)
            {
                Rectangle area = screen.WorkingArea;
                int margin = Pixels(24);
                // At 144 DPI the scale is 1.5, so the width is 426 and the margin 36, leaving the
                // right edge 36 px inside the working area.
                Location = new Point(area.Right - Width - margin, area.Top + margin);
                positioned = true;
            }
            // Clamps in case the stored location is now off-screen after a display change.
            MoveInside(Location, Screen.FromRectangle(Bounds));
            Show();
        }

        private int Pixels(int value) { return (int)Math.Round(value * scale); }

        private void ResizeForDpi(float dpi)
        {
            // At 120 DPI the scale is 1.25, giving a 355×85 client area.
            scale = dpi / 96F;
            ClientSize = new Size(Pixels(284), Pixels(68));
            stop.Bounds = new Rectangle(Pixels(238), Pixels(16), Pixels(36), Pixels(36));
            // Clipping regions make the corners outside the rounded outline and outside the round
            // stop button transparent.
            using (GraphicsPath o = Outline(Width, Height, Pixels(20))) Region = new Region(o);
            using (GraphicsPath c = new GraphicsPath()) { c.AddEllipse(stop.ClientRectangle); stop.Region = new Region(c); }
            Invalidate();
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, clockwise from top-left, and
        /// CloseFigure joins them with straight edges.
        /// </summary>
        private static GraphicsPath Outline(float width, float height, float radius)
        {
            GraphicsPath p = new GraphicsPath(); float d = radius * 2;
            p.AddArc(0, 0, d, d, 180, 90); p.AddArc(width - d, 0, d, d, 270, 90);
            p.AddArc(width - d, height - d, d, d, 0, 90); p.AddArc(0, height - d, d, d, 90, 90);
            p.CloseFigure(); return p;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (highContrast) { base.OnPaintBackground(e); return; }
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(252, 252, 255), Color.FromArgb(243, 239, 255), 20F))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // Drawing below is in 96-DPI units; the outline is 283×67, one unit inside the client
            // area, so the pen stays visible.
            g.ScaleTransform(scale, scale);

            Color text = highContrast ? SystemColors.WindowText : Color.FromArgb(34, 30, 66);
            using (Pen border = new Pen(highContrast ? text : Color.FromArgb(198, 187, 239), 1.6F))
            using (GraphicsPath outline = Outline(283, 67, 20)) g.DrawPath(border, outline);
            if (logo != null) g.DrawImage(logo, 12, 13, 42, 42);
            using (SolidBrush ink = new SolidBrush(text)) g.DrawString("TALRETO", titleFont, ink, 62, 13);

            using (Pen wave = new Pen(highContrast ? text : Color.FromArgb(12, 149, 113), 2.5F))
            {
                wave.StartCap = wave.EndCap = LineCap.Round;
                // Draws six bars 4 units apart from x=119 to 139, each reaching h above and below
                // y=22.
                int x = 119; foreach (int h in new[] { 2, 4, 7, 3, 5, 2 })
                { g.DrawLine(wave, x, 22 - h, x, 22 + h); x += 4; }
            }
            // The 62–233 text box ends before the stop button at 238.
            using (SolidBrush brush = new SolidBrush(highContrast ? text : Color.FromArgb(76, 72, 104)))
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(status, statusFont, brush, new RectangleF(62, 33, 171, 23), format);
        }

        private void MoveInside(Point location, Screen screen)
        {
            Rectangle area = screen.WorkingArea;
            // If the widget is wider than the area, Max wins and the left edge sits at area.Left.
            Location = new Point(Math.Max(area.Left, Math.Min(location.X, area.Right - Width)),
                                 Math.Max(area.Top, Math.Min(location.Y, area.Bottom - Height)));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Capture keeps mouse messages arriving when a fast drag leaves the widget.
            dragOffset = e.Location; dragging = Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The left-button check stops moving if the release was missed.
            if (!dragging || (e.Button & MouseButtons.Left) == 0) return;
            // Clamps to the cursor's monitor, so the widget can move across screens.
            Point cursor = Cursor.Position; MoveInside(new Point(cursor.X - dragOffset.X, cursor.Y - dragOffset.Y), Screen.FromPoint(cursor));
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Losing capture, on release or otherwise, ends the drag.
            if (!Capture) dragging = false;
            base.OnMouseCaptureChanged(e);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // While hidden nothing is laid out; ShowStatus does it on the next show.
            if (!Visible || IsDisposed) return;
            // For this message the low 16 bits of WParam are taken as the new DPI.
            if (m.Msg == 0x02E0) ResizeForDpi(m.WParam.ToInt32() & 0xFFFF);
            if (m.Msg == 0x02E0 || m.Msg == 0x007E || m.Msg == 0x001A)
                MoveInside(Location, Screen.FromRectangle(Bounds));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close is cancelled and turned into a stop request; other close reasons go
            // ahead.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; requestStop(); }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The stop button is disposed as a child control by the base call; this disposes
                // the fonts, tooltip and logo the form owns.
                hint.Dispose();
                if (logo != null) logo.Dispose();
                titleFont.Dispose(); statusFont.Dispose(); buttonFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
