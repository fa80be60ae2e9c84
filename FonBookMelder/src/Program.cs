/*
 * A system-tray client that keeps a long-lived event stream open to a configured server and turns
 * its messages into balloon tips, call popups, consult dialogs and status-menu checkmarks. The
 * constructor builds the tray menu and either queues the login dialog or starts the background
 * reader Loop. Loop and the thread-pool requests report back only through ui.Post, so every menu,
 * tray and form change runs on the UI thread. Settings live in Cfg.V and are read back on each
 * use. The stop flag, the worker reference and the in-flight request in current are shared by
 * Loop, Restart, Logout and Quit to end a running connection.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

class Program : ApplicationContext {
    public static Icon AppIcon;
    /// <summary>
    /// Each row is key, label and hex colour: the key is what SetStatus sends and the stream
    /// reports, the label is shown in the menu, and the colour fills the menu item's dot icon.
    /// </summary>
    static readonly string[][] STATI = new string[][] {
        new string[]{ "da", "Im Haus", "#16a34a" },
        new string[]{ "termin", "In Besprechung", "#7c3aed" },
        new string[]{ "pause", "Pause", "#f59e0b" },
        new string[]{ "aussen", "Außer Haus", "#dc2626" },
        new string[]{ "weg", "Abwesend", "#94a3b8" } };
    NotifyIcon tray = new NotifyIcon();
    ToolStripMenuItem miStatus, miPause, miAuto, miMy, miInOut;
    /// <summary>
    /// Open consult dialogs keyed by their id, so a consult_close message can find the form; a
    /// repeated id overwrites the entry.
    /// </summary>
    Dictionary<string, ConsultForm> consults = new Dictionary<string, ConsultForm>();
    Dictionary<string, ToolStripMenuItem> stItems = new Dictionary<string, ToolStripMenuItem>();
    /// <summary>
    /// Set after the first successful connection so the automatic "da" status is sent once per
    /// process run, not on every reconnect.
    /// </summary>
    volatile bool autoInDone = false;
    SynchronizationContext ui;
    /// <summary>
    /// current holds the stream request in flight so that Restart, Logout and Quit can Abort it and
    /// unblock the worker's ReadLine.
    /// </summary>
    Thread worker; volatile bool stop; HttpWebRequest current;
    /// <summary>
    /// Target path opened when the last balloon tip is clicked.
    /// </summary>
    string lastUrl = "/";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    Program() {
        // Installs a Windows Forms context on this thread so ui.Post from worker threads marshals
        // back to the UI thread.
        ui = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        Cfg.Load();
        tray.Icon = AppIcon;
        tray.Text = "FonBook Melder";
        tray.Visible = true;
        var menu = new ContextMenuStrip();
        miStatus = new ToolStripMenuItem("Nicht angemeldet") { Enabled = false };
        var miOpen = new ToolStripMenuItem("FonBook öffnen", null, delegate { Open("/"); })
            { Font = new Font(SystemFonts.MenuFont, FontStyle.Bold) };
        var miHub = new ToolStripMenuItem("Anrufzentrale öffnen", null, delegate { Open("/hub"); });
        miPause = new ToolStripMenuItem("Benachrichtigungen pausieren", null, delegate {
            miPause.Checked = !miPause.Checked;
            Cfg.V["paused"] = miPause.Checked ? "1" : "0"; Cfg.Save(); UpdateTrayText(); });
        // The pause flag is persisted as "1" or "0" and restored here at startup.
        miPause.Checked = Cfg.Get("paused", "") == "1";
        miAuto = new ToolStripMenuItem("Mit Windows starten", null, delegate { SetAuto(!miAuto.Checked); });
        miAuto.Checked = IsAuto();
        var miSet = new ToolStripMenuItem("Einstellungen …", null, delegate { Settings(); });
        miInOut = new ToolStripMenuItem("Abmelden", null, delegate {
            if (Cfg.Get("token", "") == "") Login(); else Logout(true);
        });
        var miQuit = new ToolStripMenuItem("Beenden", null, delegate { Quit(); });
        var miAbout = new ToolStripMenuItem("Info …", null, delegate {
            string who = Cfg.Get("token", "") != "" ? ("Angemeldet als " + Cfg.Get("name", "") + "\nbei " + Cfg.Get("server", "")) : "Nicht angemeldet";
            MessageBox.Show("FonBook Melder " + Application.ProductVersion + "\n" + who + "\n\nBeispielfirma – Max Mustermann\nInhaber · Fachinformatiker für Systemintegration & Fotograf\nMusterstraße 1 · 12345 Musterstadt\nTel. 01234 567 89 00 · kontakt@beispielfirma.example\nwww.beispielfirma.example\n\nFonBook ist kein Produkt der AVM GmbH. FRITZ! und FRITZ!Box sind Marken der AVM GmbH.",
                 "Info – FonBook Melder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        miMy = new ToolStripMenuItem("Mein Status");
        foreach (string[] st in STATI) {
            string key = st[0]; string label = st[1];
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush br = new SolidBrush(ColorTranslator.FromHtml(st[2]))) g.FillEllipse(br, 2, 2, 12, 12);
            }
            var item = new ToolStripMenuItem(label, bmp, delegate { SetStatus(key); });
            stItems[key] = item;
            miMy.DropDownItems.Add(item);
        }
        menu.Items.AddRange(new ToolStripItem[] { miStatus, miMy, new ToolStripSeparator(), miOpen, miHub, new ToolStripSeparator(), miPause, miAuto, miSet, miInOut, miAbout, new ToolStripSeparator(), miQuit });
        // The menu is refreshed on every open because the login state and the Run registry value
        // can change while the menu is closed.
        menu.Opening += delegate {
            miInOut.Text = Cfg.Get("token","") == "" ? "Anmelden …" : "Abmelden (" + Cfg.Get("name","") + ")";
            miMy.Enabled = Cfg.Get("token","") != "";
            miAuto.Checked = IsAuto(); };
        // Sends the automatic away status before the Windows session ends, if the auto_out setting
        // is on.
        Microsoft.Win32.SystemEvents.SessionEnding += delegate { AutoOut(); };
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { Open("/"); };
        tray.BalloonTipClicked += delegate { Open(lastUrl); };
        // Login is posted rather than called so its modal dialog runs once Application.Run has
        // started the message loop.
        if (Cfg.Get("token","") == "") { ui.Post(delegate { Login(); }, null); } else Start();
    }

    /// <summary>
    /// Blocking JSON POST with a 10-second timeout that returns the whole response body; errors and
    /// non-success HTTP codes surface as exceptions to the caller.
    /// </summary>
    public static string Post(string url, string json) {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        r.Method = "POST"; r.ContentType = "application/json"; r.Timeout = 10000; r.Proxy = null;
        byte[] b = Encoding.UTF8.GetBytes(json); r.ContentLength = b.Length;
        using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        using (WebResponse resp = r.GetResponse())
        using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
    }

    void MarkStatus(string st) {
        // An unknown key unchecks every item and leaves the menu caption unchanged.
        ui.Post(delegate {
            foreach (KeyValuePair<string, ToolStripMenuItem> kv in stItems) kv.Value.Checked = (kv.Key == st);
            foreach (string[] s in STATI) if (s[0] == st) miMy.Text = "Mein Status: " + s[1];
        }, null);
    }
    void SetStatus(string st) { SetStatus(st, false); }
    /// <summary>
    /// When quiet is true, server errors and exceptions are dropped silently; this is used for the
    /// automatic "da" status sent on connect.
    /// </summary>
    void SetStatus(string st, bool quiet) {
        string srv = Cfg.Get("server",""), tok = Cfg.Get("token","");
        // Without a server or token, the user is sent to the login dialog instead of sending
        // anything.
        if (srv == "" || tok == "") { Login(); return; }
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                Dictionary<string,string> d = Json.Parse(Post(srv + "/api/melder/status", "{\"t\":" + Json.Q(tok) + ",\"status\":" + Json.Q(st) + "}"));
                if (d.ContainsKey("error")) { if (!quiet) Show("FonBook Melder", d["error"], "/"); return; }
                MarkStatus(st);
                string note; d.TryGetValue("note", out note);
                // A non-empty note from the server is shown as a balloon that opens /hub when
                // clicked.
                if (!string.IsNullOrEmpty(note)) Show("Status: " + StLabel(st), note, "/hub");
            } catch (Exception e) { if (!quiet) Show("FonBook Melder", "Status konnte nicht gesetzt werden: " + e.Message, "/"); }
        });
    }
    void ShowConsult(string id, string title, string body) {
        ui.Post(delegate {
            // The answer callback captures the server and token current at click time and posts
            // them on a pool thread so the dialog is not blocked.
            ConsultForm f = new ConsultForm(id, title, body, delegate(string ans) {
                string srv = Cfg.Get("server",""), tok = Cfg.Get("token","");
                ThreadPool.QueueUserWorkItem(delegate {
                    try {
                        Dictionary<string,string> d = Json.Parse(Post(srv + "/api/melder/consult", "{\"t\":" + Json.Q(tok) + ",\"id\":" + Json.Q(id) + ",\"answer\":" + Json.Q(ans) + "}"));
                        if (d.ContainsKey("error")) Show("FonBook Melder", d["error"], "/hub");
                    } catch (Exception e) { Show("FonBook Melder", "Antwort konnte nicht gesendet werden: " + e.Message, "/hub"); }
                });
            });
            // Removing the entry on close keeps CloseConsult from acting on a form that was
            // already closed by the user.
            f.FormClosed += delegate { consults.Remove(id); };
            consults[id] = f;
            f.Show();
        }, null);
    }
    void CloseConsult(string id) {
        ui.Post(delegate { ConsultForm f; if (consults.TryGetValue(id, out f)) f.Close(); }, null);
    }
    /// <summary>
    /// Falls back to the raw key when it is not in STATI.
    /// </summary>
    static string StLabel(string st) { foreach (string[] s in STATI) if (s[0] == st) return s[1]; return st; }
    /// <summary>
    /// Synchronous on purpose, with a 3-second timeout and all errors swallowed, so session end,
    /// quit and logout wait only briefly for the away status.
    /// </summary>
    void AutoOut() {
        if (Cfg.Get("auto_out","") != "1" || Cfg.Get("token","") == "") return;
        try {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Cfg.Get("server","") + "/api/melder/status");
            r.Method = "POST"; r.ContentType = "application/json"; r.Timeout = 3000; r.Proxy = null;
            byte[] b = Encoding.UTF8.GetBytes("{\"t\":" + Json.Q(Cfg.Get("token","")) + ",\"status\":\"weg\"}");
            r.ContentLength = b.Length;
            using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            r.GetResponse().Close();
        } catch {}
    }

    void Settings() {
        using (SettingsForm dlg = new SettingsForm(IsAuto())) {
            dlg.TestAction = delegate { Show("FonBook Melder – Test", "So sehen die Meldungen aus. Ein Klick darauf öffnet FonBook.", "/hub"); };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // The registry is touched only when the dialog's choice differs from the current
            // state; logout is checked before login, so it wins when both are set.
            if (dlg.AutoStart != IsAuto()) SetAuto(dlg.AutoStart);
            if (dlg.WantLogout) Logout(true);
            else if (dlg.WantLogin) Login();
        }
    }
    void Logout(bool ask) {
        if (ask && MessageBox.Show("Vom FonBook Melder abmelden?\n\nDanach erscheinen auf diesem PC keine Meldungen mehr, bis Sie sich wieder anmelden.", "FonBook Melder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The away status is sent before the logout request, while the token is still accepted by
        // the server.
        AutoOut();
        string srv = Cfg.Get("server",""), tok = Cfg.Get("token","");
        try { Post(srv + "/api/melder/logout", "{\"t\":" + Json.Q(tok) + "}"); } catch {}
        // Stopping and aborting makes Loop leave its read and its retry sleep; clearing the token
        // below also makes it return on its next pass.
        stop = true;
        try { if (current != null) current.Abort(); } catch {}
        Cfg.V["token"] = ""; Cfg.V["name"] = ""; Cfg.Save();
        foreach (KeyValuePair<string, ToolStripMenuItem> kv in stItems) kv.Value.Checked = false;
        miMy.Text = "Mein Status";
        Status("Nicht angemeldet – Rechtsklick → Anmelden");
        Show("FonBook Melder", "Abgemeldet. Rechtsklick auf das Symbol → „Anmelden …“, um wieder Meldungen zu erhalten.", "/");
    }
    /// <summary>
    /// With no server configured, the login dialog is shown instead of opening a page.
    /// </summary>
    void Open(string path) { if (Cfg.Get("server","") == "") { Login(); return; } OpenFb(path); }

    /* Öffnet eine FonBook-Seite – bevorzugt direkt ANGEMELDET ohne Code-Blatt */
    public static void OpenFb(string path) {
        string srv = Cfg.Get("server",""), tok = Cfg.Get("token","");
        if (string.IsNullOrEmpty(path)) path = "/";
        if (path.StartsWith(srv)) path = path.Substring(srv.Length);
        if (srv == "") return;
        if (tok != "") {
            try {
                Dictionary<string,string> d = Json.Parse(Post(srv + "/api/melder/webcode", "{\"t\":" + Json.Q(tok) + "}"));
                string code; if (d.TryGetValue("code", out code)) { OpenApp(srv + "/melder/web?c=" + Uri.EscapeDataString(code) + "&to=" + Uri.EscapeDataString(path)); return; }
            } catch {}
        }
        OpenApp(srv + path);
    }
    /* als App-Fenster (kein Browsergesicht) über Edge/Chrome, sonst im Standardbrowser */
    public static void OpenApp(string url) {
        // Browser executables are tried at fixed install paths and the first one found is started
        // with --app pointing at the URL. If none exists or every start fails, the URL goes to the
        // shell's default handler.
        string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? "";
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] cand = { Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"), Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                          Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"), Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"), Path.Combine(local, @"Google\Chrome\Application\chrome.exe") };
        foreach (string c in cand) {
            try { if (c.Length > 20 && File.Exists(c)) { Process.Start(c, "--app=\"" + url + "\""); return; } } catch {}
        }
        try { Process.Start(url); } catch {}
    }

    void Login() {
        using (LoginForm l = new LoginForm(Cfg.Get("server", Cfg.Get("default_server", "http://localhost:8085")), Cfg.Get("user", ""))) {
            // On cancel, an existing login is kept and only a missing one updates the status text.
            if (l.ShowDialog() != DialogResult.OK) {           // abgebrochen? Alte Anmeldung bleibt erhalten!
                if (Cfg.Get("token","") == "") Status("Nicht angemeldet – Rechtsklick → Anmelden"); return;
            }
            string oldTok = Cfg.Get("token",""), oldSrv = Cfg.Get("server","");
            // The previous token is logged out in the background with its own server address,
            // captured before the new values overwrite Cfg.
            if (oldTok != "") ThreadPool.QueueUserWorkItem(delegate { try { Post(oldSrv + "/api/melder/logout", "{\"t\":" + Json.Q(oldTok) + "}"); } catch {} });
            Cfg.V["server"] = l.Server.Text; Cfg.V["user"] = l.User.Text.Trim(); Cfg.V["token"] = l.Token; Cfg.V["name"] = l.DisplayName;
            if (l.FoundName != "") Cfg.V["server_name"] = l.FoundName;
            Cfg.Save();
        }
        // Autostart is switched on once after the first login; the autostart_set marker stops
        // later logins from turning it back on if the user disabled it.
        if (!Cfg.V.ContainsKey("autostart_set")) { SetAuto(true); Cfg.V["autostart_set"]="1"; Cfg.Save(); }
        Show("FonBook Melder ist aktiv", "Angemeldet als " + Cfg.Get("name","") + ". Anrufe und Aufgaben erscheinen ab jetzt hier.", "/hub");
        // Restart replaces any worker that is still using the old token.
        Restart();
        OpenFb("/"); // einmalig ohne Code-Blatt zu FonBook
    }

    void Start() { stop = false; worker = new Thread(Loop); worker.IsBackground = true; worker.Start(); }
    /// <summary>
    /// Join waits at most 3 seconds. If the old thread is still blocked after that, it exits later
    /// because Loop runs only while it is the current worker.
    /// </summary>
    void Restart() { stop = true; try { if (current != null) current.Abort(); } catch {} if (worker != null) worker.Join(3000); Start(); }
    /// <summary>
    /// The tray tooltip is cut to 63 characters, the longest text NotifyIcon.Text accepts.
    /// </summary>
    void Status(string s) { ui.Post(delegate { miStatus.Text = s; string tt = "FonBook Melder – " + s; tray.Text = tt.Length > 63 ? tt.Substring(0, 63) : tt; }, null); }
    void UpdateTrayText() { tray.Text = miPause.Checked ? "FonBook Melder (pausiert)" : "FonBook Melder"; }
    string srvUrl(string path) { return Cfg.Get("server","") + (string.IsNullOrEmpty(path) ? "/" : path); }
    /// <summary>
    /// Titles are cut to 63 characters and bodies to 250, and an empty body becomes a space because
    /// a balloon tip with empty text cannot be shown.
    /// </summary>
    void Show(string title, string body, string url) {
        ui.Post(delegate {
            lastUrl = string.IsNullOrEmpty(url) ? "/" : url;
            tray.BalloonTipTitle = title.Length > 63 ? title.Substring(0, 63) : title;
            tray.BalloonTipText = string.IsNullOrEmpty(body) ? " " : (body.Length > 250 ? body.Substring(0, 250) : body);
            tray.BalloonTipIcon = ToolTipIcon.None;
            tray.ShowBalloonTip(10000);
        }, null);
    }

    void Loop() {
        // wait is the retry delay in seconds, n counts failed attempts since the last success, and
        // ok records whether the previous attempt connected.
        int wait = 3; int n = 0; bool ok = false;
        while (!stop && worker == Thread.CurrentThread) {
            string srv = Cfg.Get("server",""), tok = Cfg.Get("token","");
            if (srv == "" || tok == "") return;
            try {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(srv + "/api/melder/stream?t=" + Uri.EscapeDataString(tok));
                // A read gets up to 75 seconds without data before it throws, which ends the
                // connection and leads to a reconnect.
                r.Timeout = 15000; r.ReadWriteTimeout = 65000 + 10000; r.Proxy = null; r.KeepAlive = true;
                current = r;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    Status("Verbunden als " + Cfg.Get("name",""));
                    // The reconnect notice appears only after a failure: wait is 3 on the very
                    // first connect, and at least 6 after a failure.
                    if (!ok && wait > 3) Show("FonBook Melder", "Wieder mit FonBook verbunden.", "/");
                    ok = true; wait = 3; n = 0;
                    if (!autoInDone && Cfg.Get("auto_in","") == "1") { autoInDone = true; SetStatus("da", true); }
                    string line;
                    while (!stop && (line = rd.ReadLine()) != null) {
                        if (!line.StartsWith("data: ")) continue;
                        // Only server-sent "data: " lines are parsed; other lines, such as
                        // comments or blank separators, are skipped.
                        Dictionary<string,string> m = Json.Parse(line.Substring(6));
                        string st;
                        // Messages are matched in a fixed order: status-only updates, consult
                        // close, call end or update, then new consults. All of these bypass the
                        // pause flag checked afterwards.
                        if (m.TryGetValue("status", out st) && !m.ContainsKey("title")) { MarkStatus(st); continue; }
                        string cc;
                        if (m.TryGetValue("consult_close", out cc)) { CloseConsult(cc); continue; }
                        string ec;
                        if (m.TryGetValue("call_end", out ec) || m.TryGetValue("call_update", out ec)) {
                            string txt; m.TryGetValue("text", out txt);
                            bool end = m.ContainsKey("call_end");
                            // A call_end without text shows "beendet"; an update without text
                            // shows an empty string.
                            ui.Post(delegate { foreach (CallForm f in CallForm.Open.ToArray()) if (f.Id == ec) f.Update(txt ?? (end ? "beendet" : ""), end); }, null);
                            continue; }
                        string cid;
                        if (m.TryGetValue("consult", out cid)) { string ctitle, cbody; m.TryGetValue("title", out ctitle); m.TryGetValue("body", out cbody); ShowConsult(cid, ctitle, cbody); continue; }
                        if (miPause.Checked) continue;
                        string title, kind, body, urlv;
                        m.TryGetValue("title", out title); if (string.IsNullOrEmpty(title)) continue;
                        m.TryGetValue("tag", out kind);
                        // Each notification kind can be switched off separately, and each defaults
                        // to on ("1") when the setting is missing.
                        if (kind == "ring" && Cfg.Get("n_ring","1") != "1") continue;
                        if (kind == "missed" && Cfg.Get("n_missed","1") != "1") continue;
                        if (kind == "task" && Cfg.Get("n_task","1") != "1") continue;
                        m.TryGetValue("body", out body); m.TryGetValue("url", out urlv);
                        string call;
                        if (kind == "ring" && m.TryGetValue("call", out call) && Cfg.Get("call_popup","1") == "1") {
                            string u = srvUrl(urlv);
                            ui.Post(delegate {
                                // Any popup already open for the same call id is closed first, so
                                // a repeated ring shows one window.
                                foreach (CallForm f in CallForm.Open.ToArray()) if (f.Id == call) f.Close(); // kein doppeltes Popup
                                new CallForm(call, title, body ?? "", u).Show();
                            }, null);
                        } else Show(title, body, urlv);
                    }
                }
            } catch (WebException ex) {
                // An Abort from Restart, Logout or Quit surfaces here as a WebException; with stop
                // set, the loop ends without reporting an error.
                if (stop) break;
                HttpWebResponse hr = ex.Response as HttpWebResponse;
                // HTTP 403 means the token was rejected: it is cleared, the login dialog is posted
                // to the UI thread and the worker ends.
                if (hr != null && hr.StatusCode == HttpStatusCode.Forbidden) {
                    Status("Anmeldung abgelaufen");
                    Show("FonBook Melder", "Die Anmeldung ist nicht mehr gültig (Benutzer gelöscht oder Pro-Lizenz entfernt). Bitte neu anmelden.", "/");
                    Cfg.V["token"] = ""; Cfg.Save();
                    ui.Post(delegate { Login(); }, null);
                    break;
                }
                Status("Keine Verbindung zu FonBook – neuer Versuch …");
            } catch (Exception) { if (stop) break; Status("Keine Verbindung zu FonBook – neuer Versuch …"); }
            ok = false; n++;
            // On the 3rd, 7th, 11th… consecutive failure, the network is searched for a server
            // with the saved name at a different URL. On a match, the address is switched and the
            // next attempt follows after 1 second.
            if (n % 4 == 3 && Cfg.Get("server_name","") != "") { // Meldungen folgen nach Namen
                foreach (Finder.Hit h in Finder.Find()) {
                    if (h.Name == Cfg.Get("server_name","") && h.Url != Cfg.Get("server","")) {
                        Cfg.V["server"] = h.Url; Cfg.Save(); Status("FonBook unter neuer Adresse gefunden: " + h.Url); wait = 1; break; }
                }
            }
            // Sleeps in 100 ms steps so a stop request ends the wait within about 0.1 seconds.
            for (int i = 0; i < wait * 10 && !stop; i++) Thread.Sleep(100);
            // The delay doubles after each failure and is capped at 60: 3, 6, 12, 24, 48, 60, 60
            // seconds; a successful connect resets it to 3.
            wait = Math.Min(wait * 2, 60);
        }
    }

    bool IsAuto() {
        // Autostart counts as on when the "FonBook Melder" value exists under the current user's
        // Run key; any registry error reads as off.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("FonBook Melder") != null; } catch { return false; }
    }
    void SetAuto(bool on) {
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                // The path is quoted so Windows can start it even if it contains spaces.
                if (on) k.SetValue("FonBook Melder", "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue("FonBook Melder", false);
            }
        } catch {}
        // The checkmark is re-read from the registry so it shows the real state even if the write
        // failed.
        miAuto.Checked = IsAuto();
    }
    void Quit() {
        AutoOut();
        stop = true; try { if (current != null) current.Abort(); } catch {}
        // Disposing the tray removes its icon at once, and ExitThread ends Application.Run in
        // Main.
        tray.Visible = false; tray.Dispose(); ExitThread();
    }

    [STAThread]
    static void Main(string[] args) {
        // /open launches the site and then still continues, so it also starts the tray app if no
        // instance is running yet.
        if (args.Length > 0 && args[0] == "/open") {
            Cfg.Load();
            if (Cfg.Get("server","") != "") { OpenFb("/"); }
        }
        if (args.Length > 0 && args[0] == "/find") { // Diagnose: Server im Netz suchen
            foreach (Finder.Hit h in Finder.Find()) Console.WriteLine(h.Name + " | " + h.Url + " | " + h.Version + " | lan=" + h.Lan);
            return;
        }
        bool created;
        // The named mutex allows one tray instance per Windows session; a second start returns
        // here.
        using (new Mutex(true, "Local\\FonBookMelder", out created)) {
            if (!created) return;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try { AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { AppIcon = SystemIcons.Information; }
            Cfg.Load();
            try { // Adresse aus dem Installer übernehmen, falls noch keine
                string vorgabe = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "melder-server.txt");
                // The installer file is used only when no default_server is stored yet.
                if (File.Exists(vorgabe) && Cfg.Get("default_server","") == "") {
                    Cfg.V["default_server"] = File.ReadAllText(vorgabe).Trim(); Cfg.Save();
                }
            } catch {}
            foreach (string a in args) {
                // "/server=" is 8 characters long, so the rest of the argument becomes
                // default_server. It applies only while no server is configured, and it overrides
                // the installer file's value.
                if (a.StartsWith("/server=", StringComparison.OrdinalIgnoreCase) && Cfg.Get("server","") == "")
                    { Cfg.V["default_server"] = a.Substring(8); Cfg.Save(); }
            }
            Application.Run(new Program());
        }
    }
}
