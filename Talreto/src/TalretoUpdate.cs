/*
 * Finds out whether a newer signed release exists and, if the user agrees, downloads and starts
 * its installer. Check is the entry point: it runs Latest on the thread pool, which reads a small
 * JSON answer from a checked origin, validates its fields and an RSA signature against an embedded
 * key, and compares the version with the embedded one. After a yes from the user, Fetch shows a
 * modal dialog while Download streams the installer to a fresh temp file and checks its size and
 * SHA-256. The static checking flag blocks overlapping runs, and the temp file is deleted unless
 * the installer was started.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class TalretoUpdate
{
    /// <summary>
    /// Filled by JavaScriptSerializer from the update answer; Latest checks each field it relies on
    /// before the object is used.
    /// </summary>
    sealed class Release
    {
        public string version { get; set; }
        public string origin { get; set; }
        public string signature { get; set; }
        public string sha256 { get; set; }
        public int bytes { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// Upper bound on the declared installer size: 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    const int MaxSize = 64 * 1024 * 1024;
    /// <summary>
    /// Set by Check for the length of one run and cleared in its finally block, so a second call
    /// during a run returns at once.
    /// </summary>
    static bool checking;

    /// <summary>
    /// Reads an embedded text resource whose name is "TALRETO." plus name and trims it; Latest and
    /// Check use it for Origin, ReleaseKey and Version.
    /// </summary>
    static string Read(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TALRETO." + name))
        using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
    }

    static HttpWebRequest Request(string url, int timeout)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // With redirects off, a 3xx answer is returned as is and then fails the status check, so
        // data only comes from the origin itself.
        request.AllowAutoRedirect = false;
        // One value in milliseconds is used for both the request and each stream read.
        request.Timeout = request.ReadWriteTimeout = timeout;
        request.KeepAlive = false;
        if (request.RequestUri.IsLoopback) request.Proxy = null;
        return request;
    }

    static Release Latest(string root)
    {
        // With no root the embedded origin is used; otherwise the environment variable wins over
        // account-server.txt in root.
        string configured = root == null
            ? Read("Origin")
            : Environment.GetEnvironmentVariable("TALRETO_SITE_URL") ?? File.ReadAllText(Path.Combine(root, "account-server.txt"));
        string origin = configured.Trim().TrimEnd('/');
        Uri safeUri = new Uri(origin, UriKind.Absolute);
        if (safeUri.GetLeftPart(UriPartial.Authority) != origin || safeUri.UserInfo.Length != 0 ||
            safeUri.Scheme != "https" && (!safeUri.IsLoopback || safeUri.Scheme != "http")) throw new InvalidDataException();
        // Adds TLS 1.2 to the protocols for the whole process without removing the ones already
        // set.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Release item;
        using (HttpWebResponse response = (HttpWebResponse)Request(origin + "/api/desktop/update", 5000).GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException();
            char[] buffer = new char[24576];
            // ReadBlock fills the buffer unless the stream ends first. A full buffer cannot be
            // told apart from a longer body, so it is rejected.
            int length = reader.ReadBlock(buffer, 0, buffer.Length);
            if (length >= buffer.Length) throw new InvalidDataException();
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = buffer.Length };
            item = serializer.Deserialize<Release>(new string(buffer, 0, length));
        }
        Version version;
        // The answer must repeat the configured origin and give a size from 1 to MaxSize and a
        // 64-character hash, the hex length of a SHA-256 digest.
        if (item == null || item.origin != origin || item.bytes < 1 || item.bytes > MaxSize ||
            item.sha256 == null || item.sha256.Length != 64 || !Version.TryParse(item.version, out version)) throw new InvalidDataException();
        string signed = "TALRETO/1|" + item.version + "|" + item.sha256 + "|" + item.bytes + "|" + origin;
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
        {
            key.PersistKeyInCsp = false;
            key.FromXmlString(Read("ReleaseKey"));
            if (!key.VerifyData(Encoding.UTF8.GetBytes(signed), "SHA256", Convert.FromBase64String(item.signature))) throw new CryptographicException();
        }
        // An equal or older version gives null, meaning no update.
        return version > Version.Parse(Read("Version")) ? item : null;
    }

    static void Download(Release item, string path, CancellationToken cancel, IProgress<int> progress)
    {
        HttpWebRequest request = Request(item.origin + "/api/desktop/setup", 30000);
        // Cancelling aborts the request, which makes a blocked Read throw and ends the loop.
        using (cancel.Register(request.Abort))
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            int last = -1;
            // A missing Content-Length (-1) or one that differs from the signed size is rejected
            // before any bytes are written.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != item.bytes) throw new InvalidDataException();
            byte[] buffer = new byte[65536];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                // Stops before writing past the declared size.
                if (file.Length + read > item.bytes) throw new InvalidDataException();
                file.Write(buffer, 0, read);
                // Example: 3,000,000 of 6,000,000 bytes gives 50; only changes are reported.
                int percent = (int)(file.Length * 100 / item.bytes);
                if (percent != last) progress.Report(last = percent);
            }
            file.Position = 0;
            using (SHA256 digest = SHA256.Create())
            {
                // Hashes the bytes on disk through the same handle and compares them as lowercase
                // hex, so only a lowercase sha256 value can match.
                if (file.Length != item.bytes || BitConverter.ToString(digest.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != item.sha256)
                    throw new CryptographicException();
            }
        }
    }

    /// <summary>
    /// Shows a modal progress dialog and runs Download once it appears. It returns false after a
    /// cancel, rethrows a download error and returns true on success.
    /// </summary>
    static bool Fetch(Form owner, Release item, string path)
    {
        using (CancellationTokenSource job = new CancellationTokenSource())
        using (Form dialog = new Form { Text = "Обновление TALRETO · " + item.version, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(368, 105), AutoScaleMode = AutoScaleMode.Dpi })
        {
            ProgressBar bar = new ProgressBar { Left = 20, Top = 20, Width = 328, Height = 14 };
            Button stop = new Button { Left = 228, Top = 54, Width = 120, Height = 32, Text = "Отменить" };
            stop.Click += delegate { dialog.Close(); };
            dialog.Controls.Add(bar); dialog.Controls.Add(stop);
            bool done = false; Exception failure = null;
            dialog.FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Only the Shown handler sets done; before that every close is held back.
                if (done) return;
                e.Cancel = true;
                // The first Yes disables the button and cancels; later close attempts are ignored
                // until the download stops.
                if (!job.IsCancellationRequested && MessageBox.Show(dialog, "Остановить скачивание обновления?",
                    dialog.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                { stop.Enabled = false; job.Cancel(); }
            };
            dialog.Shown += async delegate
            {
                // Created on the UI thread, so reports arrive there; none are applied once done is
                // set.
                Progress<int> progress = new Progress<int>(value => { if (!done) bar.Value = value; });
                try { await Task.Run(() => Download(item, path, job.Token, progress)); }
                catch (Exception error) { failure = error; }
                done = true;
                dialog.Close();
            };
            dialog.ShowDialog(owner);
            // Cancel is checked first, so the exception caused by the abort is not rethrown.
            if (job.IsCancellationRequested) return false;
            if (failure != null) throw failure;
            return done;
        }
    }

    /// <summary>
    /// Runs the whole update flow as async void, so errors are caught here and shown only when
    /// relevant.
    /// </summary>
    public static async void Check(Form owner, string root, bool manual, Func<bool> ready, Func<Task<bool>> exit)
    {
        if (checking) return;
        checking = true;
        string path = null; bool asked = false;
        try
        {
            Release item = await Task.Run(() => Latest(root));
            // Stops quietly if the window is gone or hidden or the caller is not ready.
            if (owner.IsDisposed || !owner.Visible || !ready()) return;
            if (item == null)
            {
                if (manual) MessageBox.Show(owner, "У вас актуальная версия TALRETO " + Read("Version") + ".", "Обновления");
                return;
            }
            // Upgrade mode needs both a root and a TALRETO.files file in it.
            bool upgrade = root != null && File.Exists(Path.Combine(root, "TALRETO.files"));
            string notes = item.notes ?? ""; if (notes.Length > 560) notes = notes.Substring(0, 560) + "…";
            string action = upgrade ? "Скачать обновление и закрыть TALRETO для установки?" : "Скачать и открыть новый установщик?";
            // The default button is No.
            if (MessageBox.Show(owner, notes + "\n\n" + action, "Доступна TALRETO " + item.version,
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // From here on, failures are shown even for automatic checks.
            asked = true;
            path = Path.Combine(Path.GetTempPath(), "TALRETO-" + Guid.NewGuid().ToString("N") + ".exe");
            if (!Fetch(owner, item, path) || !ready()) return;
            // In upgrade mode the exit callback must succeed first; otherwise the file is deleted
            // in finally.
            if (upgrade && !await exit()) return;
            ProcessStartInfo start = new ProcessStartInfo(path, upgrade ? "--upgrade \"" + root + "\"" : "");
            start.UseShellExecute = true;
            // Clearing path keeps the started installer from being deleted in finally.
            Process.Start(start); path = null;
            if (upgrade || root == null) owner.Close();
        }
        catch (Exception)
        {
            // Automatic checks stay silent unless the user has already agreed to download.
            if ((manual || asked) && !owner.IsDisposed)
                MessageBox.Show(owner, "Сервер недоступен или обновление не прошло проверку. Попробуйте позже.", "Обновления TALRETO");
        }
        finally { checking = false; if (path != null) try { File.Delete(path); } catch { } }
    }
}
