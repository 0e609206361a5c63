/*
 * These tests drive the Talreto studio window, its child-process helper, its seal check and the
 * installer form through reflection. The studio and seal tests read their files from the built
 * Debug output. Each window test shows a form, then calls Until, which pumps the WinForms message
 * loop while polling private fields. Inputs go in through a non-public Input method on
 * CoreWebView2. Results are read back from the page TextBox's transcript, the tray text and
 * control visibility. Process ends are checked by watching /proc/<pid> disappear.
 */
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
    /// <summary>
    /// Resolves four folders up from the test binary into the Talreto project's Debug output, where
    /// the backend archive and the embedded Python are found.
    /// </summary>
    internal static readonly string Built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Talreto/bin/Debug"));

    /// <summary>Each test runs on its own thread; the windows' async work comes back to it through this context.</summary>
    public StudioTests() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }

    [Fact]
    public void OwnedProcessLogsTheChildAndEndsItOnDispose()
    {
        // A fresh GUID-named temp folder keeps the log of one run from being matched by another.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var log = Path.Combine(folder, "child.log");
        // The -u flag keeps Python's output unbuffered, so the pid line reaches the log while the
        // child is still sleeping.
        var child = new OwnedProcess("python3", "-u -c \"import os, time; print('child', os.getpid(), 'up'); time.sleep(60)\"", folder, log);
        var line = new Regex(@"^child (\d+) up", RegexOptions.Multiline);
        // Polls at most 100 times at 100 ms, about 10 seconds, for the child to write its pid
        // line.
        for (var i = 0; i < 100 && !line.IsMatch(File.ReadAllText(log)); i++) Thread.Sleep(100);
        var pid = line.Match(File.ReadAllText(log)).Groups[1].Value;
        Assert.NotEmpty(pid);
        Assert.False(child.HasExited);
        child.Dispose();
        // On Linux a live process has a /proc/<pid> folder, so this waits up to about 5 seconds
        // after Dispose for it to vanish.
        for (var i = 0; i < 50 && Directory.Exists("/proc/" + pid); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists("/proc/" + pid));
    }

    [Fact]
    public void CoreSealOpensTheBuiltBackendAndRefusesAnotherFile()
    {
        // The archive from the build must open and be non-empty, while another file in the same
        // folder is refused with InvalidDataException.
        using (var sealedFile = CoreSeal.Open(Built, "TALRETO.pyz", 0)) Assert.True(sealedFile.Length > 0);
        Assert.Throws<InvalidDataException>(() => CoreSeal.Open(Built, "avatar_runner.pyc", 0));
        // WebKey is base64 text that must decode to exactly 64 bytes.
        Assert.Equal(64, Convert.FromBase64String(CoreSeal.WebKey()).Length);
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a mistyped name fails here with a
    /// NullReferenceException.
    /// </summary>
    internal static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }

    internal static void Until(Func<bool> done)
    {
        // Each 20 ms pass runs DoEvents, letting the window's handlers and continuations posted to
        // this thread's context run. After 30 seconds it stops, and the final assert makes a
        // timeout fail the test.
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 30; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    [Fact]
    public void StudioStartsShowsTheOverviewFollowsTheVoiceSessionAndHidesToTheTray()
    {
        using (var restore = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var window = new StudioWindow(Built, restore))
        {
            window.Show();
            // Waits until the WebView2 core exists and has navigated to an http address served by
            // the backend.
            Until(() => Field(window, "browser") is WebView2 view && view.CoreWebView2 != null && view.CoreWebView2.Source.StartsWith("http"));
            var browser = (WebView2)Field(window, "browser");
            var page = (TextBox)Field(browser, "page");
            var tray = (NotifyIcon)Field(window, "tray");
            Until(() => page.Text.Contains("TALRETO — Обзор (/)") && !((Control)Field(window, "home")).Visible && tray.Visible);
            // The same Input call feeds both navigation addresses and JSON messages into the
            // browser.
            Action<string> type = line => typeof(CoreWebView2).GetMethod("Input", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(browser.CoreWebView2, new object[] { line });

            // An outside address is not opened inside the studio.
            type("https://example.com/");
            Until(() => page.Text.Contains("navigation to https://example.com/ cancelled by host"));

            // Builds /live on the same origin as the current page, so the host allows the
            // navigation.
            type(new Uri(new Uri(browser.CoreWebView2.Source), "/live").AbsoluteUri);
            Until(() => browser.CoreWebView2.Source.EndsWith("/live"));
            type("{\"type\":\"assistant-live-state\",\"active\":true,\"status\":\"Listening\"}");
            Until(() => Field(window, "widget") is Form widget && widget.Visible);
            Assert.Equal("TALRETO — голосовой эфир включён", tray.Text);
            ((Button)Field(Field(window, "widget"), "stop")).PerformClick();
            Until(() => page.Text.Contains("host → page: {\"type\":\"assistant-live-stop\"}") && !((Form)Field(window, "widget")).Visible);
            type("{\"type\":\"assistant-live-state\",\"active\":false}");
            Until(() => tray.Text == "TALRETO — голосовой эфир выключен");

            // Here no installed program is found, and an id from no list is refused.
            type("{\"type\":\"assistant-apps\",\"request_id\":\"a1\"}");
            Until(() => page.Text.Contains("{\"type\":\"assistant-apps\",\"request_id\":\"a1\",\"ok\":true,\"data\":[],\"error\":null}"));
            type("{\"type\":\"assistant-app-launch\",\"request_id\":\"a2\",\"id\":\"x\"}");
            Until(() => page.Text.Contains("\"request_id\":\"a2\",\"ok\":false,\"data\":null,\"error\":\"Программа не найдена. Обновите список в настройках.\"}"));

            // Close only hides the window here, since it stays undisposed until the restore event
            // shows it again.
            window.Close();
            Until(() => !window.Visible);
            Assert.False(window.IsDisposed);
            // A second start signals the restore event.
            restore.Set();
            Until(() => window.Visible);
            // ConfirmExit returns a Task<bool> that completes only while the message loop is
            // pumped, so Until waits for it.
            var exit = (Task<bool>)typeof(StudioWindow).GetMethod("ConfirmExit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
            Until(() => exit.IsCompleted);
            Assert.True(exit.Result);
            // The backend's pid is read before the final Close, which should dispose the window
            // and end that process.
            var backend = ((Process)Field(Field(window, "backend"), "process")).Id;
            window.Close();
            Until(() => window.IsDisposed && !Directory.Exists("/proc/" + backend));
        }
    }

    [Fact]
    public void StudioShowsTheErrorCardWithoutItsPythonAndRetryStartsIt()
    {
        // The temporary root holds only the archive and no embedded Python, so startup must stop
        // on the error card.
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.Copy(Path.Combine(Built, "TALRETO.pyz"), Path.Combine(root, "TALRETO.pyz"));
        using (var restore = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var window = new StudioWindow(root, restore))
        {
            window.Show();
            var home = (StartupScreen)Field(window, "home");
            Until(() => home.RetryButton.Visible && home.OpenLogButton.Visible);
            Assert.Equal("Восстановите встроенный Python 3.11 из комплекта TALRETO.", ((Label)Field(home, "detail")).Text);
            // Copying the built python.exe into place lets Retry get past the error card, which
            // then hides.
            var python = Path.Combine(root, "ACE-Step", "python_embeded", "python.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(python));
            File.Copy(Path.Combine(Built, "ACE-Step", "python_embeded", "python.exe"), python);
            home.RetryButton.PerformClick();
            Until(() => !home.Visible);
            // The private exitRequested flag is set by reflection before this Close.
            typeof(StudioWindow).GetField("exitRequested", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, true);
            window.Close();
        }
    }

    [Fact]
    public void InstallerShowsItsOptionsAndEndsAnInstallInThePayloadsRefusal()
    {
        // The Installer form is created by name from the assembly held in ProgramTests.Setup.
        using (var installer = (Form)Activator.CreateInstance(ProgramTests.Setup.GetType("Installer")))
        {
            installer.Show();
            var title = (Label)Field(installer, "title");
            Assert.Equal("Установка TALRETO", title.Text);
            ((Button)Field(installer, "apply")).PerformClick();
            Until(() => title.Text == "Не удалось установить TALRETO");
            Assert.Equal("Выберите локальную папку на диске.", ((Label)Field(installer, "status")).Text);
            Assert.True(((Control)Field(installer, "options")).Visible);
        }
    }
}
