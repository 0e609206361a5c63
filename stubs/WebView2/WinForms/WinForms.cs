/*
 * Stand-in for Microsoft.Web.WebView2.WinForms: the WebView2 control, drawn here as a read-only
 * text area with the page's text and what passes between page and host, above an input line
 * that stands in for the page's script and the user (see CoreWebView2.Input).
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };
        readonly TextBox input = new TextBox { Dock = DockStyle.Bottom, AccessibleName = "page input" };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(input);
            input.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                var line = input.Text;
                input.Clear();
                CoreWebView2.Input(line);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return page.BackColor; } set { page.BackColor = value; } }
        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGoBack; } }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The real method initializes asynchronously with the given environment; this stub ignores
        /// the environment, sets CoreWebView2 at once and returns an already completed task.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
                CoreWebView2.Show = delegate (string text) { if (!IsDisposed) page.AppendText(text.Replace("\n", "\r\n").Replace("\r\r", "\r") + "\r\n"); };
                CoreWebView2.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs e) { NavigationCompleted?.Invoke(this, e); };
            }
            return Task.CompletedTask;
        }

        public void GoBack() { CoreWebView2?.GoBack(); }
        public void Reload() { CoreWebView2?.Reload(); }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); input.Focus(); }
    }
}
