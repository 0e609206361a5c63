/*
 * The startup card shown over the window until the first studio page loads. Loading shows one of
 * the three launch steps with a title and detail line, Complete marks the last step done and
 * returns how long the window should keep the card for that final paint, and Failure shows the
 * error with the Retry and Open log buttons, which StudioWindow wires up.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talreto
{
    internal sealed class StartupScreen : Control
    {
        private const int Steps = 3;
        private readonly PictureBox mark = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(72, 72) };
        private readonly Label title = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 18F, FontStyle.Bold) };
        private readonly Label detail = new Label { AutoSize = false, TextAlign = ContentAlignment.TopCenter };
        private readonly ProgressBar progress = new ProgressBar { Maximum = Steps, Style = ProgressBarStyle.Continuous };

        public Button RetryButton { get; } = new Button { Text = "Повторить", AutoSize = true, Visible = false };
        public Button OpenLogButton { get; } = new Button { Text = "Открыть журнал", AutoSize = true, Visible = false };

        public StartupScreen()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(245, 248, 253);
            mark.Image = SignalMark.LoadMark();
            Controls.AddRange(new Control[] { mark, title, detail, progress, RetryButton, OpenLogButton });
        }

        public void Loading(int step, string heading, string text)
        {
            Show(heading, text, Color.FromArgb(28, 32, 48), false);
            progress.Visible = true;
            progress.Value = Math.Max(0, Math.Min(Steps, step));
        }

        /// <summary>
        /// Fills the last step and returns the delay in milliseconds before the page is revealed.
        /// </summary>
        public int Complete()
        {
            progress.Value = Steps;
            detail.Text = "Готово.";
            Update();
            return 120;
        }

        public void Failure(string message)
        {
            Show("Не удалось запустить TALRETO", message, Color.FromArgb(176, 32, 48), true);
            progress.Visible = false;
        }

        private void Show(string heading, string text, Color color, bool failed)
        {
            title.Text = heading;
            title.ForeColor = color;
            detail.Text = text;
            RetryButton.Visible = OpenLogButton.Visible = failed;
            Visible = true;
            BringToFront();
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            var width = Math.Min(560, Math.Max(200, ClientSize.Width - 40));
            var left = (ClientSize.Width - width) / 2;
            var top = Math.Max(10, ClientSize.Height / 2 - 150);
            mark.Location = new Point((ClientSize.Width - mark.Width) / 2, top);
            title.Bounds = new Rectangle(left, mark.Bottom + 12, width, 40);
            detail.Bounds = new Rectangle(left, title.Bottom + 6, width, 60);
            progress.Bounds = new Rectangle(left, detail.Bottom + 6, width, 8);
            var buttons = RetryButton.Width + 12 + OpenLogButton.Width;
            RetryButton.Location = new Point((ClientSize.Width - buttons) / 2, detail.Bottom + 6);
            OpenLogButton.Location = new Point(RetryButton.Right + 12, RetryButton.Top);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && mark.Image != null) mark.Image.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The TALRETO brand mark, taken from the program's own icon.
        /// </summary>
        internal static class SignalMark
        {
            /// <summary>
            /// Returns a new Bitmap the caller owns, or null when the icon cannot be read.
            /// </summary>
            public static Bitmap LoadMark()
            {
                try
                {
                    using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) return icon == null ? null : icon.ToBitmap();
                }
                catch (Exception) { return null; }
            }
        }
    }
}
