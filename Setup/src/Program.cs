using System;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// Installer reads the command line itself ("--upgrade &lt;folder&gt;").
    /// </summary>
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Installer());
    }
}
