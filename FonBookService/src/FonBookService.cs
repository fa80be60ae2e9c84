/*
 * Runs as a Windows service that keeps an external program running, taking its path and arguments
 * from the first two lines of service.cfg in the base directory and an optional log file name from
 * the third. A background thread restarts the program after every exit, waiting 3 seconds, or 60
 * once more than five runs in a row failed or ended within 30 seconds. Stop and shutdown set the
 * shared stopping flag under the lock used to start the program, then kill it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

public class FonBookService : ServiceBase {
    Process p; volatile bool stopping; Thread t; string logFile;
    public FonBookService() { ServiceName = "FonBook"; CanStop = true; CanShutdown = true; }
    static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    void Log(string m) {
        try {
            string f = Path.Combine(Dir, logFile ?? "service.log");
            // The log is deleted once it passes about 1 MB so it cannot grow without limit, and
            // any write failure is swallowed.
            if (File.Exists(f) && new FileInfo(f).Length > 1000000) File.Delete(f);
            File.AppendAllText(f, DateTime.Now.ToString("s") + " " + m + Environment.NewLine);
        } catch {}
    }
    protected override void OnStart(string[] args) {
        stopping = false;
        t = new Thread(Run); t.IsBackground = true; t.Start();
    }
    void Run() {
        int fails = 0;
        while (!stopping) {
            try {
                string[] cfg = File.ReadAllLines(Path.Combine(Dir, "service.cfg"));
                if (cfg.Length > 2 && cfg[2].Trim() != "") logFile = cfg[2].Trim();
                ProcessStartInfo psi = new ProcessStartInfo(cfg[0].Trim(), cfg[1].Trim());
                psi.WorkingDirectory = Dir;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                DateTime st = DateTime.Now;
                // Because Halt sets stopping under this same lock, no program is started after a
                // stop has begun.
                lock (this) { if (stopping) break; if (p != null) p.Dispose(); p = Process.Start(psi); }
                Log("gestartet (PID " + p.Id + ")");
                p.WaitForExit();
                if (stopping) break;
                // Six quick exits in a row give fails 6 and a 60-second wait, while one run of 30
                // seconds or more resets it to 0.
                fails = (DateTime.Now - st).TotalSeconds < 30 ? fails + 1 : 0;
                Log("beendet mit Code " + p.ExitCode + " – Neustart");
            } catch (Exception ex) { Log("Fehler: " + ex.Message); fails++; }
            int wait = fails > 5 ? 60 : 3;
            // Sleeping in one-second steps lets a stop end the wait within about a second.
            for (int i = 0; i < wait && !stopping; i++) Thread.Sleep(1000);
        }
    }
    void Halt() {
        lock (this) stopping = true;
        try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch {}
        Log("angehalten");
    }
    protected override void OnStop() { Halt(); }
    protected override void OnShutdown() { Halt(); }
    public static void Main() { ServiceBase.Run(new FonBookService()); }
}
