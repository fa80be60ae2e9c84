/*
 * End-to-end tests of the tray program against the shared StubServer. Each test writes settings
 * into a fresh temporary Cfg and creates Program through reflection. It then drives menu items,
 * dialogs and server messages on the UI thread, and checks the tray text, balloons, the settings
 * file and the server log. Dispose quits the program, closes every open form and deletes the
 * folder, so nothing carries over to the next test. Server messages arrive asynchronously, so
 * assertions follow a Pump or SendThenSync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>The Melder's jobs, apart from finding the server, against the stand-in server.</summary>
[Collection("server")]
public class MelderTests : IDisposable
{
    readonly StubServer S;
    /// <summary>
    /// The browser started by the program learns this path through BROWSER_LOG. BrowserEnded polls
    /// it.
    /// </summary>
    readonly string browserLog;
    /// <summary>
    /// Null while no program runs. Tests that quit the program themselves clear it, so Dispose does
    /// not call Quit twice.
    /// </summary>
    Program p;

    public MelderTests(StubServer s)
    {
        S = s; S.Clear();
        CoreTests.TempCfg(); Cfg.V["server"] = S.Url;
        browserLog = Path.Combine(Cfg.Dir, "browser.log");
        Environment.SetEnvironmentVariable("BROWSER_LOG", browserLog);
    }
    public void Dispose()
    {
        H.Ui(delegate {
            // Quit and Close run on the UI thread that created the tray and forms.
            if (p != null) H.Call(p, "Quit");
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
        });
        try { Directory.Delete(Cfg.Dir, true); } catch { }
    }

    /// <summary>Starts the Melder as Program does, from the settings in Cfg.V.</summary>
    void Launch() { Cfg.Save(); p = (Program)Activator.CreateInstance(typeof(Program), true); }
    /// <summary>Starts the Melder signed in as max and waits for its stream.</summary>
    void Start()
    {
        // Signs in over HTTP for a real token, then waits until the status item reports a
        // connection, which shows that the stream is open.
        Cfg.V["token"] = S.Login(); Cfg.V["name"] = "Max Mustermann";
        Launch();
        H.Pump(() => Status.StartsWith("Verbunden als"));
    }
    NotifyIcon Tray { get { return H.Get<NotifyIcon>(p, "tray"); } }
    string Status { get { return H.Get<ToolStripMenuItem>(p, "miStatus").Text; } }
    /// <summary>
    /// Items are matched by prefix because some texts carry a suffix, such as "Mein Status: …".
    /// </summary>
    ToolStripMenuItem Item(string text) { return Tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text)); }
    ToolStripMenuItem StatusItem(string key) { return H.Get<Dictionary<string, ToolStripMenuItem>>(p, "stItems")[key]; }
    string Ini { get { return File.ReadAllText(Cfg.File); } }
    bool IsAuto { get { return (bool)H.Call(p, "IsAuto"); } }
    /// <summary>
    /// The log file may not exist yet, hence the Exists check before reading it.
    /// </summary>
    void BrowserEnded(string at) { H.Pump(() => File.Exists(browserLog) && File.ReadAllText(browserLog).Contains("ended at " + S.Url + at + " (200)")); }
    /// <summary>Sends a status mark after msgs: once it is checked, everything before it was handled.</summary>
    void SendThenSync(params string[] msgs)
    {
        foreach (string m in msgs) S.Send(m);
        // Unchecking first means a check left over from earlier cannot satisfy the wait. This
        // relies on messages being handled in the order they are sent.
        StatusItem("termin").Checked = false;
        S.Send("{\"status\":\"termin\"}");
        H.Pump(() => StatusItem("termin").Checked);
    }

    [Fact]
    public void StartWithoutTokenOpensSignInWithTheDefaultAddress()
    {
        string shown = null;
        H.Ui(delegate {
            // After cancelling, the timer ends the thread's message loop so H.Main can return to
            // the test.
            H.OnModal<LoginForm>(f => {
                shown = f.Server.Text; f.CancelButton.PerformClick();
                var t = new Timer { Interval = 100 };
                t.Tick += delegate { t.Stop(); Application.ExitThread(); };
                t.Start();
            });
            H.Main("/server=http://localhost:8099");
        });
        Assert.Equal("http://localhost:8099", shown);
        Assert.Contains("default_server=http://localhost:8099", Ini);
    }

    [Fact]
    public void StartWithTokenBuildsTheMenuAndStartsTheStream()
    {
        H.Ui(delegate {
            Start();
            Assert.Equal(new[] { "Verbunden als Max Mustermann", "Mein Status", "", "FonBook öffnen", "Anrufzentrale öffnen", "",
                "Benachrichtigungen pausieren", "Mit Windows starten", "Einstellungen …", "Abmelden", "Info …", "", "Beenden" },
                Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text ?? ""));
            Assert.True(Tray.Visible);
        });
        S.WaitLog("stream open max");
    }

    [Fact]
    public void SignInShowsServerErrorThenStoresTokenAndOpensThePage()
    {
        string err = null;
        H.Ui(delegate {
            H.OnModal<LoginForm>(f => {
                // The wrong password must leave the form open with the server's error. The right
                // one must close it, so Launch goes on.
                f.Server.Text = "localhost"; f.User.Text = "max"; f.Pw.Text = "falsch";
                ((Button)f.AcceptButton).PerformClick();
                err = H.Get<Label>(f, "Err").Text;
                f.Pw.Text = "geheim"; ((Button)f.AcceptButton).PerformClick();
            });
            Cfg.V.Remove("server");
            Launch();
            H.Pump(() => Status.StartsWith("Verbunden als Max Mustermann"));
            Assert.Equal("FonBook Melder ist aktiv", Tray.BalloonTipTitle);
            Assert.True(IsAuto);
        });
        Assert.Equal("Benutzername oder Kennwort ist falsch.", err);
        // The bare "localhost" typed into the form must be saved as the full server URL, followed
        // by CRLF.
        Assert.Contains("server=" + S.Url + "\r\n", Ini);
        Assert.Contains("name=Max Mustermann", Ini);
        Assert.Contains("autostart_set=1", Ini);
        BrowserEnded("/");
    }

    [Fact]
    public void UnreachableOrEmptyAddressAndCancelKeepTheOldSignIn()
    {
        var errs = new List<string>();
        H.Ui(delegate {
            Start();
            string tok = Cfg.Get("token");
            H.OnModal<LoginForm>(f => {
                // An empty address and a closed port must both give the unreachable error and keep
                // the form open.
                foreach (string a in new[] { "", "localhost:1" }) {
                    f.Server.Text = a; f.User.Text = "max"; f.Pw.Text = "geheim";
                    ((Button)f.AcceptButton).PerformClick();
                    errs.Add(H.Get<Label>(f, "Err").Text);
                }
                f.CancelButton.PerformClick();
            });
            // Login runs on a program that is already signed in. Cancelling must keep the previous
            // token.
            H.Call(p, "Login");
            Assert.Equal(tok, Cfg.Get("token"));
        });
        Assert.All(errs, e => Assert.StartsWith("FonBook ist unter dieser Adresse nicht erreichbar.", e));
        Assert.Contains("token=" + Cfg.Get("token"), Ini);
    }

    [Fact]
    public void MessageWithTitleShowsBalloonThatOpensItsPage()
    {
        H.Ui(delegate {
            Start();
            S.Send("{\"tag\":\"task\",\"title\":\"Neue Aufgabe\",\"body\":\"Rückruf bei Firma X\",\"url\":\"/hub\"}");
            H.Pump(() => Tray.BalloonTipTitle == "Neue Aufgabe");
            Assert.Equal("Rückruf bei Firma X", Tray.BalloonTipText);
            Assert.Equal("/hub", H.Get<string>(p, "lastUrl"));
        });
    }

    [Fact]
    public void RingOpensCallPopupThatUpdatesAndClosesAfterCallEnd()
    {
        H.Ui(delegate {
            Start();
            S.Send("{\"tag\":\"ring\",\"call\":\"c1\",\"title\":\"📞 Erika Musterfrau\",\"body\":\"0171 111222\"}");
            H.Pump(() => CallForm.Open.Any(f => f.Id == "c1"));
            CallForm c = CallForm.Open.Single(f => f.Id == "c1");
            Assert.True(c.Visible);
            Assert.Contains(c.Controls.Cast<Control>(), x => x.Text == "Erika Musterfrau");
            S.Send("{\"call_update\":\"c1\",\"text\":\"angenommen von Erika\"}");
            // Controls[3] is the status panel and its Controls[1] is the text, by position. The
            // panel turns blue on an update and slate gray on call end.
            H.Pump(() => c.Controls[3].BackColor == ColorTranslator.FromHtml("#2563eb"));
            Assert.Equal("angenommen von Erika", c.Controls[3].Controls[1].Text);
            S.Send("{\"call_end\":\"c1\"}");
            H.Pump(() => c.Controls[3].BackColor == Color.SlateGray);
            Assert.Equal("beendet", c.Controls[3].Controls[1].Text);
            H.Pump(() => !CallForm.Open.Contains(c), 8000);
        });
    }

    [Fact]
    public void SwitchedOffKindsAndPauseDropMessages()
    {
        H.Ui(delegate {
            // n_missed=0 switches off missed notices, so only the task balloon should show.
            Cfg.V["n_missed"] = "0";
            Start();
            SendThenSync("{\"tag\":\"task\",\"title\":\"Aufgabe 1\"}", "{\"tag\":\"missed\",\"title\":\"Verpasst\"}");
            Assert.Equal("Aufgabe 1", Tray.BalloonTipTitle);
            Item("Benachrichtigungen pausieren").PerformClick();
            // While paused, the task and the ring are dropped. The status mark still gets through,
            // so SendThenSync completes.
            SendThenSync("{\"tag\":\"task\",\"title\":\"Aufgabe 2\"}", "{\"tag\":\"ring\",\"call\":\"c2\",\"title\":\"Anruf\"}");
            Assert.Equal("Aufgabe 1", Tray.BalloonTipTitle);
            Assert.DoesNotContain(CallForm.Open, f => f.Id == "c2");
        });
    }

    [Fact]
    public void LostConnectionRetriesAndReportsTheReconnect()
    {
        H.Ui(delegate {
            // Port 1 refuses connections. Launch is not repeated, so the retry must read the
            // changed server setting.
            Cfg.V["server"] = "http://localhost:1";
            Cfg.V["token"] = S.Login();
            Launch();
            H.Pump(() => Status.StartsWith("Keine Verbindung"));
            Cfg.V["server"] = S.Url;
            H.Pump(() => Tray.BalloonTipText == "Wieder mit FonBook verbunden.", 8000);
        });
    }

    [Fact]
    public void ForbiddenStreamClearsTokenAndAsksToSignIn()
    {
        bool asked = false;
        H.Ui(delegate {
            // An unknown token must make the program clear the token, save it as empty and open
            // the sign-in form.
            Cfg.V["token"] = "unbekannt";
            H.OnModal<LoginForm>(f => { asked = true; f.CancelButton.PerformClick(); });
            Launch();
            H.Pump(() => asked);
        });
        Assert.Equal("", Cfg.Get("token", "x"));
        Assert.Contains("token=\r\n", Ini);
    }

    [Fact]
    public void ConsultAnswerReachesServerAndConsultCloseClosesIt()
    {
        H.Ui(delegate {
            Start();
            // This is the program's own dictionary instance, so it reflects forms as they open and
            // close.
            var open = H.Get<Dictionary<string, ConsultForm>>(p, "consults");
            S.Send("{\"consult\":\"q1\",\"title\":\"Rückfrage von Erika\",\"body\":\"Herr Meier – stellst du durch?\"}");
            H.Pump(() => open.ContainsKey("q1") && open["q1"].Visible);
            ConsultForm f = open["q1"];
            Assert.Equal("  Rückfrage von Erika", f.Controls[4].Text);
            H.Click(f, "Gleich");
            S.WaitLog("consult q1 answer gleich from max");
            // Answering must also remove the form from consults.
            Assert.False(open.ContainsKey("q1"));
            S.Send("{\"consult\":\"q2\",\"title\":\"Noch eine\",\"body\":\"?\"}");
            H.Pump(() => open.ContainsKey("q2"));
            S.Send("{\"consult_close\":\"q2\"}");
            H.Pump(() => !open.ContainsKey("q2"));
        });
    }

    [Fact]
    public void ChosenStatusReachesServerChecksItemAndShowsNote()
    {
        H.Ui(delegate {
            Start();
            StatusItem("aussen").PerformClick();
            H.Pump(() => StatusItem("aussen").Checked && Tray.BalloonTipTitle == "Status: Außer Haus");
            Assert.Equal("Anrufe werden auf 0171 2345678 umgeleitet.", Tray.BalloonTipText);
            Assert.Equal("Mein Status: Außer Haus", Item("Mein Status").Text);
            Assert.False(StatusItem("da").Checked);
        });
        S.WaitLog("status max aussen");
    }

    [Fact]
    public void ServerErrorShowsAsBalloon()
    {
        H.Ui(delegate {
            Start();
            // Swapping the token makes the next status request fail. The server's error must show
            // in a balloon and leave the item unchecked.
            Cfg.V["token"] = "abgelaufen";
            StatusItem("pause").PerformClick();
            H.Pump(() => Tray.BalloonTipText.StartsWith("Nicht angemeldet"));
            Assert.False(StatusItem("pause").Checked);
        });
    }

    [Fact]
    public void AutoInOnFirstConnectAndAutoOutOnQuit()
    {
        H.Ui(delegate {
            // auto_in sets "da" on the first connection, and auto_out sets "weg" on quit. p is
            // cleared afterwards, so Dispose skips Quit.
            Cfg.V["auto_in"] = "1"; Cfg.V["auto_out"] = "1";
            Start();
            H.Pump(() => StatusItem("da").Checked);
            Item("Beenden").PerformClick();
            p = null;
        });
        Assert.True(S.Logged("status max da"));
        S.WaitLog("status max weg");
    }

    [Fact]
    public void OpenGoesThroughTheWebCodeToTheBrowser()
    {
        H.Ui(delegate {
            Start();
            // The menu item first fetches a web sign-in code from the server, then the browser
            // ends at /hub.
            Item("Anrufzentrale öffnen").PerformClick();
            BrowserEnded("/hub");
        });
        Assert.True(S.Logged("web sign-in max"));
    }

    [Fact]
    public void WithoutTokenThePlainPageOpens()
    {
        // Without a token, no web code is requested and the browser ends at /login.
        Cfg.V["token"] = "";
        H.Ui(delegate { Program.OpenFb("/hub"); BrowserEnded("/login"); });
        Assert.False(S.Logged("/api/melder/webcode"));
    }

    [Fact]
    public void PauseIsKeptAndShownInTheTrayText()
    {
        H.Ui(delegate {
            Start();
            Item("Benachrichtigungen pausieren").PerformClick();
            Assert.Equal("FonBook Melder (pausiert)", Tray.Text);
            Assert.Contains("paused=1", Ini);
            H.Call(p, "Quit");
            Start();
            Assert.True(Item("Benachrichtigungen pausieren").Checked);
        });
    }

    [Fact]
    public void SettingsSaveWritesIniAndCancelLeavesIt()
    {
        H.Ui(delegate {
            Start();
            H.OnModal<SettingsForm>(f => {
                H.Click(f, "Test-Meldung");
                // The flips turn missed notices off and auto-in on, and they toggle autostart,
                // which IsAuto must reflect after saving.
                foreach (string box in new[] { "Verpasste Anrufe und neue AB-Nachrichten", "Beim Start (Windows-Anmeldung) auf „Im Haus“ setzen", "FonBook Melder mit Windows starten" })
                    ((CheckBox)H.All(f).First(c => c.Text == box)).Checked ^= true;
                H.Click(f, "Speichern");
            });
            bool auto = IsAuto;
            Item("Einstellungen").PerformClick();
            Assert.Equal(!auto, IsAuto);
            H.Pump(() => Tray.BalloonTipTitle == "FonBook Melder – Test");
            string saved = Ini;
            Assert.Contains("n_missed=0", saved); Assert.Contains("n_ring=1", saved); Assert.Contains("auto_in=1", saved);
            // This dialog flips the first checkbox and cancels, so the file must stay exactly as
            // saved.
            H.OnModal<SettingsForm>(f => { ((CheckBox)H.All(f).First(c => c is CheckBox)).Checked ^= true; H.Click(f, "Abbrechen"); });
            Item("Einstellungen").PerformClick();
            Assert.Equal(saved, Ini);
        });
    }

    [Fact]
    public void SignOutAsksThenEndsTheTokenAndStopsTheStream()
    {
        H.Ui(delegate {
            Start();
            string tok = Cfg.Get("token");
            // The confirmation is a modal Form. No must keep the token. Yes must clear the token
            // and name, end the worker thread and sign the token out on the server.
            H.OnModal<Form>(f => f.DialogResult = DialogResult.No);
            Item("Abmelden").PerformClick();
            Assert.Equal(tok, Cfg.Get("token"));
            H.OnModal<Form>(f => f.DialogResult = DialogResult.Yes);
            Item("Abmelden").PerformClick();
            Assert.Equal("", Cfg.Get("token", "x"));
            Assert.Equal("", Cfg.Get("name", "x"));
            Assert.True(H.Get<System.Threading.Thread>(p, "worker").Join(3000));
            Assert.Contains("Nicht angemeldet", Json.Parse(Program.Post(S.Url + "/api/melder/webcode", "{\"t\":" + Json.Q(tok) + "}"))["error"]);
        });
        Assert.True(S.Logged("logout max"));
    }

    [Fact]
    public void InfoNamesTheSignInAndQuitRemovesTheIcon()
    {
        string info = null;
        H.Ui(delegate {
            Start();
            // The info dialog's text is taken from its msgbox_text field before OK closes it.
            H.OnModal<Form>(f => { info = H.Get<string>(f, "msgbox_text"); f.DialogResult = DialogResult.OK; });
            Item("Info").PerformClick();
            Item("Beenden").PerformClick();
            Assert.False(Tray.Visible);
            Assert.True(H.Get<System.Threading.Thread>(p, "worker").Join(3000));
            p = null;
        });
        Assert.Contains("Angemeldet als Max Mustermann\nbei " + S.Url, info);
    }
}
