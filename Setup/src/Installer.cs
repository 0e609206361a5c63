/*
 * Setup window that installs or updates the app into a folder, or checks the files of an existing
 * copy, and then starts the installed program. The constructor builds the layout and wires events.
 * Mode and folder changes go through DescribeMode, and every screen change ends in SetControls,
 * which shows or hides controls from two flags: active (a job is running) and complete (a job
 * finished). Install runs Payload.Run on a worker thread and reports back through Progress
 * callbacks. Cancellation and window closing both go through RequestCancellation, so a running job
 * is never dropped silently.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class Installer : Form {
    /// <summary>
    /// These static colours are read once when the type initialises, so switching high contrast on
    /// or off while the window is open does not change them.
    /// </summary>
    private static readonly Color Ink = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(27, 25, 55);
    private static readonly Color Muted = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(90, 91, 116);
    internal static readonly Color Accent = SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(91, 66, 207);
    private static readonly Color Surface = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(255, 255, 255);
    private readonly RadioButton install = new InstallChoice("Полная установка", true);
    private readonly RadioButton verify = new InstallChoice("Проверка файлов", false);
    private readonly TextBox folder = new TextBox { Dock = DockStyle.Fill, AccessibleName = "Папка TALRETO" };
    private readonly Button browse = ButtonFor("Обзор…", false);
    private readonly Button apply = ButtonFor("Установить", true);
    private readonly Button cancel = ButtonFor("Отменить", false);
    private readonly Label phase = LabelFor("", 9F, Accent, true);
    private readonly Label title = LabelFor("", 20F, Ink, true);
    private readonly Label status = LabelFor("", 10F, Muted, false);
    private readonly Label location = LabelFor("", 10F, Ink, true);
    private readonly SetupSignal signal = new SetupSignal();
    private readonly SetupMeter progress = new SetupMeter();
    private readonly TableLayoutPanel options;
    private readonly TableLayoutPanel path;
    private readonly TableLayoutPanel content;
    /// <summary>
    /// Token source of the running job, or null when idle. Its non-null value is the only sign that
    /// a job is running, and callbacks compare against it to ignore reports from a job that has
    /// ended.
    /// </summary>
    private CancellationTokenSource active;
    /// <summary>
    /// Set only after a successful run and never cleared. From then on the window stays on its
    /// result screen and the primary button closes it.
    /// </summary>
    private bool complete;

    public Installer() {
        Text = "Установка TALRETO";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        MinimumSize = new Size(770, 520);
        ClientSize = new Size(892, 544);
        BackColor = Surface;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 10F);
        folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TALRETO");
        var args = Environment.GetCommandLineArgs();
        // Switches to upgrade mode only when there are exactly two arguments after the executable
        // path: the flag, then a rooted path. For example, "--upgrade C:\Apps\X" preselects
        // C:\Apps\X, while a relative path keeps the default folder.
        var upgrade = args.Length == 3 && args[1] == "--upgrade" && Path.IsPathRooted(args[2]);
        if (upgrade) folder.Text = args[2];
        // The delegate passed here returns true only while the window is idle, meaning no job is
        // running and none has finished.
        Shown += delegate { TalretoUpdate.Check(this, null, false, delegate { return active == null && !complete; }, null); };

        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        signal.LoadBrand(Icon);
        shell.Controls.Add(signal, 0, 0);
        content = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(29, 24, 29, 22), ColumnCount = 1, RowCount = 7, Margin = Padding.Empty };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Row 5, the requirements box, takes all remaining height, which pushes the action buttons
        // in row 6 to the bottom edge.
        for (var row = 0; row < 7; row++) content.RowStyles.Add(new RowStyle(row == 5 ? SizeType.Percent : SizeType.AutoSize, row == 5 ? 100F : 0));
        title.Margin = new Padding(0, 5, 0, 7);
        status.Margin = new Padding(0, 0, 0, 14);
        status.AccessibleName = "Состояние установки";
        progress.Margin = new Padding(0, 8, 0, 24);
        options = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 3, Margin = new Padding(0, 4, 0, 20) };
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        install.Margin = new Padding(0, 0, 5, 12);
        verify.Margin = new Padding(5, 0, 0, 12);
        location.Margin = new Padding(0, 3, 0, 6);
        path = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        path.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        path.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var @field = new InstallSurface(false) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0), AutoSize = true, ColumnCount = 1, RowCount = 1, Padding = new Padding(11, 6, 11, 6) };
        @field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        folder.Margin = Padding.Empty;
        // Without Dock, the Left|Right anchor stretches the borderless textbox across its cell and
        // centres it vertically inside the padded surface.
        folder.Dock = DockStyle.None;
        folder.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        folder.BorderStyle = BorderStyle.None;
        folder.BackColor = Surface;
        folder.ForeColor = Ink;
        // The surrounding surface is repainted whenever the textbox gains or loses focus.
        folder.Enter += delegate { @field.Invalidate(); };
        folder.Leave += delegate { @field.Invalidate(); };
        @field.Controls.Add(folder, 0, 0);
        path.Controls.Add(@field, 0, 0);
        path.Controls.Add(browse, 1, 0);
        options.Controls.Add(install, 0, 0);
        options.Controls.Add(verify, 1, 0);
        options.Controls.Add(location, 0, 1);
        options.SetColumnSpan(location, 2);
        options.Controls.Add(path, 0, 2);
        options.SetColumnSpan(path, 2);
        var requirements = new InstallSurface(true) { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, RowCount = 2, Padding = new Padding(16, 11, 16, 13), Margin = new Padding(0, 0, 0, 12) };
        requirements.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var header = LabelFor("Системные требования", 10F, Ink, true);
        header.Margin = new Padding(0, 0, 0, 5);
        var specs = LabelFor("Windows x64  ·  16 ГиБ ОЗУ, рекомендуется 32 ГиБ\nДля генерации видео нужна видеокарта (GPU).\nПолная установка требует от 65 ГиБ свободного места и доступа к интернету для загрузки файлов.", 9.5F, Muted, false);
        requirements.Controls.Add(header, 0, 0);
        requirements.Controls.Add(specs, 0, 1);
        content.Resize += delegate {
            // The wrap width is the content width minus the panel padding (29+29) and 2 pixels,
            // with a floor of 100. For a width of 500 this gives 440, and the specs label gets
            // 440-32=408. A MaximumSize height of 0 means no height limit, so the AutoSize labels
            // wrap instead of clipping.
            var text = Math.Max(100, content.ClientSize.Width - content.Padding.Horizontal - 2);
            status.MaximumSize = title.MaximumSize = new Size(text, 0);
            specs.MaximumSize = new Size(Math.Max(100, text - requirements.Padding.Horizontal), 0);
        };
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = verify.Checked ? "Выберите папку установленной TALRETO" : "Выберите папку для установки TALRETO";
                dialog.ShowNewFolderButton = !verify.Checked;
                // The dialog opens at the current path only if that path already exists.
                if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            }
        };
        // After a successful run the same button closes the window. The active check keeps a
        // second job from starting while one is running.
        apply.Click += async delegate { if (complete) Close(); else if (active == null) await Install(); };
        // With no job running this closes the window. With a job running it asks for confirmation
        // first.
        cancel.Click += delegate {
            if (active == null) Close();
            else RequestCancellation();
        };
        install.CheckedChanged += delegate { if (install.Checked) DescribeMode(); };
        verify.CheckedChanged += delegate { if (verify.Checked) DescribeMode(); };
        // Every keystroke in the folder box re-runs DescribeMode, so the title and button switch
        // between install and update as soon as the marker file is found.
        folder.TextChanged += delegate { DescribeMode(); };
        content.Controls.Add(phase, 0, 0);
        content.Controls.Add(title, 0, 1);
        content.Controls.Add(status, 0, 2);
        content.Controls.Add(options, 0, 3);
        content.Controls.Add(progress, 0, 4);
        content.Controls.Add(requirements, 0, 5);
        var actions = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, AutoSize = true, Dock = DockStyle.Fill };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        cancel.Anchor = AnchorStyles.Right;
        cancel.Margin = new Padding(0, 0, 10, 0);
        cancel.MinimumSize = new Size(108, 43);
        apply.Anchor = AnchorStyles.Right;
        actions.Controls.Add(cancel, 0, 0);
        actions.Controls.Add(apply, 1, 0);
        content.Controls.Add(actions, 0, 6);
        shell.Controls.Add(content, 1, 0);
        Controls.Add(shell);
        AcceptButton = apply;
        DescribeMode();
    }

    /// <summary>
    /// UseMnemonic is off so that an ampersand in any text, including exception messages shown in
    /// status, appears as written instead of underlining a letter.
    /// </summary>
    private static Label LabelFor(string text, float size, Color color, bool semibold) {
        return new Label {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            ForeColor = color,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Font = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size)
        };
    }

    /// <summary>
    /// Primary buttons get the accent background, wider padding and a larger minimum size.
    /// Secondary buttons use the surface colour.
    /// </summary>
    private static Button ButtonFor(string text, bool primary) {
        return new InstallButton(primary) {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(primary ? 16 : 9, 4, primary ? 16 : 9, 4),
            Margin = Padding.Empty,
            MinimumSize = new Size(primary ? 166 : 94, primary ? 43 : 38),
            Font = new Font("Segoe UI Semibold", primary ? 10.5F : 9.75F),
            UseVisualStyleBackColor = false,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? (SystemInformation.HighContrast ? SystemColors.HighlightText : Color.White) : Ink
        };
    }

    private void DescribeMode() {
        // Does nothing while a job runs or after one has completed, so text changes cannot
        // overwrite progress or result text.
        if (active != null || complete) return;
        phase.Text = "01    /    ПАРАМЕТРЫ";
        title.Text = verify.Checked ? "Проверка TALRETO" : Updating ? "Обновление TALRETO" : "Установка TALRETO";
        location.Text = verify.Checked ? "Папка установленной TALRETO" : "Папка установки";
        status.ForeColor = Muted;
        status.Text = verify.Checked
            ? "Выберите папку с TALRETO.exe, чтобы проверить целостность установленных файлов."
            : Updating
                ? "Закройте TALRETO через меню в трее. Сохраним ваши проекты, историю и совместимые модели."
                : "Загрузим программу, модели и компоненты через интернет и создадим ярлык на рабочем столе.";
        signal.SetStage("Выбор параметров", 0, false);
        SetControls();
    }

    /// <summary>
    /// The folder counts as an existing install when it contains the marker file. This reads the
    /// disk on every call. Text that is no valid path, such as a pasted path in quotes, counts as
    /// no install, as File.Exists itself would answer.
    /// </summary>
    private bool Updating { get { try { return File.Exists(Path.Combine(folder.Text.Trim(), "TALRETO.files")); } catch (ArgumentException) { return false; } } }

    private void SetControls() {
        var running = active != null;
        options.Visible = !running && !complete;
        progress.Visible = running || complete;
        apply.Visible = !running;
        apply.Text = complete ? "Готово" : verify.Checked ? "Проверить" : Updating ? "Обновить" : "Установить";
        cancel.Visible = !complete;
        // The null check comes first and short-circuits, so active is never read when it is null.
        // Once cancellation has been requested, the button stays disabled until the job ends.
        cancel.Enabled = !running || !active.IsCancellationRequested;
        cancel.Text = running ? "Отменить" : "Закрыть";
        // Enter does not trigger any button while a job runs.
        AcceptButton = running ? null : apply;
    }

    private void RequestCancellation() {
        var job = active;
        // A second request for the same job is ignored.
        if (job == null || job.IsCancellationRequested) return;
        string message = verify.Checked ? "Остановить проверку файлов?" : "Остановить установку TALRETO?";
        if (MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes
            || !ReferenceEquals(active, job)) return;
        cancel.Enabled = false;
        status.Text = "Завершаем текущую операцию. Оставьте окно открытым.";
        signal.SetStage("Отмена", progress.Value, false);
        job.Cancel();
    }

    private async Task Install() {
        var target = folder.Text.Trim();
        // An empty path returns before active is set, so no job state changes.
        if (target.Length == 0) { status.Text = "Сначала укажите папку TALRETO."; folder.Focus(); return; }
        var checking = verify.Checked;
        var job = new CancellationTokenSource();
        active = job;
        phase.Text = checking ? "02    /    ПРОВЕРКА" : "02    /    УСТАНОВКА";
        title.Text = checking ? "Проверяем файлы" : "Устанавливаем TALRETO";
        status.ForeColor = Muted;
        status.Text = "Подготовка. Оставьте окно открытым.";
        progress.Value = 0;
        progress.AccessibleName = checking ? "Ход проверки" : "Ход установки";
        progress.Style = SetupSignal.MotionEnabled ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        var activity = checking ? "Проверка файлов" : "Установка TALRETO";
        signal.SetStage(activity, -1, false);
        SetControls();
        try {
            // Progress objects are created on the UI thread, so both callbacks run there and can
            // safely touch controls.
            var updates = new Progress<int>(value => {
                // Reports from a job that has ended or is being cancelled are dropped, so they
                // cannot overwrite the cancellation message or state.
                if (!ReferenceEquals(active, job) || job.IsCancellationRequested) return;
                // A negative value means the amount of work is unknown. For example, -1 gives a
                // marquee bar (when motion is allowed) with Value 0, and 150 is clamped to 100.
                progress.Style = value < 0 && SetupSignal.MotionEnabled ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                progress.Value = Math.Max(0, Math.Min(100, value));
                progress.Invalidate();
                signal.SetStage(activity, progress.Value, false);
            });
            var stage = new Progress<string>(text => { if (ReferenceEquals(active, job) && !job.IsCancellationRequested) status.Text = text; });
            // If the token is already cancelled before the task starts, the await throws
            // OperationCanceledException and lands in the cancel branch.
            var summary = await Task.Run(() => Payload.Run(target, checking, updates, stage, job.Token), job.Token);
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = 100;
            progress.Invalidate();
            complete = true;
            phase.Text = "03    /    ИТОГ";
            title.Text = checking ? "Проверка завершена" : "Установка завершена";
            // The program is started only after an install or update, not a check. It is not
            // started when Payload reports a restart is needed, or when cancellation was requested
            // but the job finished anyway. If starting fails, the summary gets a hint to launch it
            // by hand.
            if (!checking && !Payload.NeedsRestart && !job.IsCancellationRequested) {
                var full = Path.GetFullPath(target);
                try { Process.Start(new ProcessStartInfo(Path.Combine(full, "TALRETO.exe")) { WorkingDirectory = full, UseShellExecute = true }); }
                catch { summary += " Запустите TALRETO.exe из папки установки вручную."; }
            }
            status.Text = summary;
            signal.SetStage(checking ? "Проверка завершена" : "Установка завершена", 100, true);
        }
        catch (OperationCanceledException) {
            title.Text = checking ? "Проверка отменена" : "Установка отменена";
            phase.Text = "ОСТАНОВЛЕНО";
            status.Text = checking ? "Проверка остановлена." : "Загруженные части сохранены. Выберите ту же папку, чтобы продолжить.";
            signal.SetStage("Операция отменена", 0, false);
        }
        catch (Exception error) {
            title.Text = checking ? "Не удалось проверить файлы" : "Не удалось установить TALRETO";
            phase.Text = "ТРЕБУЕТСЯ ВНИМАНИЕ";
            // A reddish error colour is used unless high contrast is on, in which case the normal
            // ink colour is kept.
            status.ForeColor = SystemInformation.HighContrast ? Ink : Color.FromArgb(153, 44, 37);
            status.Text = error.Message;
            signal.SetStage("Проверьте параметры", 0, false);
        }
        finally {
            // Clearing active before SetControls makes the buttons reappear. After a cancel or an
            // error, complete stays false, so the options return while the failure text stays
            // until the mode or folder changes.
            active = null;
            job.Dispose();
            SetControls();
        }
    }

    /// <summary>
    /// Closing is refused for every close reason while a job runs. Only a close started by the user
    /// also prompts to cancel.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs args) {
        if (active != null) {
            args.Cancel = true;
            if (args.CloseReason == CloseReason.UserClosing) RequestCancellation();
        }
        base.OnFormClosing(args);
    }

    protected override bool ProcessDialogKey(Keys keyData) {
        // Escape closes through OnFormClosing, so during a job it leads to the cancel prompt
        // rather than closing the window.
        if (keyData == Keys.Escape) {
            Close();
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }
}
