/*
 * Keeps settings as key=value lines under the user's AppData folder, finds FonBook servers on the
 * local network, and exchanges user name and password for a token. Finder sends a UDP broadcast
 * query and falls back to probing TCP port 8085 across each local subnet; its hits fill the login
 * dialog's address field. The dialog runs the search on a pool thread and returns to the UI thread
 * with BeginInvoke. Login posts a flat JSON object built with Json.Q and reads the reply with
 * Json.Parse. Incoming calls appear as stacked, non-activating windows in the bottom-right corner,
 * and consult requests show a window whose buttons report an answer through a callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Threading;

internal static class Cfg
{
    public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FonBook");
    public static string File = Path.Combine(Dir, "melder.ini");
    public static Dictionary<string, string> V = new Dictionary<string, string>();
    /// <summary>
    /// Returns the default d when the key was never loaded or set.
    /// </summary>
    public static string Get(string k, string d = "") { string v; return V.TryGetValue(k, out v) ? v : d; }
    /// <summary>
    /// Clears V first, so a missing or unreadable file leaves an empty table. Each line is split at
    /// its first '=', so a value may itself contain '='. Lines with no '=' or nothing before it are
    /// skipped, and a repeated key keeps its last value.
    /// </summary>
    public static void Load()
    {
        V.Clear();
        try { foreach (string line in System.IO.File.ReadAllLines(File, Encoding.UTF8)) { int i = line.IndexOf('='); if (i > 0) V[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); } } catch { }
    }
    /// <summary>
    /// Writes every entry as key=value with CRLF line ends in UTF-8 without a byte order mark. Any
    /// IO error is swallowed, so a failed save is silent.
    /// </summary>
    public static void Save()
    {
        try { Directory.CreateDirectory(Dir); StringBuilder s = new StringBuilder();
            foreach (var kv in V) s.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            System.IO.File.WriteAllText(File, s.ToString(), new UTF8Encoding(false)); } catch { }
    }
}

// kleiner JSON-Lesen/Schreiben für flache Objekte
internal static class Json
{
    /// <summary>
    /// Reads only flat objects into string pairs: it skips to the next quote, reads a key, skips
    /// ':' and spaces, then reads either a quoted string or raw text up to ',' or '}'. For example
    /// {"port":8085,"lan":false} gives port="8085" and lan="false". Empty input gives an empty
    /// dictionary, and a repeated key keeps its last value.
    /// </summary>
    public static Dictionary<string, string> Parse(string s)
    {
        var d = new Dictionary<string, string>();
        int i = 0;
        Func<string> str = delegate {
            var b = new StringBuilder(); i++;
            while (i < s.Length && s[i] != '"') { char c = s[i++]; if (c == '\\' && i < s.Length) { char n = s[i++]; if (n == 'u') { b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; } else if (n != 'r') b.Append(n == 'n' ? '\n' : (n == 't' ? '\t' : n)); } else b.Append(c); }
            i++; return b.ToString();
        };
        while (i < s.Length) {
            while (i < s.Length && s[i] != '"') i++;            if (i >= s.Length) break;
            string k = str(); while (i < s.Length && (s[i] == ':' || s[i] == ' ')) i++;            if (i >= s.Length) break;
            if (s[i] == '"') d[k] = str(); else { int st = i; while (i < s.Length && s[i] != ',' && s[i] != '}') i++; d[k] = s.Substring(st, i - st).Trim(); }
        }
        return d;
    }
    public static string Q(string v)
    {
        StringBuilder b = new StringBuilder("\""); string s = v ?? "";
        for (int j = 0; j < s.Length; j++) { char c = s[j];
            if (c == '"') { b.Append("\\\""); continue; }
            if (c == '\\') { b.Append("\\\\"); continue; }
            if (c < 0x20) { b.AppendFormat("\\u{0:x4}", (int)c); continue; }
            b.Append(c); }
        return b.Append('"').ToString();
    }
}

// FonBook im Netzwerk finden
internal static class Finder
{
    const int DiscPort = 38085;
    /// <summary>
    /// Port keeps 8085 and Lan stays true when a discovery reply does not set them.
    /// </summary>
    public class Hit
    {
        public string Name = "", Url = "", Ip = "", Version = "";
        public bool Lan = true;
        public int Port = 8085;
    }
    /// <summary>
    /// Returns address and mask pairs for IPv4 addresses on interfaces that are up and not
    /// loopback. Link-local 169.254.x addresses are left out, and any error yields an empty list.
    /// </summary>
    static List<IPAddress[]> Nets()
    {
        var l = new List<IPAddress[]>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var a in ni.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || a.IPv4Mask == null) continue;
                    if (a.Address.ToString().StartsWith("169.254.")) continue;
                    l.Add(new IPAddress[] { a.Address, a.IPv4Mask });
                }
            }
        }
        catch { }
        return l;
    }
    /// <summary>
    /// Scan threads call this concurrently, so the check and insert run under a lock on the list. A
    /// second reply from the same IP and port is dropped.
    /// </summary>
    static void Add(List<Hit> hits, Hit h) { lock (hits) { if (!hits.Exists(delegate(Hit x) { return x.Ip == h.Ip && x.Port == h.Port; })) hits.Add(h); } }
    public static List<Hit> Find()
    {
        var hits = new List<Hit>();
        try
        {   // UDP-Discovery
            using (var u = new System.Net.Sockets.UdpClient(0))
            {
                // The 400 ms receive timeout makes Receive throw periodically, so the loop below
                // can check its 1600 ms deadline.
                u.EnableBroadcast = true; u.Client.ReceiveTimeout = 400;
                byte[] q = Encoding.ASCII.GetBytes("FONBOOK?");
                var targets = new List<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };
                foreach (var net in Nets())
                {
                    byte[] ip = net[0].GetAddressBytes(), mk = net[1].GetAddressBytes(); byte[] br = new byte[4];
                    // Sets every host bit to 1 to get the subnet broadcast address. A host byte
                    // with mask byte 0 becomes 255, and a byte with mask 255 is kept.
                    for (int k = 0; k < 4; k++) br[k] = (byte)(ip[k] | (~mk[k] & 0xFF));
                    targets.Add(new IPAddress(br));
                }
                // Every query goes out twice, to the limited broadcast, loopback and each subnet
                // broadcast, and send errors are ignored.
                for (int rep = 0; rep < 2; rep++) foreach (var t in targets) { try { u.Send(q, q.Length, new IPEndPoint(t, DiscPort)); } catch { } }
                DateTime until = DateTime.Now.AddMilliseconds(1600);
                while (DateTime.Now < until)
                {
                    try
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = u.Receive(ref remote);
                        var att = Json.Parse(Encoding.UTF8.GetString(data));
                        // Only replies that carry a "fonbook" key count as servers; anything else
                        // is ignored.
                        if (!att.ContainsKey("fonbook")) continue;
                        Hit h = new Hit { Ip = remote.Address.ToString() };
                        string v;
                        if (att.TryGetValue("name", out v)) h.Name = v;
                        if (att.TryGetValue("version", out v)) h.Version = v;
                        if (att.TryGetValue("port", out v)) int.TryParse(v, out h.Port);
                        // Any value other than "false" or "0" counts as reachable from the LAN.
                        if (att.TryGetValue("lan", out v)) h.Lan = v != "false" && v != "0";
                        if (IPAddress.IsLoopback(remote.Address)) { h.Ip = "127.0.0.1"; h.Name = "localhost"; }
                        Add(hits, h);
                    }
                    catch (System.Net.Sockets.SocketException) { }
                }
            }
        }
        catch { }
        // The scan runs only when no UDP reply arrived. It keeps the first three address bytes and
        // tries hosts 1 to 254 on port 8085, one background thread each.
        if (hits.Count == 0)
        {   // Fallback: TCP-Scan im Subnetz
            var threads = new List<Thread>();
            foreach (var net in Nets())
            {
                byte[] ip = net[0].GetAddressBytes();
                for (int last = 1; last < 255; last++)
                {
                    IPAddress target = new IPAddress(new byte[] { ip[0], ip[1], ip[2], (byte)last });
                    Thread th = new Thread(delegate() {
                        try
                        {
                            using (var tc = new System.Net.Sockets.TcpClient())
                            {
                                var r = tc.BeginConnect(target, 8085, null, null);
                                // The TCP connect must succeed within 500 ms before the slower
                                // HTTP check of /login is made.
                                if (!r.AsyncWaitHandle.WaitOne(500) || !tc.Connected) return;
                            }
                            var req = (HttpWebRequest)WebRequest.Create("http://" + target + ":8085/login");
                            req.Timeout = 2500; req.Proxy = null;
                            using (var resp = req.GetResponse())
                            using (var sr = new StreamReader(resp.GetResponseStream()))
                                if (sr.ReadToEnd().Contains("FonBook"))
                                    Add(hits, new Hit { Ip = target.ToString(), Port = 8085 });
                        }
                        catch { }
                    });
                    th.IsBackground = true; threads.Add(th); th.Start();
                }
            }
            // Each join waits at most 4 s. Threads still running are background threads, so they
            // do not keep the process alive.
            foreach (var th in threads) th.Join(4000);
        }
        // Copies the hits under the lock because late scan threads may still be adding to the
        // list.
        List<Hit> res; lock (hits) res = new List<Hit>(hits);
        foreach (var h in res)
        {   // Name auflösen + URL zusammenbauen
            string host = h.Ip;
            if (h.Name != "" && h.Name != "localhost")
            {
                // The reported name becomes the URL host only if DNS resolves it back to the same
                // IP; otherwise the URL uses the IP.
                try { foreach (var a in Dns.GetHostAddresses(h.Name)) if (a.ToString() == h.Ip) { host = h.Name; break; } } catch { }
            }
            else if (h.Name == "localhost") host = "localhost";
            // A hit without a name, such as one from the TCP scan, is shown under its IP.
            if (h.Name == "") h.Name = h.Ip;
            h.Url = "http://" + host + ":" + h.Port;
        }
        return res;
    }
}

// Anmelden
internal class LoginForm : Form
{
    public TextBox Server = new TextBox(), User = new TextBox(), Pw = new TextBox();
    Label Err = new Label();
    Button Find = new Button();
    Label Hint = new Label();
    /// <summary>
    /// Token and DisplayName are set only when login succeeds and the dialog closes with OK.
    /// </summary>
    public string Token, DisplayName;
    public string FoundName = "";
    public LoginForm(string server, string user)
    {
        Text = "FonBook Melder – Anmelden";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(440, 330);
        Font = new Font("Segoe UI", 9.5f); AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        try { Icon = Program.AppIcon; } catch { }
        Label bg = new Label { Text = "Anmelden mit dem FonBook-Benutzer (nicht dem FRITZ!Box-Benutzer). Ohne eigene Benutzer: „admin“ und das FonBook-Kennwort. Danach erscheinen Anrufe und Aufgaben als Windows-Meldung.", Left = 16, Top = 10, Width = 408, Height = 70 };
        Controls.Add(bg);
        Controls.Add(new Label { Text = "FonBook-Adresse", Left = 16, Top = 90, Width = 120 });
        Server.SetBounds(140, 86, 196, 24); Controls.Add(Server);
        Find.SetBounds(342, 85, 82, 27); Find.Text = "🔍 Suchen"; Controls.Add(Find);
        Find.Click += delegate { Search(false); };
        Hint.SetBounds(140, 112, 284, 18); Hint.ForeColor = Color.Gray; Hint.Font = new Font("Segoe UI", 8f); Hint.Text = "wird automatisch im Netzwerk gesucht"; Controls.Add(Hint);
        Controls.Add(new Label { Text = "Benutzername", Left = 16, Top = 140, Width = 120 });
        User.SetBounds(140, 136, 284, 24); Controls.Add(User);
        Controls.Add(new Label { Text = "Kennwort", Left = 16, Top = 176, Width = 120 });
        Pw.SetBounds(140, 172, 284, 24); Controls.Add(Pw); Pw.UseSystemPasswordChar = true;
        Server.Text = server; User.Text = user;
        Err.SetBounds(16, 208, 408, 64); Err.ForeColor = Color.Firebrick; Controls.Add(Err);
        Button ok = new Button { Text = "Anmelden", Left = 238, Top = 284, Width = 90, Height = 30 };
        Button cn = new Button { Text = "Abbrechen", Left = 334, Top = 284, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        ok.Click += delegate { DoLogin(); };
        Controls.Add(ok); Controls.Add(cn);
        AcceptButton = ok; CancelButton = cn;
        // Searches automatically when no address is given, or when the address points at localhost
        // and nothing answers locally on 8085.
        Shown += delegate {
            (string.IsNullOrEmpty(User.Text) ? User : Pw).Focus();
            string sv = Server.Text.Trim();
            if (sv == "" || (sv.Contains("localhost") && !LocalUp())) Search(true);
        };
    }
    static bool LocalUp()
    {
        try { using (var c = new System.Net.Sockets.TcpClient()) { var r = c.BeginConnect("127.0.0.1", 8085, null, null); return r.AsyncWaitHandle.WaitOne(300) && c.Connected; } } catch { return false; }
    }
    /// <summary>
    /// Disables the search button until Found runs. The auto flag only selects the less alarming
    /// gray colour when nothing is found.
    /// </summary>
    void Search(bool auto)
    {
        Find.Enabled = false; Err.ForeColor = Color.SteelBlue; Err.Text = "Suche FonBook im Netzwerk …";
        Cursor = Cursors.AppStarting;
        ThreadPool.QueueUserWorkItem(delegate
        {
            var hits = Finder.Find();
            // BeginInvoke throws if the dialog was closed during the search; the results are then
            // discarded.
            try { BeginInvoke(new Action(delegate { Found(hits, auto); })); } catch { }
        });
    }
    void Pick(Finder.Hit h)
    {
        Server.Text = h.Url; FoundName = h.Name;
        Hint.Text = "✓ gefunden: " + h.Name + (h.Version != "" ? " · FonBook " + h.Version : ""); Hint.ForeColor = Color.SeaGreen;
        // A server that reported lan=false gets its address filled in anyway, along with a
        // warning.
        if (!h.Lan) { Err.ForeColor = Color.Firebrick; Err.Text = "FonBook auf „" + h.Name + "“ ist nur auf dem Server-PC selbst erreichbar. Bitte dort unter ⚙ Einstellungen „Auch von anderen Geräten im Heimnetz erreichbar“ einschalten."; }
        else { Err.ForeColor = Color.SeaGreen; Err.Text = ""; }
    }
    void Found(List<Finder.Hit> hits, bool auto)
    {
        Find.Enabled = true; Cursor = Cursors.Default;
        if (hits.Count == 0)
        {
            Err.ForeColor = auto ? Color.Gray : Color.Firebrick;
            Err.Text = "Kein FonBook gefunden. Läuft der Server-PC, und ist dort „Auch von anderen Geräten erreichbar“ an? Sonst die Adresse wie im Browser eintragen, z. B. http://server-pc:8085";
            return;
        }
        // Prefers servers that are reachable from the LAN and not localhost, and falls back to all
        // hits if none qualify. The first one is filled in right away.
        var lan = hits.FindAll(delegate(Finder.Hit h) { return h.Lan && h.Name != "localhost"; });
        var pool = lan.Count > 0 ? lan : hits;
        Pick(pool[0]);
        if (pool.Count > 1)
        {
            ContextMenuStrip m = new ContextMenuStrip();
            // Disposal of the menu is queued rather than done inside its own Closed handler.
            m.Closed += delegate { m.BeginInvoke(new Action(m.Dispose)); };
            foreach (var h in pool)
            {
                m.Items.Add(h.Name + "  –  " + h.Url + (h.Version != "" ? "  (FonBook " + h.Version + ")" : ""), null, delegate { Pick(h); });
            }
            Err.ForeColor = Color.SteelBlue; Err.Text = pool.Count + " FonBook-Server gefunden – bitte den richtigen auswählen.";
            m.Show(Find, new Point(0, Find.Height));
        }
        if (string.IsNullOrEmpty(User.Text)) User.Focus(); else Pw.Focus();
    }
    void DoLogin()
    {
        string s = Server.Text.Trim().TrimEnd('/');
        if (s.Length > 0 && !s.StartsWith("http://") && !s.StartsWith("https://")) s = "http://" + s;
        if (s.Length > 0 && s.IndexOf(':', 7) < 0) s += ":8085";          // ohne Port → FonBook-Standardport
        Server.Text = s;
        Err.Text = "Verbinde …"; Refresh();
        try
        {
            // The user name is trimmed but the password is sent exactly as typed, together with
            // this machine's name.
            string body = "{\"user\":" + Json.Q(User.Text.Trim()) + ",\"pw\":" + Json.Q(Pw.Text) + ",\"host\":" + Json.Q(Environment.MachineName) + "}";
            string r = Program.Post(s + "/api/melder/login", body);
            var m = Json.Parse(r);
            // Success depends only on a token in the reply. The display name falls back to the
            // typed user name, and an error text from the server is shown as is.
            if (m.ContainsKey("token")) { Token = m["token"]; DisplayName = m.ContainsKey("name") ? m["name"] : User.Text; DialogResult = DialogResult.OK; Close(); }
            else Err.Text = m.ContainsKey("error") ? m["error"] : "Anmeldung fehlgeschlagen.";
        }
        catch (Exception ex)
        {
            Err.Text = "FonBook ist unter dieser Adresse nicht erreichbar.\n(" + ex.Message + ")";
        }
    }
}

// Anruf-Fenster (unten rechts, stapelt sich)
internal class CallForm : Form
{
    /// <summary>
    /// Windows in stacking order. The first opened sits lowest on screen, and each window removes
    /// itself when it closes.
    /// </summary>
    public static List<CallForm> Open = new List<CallForm>();
    Label st;
    System.Windows.Forms.Timer life;
    public string Id;
    public CallForm(string id, string title, string body, string url)
    {
        Id = id;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = Color.White; Size = new Size(360, 132);
        Font = new Font("Segoe UI", 9.5f);
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = ColorTranslator.FromHtml("#16a34a") };
        Label t1 = new Label { Text = "📞 Eingehender Anruf", ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Left = 10, Top = 6, AutoSize = true };
        st = new Label { Text = "klingelt …", ForeColor = Color.White, Left = 150, Top = 7, Width = 180, TextAlign = ContentAlignment.TopRight, AutoEllipsis = true };
        Label x = new Label { Text = "✕", ForeColor = Color.White, Left = 334, Top = 6, Width = 20, Cursor = Cursors.Hand };
        x.Click += delegate { Close(); };
        bar.Controls.AddRange(new[] { t1, st, x });
        Label a = new Label { Text = title.Replace("📞 ", ""), Font = new Font("Segoe UI", 12.5f, FontStyle.Bold), Left = 12, Top = 36, Width = 336, Height = 24, AutoEllipsis = true };
        Label b = new Label { Text = body, ForeColor = Color.DimGray, Left = 12, Top = 62, Width = 336, Height = 40, AutoEllipsis = true };
        LinkLabel l = new LinkLabel { Text = "In FonBook öffnen", Left = 12, Top = 106, AutoSize = true };
        l.Click += delegate { Program.OpenFb(url); Close(); };
        Controls.AddRange(new Control[] { a, b, l, bar });
        foreach (Control c in new Control[] { a, b }) { c.Cursor = Cursors.Hand; c.Click += delegate { Program.OpenFb(url); Close(); }; }
        Paint += delegate(object s, PaintEventArgs e) { e.Graphics.DrawRectangle(Pens.Silver, 0, 0, Width - 1, Height - 1); };
        // The initial 90 s lifetime closes a call window that never receives an end update.
        life = new System.Windows.Forms.Timer { Interval = 90000 };       // klingelt nichts mehr → weg
        life.Tick += delegate { Close(); };
        life.Start();
        FormClosed += delegate { life.Stop(); Open.Remove(this); Arrange(); };
        Open.Add(this); Arrange();
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= 0x08000000 | 0x00000080; // NOACTIVATE | TOOLWINDOW
            return cp;
        }
    }
    /// <summary>
    /// An end update shortens the remaining life to 6 s. Stop and Start restart the countdown from
    /// that moment, and the header bar turns gray.
    /// </summary>
    public void Update(string text, bool end)
    {
        st.Text = text;
        if (end)
        {
            life.Interval = 6000; life.Stop(); life.Start();
            // Controls[3] is the header bar, because AddRange added a, b, l and then bar.
            Controls[3].BackColor = Color.SlateGray;
        }
        else Controls[3].BackColor = ColorTranslator.FromHtml("#2563eb");
    }
    /// <summary>
    /// Stacks upward from 10 px above the working area's bottom with 8 px gaps. With two 132 px
    /// windows, the first top is at Bottom-142 and the second at Bottom-282. Calling this again
    /// after a close slides the rest down.
    /// </summary>
    static void Arrange()
    {
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        int y = wa.Bottom - 10;
        foreach (var w in Open) { y -= w.Height; w.Location = new Point(wa.Right - w.Width - 10, y); y -= 8; }
    }
}

// Rückfrage-Fenster
internal class ConsultForm : Form
{
    public string Id;
    /// <summary>
    /// Each button passes "ja", "gleich" or "nein" to the answer callback and then closes the
    /// window.
    /// </summary>
    public ConsultForm(string id, string title, string body, Action<string> answer)
    {
        Id = id;
        FormBorderStyle = FormBorderStyle.FixedToolWindow; ShowInTaskbar = true; TopMost = true;
        Text = "FonBook – Rückfrage";
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(400, 190); Font = new Font("Segoe UI", 9.5f); BackColor = Color.White;
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // Places the window 12 px from the bottom-right corner of the primary screen's working
        // area.
        Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
        Label t1 = new Label { Text = "  " + title, Dock = DockStyle.Top, Height = 40, BackColor = ColorTranslator.FromHtml("#ea580c"), ForeColor = Color.White, Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        Label b = new Label { Text = body, Left = 14, Top = 48, Width = 372, Height = 80 };
        Button y = new Button { Text = "✓ Ja, stell durch", Left = 14, Top = 140, Width = 150, Height = 34, BackColor = ColorTranslator.FromHtml("#dcfce7"), FlatStyle = FlatStyle.Flat };
        Button l = new Button { Text = "Gleich", Left = 172, Top = 140, Width = 100, Height = 34, FlatStyle = FlatStyle.Flat };
        Button n = new Button { Text = "✗ Nein", Left = 280, Top = 140, Width = 106, Height = 34, FlatStyle = FlatStyle.Flat, ForeColor = Color.Firebrick };
        y.Click += delegate { answer("ja"); Close(); };
        l.Click += delegate { answer("gleich"); Close(); };
        n.Click += delegate { answer("nein"); Close(); };
        Controls.Add(b); Controls.Add(y); Controls.Add(l); Controls.Add(n); Controls.Add(t1);
        // After 120 s the window closes without calling the answer callback.
        System.Windows.Forms.Timer life = new System.Windows.Forms.Timer { Interval = 120000 };
        life.Tick += delegate { life.Stop(); Close(); };
        life.Start();
        // Unlike call windows, this one plays a sound and takes focus when shown.
        Shown += delegate { try { SystemSounds.Exclamation.Play(); } catch { } Activate(); };
    }
}
