using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Talreto;
using Xunit;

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
}
