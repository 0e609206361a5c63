/*
 * Builds a catalog of launchable programs from Start menu shortcuts, shell AppsFolder items, App
 * Paths registry keys (both hives and both registry views) and programs saved earlier under the
 * per-user key. All sources feed one dictionary keyed by a SHA-256 of the target, so the same
 * target found twice ends up as a single entry. Discover fills the catalog on its own thread.
 * Callers await it, then use List for id/name pairs, Remember to add a chosen file, and Launch
 * with an id from either.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Talreto
{
    // Windows program discovery. Identity is cryptographic and opaque: it never exposes a path.
    sealed class InstalledApps
    {
        /// <summary>
        /// Accepts a name, an underscore and a 13-character suffix, then '!' and an application id;
        /// only items shaped like this are treated as Store apps.
        /// </summary>
        static readonly Regex PackageId = new Regex(@"\A[A-Za-z0-9.-]+_[A-Za-z0-9]{13}![A-Za-z0-9._-]+\z");
        /// <summary>
        /// The short English words must stand alone or sit between spaces, dots, underscores or
        /// hyphens, so 'setup.exe' matches but 'Setupper' does not.
        /// </summary>
        static readonly Regex Maintenance = new Regex(@"unins|uninst|деинстал|удалени|удалить|(?:^|[\s._-])(setup|installer|remove|repair|updater?)(?:$|[\s._-])", IgnoreCase);
        /// <summary>
        /// Applies to every source that passes through IsExecutable, including files the user picks
        /// in Remember.
        /// </summary>
        static readonly Regex SystemHelper = new Regex(@"\A(wscript|cscript|mshta|msiexec|rundll32|regsvr32|conhost|shutdown)\.exe\z", IgnoreCase);
        const string UserApps = @"Software\TALRETO\Applications";
        const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
        const RegexOptions IgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// Target is a full file path for desktop programs, or the AppsFolder item path when
        /// Packaged is true; Description is the only shape handed out, so Target never leaves this
        /// class.
        /// </summary>
        sealed class Entry
        {
            public string Id, Name, Target; public bool Packaged; public object Description { get { return new { id = Id, name = Name }; } }
        }
        /// <summary>
        /// Ordinal comparison suffices because ids are always lowercase hex.
        /// </summary>
        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public object[] List() {
            // Sorting by id after the name gives programs with equal names a stable order between
            // calls.
            return entries.Values.OrderBy(delegate(Entry e) { return e.Name; }, StringComparer.CurrentCultureIgnoreCase).ThenBy(delegate(Entry e) { return e.Id; }, StringComparer.Ordinal).Select(delegate(Entry e) { return e.Description; }).ToArray();
        }

        /// <summary>
        /// Uses a dedicated STA thread rather than the thread pool because ReadShortcuts and
        /// ReadPackages create shell COM objects; the task completes with the filled catalog or the
        /// escaped exception.
        /// </summary>
        public static Task<InstalledApps> Discover() {
            var result = new TaskCompletionSource<InstalledApps>();
            var thread = new System.Threading.Thread(delegate () {
                try {
                    var catalog = new InstalledApps();
                    // Each source is wrapped separately, so a failure in one keeps the entries
                    // from the others.
                    TryRead(catalog.ReadShortcuts);
                    TryRead(catalog.ReadPackages);
                    foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                            TryRead(delegate () { catalog.ReadPaths(hive, view); });
                        }
                    // Runs last; Executable returns the entry already present for the same id, so
                    // a program also found earlier keeps its earlier name.
                    TryRead(catalog.ReadUserApps);
                    result.SetResult(catalog);
                }
                catch (Exception e) { result.SetException(e); }
            });
            // Background, so an unfinished scan does not keep the process alive.
            thread.IsBackground = true;
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return result.Task;
        }

        /// <summary>
        /// Swallows every exception, so an unreadable folder, key or COM item just adds nothing.
        /// </summary>
        static void TryRead(Action read) { try { read(); } catch (Exception) { } }

        /// <summary>
        /// Upper-casing first makes paths that differ only in letter case share an id; the result
        /// is 64 lowercase hex characters.
        /// </summary>
        static string IdFor(string target)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(target.ToUpperInvariant()))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Also used for display names, so names over 200 characters or containing characters such
        /// as ':' or '/' are dropped.
        /// </summary>
        static bool AllowedName(string name) { return !string.IsNullOrWhiteSpace(name) && name.Length <= 200 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Maintenance.IsMatch(name); }

        static bool IsExecutable(string path) {
            // Only drive-letter paths like 'C:\Apps\tool.exe' pass; UNC paths and any second colon
            // after the drive fail here.
            if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"\A[A-Za-z]:\\") || path.IndexOf(':', 2) >= 0 || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            var name = Path.GetFileName(path);
            // The cheap name checks run before any disk access; removable or network drives,
            // missing files and reparse points are rejected.
            return AllowedName(name) && !SystemHelper.IsMatch(name) && new DriveInfo(path.Substring(0, 3)).DriveType == DriveType.Fixed && File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }

        /// <summary>
        /// Returns null when rejected, otherwise an entry the caller still has to Add. Without a
        /// given name it tries the version description, then the file name, so 'C:\Tools\foo.exe'
        /// with no description becomes 'foo'.
        /// </summary>
        Entry Executable(string path, string name = null) {
            if (!IsExecutable(path)) return null;
            // Normalizing first lets 'C:\A\..\B\x.exe' and 'C:\B\x.exe' get the same id.
            path = Path.GetFullPath(path); var id = IdFor(path);
            Entry existing;
            if (entries.TryGetValue(id, out existing)) return existing;
            if (name == null) { TryRead(delegate () { name = FileVersionInfo.GetVersionInfo(path).FileDescription; }); if (!AllowedName(name)) name = Path.GetFileNameWithoutExtension(path); }
            return AllowedName(name) ? new Entry { Id = id, Name = name.Trim(), Target = path } : null;
        }
        void Add(Entry entry) { if (entry != null) entries[entry.Id] = entry; }

        void ReadShortcuts() {
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try {
                foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms }) {
                    var pending = new Queue<string>(); pending.Enqueue(Environment.GetFolderPath(folder));
                    while (pending.Count > 0) {
                        var directory = pending.Dequeue();
                        TryRead(delegate () {
                            // Linked folders are not followed, so the breadth-first walk stays
                            // inside the real folder tree.
                            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
                            foreach (var child in Directory.GetDirectories(directory)) pending.Enqueue(child);
                            foreach (var file in Directory.GetFiles(directory, "*.lnk"))
                                TryRead(delegate () {
                                    var name = Path.GetFileNameWithoutExtension(file); if (!AllowedName(name)) return;
                                    dynamic shortcut = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { file });
                                    // Shortcuts that pass arguments are skipped because only the
                                    // bare target is stored and launched.
                                    try { if (string.IsNullOrWhiteSpace((string)shortcut.Arguments)) Add(Executable((string)shortcut.TargetPath, name)); }
                                    finally { Marshal.ReleaseComObject(shortcut); }
                                });
                        });
                    }
                }
            }
            finally { Marshal.ReleaseComObject(shell); }
        }

        void ReadPackages() {
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")); dynamic folder = null; dynamic items = null;
            // The item path is kept as Target only if it matches PackageId; Launch later hands it
            // to explorer.
            try { folder = shell.GetType().InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { "shell:AppsFolder" }); if (folder == null) return; items = folder.Items(); var count = (int)items.Count;
                for (var i = 0; i < count; i++) TryRead(delegate () {
                    var item = items.Item(i);
                    try {
                        var target = (string)item.Path; if (string.IsNullOrEmpty(target) || !PackageId.IsMatch(target)) return;
                        // Maintenance is checked against the item path too, not only the display
                        // name.
                        var name = (string)item.Name; if (!AllowedName(name) || Maintenance.IsMatch(target)) return;
                        Add(new Entry { Id = IdFor(target), Name = name.Trim(), Target = target, Packaged = true });
                    }
                    finally { Marshal.ReleaseComObject(item); }
                });
            }
            finally { if (items != null) Marshal.ReleaseComObject(items); if (folder != null) Marshal.ReleaseComObject(folder); Marshal.ReleaseComObject(shell); }
        }

        void ReadPaths(RegistryHive hive, RegistryView view) {
            using (var machine = RegistryKey.OpenBaseKey(hive, view)) using (var paths = machine.OpenSubKey(AppPaths)) { if (paths == null) return;
                foreach (var key in paths.GetSubKeyNames()) if (key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) TryRead(delegate () {
                    // The key's default value holds the path; '"C:\App\a.exe" ' becomes
                    // 'C:\App\a.exe' before the checks.
                    using (var item = paths.OpenSubKey(key)) { var target = item == null ? null : item.GetValue(null) as string; if (target != null) Add(Executable(target.Trim().Trim('"'))); }
                });
            }
        }

        void ReadUserApps() {
            using (var apps = Registry.CurrentUser.OpenSubKey(UserApps)) { if (apps == null) return;
                // Value names are ids and data are paths; an entry is kept only if its path still
                // hashes to its value name, so an edited value is dropped.
                foreach (var id in apps.GetValueNames()) TryRead(delegate () { var entry = Executable(apps.GetValue(id) as string); if (entry != null && id == entry.Id) Add(entry); });
            }
        }

        /// <summary>
        /// Returns null for a rejected file; otherwise stores the id and path for ReadUserApps on
        /// the next Discover and returns the id/name pair.
        /// </summary>
        public object Remember(string selectedPath) {
            var entry = Executable(selectedPath); if (entry == null) return null;
            using (var apps = Registry.CurrentUser.CreateSubKey(UserApps)) apps.SetValue(entry.Id, entry.Target, RegistryValueKind.String);
            Add(entry); return entry.Description;
        }

        public string Launch(string id) {
            Entry entry;
            // Ids are valid only for this instance's entries, so an id from an older scan that is
            // missing here gets this message.
            if (id == null || !entries.TryGetValue(id, out entry)) throw new ArgumentException("Программа не найдена. Обновите список в настройках.");
            // Any failure, including the FileNotFoundException below, becomes one
            // InvalidOperationException with a user-facing message.
            try {
                // Store apps open through explorer with their AppsFolder path. Desktop targets are
                // checked again because the file may have changed since discovery, and they start
                // in their own folder.
                var startInfo = entry.Packaged
                    ? new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "shell:AppsFolder\\" + entry.Target)
                    : (IsExecutable(entry.Target) ? new ProcessStartInfo(entry.Target) { WorkingDirectory = Path.GetDirectoryName(entry.Target) }
                        : null); if (startInfo == null) throw new FileNotFoundException();
                // Starts the file directly as an executable rather than through shell file
                // associations.
                startInfo.UseShellExecute = false;
                // Disposing only releases the process handle; the launched program keeps running.
                using (Process.Start(startInfo)) { }
                return "Открываю «" + entry.Name + "».";
            }
            catch (Exception) { throw new InvalidOperationException("Не удалось открыть программу. Обновите список в настройках."); }
        }
    }
}
