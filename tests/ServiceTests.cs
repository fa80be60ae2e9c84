/*
 * Calls FonBookService's protected OnStart and OnStop by reflection and watches the log files the
 * service writes into the output folder. Config writes service.cfg as three lines: program,
 * arguments and log file name. The constructor keeps any existing service.cfg, and Dispose stops
 * the service and restores that file. WaitLines polls a log until a phrase appears the given
 * number of times or the time runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>The service's jobs through FonBookService's OnStart and OnStop, as ServiceBase calls them.
/// The service reads service.cfg beside its assembly, here the tests' output folder.</summary>
public class ServiceTests : IDisposable
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    readonly string cfg = Path.Combine(Dir, "service.cfg"), log = Path.Combine(Dir, "test-service.log");
    readonly string shipped;
    readonly FonBookService svc = new FonBookService();

    public ServiceTests()
    {
        shipped = File.Exists(cfg) ? File.ReadAllText(cfg) : null;
        File.Delete(log); File.Delete(Path.Combine(Dir, "service.log"));
    }
    public void Dispose()
    {
        H.Call(svc, "OnStop");
        if (shipped != null) File.WriteAllText(cfg, shipped);
        File.Delete(log); File.Delete(Path.Combine(Dir, "service.log"));
    }

    void Config(string program, string args) { File.WriteAllText(cfg, program + "\n" + args + "\ntest-service.log\n"); }
    string[] Lines(string file) { return File.Exists(file) ? File.ReadAllLines(file) : new string[0]; }
    string[] WaitLines(string file, string part, int count, int ms = 8000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (Lines(file).Count(l => l.Contains(part)) < count) { Assert.True(DateTime.Now < end, "no " + count + " x '" + part + "' in " + file); Thread.Sleep(50); }
        return Lines(file);
    }
    /// <summary>
    /// Takes the process id from a "gestartet (PID n)" line. A line without an id fails int.Parse.
    /// </summary>
    static int Pid(string line) { return int.Parse(Regex.Match(line, @"gestartet \(PID (\d+)\)").Groups[1].Value); }

    [Fact]
    public void EndedProgramIsLoggedAndStartedAgain()
    {
        Config("sh", "-c \"exit 3\"");
        H.Call(svc, "OnStart", new object[] { new string[0] });
        string[] l = WaitLines(log, "gestartet", 2);
        Assert.Contains(l, x => x.EndsWith(" beendet mit Code 3 – Neustart"));
        // A restart must be a new process, so the first and last start lines carry different ids.
        Assert.NotEqual(Pid(l[0]), Pid(l.Last(x => x.Contains("gestartet"))));
    }

    [Fact]
    public void AfterMoreThanFiveQuickEndsThePauseGrowsTo60s()
    {
        Config("sh", "-c \"exit 1\"");
        H.Call(svc, "OnStart", new object[] { new string[0] });
        WaitLines(log, "beendet", 6, 25000);
        // After six quick ends, no seventh start may follow within 4.5 seconds, which shows the
        // longer pause.
        Thread.Sleep(4500);
        Assert.Equal(6, Lines(log).Count(x => x.Contains("gestartet")));
    }

    [Fact]
    public void MissingConfigIsLoggedAndRetried()
    {
        File.Delete(cfg);
        H.Call(svc, "OnStart", new object[] { new string[0] });
        // Without service.cfg, errors go to service.log, and the error must occur at least twice.
        Assert.All(WaitLines(Path.Combine(Dir, "service.log"), " Fehler: ", 2), x => Assert.Contains(" Fehler: ", x));
    }

    [Fact]
    public void StopKillsTheProgramAndNothingRestarts()
    {
        Config("sleep", "30");
        // A log over 1,000,000 bytes must be started afresh, which the size check after the first
        // start confirms.
        File.WriteAllText(log, new string('x', 1000001));
        H.Call(svc, "OnStart", new object[] { new string[0] });
        int pid = Pid(WaitLines(log, "gestartet", 1)[0]);
        Assert.True(new FileInfo(log).Length < 1000);
        H.Call(svc, "OnStop");
        Assert.EndsWith(" angehalten", WaitLines(log, "angehalten", 1).Last());
        // GetProcessById throws ArgumentException once the process is gone, which shows OnStop
        // ended it.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        Thread.Sleep(3500);
        // The 3.5-second wait checks that no restart follows the stop.
        Assert.Single(Lines(log), x => x.Contains("gestartet"));
    }
}
