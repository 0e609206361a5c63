/*
 * Installs, verifies or upgrades a local program folder using an embedded plan, an embedded index
 * and a base archive, plus downloaded parts. Run checks the chosen path and holds a mutex for that
 * folder. It then creates a Client, which either verifies the folder against its sealed file list
 * or installs; Install switches to Upgrade when a file list already exists. A fresh install
 * downloads each part into a resumable cache and checks its SHA-256. It then runs any needed
 * runtime setups, unpacks everything into a staging folder beside the target, records a
 * machine-sealed list of hashes and sizes, and renames the staging folder into place. Upgrade
 * swaps changed files one at a time and restores them from backups if a step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

static class Payload
{
    static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Set when a runtime setup exits with code 3010. It is static, so it stays set for later runs
    /// in the same process and is read through NeedsRestart.
    /// </summary>
    static bool RebootRequired;
    /// <summary>
    /// True when path equals folder or lies below it. The appended separator means "C:\Apps\XY"
    /// does not count as inside "C:\Apps\X".
    /// </summary>
    static bool Within(string path, string folder) { return string.Equals(path, folder, IgnoreCase) || path.StartsWith(folder + Path.DirectorySeparatorChar, IgnoreCase); }
    static void CheckLinks(string path)
    {
        // Walks from the path up to the drive root and rejects any existing level that is a
        // reparse point. Levels that don't exist yet are skipped, so callers check again after
        // creating folders.
        for (DirectoryInfo node = new DirectoryInfo(path); node != null; node = node.Parent)
            if (node.Exists && ((node.Attributes & FileAttributes.ReparsePoint) != 0))
                throw new IOException("Выберите обычную папку без ссылок: " + node.FullName);
    }
    static Mutex Reserve(string path)
    {
        string key;
        // The name comes from SHA-256 of the upper-cased path, so paths that differ only in case
        // share one mutex. Any '/' in the Base64 text becomes '_'.
        using (var hash = SHA256.Create()) key = Convert.ToBase64String(hash.ComputeHash(Encoding.Unicode.GetBytes(path.ToUpperInvariant()))).Replace('/', '_');
        bool created;
        // The calling thread owns the mutex only when this call created it. An existing name means
        // another holder is using the folder, so the run is refused.
        var mutex = new Mutex(true, "Local\\TALRETO-" + key, out created);
        if (created) return mutex;
        mutex.Dispose();
        throw new IOException("Закройте TALRETO из этой папки и повторите установку: " + path);
    }
    public static bool NeedsRestart { get { return RebootRequired; } }
    static bool HasWebView()
    {
        foreach (string root in new[] { @"HKEY_CURRENT_USER\Software\", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" })
        {
            Version found;
            if (Version.TryParse(Convert.ToString(Registry.GetValue(root + @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", null)), out found) && found > new Version(0, 0, 0, 0)) return true;
        }
        return false;
    }
    static bool HasVC()
    {
        foreach (string root in new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" })
        {
            string key = root + @"Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
            // Needs Installed = 1 and a Minor value of at least 52 in either the native or the
            // WOW6432Node view. A missing key reads as 0.
            if (Convert.ToInt32(Registry.GetValue(key, "Installed", 0)) == 1 && Convert.ToInt32(Registry.GetValue(key, "Minor", 0)) >= 52) return true;
        }
        return false;
    }
    static bool Unoccupied(string path)
    {
        // A file at the path counts as occupied, and a missing folder as free. An existing folder
        // is free only when empty; the enumerator stops at the first entry instead of listing
        // everything.
        if (File.Exists(path)) return false;
        if (!Directory.Exists(path)) return true;
        using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator()) return !entries.MoveNext();
    }
    public static void Shortcut(string target)
    {
        // The shortcut is saved under a random draft name first, then put on the desktop name with
        // File.Replace if one exists or File.Move if not. The desktop name therefore only receives
        // a fully saved link, and finally removes a leftover draft.
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), desktop = Path.Combine(folder, "TALRETO.lnk"), draft = Path.Combine(folder, ".talreto-" + Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            // Creates the shell COM object by late binding. The ",0" in IconLocation picks the
            // first icon in the executable.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(draft);
            link.TargetPath = Path.Combine(target, "TALRETO.exe");
            link.WorkingDirectory = target;
            link.IconLocation = Path.Combine(target, "TALRETO.exe") + ",0";
            link.Description = "TALRETO — локальная творческая студия";
            link.Save();
            if (File.Exists(desktop)) File.Replace(draft, desktop, null); else File.Move(draft, desktop);
        }
        finally { if (File.Exists(draft)) File.Delete(draft); }
    }
    /// <summary>
    /// Produces lower-case hex with no separators. HashFile and Digest return this form, and plan,
    /// index and receipt hashes are compared against it.
    /// </summary>
    static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    static string Digest(byte[] bytes) { using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(bytes)); }
    static Stream Embedded(string key)
    {
        // Looks resources up by a fixed prefix plus key. The keys used here are Plan, Index and
        // Base.
        var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TALRETO." + key);
        if (stream == null) throw new InvalidDataException("Переустановите клиент TALRETO. Отсутствует " + key);
        return stream;
    }
    static string Read(string key) { using (var stream = new StreamReader(Embedded(key), Utf8)) return stream.ReadToEnd(); }
    static string Child(string root, string name)
    {
        // Turns a relative name from the plan, index, an archive or the receipt into a full path
        // strictly inside root. Separators become backslashes first. Rooted names are refused, as
        // are any colon, empty segments from doubled or edge slashes, and segments ending in a dot
        // or space. This covers "." and "..": "a/../b" fails on "..", and "a//b" fails on the
        // empty segment.
        name = name.Replace('/', '\\');
        if (Path.IsPathRooted(name) || name.IndexOf(':') >= 0 || name.Split('\\').Any(p => p == "" || p.EndsWith(".") || p.EndsWith(" ")))
            throw new InvalidDataException("Неверный путь в комплекте. " + name);
        string path = Path.GetFullPath(Path.Combine(root, name));
        // Even after those checks, the resolved path must lie under root and must not be root
        // itself.
        if (!Within(path, root) || path.Equals(root, IgnoreCase)) throw new InvalidDataException("Путь вне каталога установки.");
        return path;
    }
    static void Regular(string path)
    {
        // Rejects folders and reparse points, so callers read, replace or delete only plain files.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Ожидался файл без ссылок. " + path);
    }
    static string Prepare(string root, string name)
    {
        string path = Child(root, name);
        // Creates any missing parent folders. Callers that care about links check them after this
        // call.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }
    /// <summary>
    /// Holds one tab-separated plan line: kind, label, relative name, byte length, SHA-256 and URL.
    /// Construction throws on fewer than six fields, a non-numeric or non-positive length, a hash
    /// that isn't 64 hex characters, or a non-https URL.
    /// </summary>
    sealed class Part
    {
        public string Kind, Label, Name, Hash, Url;
        public long Length;
        public Part(string line)
        {
            var item = line.Split('\t');
            Kind = item[0]; Label = item[1]; Name = item[2]; Length = long.Parse(item[3]); Hash = item[4]; Url = item[5];
            if (Hash.Length != 64 || !Hash.All(Uri.IsHexDigit) || Length <= 0 || new Uri(Url).Scheme != "https")
                throw new InvalidDataException("Неверная запись загрузки.");
        }
        /// <summary>
        /// Cached files are named by hash, so parts with equal hashes share one file. "vc" and
        /// "edge" get ".exe" because they are launched directly; every other kind gets ".part".
        /// </summary>
        public string Cached(string cache) { return Child(cache, Hash + (Kind == "vc" || Kind == "edge" ? ".exe" : ".part")); }
    }
    sealed class Client
    {
        readonly string target, parent, cache;
        /// <summary>
        /// One 1 MiB buffer is reused for every read in HashFile, Transfer and Unzip.
        /// </summary>
        readonly byte[] buffer = new byte[1024 * 1024];
        readonly IProgress<int> progress;
        readonly IProgress<string> stage;
        readonly CancellationToken cancel;
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Maps a relative name (forward slashes, case-insensitive) to "hash\tsize". Record or
        /// ReadReceipt fills it, and WriteReceipt writes it out.
        /// </summary>
        readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Part> jobs;
        /// <summary>
        /// total and done are byte counts behind the percentage. nextMessage is the stopwatch time
        /// before which status text is held back.
        /// </summary>
        long total, done, nextMessage;
        /// <summary>
        /// Starts at -2 because no reported value is negative, so the first Report always goes
        /// through.
        /// </summary>
        int last = -2;
        /// <summary>
        /// The staging folder, set by Install or Upgrade before anything is unpacked.
        /// </summary>
        string folder;
        const string receiptName = "TALRETO.files";
        public Client(string path, IProgress<int> updates, IProgress<string> message, CancellationToken token)
        {
            target = path; parent = Path.GetDirectoryName(path); progress = updates; stage = message; cancel = token;
            // The cache sits beside the target and is named from 12 hex digits of the SHA-256 of
            // the upper-cased target. Rerunning for the same folder therefore finds earlier
            // partial downloads.
            cache = Path.Combine(parent, ".TALRETO-download-" + Digest(Utf8.GetBytes(path.ToUpperInvariant())).Substring(0, 12));
            // Drops blank lines and both line-ending styles. Any malformed line makes the
            // constructor throw.
            var lines = Read("Plan").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            jobs = lines.Select(l => new Part(l)).ToList();
        }
        void Report(int value)
        {
            // Skips repeated values so the progress sink only sees changes.
            if (value == last) return;
            last = value;
            progress.Report(value);
        }
        /// <summary>
        /// Streams the file through SHA-256 chunk by chunk, checking cancellation on each chunk.
        /// Each chunk's byte count goes to onBytes, which Verify uses for progress.
        /// </summary>
        string HashFile(string path, Action<int> onBytes = null)
        {
            Regular(path);
            int count;
            using (var source = File.OpenRead(path))
            using (var hash = SHA256.Create())
            {
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer, 0, count, null, 0);
                    if (onBytes != null) onBytes(count);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                return Hex(hash.Hash);
            }
        }
        void ShowTransfer(Part job, long bytes)
        {
            // Downloads fill 0–87 percent. With 10 GiB total, 4 GiB done and 1 GiB of the current
            // part, (4+1)*87/10 gives 43. Max(1, total) avoids dividing by zero.
            Report((int)Math.Min(87, (done + bytes) * 87 / Math.Max(1, total)));
            // Text updates at most every 400 ms. A call with zero bytes always updates, which
            // labels each part as it starts.
            if (clock.ElapsedMilliseconds < nextMessage && bytes != 0) return;
            nextMessage = clock.ElapsedMilliseconds + 400;
            stage.Report(string.Format("Загрузка · {0}\n{1:0.00} из {2:0.00} ГиБ", job.Label, (done + bytes) / 1073741824.0, total / 1073741824.0));
        }
        /// <summary>
        /// Follows redirects itself, so every hop must be https, not just the first URL. Ten hops
        /// without a final answer fail.
        /// </summary>
        void Transfer(Part job, string path, long offset)
        {
            Uri url = new Uri(job.Url);
            for (int hop = 0; hop < 10; hop++)
            {
                cancel.ThrowIfCancellationRequested();
                if (url.Scheme != "https") throw new InvalidDataException("Загрузка возможна только через HTTPS.");
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                request.UserAgent = "TALRETO-Setup/2.0 (Windows x64)";
                request.Timeout = request.ReadWriteTimeout = 45000;
                // When resuming, asks for the bytes from offset to the end.
                if (offset > 0) request.AddRange(offset);
                // Cancellation aborts the request, so a blocked GetResponse or Read fails
                // promptly.
                using (cancel.Register(() => request.Abort()))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    // A 3xx with Location is resolved against the current URL and requested again.
                    // A 3xx without one falls through and fails the status check.
                    if (code >= 300 && code < 400 && response.Headers["Location"] != null) { url = new Uri(url, response.Headers["Location"]); continue; }
                    // A 200 means the whole file was sent, so writing restarts at zero. A 206 must
                    // echo the requested start, for example "bytes 5000-" for offset 5000.
                    if (code == 200) offset = 0;
                    else if (code != 206 || !(response.Headers["Content-Range"] ?? "").StartsWith("bytes " + offset + "-")) throw new IOException("Источник не подтвердил диапазон загрузки.");
                    // A Content-Length larger than the bytes still missing means the server file
                    // differs from the plan.
                    if (response.ContentLength > job.Length - offset) throw new IOException("Размер файла на сервере изменился. Обновите клиент.");
                    if (File.Exists(path)) Regular(path);
                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        // When resuming, the file must still be exactly offset bytes long.
                        // SetLength then truncates it, to zero after a 200, so no stale bytes
                        // remain past the write position.
                        if (offset != 0 && output.Length != offset) throw new IOException("Временный файл изменён.");
                        output.SetLength(offset);
                        output.Position = offset;
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // Stops the file from growing past the planned length.
                            if (offset + count > job.Length) throw new IOException("Размер загрузки не соответствует версии.");
                            output.Write(buffer, 0, count);
                            offset += count;
                            ShowTransfer(job, offset);
                        }
                    }
                    // An early end of stream is an IOException, so Fetch retries and resumes from
                    // the bytes already written.
                    if (offset != job.Length) throw new EndOfStreamException("Загрузка прервалась.");
                    return;
                }
            }
            throw new IOException("Слишком много перенаправлений.");
        }
        /// <summary>
        /// Makes the cached copy complete and hash-checked, resuming a partial file if one exists.
        /// On success it adds the part's length to done.
        /// </summary>
        void Fetch(Part job)
        {
            string path = job.Cached(cache);
            for (int retry = 0; ; retry++)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    long offset = 0;
                    // An existing partial file sets the resume offset. One longer than planned
                    // restarts from zero; one of exactly the planned length skips the download and
                    // goes straight to hashing.
                    if (File.Exists(path)) { Regular(path); offset = new FileInfo(path).Length; }
                    if (offset > job.Length) offset = 0;
                    if (offset != job.Length) { nextMessage = 0; ShowTransfer(job, offset); Transfer(job, path, offset); }
                    stage.Report("Проверяю SHA-256 · " + job.Label);
                    // A wrong hash deletes the file so the next try starts clean. It throws
                    // InvalidDataException, which is not retried.
                    if (HashFile(path) != job.Hash) { File.Delete(path); throw new InvalidDataException("Контрольная сумма не совпала. Загрузите актуальный клиент."); }
                    done += job.Length;
                    return;
                }
                catch (Exception error)
                {
                    // Checked first so that errors caused by cancellation, such as an aborted
                    // request, surface as cancellation rather than as a failed download.
                    cancel.ThrowIfCancellationRequested();
                    var fail = error as WebException;
                    // Closing the error response frees its connection.
                    if (fail != null && fail.Response != null) fail.Response.Close();
                    // Allows three attempts in all, retrying only WebException and IOException.
                    // The final error names the part label and the host.
                    if (retry >= 2 || !(error is WebException || error is IOException) || error is InvalidDataException)
                        throw new IOException(job.Label + " · " + new Uri(job.Url).Host + "\n" + error.Message, error);
                    stage.Report("Повторяю загрузку · " + job.Label);
                    // Waits 1.2 s, then 2.4 s, waking early if cancelled.
                    cancel.WaitHandle.WaitOne(1200 * (retry + 1));
                }
            }
        }
        /// <summary>
        /// Re-hashes a cached "vc" or "edge" setup, runs it, then confirms the result.
        /// </summary>
        void Microsoft(Part item)
        {
            bool runtime = item.Kind == "vc";
            string path = item.Cached(cache);
            stage.Report("Устанавливаю " + item.Label + ". Подтвердите запрос Windows, если он появится.");
            // Holding the file open with read-only sharing stops it being rewritten between the
            // hash check and the launch.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (HashFile(path) != item.Hash) throw new IOException("Повреждён пакет " + item.Label);
                cancel.ThrowIfCancellationRequested();
                // "vc" runs quietly and asks for elevation through the runas verb. Other kinds run
                // with their own silent switches and no elevation request.
                var start = new ProcessStartInfo(path, runtime ? "/install /quiet /norestart" : "/silent /install") { UseShellExecute = true };
                if (runtime) start.Verb = "runas";
                using (var setup = Process.Start(start))
                {
                    // Waits up to 15 minutes for the setup to finish.
                    if (setup == null || !setup.WaitForExit(900000)) throw new IOException("Проверьте установку " + item.Label);
                    // Exit code 3010 is accepted without a registry check. For any other code,
                    // success is judged by whether the registry now shows the component, not by
                    // the code.
                    if (setup.ExitCode == 3010) RebootRequired = true;
                    else if ((runtime && !HasVC()) || (!runtime && !HasWebView())) throw new IOException("Не удалось установить " + item.Label + ". Код " + setup.ExitCode);
                }
            }
            cancel.ThrowIfCancellationRequested();
        }
        void Unzip(Stream data, string root, bool wheel)
        {
            // leaveOpen keeps the caller's stream open, because the caller owns and disposes it.
            using (var archive = new ZipArchive(data, ZipArchiveMode.Read, true))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    string name = entry.FullName.Replace('\\', '/');
                    // Skips folder entries; Prepare creates folders as needed.
                    if (name.EndsWith("/")) continue;
                    if (wheel)
                    {
                        // In wheel mode, a first path segment ending in ".data" is unwrapped, so
                        // "pkg-1.0.data/purelib/pkg/x.py" becomes "pkg/x.py". Other trees under
                        // that segment are skipped.
                        int dot = name.IndexOf(".data/", StringComparison.Ordinal);
                        if (dot > 0 && dot < name.IndexOf('/'))
                        {
                            name = name.Substring(dot + 6);
                            if (!name.StartsWith("platlib/") && !name.StartsWith("purelib/") && !name.StartsWith("data/")) continue;
                            name = name.Substring(name.IndexOf('/') + 1);
                        }
                    }
                    // Link checks run only when extracting into the staging folder itself. The
                    // first check covers ancestors that already exist; the one after Prepare
                    // covers the folders it just created.
                    if (root == folder) CheckLinks(Path.GetDirectoryName(Child(root, name)));
                    string path = Prepare(root, name);
                    if (root == folder) CheckLinks(Path.GetDirectoryName(path));
                    using (var input = entry.Open())
                    using (var output = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, count);
                        }
                        // The written length must match the entry's declared uncompressed size.
                        if (output.Length != entry.Length) throw new IOException("Ошибка распаковки " + name);
                    }
                }
            }
        }
        void PythonRuntime(Part item)
        {
            // Uses the Windows tar.exe to extract only the python_embeded member of the cached
            // archive into a fixed staging subfolder.
            string tar = Path.Combine(Environment.SystemDirectory, "tar.exe");
            if (!File.Exists(tar)) throw new IOException("Для распаковки нужен tar.exe из Windows 10 версии 1803 или новее.");
            string model = Directory.CreateDirectory(Child(folder, "ACE-Step")).FullName;
            var start = new ProcessStartInfo(tar, "-xf \"" + item.Cached(cache) + "\" python_embeded") { WorkingDirectory = model, UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Reading stderr asynchronously keeps the child from blocking on a full pipe while
                // this thread polls.
                Task<string> error = process.StandardError.ReadToEndAsync();
                // Polls every 200 ms. On cancellation it kills the process (ignoring one that
                // already exited), waits for it, then throws.
                while (!process.WaitForExit(200))
                    if (cancel.IsCancellationRequested)
                    {
                        try { process.Kill(); }
                        catch (InvalidOperationException) { }
                        process.WaitForExit();
                        cancel.ThrowIfCancellationRequested();
                    }
                // The message includes at most 165 characters of tar's error output.
                if (process.ExitCode != 0) throw new IOException("Не удалось распаковать ACE-Step. " + error.Result.Substring(0, Math.Min(165, error.Result.Length)));
            }
        }
        void Expand(IList<Part> parts)
        {
            // The loop variable hides the staging-folder field, which is why this.folder is used
            // below.
            foreach (string folder in new[] { "albums", "tracks", "logs", "videos", "talreto-data", @".desktop-runtime/ollama-home", @".desktop-runtime/huggingface" })
                Directory.CreateDirectory(Child(this.folder, folder));
            using (var core = Embedded("Base")) Unzip(core, this.folder, false);
            int n = 0;
            foreach (Part job in parts)
            {
                cancel.ThrowIfCancellationRequested();
                stage.Report("Распаковка · " + job.Label);
                // Unpacking fills 88–93 percent; with three parts the steps are 88, 90 and 92.
                Report(88 + n++ * 6 / parts.Count);
                string path = job.Cached(cache);
                // Each archive is re-hashed while held open with read-only sharing, so the bytes
                // unpacked are the bytes that were checked.
                using (var source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (HashFile(path) != job.Hash) throw new IOException("Файл изменился. " + job.Label);
                    // "ace" goes through tar. Other kinds unpack into the subfolder named by the
                    // part's Name, with wheel handling when the kind is "wheel".
                    if (job.Kind == "ace") PythonRuntime(job);
                    else Unzip(source, Child(this.folder, job.Name), job.Kind == "wheel");
                }
            }
            string ffmpeg = Child(this.folder, @".runtime/imageio_ffmpeg/binaries");
            // Copies the first match of ffmpeg*.exe from the unpacked binaries folder to a fixed
            // name. The copy throws if that name already exists.
            string binary = Directory.GetFiles(ffmpeg, "ffmpeg*.exe").FirstOrDefault();
            if (binary == null) throw new IOException("В пакете imageio-ffmpeg нет FFmpeg.");
            File.Copy(binary, Prepare(this.folder, ".avatar-bin/ffmpeg.exe"));
            // Every listed file must exist after unpacking, or the install stops before anything
            // is recorded.
            foreach (string key in new[] { "TALRETO.exe", "TALRETO.pyz", "avatar_runner.pyc", "ACE-Step/python_embeded/python.exe",
                     "ACE-Step/python_embeded/python311.zip",
                     "ACE-Step/python_embeded/Lib/site-packages/torch/__init__.py",
                     "ACE-Step/acestep/api_server.py", @".desktop-runtime/ollama/ollama.exe", @".desktop-runtime/avatar-python/python.exe",
                     @"models/vosk-model-small-ru-0.22/am/final.mdl", ".avatar-venv/Lib/site-packages/torch/__init__.py" })
                if (!File.Exists(Child(this.folder, key))) throw new IOException("Пакет неполон. Нет " + key);
        }
        /// <summary>
        /// Hashes every staged file into files, checks the result against the embedded index, adds
        /// the planned "file" parts, and writes the sealed receipt.
        /// </summary>
        void Record()
        {
            stage.Report("Составляю список файлов для последующей проверки.");
            long checkpoint = 0;
            int counted = 0;
            foreach (string path in Walk(this.folder))
            {
                string relative = path.Substring(this.folder.Length + 1).Replace('\\', '/');
                // Tabs and line breaks would break the receipt's line format, so such names are
                // refused.
                if (relative.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0) throw new IOException("Некорректное имя файла.");
                // Add throws on a name already present, including one that differs only in case.
                files.Add(relative, HashFile(path) + "\t" + new FileInfo(path).Length);
                // Updates the status every 500 files, and no more often than every 400 ms.
                if ((++counted % 500) == 0 && clock.ElapsedMilliseconds > checkpoint)
                {
                    checkpoint = clock.ElapsedMilliseconds + 400;
                    stage.Report("Проверено файлов · " + counted.ToString("N0"));
                }
            }
            foreach (string line in Read("Index").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = line.Split('\t');
                string expected;
                // Each index line is "hash\tsize\tname". Every indexed file must be present with
                // exactly that hash and size.
                if (!files.TryGetValue(item[2], out expected) || expected != item[0] + "\t" + item[1]) throw new IOException("Проверка комплекта не пройдена. " + item[2]);
            }
            // The "file" parts are still in the cache at this point, so they are listed from the
            // plan. A voice file that failed to download is listed too, which lets Verify later
            // find it missing and offer to fetch it.
            foreach (var job in jobs.Where(j => j.Kind == "file")) files.Add(job.Name, job.Hash + "\t" + job.Length);
            WriteReceipt();
        }
        void WriteReceipt()
        {
            // Each receipt line is "hash\tsize\tname", joined with "\n". The seal is the hex
            // digest of those bytes, protected with machine-scope DPAPI, so only this computer can
            // unprotect it.
            byte[] data = Utf8.GetBytes(string.Join("\n", files.Select(f => f.Value + "\t" + f.Key)));
            byte[] seal = ProtectedData.Protect(Utf8.GetBytes(Digest(data)), null, DataProtectionScope.LocalMachine);
            CheckLinks(folder);
            // CreateNew throws if either file already exists in the folder being written.
            using (var output = File.Open(Child(folder, receiptName), FileMode.CreateNew, FileAccess.Write, FileShare.None)) output.Write(data, 0, data.Length);
            using (var output = File.Open(Child(folder, receiptName + ".seal"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) output.Write(seal, 0, seal.Length);
        }
        void ReadReceipt()
        {
            // Loads and validates target's receipt into files, summing the sizes into total.
            CheckLinks(target);
            string receipt = Child(target, receiptName);
            if (!File.Exists(receipt) || !File.Exists(receipt + ".seal")) throw new IOException("Выберите папку TALRETO, установленную клиентом. В ней должны быть TALRETO.exe и TALRETO.files.");
            Regular(receipt);
            Regular(receipt + ".seal");
            // Limits of 40,000,000 bytes for the list and 16 KiB for the seal keep the reads
            // bounded.
            if (new FileInfo(receipt).Length > 40000000 || new FileInfo(receipt + ".seal").Length > 16384) throw new IOException("Повреждён список файлов.");
            byte[] data = File.ReadAllBytes(receipt);
            // A seal that won't unprotect, or whose digest differs from the list bytes, is
            // reported as an unconfirmed list. Unprotecting fails on any other computer.
            try { if (Utf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(receipt + ".seal"), null, DataProtectionScope.LocalMachine)) != Digest(data)) throw new CryptographicException(); }
            catch (CryptographicException) { throw new IOException("Не удалось подтвердить список файлов. Проверяйте установку на исходном ПК."); }
            foreach (string line in Utf8.GetString(data).Split('\n'))
            {
                cancel.ThrowIfCancellationRequested();
                var item = line.Split('\t');
                long size;
                // Each line needs three fields, a 64-hex hash, a non-negative size, and a unique
                // forward-slash name that isn't a receipt file. An empty line fails this check,
                // including the single line of an empty receipt.
                if (item.Length != 3 || item[0].Length != 64 || !item[0].All(Uri.IsHexDigit) || !long.TryParse(item[1], out size) || size < 0 || files.ContainsKey(item[2]) || item[2].Contains("\\") || item[2].Equals(receiptName, IgnoreCase) || item[2].Equals(receiptName + ".seal", IgnoreCase)) throw new InvalidDataException("Список файлов повреждён.");
                // Called only for its checks: the name must resolve inside target.
                Child(target, item[2]);
                files.Add(item[2], item[0] + "\t" + item[1]);
                // checked makes an oversized total throw OverflowException instead of wrapping
                // around.
                total = checked(total + size);
            }
        }
        public string Verify()
        {
            ReadReceipt();
            var invalid = new List<string>();
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in files)
            {
                cancel.ThrowIfCancellationRequested();
                string path = Child(target, item.Key);
                // Checks each distinct folder for links only once.
                if (directories.Add(Path.GetDirectoryName(path))) CheckLinks(Path.GetDirectoryName(path));
                if (clock.ElapsedMilliseconds >= nextMessage) { nextMessage = clock.ElapsedMilliseconds + 400; stage.Report("Проверяю SHA-256 · " + Path.GetFileName(path)); }
                // Compares only the hash, not the recorded size. Progress is bytes hashed over the
                // receipt total, capped at 99.
                if (File.Exists(path) && HashFile(path, n => { done += n; Report((int)Math.Min(99, done * 100 / Math.Max(1, total))); }) == item.Value.Substring(0, 64)) continue;
                invalid.Add(item.Key);
            }
            // Handles one case specially: the only problem is that "voices/v5_6_ru.pt" is absent,
            // not altered, and a plan part with that name matches the recorded hash and size. The
            // user is then asked whether to download it, with No as the default.
            if (invalid.Count == 1 && invalid[0] == "voices/v5_6_ru.pt" && !File.Exists(Child(target, invalid[0])))
            {
                Part voice = jobs.FirstOrDefault(j => j.Name == invalid[0] && j.Hash + "\t" + j.Length == files[invalid[0]]);
                if (voice != null && MessageBox.Show("Отсутствует голос Макай. Скачать его с сервера Silero?", "Проверка TALRETO", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // done is reset because hashing already advanced it. total becomes this one
                    // part, so download progress runs from 0 to 87.
                    OpenCache(); total = voice.Length; done = 0; Fetch(voice); cancel.ThrowIfCancellationRequested();
                    // Moves the checked cache copy into place and cleans up the cache.
                    File.Move(voice.Cached(cache), Prepare(target, voice.Name)); invalid.Clear(); RemoveCache(new[] { voice });
                }
            }
            if (invalid.Count != 0) throw new IOException("Отсутствуют или изменены файлы (" + invalid.Count + "). " + string.Join(", ", invalid.Take(3)));
            return "Проверено файлов · " + files.Count.ToString("N0") + ". Повреждений не обнаружено.";
        }
        void OpenCache()
        {
            // Checks for links before and after creating the cache folder. It also sets TLS 1.2
            // for all later requests in the process.
            CheckLinks(cache);
            Directory.CreateDirectory(cache);
            CheckLinks(cache);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        void RemoveCache(IEnumerable<Part> parts)
        {
            // Best effort: deletes the listed cached files, then the cache folder only if it is
            // empty. Anything left behind, such as a partial download kept for later, keeps the
            // folder. IO and access errors are ignored.
            try
            {
                CheckLinks(cache);
                foreach (var part in parts)
                {
                    string path = part.Cached(cache);
                    if (File.Exists(path)) { Regular(path); File.Delete(path); }
                }
                Directory.Delete(cache, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        static void DiscardStage(string root, string path)
        {
            // Deletes a staging tree without following links. It stops if path is outside root,
            // missing or a reparse point. Link entries inside are neither entered nor deleted, so
            // a folder holding one stays and its Directory.Delete throws.
            if (!Within(Path.GetFullPath(path), root) || !Directory.Exists(path)) return;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string child in Directory.EnumerateFileSystemEntries(path))
            {
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) == 0)
                {
                    if ((attributes & FileAttributes.Directory) != 0) DiscardStage(root, child);
                    else File.Delete(child);
                }
            }
            Directory.Delete(path, false);
        }
        string Upgrade()
        {
            // Updates an installed folder in place from the embedded base archive, replacing only
            // files whose content changed.
            stage.Report("Сверяю состав установленной версии.");
            ReadReceipt();
            string proof;
            if (files.TryGetValue("TALRETO.plan", out proof))
            {
                // The plan entry is a 64-byte file holding the hex digest of a plan. Its recorded
                // value must therefore be the digest of the current plan's digest text plus
                // "\t64".
                if (proof != Digest(Utf8.GetBytes(Digest(Utf8.GetBytes(Read("Plan"))))) + "\t64") throw new IOException("Изменился набор компонентов. Установите новую версию в отдельную пустую папку.");
            }
            else if (!files.ContainsKey("ACE-Step/python_embeded/python.exe") || !files.ContainsKey("TALRETO.exe") ||
                     jobs.Any(j => j.Kind == "file" && (!files.TryGetValue(j.Name, out proof) || proof != j.Hash + "\t" + j.Length)))
                throw new IOException("Изменился набор компонентов. Установите новую версию в отдельную пустую папку.");
            // The staging folder sits beside the target; replaced files are backed up under its
            // "previous" subfolder.
            folder = Path.Combine(parent, ".mk-update-" + Guid.NewGuid().ToString("N"));
            string backup = Path.Combine(folder, "previous");
            var replace = new List<string>();
            var undo = new Stack<KeyValuePair<string, string>>();
            bool failed = false;
            try
            {
                Directory.CreateDirectory(folder);
                CheckLinks(folder);
                using (var core = Embedded("Base")) Unzip(core, folder, false);
                Report(20);
                stage.Report("Проверяю файлы новой версии TALRETO.");
                foreach (string line in Read("Index").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    cancel.ThrowIfCancellationRequested();
                    var item = line.Split('\t');
                    string name = item[2], path = Child(target, name), source = Child(folder, name), size = item[0] + "\t" + item[1];
                    // The freshly unpacked copy must match the index before it can replace
                    // anything.
                    if (HashFile(source) != item[0] || new FileInfo(source).Length.ToString() != item[1]) throw new InvalidDataException("Проверка обновления не пройдена. " + name);
                    CheckLinks(Path.GetDirectoryName(path));
                    bool known = files.TryGetValue(name, out proof);
                    if (File.Exists(path))
                    {
                        Regular(path);
                        // An existing file that isn't in the receipt stops the upgrade rather than
                        // being overwritten.
                        if (!known) throw new IOException("Сохраните существующий файл в другой папке перед обновлением. " + name);
                        // "account-server.txt" must already hold exactly the new content. A
                        // different setting stops the upgrade.
                        if (name == "account-server.txt" && HashFile(path) != item[0]) throw new IOException("Сервер аккаунтов отличается. Выберите установщик для вашего сервера.");
                        // Skips files whose receipt entry and current content both already match
                        // the new version.
                        if (proof == size && HashFile(path) == item[0]) continue;
                    }
                    files[name] = size;
                    replace.Add(name);
                }
                // Writes the new receipt into the staging folder and queues it last. The target
                // keeps its old receipt until every other file has been swapped.
                WriteReceipt();
                replace.Add(receiptName);
                replace.Add(receiptName + ".seal");
                stage.Report("Обновляю программу. Модели и проекты остаются на месте.");
                foreach (string name in replace)
                {
                    cancel.ThrowIfCancellationRequested();
                    string destination = Child(target, name), source = Child(folder, name);
                    CheckLinks(Path.GetDirectoryName(destination));
                    Prepare(target, name);
                    CheckLinks(Path.GetDirectoryName(destination));
                    string old = null;
                    if (File.Exists(destination))
                    {
                        Regular(destination);
                        old = Prepare(backup, name);
                        // File.Replace swaps in the new file and keeps the old one as a backup in
                        // staging. Files that didn't exist before are simply moved.
                        File.Replace(source, destination, old);
                    }
                    else File.Move(source, destination);
                    // Each undo record holds the destination and its backup, or null when the file
                    // is new.
                    undo.Push(new KeyValuePair<string, string>(destination, old));
                    // Swapping fills 45–99 percent; the fifth of ten items reports 45 + 54*5/10 =
                    // 72.
                    Report(45 + 54 * undo.Count / replace.Count);
                }
                return "Обновление завершено. Модели и проекты сохранены.";
            }
            catch
            {
                // Rolls back newest first: files that were new are deleted and backups are
                // restored over replaced ones. Any failed step is remembered.
                foreach (var move in undo)
                    try
                    {
                        CheckLinks(Path.GetDirectoryName(move.Key));
                        Regular(move.Key);
                        if (move.Value == null) File.Delete(move.Key);
                        else File.Replace(move.Value, move.Key, null);
                    }
                    catch { failed = true; }
                // A failed rollback keeps the staging folder, because it holds the backups.
                if (failed) throw new IOException("Не удалось восстановить часть файлов. Резервная копия сохранена в " + backup);
                throw;
            }
            finally
            {
                // Removes the staging folder after success or after a complete rollback.
                if (!failed)
                    try { DiscardStage(folder, folder); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
            }
        }
        public string Install()
        {
            // An existing receipt marks an installed folder, so the run upgrades it instead.
            if (File.Exists(Child(target, receiptName))) return Upgrade();
            if (!Unoccupied(target)) throw new IOException("Папка занята. Выберите пустую папку или режим проверки файлов.");
            if (!File.Exists(Path.Combine(Environment.SystemDirectory, "tar.exe"))) throw new IOException("Обновите Windows 10 или 11. Не найден встроенный tar.exe.");
            var drive = new DriveInfo(Path.GetPathRoot(target));
            // FAT32 is refused because some parts exceed its 4 GiB file limit.
            if (drive.DriveFormat == "FAT32") throw new IOException("Выберите диск NTFS или exFAT. Некоторые модели больше 4 ГиБ.");
            OpenCache();
            // "vc" and "edge" parts are needed only when their registry check fails. Every other
            // kind is always needed.
            var needed = jobs.Where(j => j.Kind == "vc" ? !HasVC() : j.Kind == "edge" ? !HasWebView() : true).ToList();
            // Parts with equal hashes share one cache file, so only the first is downloaded. The
            // voice file goes last, and the stable OrderBy keeps the rest in plan order.
            var downloads = needed.GroupBy(j => j.Hash).Select(g => g.First()).OrderBy(j => j.Name == "voices/v5_6_ru.pt").ToList();
            long reused = 0;
            foreach (Part item in downloads)
            {
                total += item.Length;
                string path = item.Cached(cache);
                // Bytes already cached are subtracted from the 65 GiB requirement; with 10 GiB
                // cached, 55 GiB must be free.
                if (File.Exists(path)) { Regular(path); reused += Math.Min(item.Length, new FileInfo(path).Length); }
            }
            if (drive.AvailableFreeSpace < 65 * 1073741824L - reused) throw new IOException("Для установки требуется ещё " + Math.Ceiling((65 * 1073741824L - reused - drive.AvailableFreeSpace) / 1073741824.0) + " ГиБ свободного места.");
            // Staging uses the same parent folder, so the final Directory.Move is a rename on one
            // volume.
            folder = Path.Combine(parent, ".mk-" + Guid.NewGuid().ToString("N").Substring(0, 14));
            if (Directory.Exists(folder)) throw new IOException("Временная папка занята.");
            Directory.CreateDirectory(folder);
            bool installed = false, voiceMissing = false;
            var voices = new List<Part>();
            try
            {
                foreach (Part item in downloads)
                    try { Fetch(item); }
                    catch (IOException) when (item.Name == "voices/v5_6_ru.pt") { voiceMissing = true; }
                Report(88);
                foreach (Part item in downloads.Where(p => p.Kind == "vc" || p.Kind == "edge")) Microsoft(item);
                // Uses needed rather than downloads, so each planned archive is unpacked even when
                // it shares its cached file with another.
                Expand(needed.Where(p => p.Kind == "ace" || p.Kind == "zip" || p.Kind == "wheel").ToList());
                Report(94);
                Record();
                stage.Report("Подключаю модели и проверяю файлы.");
                Report(98);
                foreach (Part job in downloads.Where(p => p.Kind == "file"))
                {
                    cancel.ThrowIfCancellationRequested();
                    // Moves each downloaded "file" part into staging, skipping a missing voice
                    // file. voices records what was moved so a failure can put it back.
                    if (!voiceMissing || job.Name != "voices/v5_6_ru.pt")
                    {
                        string source = job.Cached(cache);
                        Regular(source);
                        if (new FileInfo(source).Length != job.Length) throw new IOException("Файл изменился во время установки. " + job.Name);
                        File.Move(source, Prepare(folder, job.Name));
                        voices.Add(job);
                    }
                }
                cancel.ThrowIfCancellationRequested();
                CheckLinks(target);
                // Checks the target again just before the move, since something may have appeared
                // there during the long install.
                if (!Unoccupied(target)) throw new IOException("Папка уже занята.");
                bool exists = Directory.Exists(target);
                // Directory.Move needs a destination that doesn't exist. An empty target is
                // removed first and recreated if the move fails.
                if (exists) Directory.Delete(target, false);
                try { Directory.Move(folder, target); installed = true; }
                catch { if (exists && !Directory.Exists(target)) Directory.CreateDirectory(target); throw; }
                // A missing voice file's partial download stays in the cache, so a later download
                // resumes from it.
                RemoveCache(downloads.Where(p => !voiceMissing || p.Name != "voices/v5_6_ru.pt"));
                string warning = "";
                try { Shortcut(target); }
                catch { warning = " Запустите TALRETO.exe вручную."; }
                if (RebootRequired) warning += " Перезагрузите Windows.";
                if (voiceMissing) warning += " Голос Silero не скачан. Выберите «Проверка файлов» для докачки.";
                return "TALRETO установлена." + warning;
            }
            finally
            {
                // On failure, moved parts go back to the cache so a retry skips downloading them,
                // and the staging tree is removed. IO and access errors here are ignored so the
                // original exception surfaces.
                if (!installed)
                    try
                    {
                        foreach (Part job in voices) File.Move(Child(folder, job.Name), job.Cached(cache));
                        DiscardStage(folder, folder);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
            }
        }
        IEnumerable<string> Walk(string dir)
        {
            // Lists files depth-first and throws on any reparse point, so the recorded list never
            // reaches through a link.
            foreach (string path in Directory.EnumerateFileSystemEntries(dir))
            {
                cancel.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Обнаружена ссылка. " + path);
                if ((attributes & FileAttributes.Directory) == 0) { yield return path; continue; }
                foreach (string child in Walk(path)) yield return child;
            }
        }
    }
    public static string Run(string requested, bool verifyOnly, IProgress<int> progress, IProgress<string> status, CancellationToken token)
    {
        // Accepts only drive-letter paths such as "D:\Apps". Relative, UNC and device paths fail
        // this check.
        if (requested.Length < 3 || !Path.IsPathRooted(requested) || requested[1] != ':' || (requested[2] != '\\' && requested[2] != '/'))
            throw new IOException("Выберите локальную папку на диске.");
        // Trims trailing separators so Within and the mutex name see a single form.
        string target = Path.GetFullPath(requested).TrimEnd('\\', '/');
        // Refuses a bare drive such as "D:", and any folder that is or contains the running
        // setup's own folder.
        if (target.Length <= 2 || Within(Application.StartupPath, target))
            throw new IOException("Выберите отдельную папку TALRETO.");
        CheckLinks(target);
        // Holds the mutex for the whole run and releases it in finally.
        using (var reservation = Reserve(target))
        {
            try
            {
                Client installer = new Client(target, progress, status, token);
                return verifyOnly ? installer.Verify() : installer.Install();
            }
            finally { reservation.ReleaseMutex(); }
        }
    }
}
