/*
 * Exercises the built studio, its update check and the installer's payload through reflection,
 * because most members under test are not public. Call and Make invoke methods and constructors by
 * name and rethrow the inner exception, so Assert.Throws and ThrowsAny see the real exception
 * type. Python starts a python3 helper with chosen environment variables; each test that starts
 * one waits for its first output line before using it and kills it in a finally block. Temporary
 * files and folders get GUID names so that runs do not collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Talreto;
using Xunit;

/// <summary>
/// The bridges, the update check and the installer's payload, run through the built programs.
/// </summary>
public class ProgramTests
{
    static readonly string Built = StudioTests.Built;
    /// <summary>
    /// Built is Talreto/bin/Debug, so going up three folders gives the folder that holds Talreto,
    /// Setup and stubs.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(Built, "../../.."));
    /// <summary>
    /// Covers public and non-public, static and instance members, so private methods and fields can
    /// be reached.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>Calls a member of a type (static) or of an object, unwrapping what it throws.</summary>
    static object Call(object target, string name, params object[] args)
    {
        // A Type as target means a static call with a null instance. GetMethod looks up by name
        // only, so an overloaded name throws AmbiguousMatchException and a missing one gives a
        // NullReferenceException.
        var type = target as Type ?? target.GetType();
        // The inner exception is rethrown with its stack kept; the bare throw after it is never
        // reached but lets the catch block end.
        try { return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    static object Make(Type type, params object[] args)
    {
        // The Any flags let Activator find non-public constructors; failures are unwrapped as in
        // Call.
        try { return Activator.CreateInstance(type, Any, null, args, null); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    static int FreePort()
    {
        // Port 0 makes the system pick a free loopback port; the listener is stopped at once so
        // the update site can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    static Process Python(string arguments, Dictionary<string, string> environment = null)
    {
        // Standard output is redirected so the test can block on the helper's first line as its
        // readiness signal.
        var start = new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        // Given variables override those inherited from the test process.
        if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(start);
    }

    [Fact]
    public void ProgramBridgeAsksTheBackendWithItsTokenAndRepliesToTheChat()
    {
        var ready = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ready");
        using (var backend = Python("\"" + Path.Combine(Built, "TALRETO.pyz") + "\" --ready-file \"" + ready + "\"",
            new Dictionary<string, string> { { "TALRETO_NATIVE_WRITE_TOKEN", "right" }, { "TALRETO_WEB_KEY", "key" } }))
        {
            try
            {
                // The first output line marks the backend as ready; only then does the ready file
                // hold the backend's origin.
                backend.StandardOutput.ReadLine();
                var origin = new Uri(File.ReadAllText(ready));
                Func<string, string> ask = delegate (string token)
                {
                    var replies = new List<string>();
                    // A plain SynchronizationContext posts to the thread pool, so navigation
                    // results arrive without a message loop; Until polls Source for that.
                    var view = (CoreWebView2)Make(typeof(CoreWebView2), new SynchronizationContext());
                    // Show is replaced to collect every line the view would display; the lock is
                    // needed because those lines come from pool threads.
                    typeof(CoreWebView2).GetField("Show", Any).SetValue(view, (Action<string>)delegate (string line) { lock (replies) replies.Add(line); });
                    view.Navigate(new Uri(origin, "/chat").AbsoluteUri);
                    StudioTests.Until(() => view.Source.EndsWith("/chat"));
                    // Only lines the host posted to the page count as the bridge's reply.
                    Predicate<string> reply = line => line.StartsWith("host → page:");
                    using (var form = new System.Windows.Forms.Form())
                    {
                        new ProgramBridge(form, view, origin, token);
                        // Input treats a line starting with '{' as a web message from the current
                        // /chat page, which raises WebMessageReceived for the bridge.
                        Call(view, "Input", "{\"type\":\"open-program-folder\",\"request_id\":\"r1\",\"chat_id\":\"c\",\"program_id\":\"p\"}");
                        StudioTests.Until(() => { lock (replies) return replies.Exists(reply); });
                        lock (replies) return replies.Find(reply);
                    }
                };
                // With the right token the request reaches the backend, which refuses it only
                // because no project is saved; with a wrong token the reply is an access refusal.
                Assert.Equal("host → page: {\"type\":\"open-program-folder\",\"request_id\":\"r1\",\"ok\":false,\"data\":null,\"error\":\"Сначала сохраните проект.\"}", ask("right"));
                Assert.Contains("\"error\":\"Нет доступа.\"", ask("wrong"));
            }
            finally { backend.Kill(); }
        }
    }

    [Fact]
    public void UpdateCheckTakesOnlyANewerReleaseSignedWithTheReleaseKey()
    {
        // TalretoUpdate is read from the built studio's own assembly; Latest is called with the
        // built folder.
        var latest = Assembly.LoadFrom(Path.Combine(Built, "TALRETO.exe")).GetType("TalretoUpdate");
        // The release key with one digit of its private exponent changed.
        var key = File.ReadAllText(Path.Combine(Repo, "stubs/update-site/release-private.json"));
        // The character just before the last closing brace is swapped: '1' becomes '3' and
        // anything else becomes '1', so it always differs from the original.
        var digit = key.LastIndexOf('}') - 1;
        var forged = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(forged, key.Substring(0, digit) + (key[digit] == '1' ? '3' : '1') + key.Substring(digit + 1));
        // Each call starts the update-site script for one version on a fresh port, with the built
        // executable as setup and an optional signing key file, and points TALRETO_SITE_URL at it
        // only for the duration of the Latest call.
        Func<string, string, object> offer = delegate (string version, string key)
        {
            var port = FreePort();
            using (var site = Python("\"" + Path.Combine(Repo, "stubs/update-site/site.py") + "\" --version " + version + " --port " + port +
                " --setup \"" + Path.Combine(Built, "TALRETO.exe") + "\"" + (key == null ? "" : " --key \"" + key + "\"")))
            {
                try
                {
                    site.StandardOutput.ReadLine();
                    Environment.SetEnvironmentVariable("TALRETO_SITE_URL", "http://127.0.0.1:" + port);
                    return Call(latest, "Latest", Built);
                }
                finally { site.Kill(); Environment.SetEnvironmentVariable("TALRETO_SITE_URL", null); }
            }
        };
        // A 1.1.0 release gives an offer, 1.0.0 gives null, and a release signed with the forged
        // key makes Latest throw a CryptographicException.
        Assert.NotNull(offer("1.1.0", null));
        Assert.Null(offer("1.0.0", null));
        Assert.ThrowsAny<CryptographicException>(() => offer("1.1.0", forged));
    }

    /// <summary>
    /// Internal so that the installer window test in StudioTests can load its Installer type from
    /// the same assembly.
    /// </summary>
    internal static readonly Assembly Setup = Assembly.LoadFrom(Path.Combine(Repo, "Setup/bin/Debug/TALRETO-setup.exe"));
    static readonly Type Payload = Setup.GetType("Payload");

    [Fact]
    public void InstalledCopyIsRecordedAgainstTheIndexAndVerified()
    {
        var client = Payload.GetNestedType("Client", BindingFlags.NonPublic);
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "TALRETO");
        Directory.CreateDirectory(target);
        // Each Verify runs on a new Client, so nothing held by the instance that did the install
        // carries over; progress goes to unused reporters and nothing can be cancelled.
        Func<object> open = () => Make(client, target, new Progress<int>(), new Progress<string>(), CancellationToken.None);
        var install = open();
        // The private folder field is set to the target before Unzip and Record run on this
        // instance.
        client.GetField("folder", Any).SetValue(install, target);
        // The embedded Base archive is unzipped into the target; the stream is disposed after.
        using (var core = (Stream)Call(Payload, "Embedded", "Base")) Call(install, "Unzip", core, target, false);
        // Record writes the receipt that Verify later checks, kept in TALRETO.files as the last
        // step shows.
        Call(install, "Record");
        // On an untouched install Verify's message ends with the Russian for no damage found.
        Assert.EndsWith("Повреждений не обнаружено.", (string)Call(open(), "Verify"));
        // Appending to one file makes Verify throw an IOException that names it.
        File.AppendAllText(Path.Combine(target, "TALRETO.pyz"), "changed");
        Assert.Contains("TALRETO.pyz", Assert.Throws<IOException>(() => Call(open(), "Verify")).Message);
        // A receipt that cannot be parsed gives an IOException whose message says the install
        // cannot be confirmed.
        File.WriteAllText(Path.Combine(target, "TALRETO.files"), "not a receipt");
        Assert.Contains("подтвердить", Assert.Throws<IOException>(() => Call(open(), "Verify")).Message);
    }

    [Fact]
    public void PlanLinesAndNamesOutsideTheFolderAreRefused()
    {
        var part = Payload.GetNestedType("Part", BindingFlags.NonPublic);
        // Every non-empty line of the embedded Plan must parse as a Part; RemoveEmptyEntries drops
        // blank lines such as a trailing one.
        foreach (var line in ((string)Call(Payload, "Read", "Plan")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) Make(part, line);
        // 64 hex characters, so only the field under test differs in each refused line.
        var hash = new string('a', 64);
        // Each refused line changes one field of a valid-looking line: here http instead of https,
        // then a size of 0, then a three-character hash.
        Assert.Throws<InvalidDataException>(() => Make(part, "zip\tm\tmodels\t10\t" + hash + "\thttp://127.0.0.1/m.zip"));
        Assert.Throws<InvalidDataException>(() => Make(part, "zip\tm\tmodels\t0\t" + hash + "\thttps://127.0.0.1/m.zip"));
        Assert.Throws<InvalidDataException>(() => Make(part, "zip\tm\tmodels\t10\tabc\thttps://127.0.0.1/m.zip"));
        // Child refuses a name with a parent step or an empty segment, both of which could leave
        // or blur the root folder.
        Assert.Throws<InvalidDataException>(() => Call(Payload, "Child", "/tmp/root", "a/../b"));
        Assert.Throws<InvalidDataException>(() => Call(Payload, "Child", "/tmp/root", "a//b"));
        // Run refuses a relative target folder with an IOException before installing anything.
        Assert.Throws<IOException>(() => Call(Payload, "Run", "relative/TALRETO", false, new Progress<int>(), new Progress<string>(), CancellationToken.None));
    }
}
