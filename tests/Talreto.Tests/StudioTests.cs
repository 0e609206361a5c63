using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Talreto;
using Xunit;

// The studio tests drive WinForms windows, which Mono's X11 driver runs one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StudioTests
{
    static readonly string Built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../001_Talreto/bin/Debug"));

    [Fact]
    public void OwnedProcessLogsTheChildAndEndsItOnDispose()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var log = Path.Combine(folder, "child.log");
        var child = new OwnedProcess("python3", "-u -c \"import os, time; print('child', os.getpid(), 'up'); time.sleep(60)\"", folder, log);
        var line = new Regex(@"^child (\d+) up", RegexOptions.Multiline);
        for (var i = 0; i < 100 && !line.IsMatch(File.ReadAllText(log)); i++) Thread.Sleep(100);
        var pid = line.Match(File.ReadAllText(log)).Groups[1].Value;
        Assert.NotEmpty(pid);
        Assert.False(child.HasExited);
        child.Dispose();
        for (var i = 0; i < 50 && Directory.Exists("/proc/" + pid); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists("/proc/" + pid));
    }

    [Fact]
    public void CoreSealOpensTheBuiltBackendAndRefusesAnotherFile()
    {
        using (var sealedFile = CoreSeal.Open(Built, "TALRETO.pyz", 0)) Assert.True(sealedFile.Length > 0);
        Assert.Throws<InvalidDataException>(() => CoreSeal.Open(Built, "avatar_runner.pyc", 0));
        Assert.Equal(64, Convert.FromBase64String(CoreSeal.WebKey()).Length);
    }

    static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }

    static void Until(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 30; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    [Fact]
    public void StudioStartsShowsTheOverviewFollowsTheVoiceSessionAndHidesToTheTray()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var restore = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var window = new StudioWindow(Built, restore))
        {
            window.Show();
            Until(() => Field(window, "browser") is WebView2 view && view.CoreWebView2 != null && view.CoreWebView2.Source.StartsWith("http"));
            var browser = (WebView2)Field(window, "browser");
            var page = (TextBox)Field(browser, "page");
            var tray = (NotifyIcon)Field(window, "tray");
            Until(() => page.Text.Contains("TALRETO — Обзор (/)") && !((Control)Field(window, "home")).Visible && tray.Visible);
            Action<string> type = line => typeof(CoreWebView2).GetMethod("Input", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(browser.CoreWebView2, new object[] { line });

            // An outside address is not opened inside the studio.
            type("https://example.com/");
            Until(() => page.Text.Contains("navigation to https://example.com/ cancelled by host"));

            type(new Uri(new Uri(browser.CoreWebView2.Source), "/live").AbsoluteUri);
            Until(() => browser.CoreWebView2.Source.EndsWith("/live"));
            type("{\"type\":\"assistant-live-state\",\"active\":true,\"status\":\"Listening\"}");
            Until(() => Field(window, "widget") is Form widget && widget.Visible);
            Assert.Equal("TALRETO — голосовой эфир включён", tray.Text);
            ((Button)Field(Field(window, "widget"), "stop")).PerformClick();
            Until(() => page.Text.Contains("host → page: {\"type\":\"assistant-live-stop\"}") && !((Form)Field(window, "widget")).Visible);
            type("{\"type\":\"assistant-live-state\",\"active\":false}");
            Until(() => tray.Text == "TALRETO — голосовой эфир выключен");

            window.Close();
            Until(() => !window.Visible);
            Assert.False(window.IsDisposed);
            var exit = (Task<bool>)typeof(StudioWindow).GetMethod("ConfirmExit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
            Until(() => exit.IsCompleted);
            Assert.True(exit.Result);
            var backend = ((Process)Field(Field(window, "backend"), "process")).Id;
            window.Close();
            Until(() => window.IsDisposed && !Directory.Exists("/proc/" + backend));
        }
    }
}
