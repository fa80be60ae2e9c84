/*
 * Shared test plumbing. H owns one background STA thread that runs queued actions in order, so
 * every WinForms object lives on that thread and its message loop. Ui queues a test body, waits
 * for it, and rethrows its failure and any failures that OnModal timers collected. Reflection
 * helpers reach private fields, private methods and Program.Main. StubServer runs stubs/server.py
 * as a child process, collects its output lines, and is shared through the "server" collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Runs the WinForms side of every test on one UI thread, and reaches into the Melder.</summary>
static class H
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so Stubs is already set
    /// when ProgramFiles is pointed at it.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static readonly List<Exception> errors = new List<Exception>();
    static readonly Thread ui;

    static H()
    {
        Environment.SetEnvironmentVariable("ProgramFiles", Stubs); // where the Melder finds the browser stand-in
        // GetConsumingEnumerable blocks until work arrives and never finishes, because nothing
        // completes the collection. As a background thread, it does not keep the process alive.
        ui = new Thread(delegate () { foreach (Action a in work.GetConsumingEnumerable()) a(); });
        ui.IsBackground = true; ui.SetApartmentState(ApartmentState.STA); ui.Start();
    }
    static string FindStubs()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "server.py"))) d = Path.GetDirectoryName(d);
        return Path.Combine(d, "stubs");
    }

    /// <summary>Runs a test body on the UI thread and rethrows what failed there.</summary>
    public static void Ui(Action body)
    {
        ExceptionDispatchInfo err = null;
        var done = new ManualResetEvent(false);
        // The exception is captured on the UI thread so the test thread can rethrow it with its
        // original stack.
        work.Add(delegate { try { body(); } catch (Exception e) { err = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
        // A body that blocks the UI thread for 90 seconds fails the test instead of hanging the
        // whole run.
        Assert.True(done.WaitOne(90000), "UI thread blocked");
        if (err != null) err.Throw();
        lock (errors) { var e = errors.ToArray(); errors.Clear(); if (e.Length > 0) throw new AggregateException(e); }
    }
    /// <summary>Keeps the message loop going until the condition holds (only the UI thread's: the
    /// first thread that touches WinForms gets Mono's quit messages).</summary>
    public static void Pump(Func<bool> until, int ms = 5000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        // From the test thread, this only sleeps and polls. On the UI thread, it also runs
        // DoEvents, so forms, timers and invoked calls progress while it waits.
        while (!until()) { Assert.True(DateTime.Now < end, "timed out"); if (Thread.CurrentThread == ui) Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>Acts on the next modal dialog of type T once it shows (from a timer inside its loop);
    /// the act must end the dialog.</summary>
    public static void OnModal<T>(Action<T> act) where T : Form
    {
        // A WinForms timer ticks on the message loop of its thread, so it fires inside the modal
        // dialog's own loop while ShowDialog blocks the caller.
        var tm = new System.Windows.Forms.Timer { Interval = 50 };
        tm.Tick += delegate {
            T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Modal && x.Visible);
            if (f == null) return;
            tm.Stop();
            try { act(f); if (f.DialogResult == DialogResult.None) throw new Exception(typeof(T).Name + " stayed open"); }
            catch (Exception e) { lock (errors) errors.Add(e); f.DialogResult = DialogResult.Cancel; }
        };
        tm.Start();
    }
    public static void Click(Form f, string text) { ((Button)All(f).First(c => c is Button && c.Text == text)).PerformClick(); }
    public static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }

    public static T Get<T>(object o, string field)
    {
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
    }
    public static void Main(params string[] args)
    {
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }
    public static object Call(object o, string method, params object[] args)
    {
        // Every argument must be non-null, because the overload is chosen from each argument's
        // GetType.
        return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(o, args);
    }
}

/// <summary>The stand-in server from stubs/, started for the tests inside their namespace.</summary>
public class StubServer : IDisposable
{
    public readonly string Url;
    readonly Process p;
    readonly List<string> lines = new List<string>();

    public StubServer() : this("--bind 127.0.0.1 --no-udp", 8085) { }
    internal StubServer(string args, int port)
    {
        Url = "http://localhost:" + port;
        var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(H.Stubs, "server.py") + "\" --port " + port + " " + args)
            { UseShellExecute = false, RedirectStandardOutput = true };
        p = Process.Start(psi);
        // The handler runs on a pool thread, hence the lock. Null Data marks the end of the stream
        // and is skipped.
        p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        p.BeginOutputReadLine();
        // Blocks until the server's output contains its start banner, so no test sends requests
        // earlier.
        WaitLog("FonBook stand-in");
    }
    public bool Logged(string part) { lock (lines) return lines.Any(l => l.Contains(part)); }
    public void WaitLog(string part) { H.Pump(() => Logged(part)); }
    public void Clear() { lock (lines) lines.Clear(); }
    public void Send(string json, string to = "max") { Program.Post(Url + "/stub/send?to=" + to, json); }
    public string Login(string user = "max", string pw = "geheim")
    {
        return Json.Parse(Program.Post(Url + "/api/melder/login", "{\"user\":" + Json.Q(user) + ",\"pw\":" + Json.Q(pw) + "}"))["token"];
    }
    public void Dispose() { try { p.Kill(); p.WaitForExit(5000); } catch { } }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<StubServer> { }
