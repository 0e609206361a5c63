/*
 * Hosts the studio in one window: it starts the bundled Python backend as a child process, polls
 * for a ready file holding a loopback address, then builds a WebView2 over the startup card and
 * swaps it in once the first page loads. A timer watches the child and the first page load, and
 * either failure tears everything down back to the card with a retry. The tray icon's visibility
 * doubles as the "studio is ready" flag checked by most methods. Closing the window only hides it
 * while the tray is live; a real exit needs ConfirmExit, which polls the backend's job status
 * endpoints first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Talreto
{
    /// <summary>
    /// Main form. Every member runs on the UI thread except the restore wait callback and
    /// HasActiveJob, which reach the UI only through BeginInvoke or an awaited task.
    /// </summary>
    internal sealed class StudioWindow : Form
    {
        private readonly string root;
        private readonly StartupScreen home;
        private readonly System.Windows.Forms.Timer monitor;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip trayMenu;
        private readonly ToolStripMenuItem liveMenu;
        private readonly ToolStripMenuItem stopMenu;
        /// <summary>
        /// Registration that lets another instance signal "show the window"; unregistered in
        /// OnFormClosed.
        /// </summary>
        private RegisteredWaitHandle restoreListener;
        private WebView2 browser;
        private AssistantWidget widget;
        /// <summary>
        /// Set by StopLive and cleared only by SetLiveState(false), so the floating widget cannot
        /// reappear between asking the page to stop and the page confirming it.
        /// </summary>
        private bool stoppingLive;
        private OwnedProcess backend;
        /// <summary>
        /// Loopback origin read from the ready file; null until the backend reports it, which makes
        /// IsStudioUrl reject everything before then.
        /// </summary>
        private Uri startUri;
        /// <summary>
        /// Per-launch file the backend writes its address into; a sibling with ".error" appended
        /// carries a startup failure message.
        /// </summary>
        private string readyFile;
        /// <summary>
        /// Ensures the "running in background" balloon appears only once per session unless the
        /// voice session is on.
        /// </summary>
        private bool trayHintShown;
        /// <summary>
        /// Guards the automatic update check so it runs once per process, not once per page load.
        /// </summary>
        private bool updateChecked;
        /// <summary>
        /// Blocks a second ConfirmExit while the first is still waiting on the status check or
        /// dialog.
        /// </summary>
        private bool checkingExit;
        /// <summary>
        /// Once true, OnFormClosing lets the close through and ShowStudio/HideStudio stop reacting.
        /// </summary>
        private bool exitRequested;
        /// <summary>
        /// Set only in OnFormClosed; every async continuation checks it after awaiting so nothing
        /// touches disposed controls.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Measures the first page load only; it is reset when that load completes, so the
        /// monitor's 30-second limit never fires afterwards.
        /// </summary>
        private readonly Stopwatch pageStartup = new Stopwatch();

        public StudioWindow(string root, EventWaitHandle restore)
        {
            this.root = root;
            Text = "TALRETO — творческая студия";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;

            var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Fits the window to the screen under the cursor: on a 1366×728 working area this
            // gives min(1450, 1326) by min(960, 658), i.e. 1326×658.
            ClientSize = new Size(Math.Min(1450, workingArea.Width - 40), Math.Min(960, workingArea.Height - 70));
            MinimumSize = new Size(640, 450);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 11);
            BackColor = Color.FromArgb(245, 248, 253);

            home = new StartupScreen();
            // Retry reruns the whole launch; StartStudio assumes StopStudio already cleared the
            // previous backend and browser via the failure path.
            home.RetryButton.Click += async delegate { await StartStudio(); };
            home.OpenLogButton.Click += delegate
            {
                var log = Path.Combine(root, "logs", "desktop-backend.log");
                try
                {
                    // Opens the backend log if it exists, otherwise the logs folder, with the
                    // shell's default handler.
                    Process.Start(new ProcessStartInfo(File.Exists(log) ? log : Path.Combine(root, "logs")) { UseShellExecute = true });
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, "Журнал TALRETO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(home);

            // Closing must never accidentally stop local generation or the
            // attached assistant. The tray menu therefore has distinct actions.
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Открыть", null, delegate { ShowStudio(); });
            liveMenu = new ToolStripMenuItem("Голосовой эфир", null, delegate { OpenLive(); });
            stopMenu = new ToolStripMenuItem("Остановить эфир", null, delegate { StopLive(); });
            trayMenu.Items.Add(liveMenu);
            trayMenu.Items.Add(stopMenu);
            trayMenu.Items.Add(new ToolStripSeparator());
            // Exit goes through ConfirmExit, which sets exitRequested so the following Close is
            // not turned into a hide.
            trayMenu.Items.Add("Выход", null, async delegate { if (await ConfirmExit()) Close(); });

            tray = new NotifyIcon
            {
                Icon = Icon ?? SystemIcons.Application,
                ContextMenuStrip = trayMenu
            };
            // It is safe to make every left-click the window activation action,
            // while backgrounding remains explicit in the window's close button.
            tray.MouseClick += RestoreOnLeftClick;
            tray.MouseDoubleClick += RestoreOnLeftClick;
            tray.BalloonTipClicked += delegate { ShowStudio(); };
            // Initial tray state: tooltip says live is off and the stop item is disabled.
            SetLiveState(false);

            // Every 1.8 s checks the child process and the first-load stopwatch; it does nothing
            // until a backend exists.
            monitor = new System.Windows.Forms.Timer { Interval = 1800 };
            monitor.Tick += delegate
            {
                if (backend == null) return;
                // A dead backend means the page can no longer work, so the whole session is torn
                // down and the card shows the error.
                if (backend.HasExited)
                {
                    StopStudio();
                    ShowError("Локальная служба завершилась. Откройте журнал или попробуйте ещё раз.");
                }
                else if (pageStartup.Elapsed > TimeSpan.FromSeconds(30))
                {
                    // Only reachable while pageStartup is running, i.e. the browser was created
                    // but its first navigation has not completed within 30 s.
                    StopStudio();
                    ShowError("Окно студии долго не отвечает. Повторите запуск или откройте журнал.");
                }
            };

            // The window is visible immediately: creating a browser control is
            // useful work, but the user still gets a clear app surface first.
            Shown += async delegate
            {
                // Waits indefinitely (-1) and re-arms after each signal (executeOnlyOnce false).
                // The callback runs on a pool thread, so ShowStudio is marshalled with
                // BeginInvoke; InvalidOperationException is ignored for when the window handle no
                // longer exists.
                restoreListener = ThreadPool.RegisterWaitForSingleObject(restore, delegate
                {
                    try
                    {
                        BeginInvoke(new Action(ShowStudio));
                    }
                    catch (InvalidOperationException) { }
                }, null, -1, false);
                await StartStudio();
            };
        }

        /// <summary>
        /// Launch sequence: validate files, start the backend with per-launch secrets, start
        /// creating the WebView2 environment in parallel, wait for the address, then build the
        /// browser, wire its handlers and navigate. Any failure that still belongs to the current
        /// launch ends in StopStudio plus the error card.
        /// </summary>
        private async Task StartStudio()
        {
            home.Loading(0, "Запускаем TALRETO", "Подключаем локальные службы на этом компьютере.");
            WebView2 loadingView = null;

            try
            {
                var package = Path.Combine(root, "TALRETO.pyz");
                if (!File.Exists(package)) throw new FileNotFoundException("Положите TALRETO.exe в основную папку проекта.", package);
                var logs = Path.Combine(root, "logs");
                Directory.CreateDirectory(logs);
                // A fresh GUID name per launch keeps a stale ready or error file from an earlier
                // attempt from being mistaken for this one.
                readyFile = Path.Combine(logs, "desktop-" + Guid.NewGuid().ToString("N") + ".ready");
                var python = Path.Combine(root, "ACE-Step", "python_embeded", "python.exe");
                if (!File.Exists(python)) throw new FileNotFoundException("Восстановите встроенный Python 3.11 из комплекта TALRETO.", python);
                string nativeToken;
                // 32 random bytes encode to a 44-character Base64 token, which is passed to the
                // backend environment and to ProgramBridge.
                using (var random = RandomNumberGenerator.Create())
                {
                    var bytes = new byte[32];
                    random.GetBytes(bytes);
                    nativeToken = Convert.ToBase64String(bytes);
                }
                // Both variables exist in this process's environment only while the OwnedProcess
                // constructor runs; the finally clears them even if that constructor throws.
                Environment.SetEnvironmentVariable("TALRETO_NATIVE_WRITE_TOKEN", nativeToken);
                try
                {
                    Environment.SetEnvironmentVariable("TALRETO_WEB_KEY", CoreSeal.WebKey());

                    backend = new OwnedProcess(python,
                        "-u -X utf8 " + Quote(package) + " --ready-file " + Quote(readyFile),
                        root, Path.Combine(logs, "desktop-backend.log"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TALRETO_NATIVE_WRITE_TOKEN", null);
                    Environment.SetEnvironmentVariable("TALRETO_WEB_KEY", null);
                }
                // Environment creation is started before waiting for the backend but awaited only
                // after it, so the two run concurrently.
                var environmentOptions = new CoreWebView2EnvironmentOptions("--disable-background-networking");
                var webViewEnvironmentTask = CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(root, "talreto-data", "desktop-webview"),
                    environmentOptions);

                // Discover the fixed endpoint before constructing WebView2. If this
                // local prerequisite fails, no throwaway browser warms up in the
                // background and the startup card remains the complete failure UI.
                var origin = await WaitForDashboard();
                startUri = origin;
                // WaitForDashboard returns null only when closing, so this return also avoids
                // using a null origin.
                if (closing) return;

                home.Loading(1, "Готовим окно", "Подключаем встроенный браузер.");
                // loadingView pins this launch's browser; if StopStudio or a retry replaces or
                // nulls browser, the "loadingView != browser" checks make this launch's
                // continuations bail out.
                loadingView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                browser = loadingView;
                Controls.Add(loadingView);
                // Kept behind the startup card until the first page loads successfully.
                loadingView.SendToBack();
                pageStartup.Restart();
                monitor.Start();
                bool firstLoad = true;

                var webView2Environment = await webViewEnvironmentTask;
                // Re-checked after each await because the window may have closed or a retry may
                // have started in between.
                if (closing || loadingView != browser) return;
                await loadingView.EnsureCoreWebView2Async(webView2Environment);
                if (closing || loadingView != browser) return;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Both bridges are attached to this CoreWebView2 and scoped to startUri;
                // ProgramBridge gets the same token given to the backend.
                new ProgramBridge(this, browser.CoreWebView2, startUri, nativeToken);
                new AssistantBridge(this, browser.CoreWebView2, startUri, root);
                browser.CoreWebView2.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs ev)
                {
                    // The first "talreto-session-online" message from a studio page triggers one
                    // silent update check; the callbacks let it stop once the window is closing
                    // and route any exit through ConfirmExit.
                    if (!closing && IsStudioUrl(ev.Source) && !updateChecked && ev.WebMessageAsJson == "\"talreto-session-online\"")
                    {
                        updateChecked = true;
                        TalretoUpdate.Check(this, root, false, delegate { return !closing; }, ConfirmExit);
                    }
                    // A user-requested check ("talreto-update") is accepted only from the /settings
                    // page and may repeat.
                    if (!closing && IsStudioUrl(ev.Source) && new Uri(ev.Source).AbsolutePath == "/settings" && ev.WebMessageAsJson == "\"talreto-update\"")
                        TalretoUpdate.Check(this, root, true, delegate { return !closing; }, ConfirmExit);
                };
                browser.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs ev)
                {
                    // Only microphone requests are filtered; other permission kinds keep
                    // WebView2's default handling.
                    if (ev.PermissionKind != CoreWebView2PermissionKind.Microphone) return;
                    Uri current;
                    // Microphone is denied unless the window is visible, the request comes from
                    // the studio origin and the current page is /live or /overview.
                    if (!Visible || !IsStudioUrl(ev.Uri) || !Uri.TryCreate(browser.CoreWebView2.Source, UriKind.Absolute, out current) || (current.AbsolutePath != "/live" && current.AbsolutePath != "/overview"))
                        ev.State = CoreWebView2PermissionState.Deny;
                };

                // The bundled app must behave as one application window. Only
                // absolute external destinations leave the local loopback origin.
                browser.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs ev)
                {
                    // Studio-origin navigations proceed; everything else is cancelled, and only
                    // user-initiated ones are handed to OpenExternal's allow-list.
                    if (IsStudioUrl(ev.Uri)) return;
                    ev.Cancel = true;
                    if (ev.IsUserInitiated) OpenExternal(ev.Uri);
                };
                // No popup windows are ever created: studio URLs load in place, and external ones
                // opened by the user are passed on with the current page, which decides whether
                // the loopback exceptions in OpenExternal apply.
                browser.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs ev)
                {
                    ev.Handled = true;
                    if (IsStudioUrl(ev.Uri)) browser.CoreWebView2.Navigate(ev.Uri);
                    else if (ev.IsUserInitiated)
                    {
                        var current = browser.CoreWebView2.Source;
                        var page = IsStudioUrl(current) ? new Uri(current).AbsolutePath : "";
                        OpenExternal(ev.Uri, page == "/welcome", page == "/settings");
                    }
                };

                // Reacts only to the first completed navigation of this launch; later navigations
                // are left to the page.
                browser.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs ev)
                {
                    if (closing || loadingView != browser || !firstLoad) return;
                    firstLoad = false;
                    pageStartup.Reset();

                    if (ev.IsSuccess)
                    {
                        // Never keep the startup card hostage to a hidden
                        // WebView2. Give the final status paint one brief frame.
                        var revealDelay = home.Complete();
                        if (revealDelay > 0) await Task.Delay(revealDelay);
                        if (closing || loadingView != browser) return;
                        home.Hide();
                        loadingView.BringToFront();
                        loadingView.Focus();
                        // Showing the tray marks the studio as ready; from here closing the window
                        // hides it instead of exiting.
                        tray.Visible = true;
                    }
                    else if (home.Visible)
                    {
                        // Deferred with BeginInvoke so the browser is not disposed from inside its
                        // own NavigationCompleted handler.
                        BeginInvoke(new Action(delegate
                        {
                            if (closing || loadingView != browser) return;
                            StopStudio();
                            ShowError("Не удалось открыть страницу студии. Попробуйте ещё раз.");
                        }));
                    }
                };
                home.Loading(2, "Открываем студию", "Загружаем страницу обзора.");
                // Navigating also starts the 30-second first-load window measured by pageStartup.
                browser.CoreWebView2.Navigate(startUri.AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Errors from a launch that was already superseded, or from a closing window, are
                // dropped so they do not tear down the newer session.
                if (closing || (loadingView != null && loadingView != browser)) return;
                StopStudio();
                ShowError("Установите Microsoft Edge WebView2 Runtime и снова откройте TALRETO.");
            }
            catch (Exception error)
            {
                if (closing || (loadingView != null && loadingView != browser)) return;
                StopStudio();
                ShowError(error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Polls every 150 ms for up to 35 s (about 233 checks), failing early if the backend
        /// exits, and returns the address from the ready file.
        /// </summary>
        private async Task<Uri> WaitForDashboard()
        {
            var waiting = Stopwatch.StartNew();
            while (!closing && waiting.Elapsed < TimeSpan.FromSeconds(35))
            {
                if (backend.HasExited)
                {
                    // Prefers the backend's own message from the ".error" file over the generic
                    // one.
                    var errorFile = readyFile + ".error";
                    if (File.Exists(errorFile))
                        throw new InvalidOperationException(File.ReadAllText(errorFile, Encoding.UTF8).Trim());
                    throw new InvalidOperationException("Локальная служба не запустилась. Подробности в журнале TALRETO.");
                }
                if (File.Exists(readyFile))
                {
                    Uri result;
                    if (!Uri.TryCreate(File.ReadAllText(readyFile, Encoding.UTF8).Trim(), UriKind.Absolute, out result)
                        || result.Scheme != Uri.UriSchemeHttp || result.Host != "127.0.0.1" || result.UserInfo.Length != 0)
                        throw new InvalidOperationException("Служба вернула неверный адрес студии.");
                    return result;
                }
                await Task.Delay(150);
            }
            // Returning null instead of throwing lets StartStudio exit quietly when the window
            // closed during the wait.
            if (closing) return null;
            throw new TimeoutException("Локальная служба долго запускается. Откройте журнал TALRETO.");
        }

        /// <summary>
        /// Shared by click and double-click so only the left button restores; the right button
        /// stays free for the context menu.
        /// </summary>
        private void RestoreOnLeftClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) ShowStudio();
        }

        internal void ShowStudio()
        {
            // A singleton silent start may request focus after the user has
            // already closed its window and left it sitting in the tray.
            if (closing || exitRequested) return;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // The browser is focused only once the studio is ready, since before that it may not
            // exist.
            if (tray.Visible) browser.Focus();
        }

        /// <summary>
        /// Hides only a ready, visible window that is not exiting. Each later hide while the voice
        /// session is on shows the balloon again as a microphone reminder.
        /// </summary>
        internal void HideStudio()
        {
            if (!Visible || !tray.Visible || closing || exitRequested) return;
            Hide();
            if (trayHintShown && !liveMenu.Checked) return;
            trayHintShown = true;
            tray.ShowBalloonTip(4500, "TALRETO работает в фоне", liveMenu.Checked
                ? "Микрофон включён. Остановить эфир или выйти можно через меню значка TALRETO."
                : "Нажмите значок TALRETO, чтобы вернуться. Для полного выхода откройте его меню.",
                ToolTipIcon.Info);
        }

        /// <summary>
        /// Called when the voice session starts or stops and from StopStudio; turning off also
        /// clears stoppingLive and hides the widget.
        /// </summary>
        internal void SetLiveState(bool active)
        {
            if (closing) return;
            if (!active)
            {
                stoppingLive = false;
                SetAssistantWidget(false, null);
            }

            // A session that turns on while the window is hidden and was not already on is asked
            // to stop straight away; the menu still shows it as active until SetLiveState(false)
            // arrives.
            if (active && !Visible && !liveMenu.Checked) StopLive();

            tray.Text = active ? "TALRETO — голосовой эфир включён" : "TALRETO — голосовой эфир выключен";
            liveMenu.Checked = active;
            stopMenu.Enabled = active;
        }

        /// <summary>
        /// Shows or hides the floating status widget. Hiding always works; showing requires an
        /// active voice session that is not being stopped and a window that is not exiting.
        /// </summary>
        internal void SetAssistantWidget(bool active, string status)
        {
            if (!active)
            {
                if (widget != null) widget.Hide();
                return;
            }
            if (closing || exitRequested || stoppingLive || !liveMenu.Checked) return;
            // Created lazily with StopLive as its stop action and disposed in StopStudio.
            if (widget == null) widget = new AssistantWidget(StopLive);
            widget.ShowStatus(status, Screen.FromControl(this));
        }

        // The live page may be inspecting another section while the host tray
        // still considers the microphone on, so explicit user commands must not
        // depend solely on where the WebView happens to be navigated.
        private bool OnLivePage(bool includeOverview = false)
        {
            // Example: on "/overview" this returns true only when includeOverview is set or the
            // tray shows live on; "/live" always counts; any non-studio URL returns false.
            var source = browser.CoreWebView2.Source;
            if (!IsStudioUrl(source)) return false;
            var path = new Uri(source).AbsolutePath;
            return path == "/live" || (path == "/overview" && (includeOverview || liveMenu.Checked));
        }

        /// <summary>
        /// Brings the window up and goes to /live unless a live-capable page is already showing.
        /// </summary>
        private void OpenLive()
        {
            ShowStudio();
            if (tray.Visible && !exitRequested && !OnLivePage())
                browser.CoreWebView2.Navigate(new Uri(startUri, "/live").AbsoluteUri);
        }

        /// <summary>
        /// The stop message is posted only to a ready studio page that is /live or /overview, with
        /// /overview accepted regardless of the tray state.
        /// </summary>
        private void StopLive()
        {
            stoppingLive = true;
            SetAssistantWidget(false, null);
            if (tray.Visible && OnLivePage(true))
                browser.CoreWebView2.PostWebMessageAsJson("{\"type\":\"assistant-live-stop\"}");
        }

        /// <summary>
        /// Tri-state check run off the UI thread. It queries four status endpoints in order and
        /// returns true at the first state other than idle, done, stopped or error (including a
        /// non-string state), false if all are finished, and null if any reply lacks "state" or any
        /// request or parse throws.
        /// </summary>
        private static bool? HasActiveJob(Uri origin)
        {
            var serializer = new JavaScriptSerializer();
            try
            {
                foreach (var path in new[] { "/api/status", "/api/video-status", "/api/mix/status", "/api/talreto/chat-status" })
                {
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(origin, path));
                    request.Proxy = null;
                    request.AllowAutoRedirect = false;
                    // 1.2 s per request, so with four endpoints the check is bounded to a few
                    // seconds even if the backend hangs.
                    request.Timeout = request.ReadWriteTimeout = 1200;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        var status = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        object state;
                        if (status == null || !status.TryGetValue("state", out state)) return null;
                        var value = state as string;
                        if (value != "idle" && value != "done" && value != "stopped" && value != "error") return true;
                    }
                }
                return false;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns true, and sets exitRequested, only if the user may exit now. A confirmed-idle
        /// backend exits without a prompt; a busy or unknown state asks first, with "No" as the
        /// default button.
        /// </summary>
        internal async Task<bool> ConfirmExit()
        {
            if (!tray.Visible || checkingExit || exitRequested || closing) return false;
            checkingExit = true;
            try
            {
                var startupView = browser;
                // Runs the blocking HTTP check on the thread pool. browser is captured first so a
                // restart during the wait cancels the exit decision.
                var knownActive = await Task.Run<bool?>(delegate { return HasActiveJob(startUri); });
                if (closing || browser != startupView) return false;
                if (knownActive != false)
                {
                    ShowStudio();
                    var message = knownActive == true
                        ? "В студии есть незавершённое задание."
                        : "Не удалось проверить, закончены ли все задания.";
                    if (MessageBox.Show(this, message + "\n\nПри выходе текущая работа прервётся. Выйти из TALRETO?", "Выход из TALRETO", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return false;
                }
                if (closing || browser != startupView) return false;
                // Must be set before the caller calls Close, otherwise OnFormClosing would turn
                // that close back into a hide.
                exitRequested = true;
                return true;
            }
            finally
            {
                checkingExit = false;
            }
        }

        private string FindPython()
        {
            var local = Path.Combine(root, "ACE-Step", "python_embeded", "python.exe");
            if (File.Exists(local)) return local;
            foreach (var entry in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                var folder = entry.Trim().Trim('"');
                if (folder.Length == 0 || folder.EndsWith("WindowsApps", StringComparison.OrdinalIgnoreCase)) continue;
                var candidate = Path.Combine(folder, "python.exe");
                if (Path.IsPathRooted(candidate) && File.Exists(candidate)) return candidate;
            }
            throw new InvalidOperationException("Нужен встроенный Python из папки ACE-Step или установленный Python 3.10+.");
        }

        private static string Quote(string value)
        {
            // Wraps the path in double quotes so paths containing spaces stay one command-line
            // argument.
            return "\"" + value + "\"";
        }

        private bool IsStudioUrl(string input)
        {
            Uri result;
            // Compares only scheme, host and port with startUri, so any path on the backend origin
            // counts as studio.
            return startUri != null
                && Uri.TryCreate(input, UriKind.Absolute, out result)
                && result.Scheme == startUri.Scheme
                && result.Host == startUri.Host
                && result.Port == startUri.Port
                && result.UserInfo.Length == 0;
        }

        // Convenience pages from the hosted app may leave the WebView. Only
        // clean account destinations are exposed; pages requiring input stay
        // inside the local loopback surface. The PC-only connect helper is the
        // sole exception and is accepted only from TALRETO's startup card.
        private static void OpenExternal(string input, bool fromWelcome = false, bool fromSettings = false)
        {
            Uri result;
            if (!Uri.TryCreate(input, UriKind.Absolute, out result) || result.UserInfo.Length != 0)
                return;
            if (result.Scheme != Uri.UriSchemeHttps &&
                !(fromWelcome && Regex.IsMatch(input, @"\Ahttp://(?:localhost|127\.0\.0\.1):8787/connect#[0-9a-fA-F]{64}\z")) &&
                !(fromSettings && Regex.IsMatch(input, @"\Ahttp://(?:localhost|127\.0\.0\.1):8787/account/(git|learn|profile|subscription|support)\z")))
                return;
            // A Win32Exception, for example when no handler is registered for the link, is
            // ignored.
            try { Process.Start(new ProcessStartInfo(result.AbsoluteUri) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }

        private void ShowError(string message)
        {
            // Restores the window first so a failure reported while in the tray is visible.
            ShowStudio();
            home.Failure(message);
        }

        /// <summary>
        /// Tears down one launch. The tray is hidden first so that, while this runs,
        /// ready-dependent actions see the studio as not ready. Afterwards backend, browser and
        /// readyFile are null and StartStudio can run again.
        /// </summary>
        private void StopStudio()
        {
            tray.Visible = false;
            SetLiveState(false);
            if (widget != null)
            {
                widget.Dispose();
                widget = null;
            }
            monitor.Stop();
            pageStartup.Reset();

            // The managed process owner makes this branch the host cleanup path
            // without calling Environment.Exit(). If the backend already died,
            // dispose is a harmless no-op.
            if (backend != null)
            {
                backend.Dispose();
                backend = null;
            }
            if (browser != null)
            {
                browser.Dispose();
                browser = null;
            }
            // A retry is a genuinely new launch. Old signals must not jointly
            // reveal/focus-steal from it if the backend later exits badly.
            if (readyFile != null)
            {
                // Both per-launch files are removed; a file that is locked or not permitted is
                // left in place rather than failing teardown.
                foreach (var path in new[] { readyFile, readyFile + ".error" })
                {
                    try { File.Delete(path); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                readyFile = null;
            }
        }

        /// <summary>
        /// Alt+Left goes back when possible and F5 or Ctrl+R reloads; both are swallowed so the
        /// form gets no further handling, and all other keys go through normally.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // This is a host-owned browser surface, not a user-facing browse
            // mode.
            if (browser != null && browser.CoreWebView2 != null)
            {
                if (keyData == (Keys.Left | Keys.Alt) && browser.CanGoBack)
                {
                    browser.GoBack();
                    return true;
                }
                if (keyData == Keys.F5 || keyData == (Keys.Control | Keys.R))
                {
                    browser.Reload();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // WinForms passes the X button, Escape and system close as the
            // same event. The exact close reason is the only reliable way to
            // keep local generation resumable while still exiting the app.
            if (e.CloseReason == CloseReason.UserClosing && tray.Visible && !exitRequested)
            {
                e.Cancel = true;
                HideStudio();
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Set first so pending continuations bail out; it also makes SetLiveState inside
            // StopStudio return at once, with the widget still disposed directly.
            closing = true;
            // Stops further restore signals from queuing ShowStudio onto a closing form.
            if (restoreListener != null) restoreListener.Unregister(null);
            StopStudio();
            tray.Dispose();
            trayMenu.Dispose();
            monitor.Dispose();

            base.OnFormClosed(e);
        }
    }
}
