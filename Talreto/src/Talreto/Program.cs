/*
 * Starts the studio from its install folder. It hashes the upper-cased folder path into a name,
 * and a named mutex lets only the first process continue while later ones just signal a named
 * event. It then resolves the WebView2 managed assemblies from desktop\runtime and preloads the
 * native loader that matches the process. Both CoreSeal handles stay open for the whole Run call,
 * and the mutex is released only after they are disposed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Talreto;

static class Program
{
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern IntPtr LoadLibrary(string path);

  [STAThread]
  private static void Main()
  {
    var root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
    var runtime = Path.Combine(root, "desktop", "runtime");
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try
    {
      string instancePart;
      // Upper-casing first means C:\App and c:\app map to the same instance and event names.
      using (var sha = SHA256.Create()) instancePart = Convert.ToBase64String(sha.ComputeHash(Encoding.Unicode.GetBytes(root.ToUpperInvariant()))).Replace('/', '_');
      using var restore = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\TALRETO-restore-" + instancePart);
      using var instance = new Mutex(true, @"Local\TALRETO-" + instancePart, out var first);
      // A second start sets the restore event, which the first process passed to its window in
      // Run, and then exits without showing anything.
      if (!first) { restore.Set(); return; }
      AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
      {
        var name = new AssemblyName(args.Name).Name;
        if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
        return Assembly.LoadFrom(Path.Combine(runtime, name + ".dll"));
      };
      var architecture = Environment.Is64BitProcess ? "x64" : "x86";
      // When a 64-bit process sees ARM64 in this variable, the arm64 loader folder is used instead
      // of x64.
      if (Environment.Is64BitProcess && string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64", StringComparison.OrdinalIgnoreCase)) architecture = "arm64";
      var loader = Path.Combine(runtime, architecture, "WebView2Loader.dll");
      if (LoadLibrary(loader) == IntPtr.Zero) throw new InvalidOperationException("Не удалось загрузить модуль окна TALRETO. Проверьте папку desktop\\runtime.");
      try
      {
        using (CoreSeal.Open(root, "TALRETO.pyz", 0))
        using (CoreSeal.Open(root, "avatar_runner.pyc", 1))
        {
          Run(root, restore);
        }
      }
      finally
      {
        instance.ReleaseMutex();
      }
    }
    catch (Exception exception)
    {
      // GetBaseException shows the innermost cause rather than a wrapper's message.
      MessageBox.Show(exception.GetBaseException().Message, "TALRETO", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  /// <summary>
  /// Keeping this apart from Main means StudioWindow's types are resolved only once Run is called,
  /// after the AssemblyResolve handler and LoadLibrary have run.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static void Run(string root, EventWaitHandle restore)
  {
    using var window = new StudioWindow(root, restore);
    Application.Run(window);
  }
}
