/*
 * A settings dialog that loads account, notification and presence options from Cfg, shows them as
 * check boxes, and writes them back to Cfg only when it closes with OK. Login, logout and
 * autostart are not saved here: after the dialog returns, the caller reads WantLogin, WantLogout
 * and AutoStart. The caller sets TestAction beforehand. Login and logout also close with OK, so
 * the current box states are saved along with that request.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

class SettingsForm : Form
{
    /// <summary>
    /// The login and logout flags exist because DialogResult is OK for save, login and logout
    /// alike; the caller must check them to tell the three apart.
    /// </summary>
    public bool WantLogin;
    public bool WantLogout;
    public Action TestAction;
    private CheckBox cRing = new CheckBox(), cMiss = new CheckBox(), cTask = new CheckBox();
    private CheckBox cIn = new CheckBox(), cOut = new CheckBox(), cAuto = new CheckBox();

    public SettingsForm(bool autoOn)
    {
        Text = "FonBook Melder – Einstellungen";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(460, 470);
        Font = new Font("Segoe UI", 9.5f);
        try { Icon = Program.AppIcon; } catch { }
        // A non-empty stored token counts as logged in. It chooses the status text and the login
        // button label, and decides whether the logout button is added.
        bool loggedIn = Cfg.Get("token", "") != "";

        var grpAcc = new GroupBox { Text = "Anmeldung", Left = 12, Top = 10, Width = 436, Height = 96 };
        grpAcc.Controls.Add(new Label { Text = loggedIn ? "Angemeldet als " + Cfg.Get("name", "") + "\nbei " + Cfg.Get("server", "") : "Nicht angemeldet – es erscheinen keine Meldungen.",
            Left = 12, Top = 22, Width = 410, Height = 36 });
        var btnLogin = new Button { Text = loggedIn ? "Benutzer wechseln …" : "Anmelden …", Left = 12, Top = 60, Width = 160, Height = 28 };
        btnLogin.Click += (s, e) => { WantLogin = true; DialogResult = DialogResult.OK; Close(); };
        grpAcc.Controls.Add(btnLogin);
        if (loggedIn)
        {
            var btnOut = new Button { Text = "Abmelden", Left = 180, Top = 60, Width = 110, Height = 28 };
            btnOut.Click += (s, e) => { WantLogout = true; DialogResult = DialogResult.OK; Close(); };
            grpAcc.Controls.Add(btnOut);
        }
        Controls.Add(grpAcc);

        var grp = new GroupBox { Text = "Meldungen anzeigen für", Left = 12, Top = 114, Width = 436, Height = 106 };
        int y = 22;
        // Each tuple pairs a box with its label and Cfg key. The key is stored in Tag so
        // FormClosing can write it back. A missing key reads as "1", so these start checked. With
        // y stepping by 26, the boxes sit at 22, 48 and 74.
        foreach (var it in new[] {
            Tuple.Create(cRing, "Eingehende Anrufe (wer ruft an?)", "n_ring"),
            Tuple.Create(cMiss, "Verpasste Anrufe und neue AB-Nachrichten", "n_missed"),
            Tuple.Create(cTask, "Neue Aufgaben für mich / für alle", "n_task") })
        {
            it.Item1.Text = it.Item2; it.Item1.SetBounds(14, y, 410, 24);
            it.Item1.Checked = Cfg.Get(it.Item3, "1") == "1"; it.Item1.Tag = it.Item3;
            grp.Controls.Add(it.Item1); y += 26;
        }
        Controls.Add(grp);
        var grp2 = new GroupBox { Text = "Anwesenheit (Team – wer ist da?)", Left = 12, Top = 228, Width = 436, Height = 82 };
        cIn.Text = "Beim Start (Windows-Anmeldung) auf „Im Haus“ setzen"; cIn.SetBounds(14, 22, 410, 24);
        // Presence options start unchecked, because an absent key yields "" rather than "1".
        cIn.Checked = Cfg.Get("auto_in", "") == "1";
        cOut.Text = "Beim Beenden / Herunterfahren auf „Abwesend“ setzen"; cOut.SetBounds(14, 48, 410, 24);
        cOut.Checked = Cfg.Get("auto_out", "") == "1";
        grp2.Controls.Add(cIn); grp2.Controls.Add(cOut);
        Controls.Add(grp2);
        cAuto.Text = "FonBook Melder mit Windows starten"; cAuto.SetBounds(26, 318, 410, 24);
        // Autostart comes from the caller rather than Cfg and is handed back through AutoStart.
        cAuto.Checked = autoOn;
        Controls.Add(cAuto);
        Controls.Add(new Label { Text = "Tipp: Die Rufumleitung bei „Außer Haus“ richtet der Administrator in FonBook unter Einstellungen › Benutzer & Plätze ein.",
            Left = 26, Top = 348, Width = 410, Height = 36, ForeColor = Color.DimGray });
        var btnTest = new Button { Text = "Test-Meldung", Left = 12, Top = 426, Width = 120, Height = 30 };
        btnTest.Click += (s, e) => { if (TestAction != null) TestAction(); };
        var btnOk = new Button { Text = "Speichern", Left = 262, Top = 426, Width = 90, Height = 30 };
        var btnCancel = new Button { Text = "Abbrechen", Left = 358, Top = 426, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        btnOk.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        Controls.Add(btnTest); Controls.Add(btnOk); Controls.Add(btnCancel);
        AcceptButton = btnOk; CancelButton = btnCancel;
        FormClosing += (s, e) =>
        {
            // Cancel, Escape or the title bar close leave DialogResult not OK, so all edits are
            // discarded.
            if (DialogResult != DialogResult.OK) return;
            foreach (var cb in new[] { cRing, cMiss, cTask }) Cfg.V[(string)cb.Tag] = cb.Checked ? "1" : "0";
            Cfg.V["auto_in"] = cIn.Checked ? "1" : "0"; Cfg.V["auto_out"] = cOut.Checked ? "1" : "0";
            Cfg.Save();
        };
    }
    /// <summary>
    /// Read after the dialog closes; the caller applies it.
    /// </summary>
    public bool AutoStart { get { return cAuto.Checked; } }
}
