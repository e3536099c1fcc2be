/*
 * Runs a borderless launcher window that either hosts a dedicated game server or lists and joins
 * online games. Hosting turns the host panel's controls into a server.ini and writes a join-code
 * entry into a second INI file. It then kills any earlier copy of the configured server binary,
 * starts a new one and polls every 500 ms for a code file to appear. The join panel fetches a JSON
 * server list on a background thread, trying a primary URL and then a fallback, and fills the list
 * view back on the UI thread. Both paths end in LaunchGame, which starts the client with "-client
 * CODE".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RasOnline
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Used only by OnMouseDown, for a left press in the top band of the form, which has no
        /// border or caption.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        /// <summary>
        /// Writes one key into an INI section. DoHost uses it to set code= under [ras_net] in
        /// NetIni without rewriting the rest of that file.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string sec, string key, string val, string file);

        /// <summary>
        /// FetchServers tries this URL first and moves to SERVERS_FALLBACK only if the request or
        /// the parsing throws.
        /// </summary>
        private const string SERVERS_URL = "https://lobby.example/api/servers";
        private const string SERVERS_FALLBACK = "http://relay.lobby.example:8080/api/servers";
        private static readonly Color BRASS = Color.FromArgb(212, 175, 90);
        private static readonly Color BRASS_HI = Color.FromArgb(245, 214, 130);
        private static readonly Color INK = Color.FromArgb(24, 18, 14);
        /// <summary>
        /// An alpha of 190 out of 255 lets the background image show faintly through both panels.
        /// </summary>
        private static readonly Color PANEL = Color.FromArgb(190, 20, 15, 11);
        private static readonly Color TEXT = Color.FromArgb(235, 228, 214);

        /// <summary>
        /// The Mission number of the chosen entry becomes startmission in server.ini; picking
        /// "Islands", for example, writes startmission=102.
        /// </summary>
        private static readonly MapDef[] MAPS = {
            new MapDef("Countryside", 101),
            new MapDef("Islands", 102),
            new MapDef("Desert", 103)
        };

        /// <summary>
        /// All of these sit in the launcher's startup folder and are set once by ResolvePaths,
        /// before any other code reads them.
        /// </summary>
        private string GameDir, GameExe, ServerExe, ServerIni, NetIni, CodeFile;
        private Image bg;
        private Panel host, join;
        private TextBox tName, tPass, tCode, tJoinCode;
        private ComboBox cMap, cMax, cType;
        /// <summary>
        /// Each box becomes a 1 or 0 key in WriteServerIni. Health and repair have only a pickup
        /// box; the others have both a spawn and a pickup box.
        /// </summary>
        private CheckBox kMisSpawn, kMisPick, kBombSpawn, kBombPick, kBoostSpawn, kBoostPick, kHealth, kRepair, kFly;
        private ListView list;
        private Label status, codeBig;
        private Button bHostMode, bJoinMode, bStartHost, bStopHost, bCopy, bRefresh, bJoin, bJoinCode;
        /// <summary>
        /// joinRefresh is created lazily on the first ShowJoin and reused. hostWatch is replaced by
        /// a new timer on every DoHost.
        /// </summary>
        private System.Windows.Forms.Timer joinRefresh, hostWatch;
        /// <summary>
        /// Stops overlapping list fetches. It is set before the worker thread starts and cleared
        /// only when the results are marshalled back.
        /// </summary>
        private volatile bool refreshing;
        /// <summary>
        /// Holds only the process this form started. hostWatch reads it to detect an early exit,
        /// and StopServer clears it.
        /// </summary>
        private Process serverProc;

        public MainForm(bool startOnHost)
        {
            // Must run first, because BgPath needs GameDir. Size is set before BuildUi because
            // every layout rectangle is computed from Width and Height.
            ResolvePaths();
            Text = "Red Ace Squadron - Online";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(940, 620);
            DoubleBuffered = true;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Any load failure leaves bg null, and OnPaint then draws a gradient instead.
            try { if (File.Exists(BgPath())) bg = Image.FromFile(BgPath()); } catch { }
            BuildUi();
            // ShowJoin starts a list fetch at once; ShowHost fetches nothing.
            if (startOnHost) ShowHost(); else ShowJoin();
        }

        private void ResolvePaths()
        {
            GameDir = Application.StartupPath;
            // If neither name exists, the first name's path is kept, so the later File.Exists
            // checks report the file as missing.
            GameExe = FirstExisting(GameDir, "Red Ace Squadron.exe", "acenet_client_release.exe");
            ServerExe = FirstExisting(GameDir, "acenet_server_release.exe", "acenet_server_patched.exe");
            ServerIni = Path.Combine(GameDir, "server.ini");
            NetIni = Path.Combine(GameDir, "ras_net.ini");
            CodeFile = Path.Combine(GameDir, "ras_net_code.txt");
        }

        private static string FirstExisting(string dir, params string[] names)
        {
            // With names "a.exe" and "b.exe" where only b.exe exists, the loop returns dir\b.exe.
            foreach (var n in names) { var p = Path.Combine(dir, n); if (File.Exists(p)) return p; }
            return Path.Combine(dir, names[0]);
        }

        private string BgPath()
        {
            return Path.Combine(GameDir, @"language\english\Menus\images\main_background_wide.jpg");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (bg != null) g.DrawImage(bg, new Rectangle(0, 0, Width, Height));
            else using (var lg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(60, 30, 18), INK, 90f)) g.FillRectangle(lg, ClientRectangle);
            // A black overlay with an alpha of 0x46 (70 of 255) darkens the image or gradient so
            // the controls and title stay readable.
            using (var dim = new SolidBrush(Color.FromArgb(0x46, 0x00, 0x00, 0x00))) g.FillRectangle(dim, ClientRectangle);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using (Font f = new Font("Georgia", 26f, FontStyle.Bold))
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
            using (SolidBrush brass = new SolidBrush(BRASS))
            {
                // The shadow is drawn 2 px right and down first, so the brass text lands on top of
                // it.
                g.DrawString("RED ACE SQUADRON", f, shadow, 42, 26);
                g.DrawString("RED ACE SQUADRON", f, brass, 40, 24);
            }
            using (Font f = new Font("Segoe UI", 11f, FontStyle.Regular))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(210, TEXT)))
                g.DrawString("ONLINE MULTIPLAYER", f, b, 44, 66);
            // The base call comes after the custom drawing, so any Paint handlers draw over it.
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Reacts only to the left button in the top 90 px, the band that holds the painted
            // title. Mouse capture is released before the message is sent.
            if (e.Button == MouseButtons.Left && e.Y < 90) { ReleaseCapture(); SendMessage(this.Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
            base.OnMouseDown(e);
        }

        private void BuildUi()
        {
            // The close button is placed from Width, which is already 940 here.
            Controls.Add(MakeBtn("X", Width - 52, 16, 36, 30, () => Close()));
            bJoinMode = MakeTab("JOIN GAME", 40, 108, () => ShowJoin());
            bHostMode = MakeTab("HOST GAME", 210, 108, () => ShowHost());
            Controls.Add(bHostMode);
            Controls.Add(bJoinMode);

            // Both panels share the same bounds, so ShowHost and ShowJoin switch between them only
            // by toggling Visible.
            host = new Panel { Bounds = new Rectangle(40, 160, Width - 80, Height - 210), BackColor = PANEL };
            join = new Panel { Bounds = new Rectangle(40, 160, Width - 80, Height - 210), BackColor = PANEL };
            BuildHost(host); BuildJoin(join);
            Controls.Add(host); Controls.Add(join);
            status = new Label { Bounds = new Rectangle(40, Height - 42, Width - 80, 26), ForeColor = BRASS_HI, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5f), Text = "Ready." };
            Controls.Add(status);
        }

        private Label L(string t, int x, int y, int w = 130)
        {
            return new Label { Text = t, ForeColor = TEXT, BackColor = Color.Transparent, Bounds = new Rectangle(x, y, w, 24), Font = new Font("Segoe UI", 10f) };
        }

        private void BuildHost(Panel p)
        {
            int x0 = 28, y = 22, cx = 190;
            // Rows advance by 42 px, and labels and inputs share each row's y value.
            p.Controls.Add(L("Server Name", x0, y)); tName = Tb(cx, y, 250, Environment.UserName + "'s Server"); p.Controls.Add(tName); y += 42;
            p.Controls.Add(L("Map", x0, y)); cMap = Cb(cx, y, 200); foreach (var m in MAPS) cMap.Items.Add(m); cMap.SelectedIndex = 0; p.Controls.Add(cMap); y += 42;
            p.Controls.Add(L("Game Type", x0, y)); cType = Cb(cx, y, 200); cType.Items.Add("DEATHMATCH"); cType.SelectedIndex = 0; p.Controls.Add(cType); y += 42;
            // The items are boxed ints, so SelectedItem = 8 selects by equality. WriteServerIni
            // later reads the value with ToString.
            p.Controls.Add(L("Max Players", x0, y)); cMax = Cb(cx, y, 90); for (int i = 2; i <= 8; i++) cMax.Items.Add(i); cMax.SelectedItem = 8; p.Controls.Add(cMax); y += 42;
            p.Controls.Add(L("Password (optional)", x0, y, 160)); tPass = Tb(cx, y, 200, ""); p.Controls.Add(tPass); y += 42;
            // Upper-casing and the 12-character limit only shape what is typed; CleanCode still
            // strips anything that isn't an ASCII letter or digit.
            p.Controls.Add(L("Join code (optional)", x0, y, 160)); tCode = Tb(cx, y, 120, ""); tCode.MaxLength = 12; tCode.CharacterCasing = CharacterCasing.Upper; p.Controls.Add(tCode);
            p.Controls.Add(new Label { Text = "blank = random", ForeColor = Color.FromArgb(170, TEXT), BackColor = Color.Transparent, Bounds = new Rectangle(cx + 128, y + 3, 120, 20), Font = new Font("Segoe UI", 8.5f) });

            int rx = 470, ry = 22;
            p.Controls.Add(L("Power-ups", rx, ry, 200)); ry += 28;
            p.Controls.Add(HdrLbl("Spawn", rx + 120, ry)); p.Controls.Add(HdrLbl("Pickup", rx + 190, ry)); ry += 24;
            // Rockets and boost start checked in both columns, while bombs start unchecked.
            kMisSpawn = Ck(rx + 128, ry); kMisPick = Ck(rx + 198, ry); p.Controls.Add(L("Rockets", rx, ry, 110)); p.Controls.Add(kMisSpawn); p.Controls.Add(kMisPick); kMisSpawn.Checked = true; kMisPick.Checked = true; ry += 28;
            kBombSpawn = Ck(rx + 128, ry); kBombPick = Ck(rx + 198, ry); p.Controls.Add(L("Bombs", rx, ry, 110)); p.Controls.Add(kBombSpawn); p.Controls.Add(kBombPick); ry += 28;
            kBoostSpawn = Ck(rx + 128, ry); kBoostPick = Ck(rx + 198, ry); p.Controls.Add(L("Boost", rx, ry, 110)); p.Controls.Add(kBoostSpawn); p.Controls.Add(kBoostPick); kBoostSpawn.Checked = true; kBoostPick.Checked = true; ry += 28;
            // Health and repair use only the pickup column (rx + 198).
            kHealth = Ck(rx + 198, ry); p.Controls.Add(L("Health", rx, ry, 110)); p.Controls.Add(kHealth); kHealth.Checked = true; ry += 28;
            kRepair = Ck(rx + 198, ry); p.Controls.Add(L("Repair", rx, ry, 110)); p.Controls.Add(kRepair); kRepair.Checked = true;

            kFly = new CheckBox { Text = "Fly in my own server", Checked = true, ForeColor = TEXT, BackColor = Color.Transparent, Bounds = new Rectangle(x0, p.Height - 56, 220, 26), Font = new Font("Segoe UI", 10f) };
            p.Controls.Add(kFly);

            codeBig = new Label { Text = "", ForeColor = BRASS_HI, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(470, 200, 380, 50), Font = new Font("Georgia", 22f, FontStyle.Bold) };
            p.Controls.Add(codeBig);
            // Tag holds the bare code while Text carries the "CODE  " prefix. Copying works only
            // once Tag has been set to a string by hostWatch.
            bCopy = MakeBtn("COPY CODE", 470, 252, 130, 32, () => { if (codeBig.Tag is string) { Clipboard.SetText((string)codeBig.Tag); SetStatus("Join code copied."); } });
            bCopy.Visible = false; p.Controls.Add(bCopy);

            // Stays hidden until hosting either shows a code or times out with the server possibly
            // still running.
            bStopHost = MakeBtn("STOP SERVER", p.Width - 470, p.Height - 60, 200, 40, () => StopServer());
            bStopHost.Visible = false; p.Controls.Add(bStopHost);
            bStartHost = MakeBtn("START HOSTING", p.Width - 250, p.Height - 60, 220, 40, () => DoHost());
            bStartHost.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            p.Controls.Add(bStartHost);
        }

        private void BuildJoin(Panel p)
        {
            p.Controls.Add(L("Online games", 28, 18, 200));
            list = new ListView { Bounds = new Rectangle(28, 46, p.Width - 56, p.Height - 124), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Color.FromArgb(28, 22, 17), ForeColor = TEXT, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10f) };
            list.Columns.Add("Server", 380); list.Columns.Add("Map", 150); list.Columns.Add("Players", 90); list.Columns.Add("Code", 110);
            // A double-click follows the same path as the JOIN GAME button.
            list.DoubleClick += (s, e) => DoJoin();
            p.Controls.Add(list);

            bRefresh = MakeBtn("REFRESH", 28, p.Height - 62, 120, 40, () => DoRefresh(true)); p.Controls.Add(bRefresh);
            p.Controls.Add(L("Code:", 170, p.Height - 54, 50));
            tJoinCode = Tb(222, p.Height - 56, 110, ""); tJoinCode.CharacterCasing = CharacterCasing.Upper; tJoinCode.MaxLength = 12; p.Controls.Add(tJoinCode);
            bJoinCode = MakeBtn("JOIN CODE", 342, p.Height - 62, 130, 40, () => JoinCode(tJoinCode.Text)); p.Controls.Add(bJoinCode);
            bJoin = MakeBtn("JOIN GAME", p.Width - 250, p.Height - 62, 220, 40, () => DoJoin());
            bJoin.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            p.Controls.Add(bJoin);
        }

        private TextBox Tb(int x, int y, int w, string t) { return new TextBox { Bounds = new Rectangle(x, y, w, 26), Text = t, BackColor = Color.FromArgb(38, 30, 23), ForeColor = TEXT, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f) }; }
        private ComboBox Cb(int x, int y, int w) { return new ComboBox { Bounds = new Rectangle(x, y, w, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(38, 30, 23), ForeColor = TEXT, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10f) }; }
        private CheckBox Ck(int x, int y) { return new CheckBox { Bounds = new Rectangle(x, y, 20, 22), BackColor = Color.Transparent }; }
        private Label HdrLbl(string t, int x, int y) { return new Label { Text = t, ForeColor = BRASS, BackColor = Color.Transparent, Bounds = new Rectangle(x - 10, y, 60, 20), Font = new Font("Segoe UI", 8f) }; }

        private Button MakeBtn(string t, int x, int y, int w, int h, Action onClick)
        {
            var b = new Button { Text = t, Bounds = new Rectangle(x, y, w, h), FlatStyle = FlatStyle.Flat, ForeColor = INK, BackColor = BRASS, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(120, 90, 40); b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = BRASS_HI;
            // Any exception thrown by a button action is shown in the status line rather than left
            // unhandled.
            b.Click += (s, e) => { try { onClick(); } catch (Exception ex) { SetStatus("Error: " + ex.Message); } };
            return b;
        }

        private Button MakeTab(string t, int x, int y, Action onClick) { var b = MakeBtn(t, x, y, 160, 40, onClick); b.Font = new Font("Segoe UI", 11f, FontStyle.Bold); return b; }

        /// <summary>
        /// Leaving the join view stops the automatic list refresh.
        /// </summary>
        private void ShowHost() { host.Visible = true; join.Visible = false; bHostMode.BackColor = BRASS_HI; bJoinMode.BackColor = BRASS; if (joinRefresh != null) joinRefresh.Stop(); }
        private void ShowJoin()
        {
            host.Visible = false; join.Visible = true; bJoinMode.BackColor = BRASS_HI; bHostMode.BackColor = BRASS;
            DoRefresh(true);
            // The timer is built once. Each tick refreshes quietly, and only while the join panel
            // is visible and nothing is selected, so a user's pick isn't disturbed.
            if (joinRefresh == null) { joinRefresh = new System.Windows.Forms.Timer { Interval = 10000 }; joinRefresh.Tick += (s, e) => { if (join.Visible && list.SelectedItems.Count == 0) DoRefresh(false); }; }
            joinRefresh.Start();
        }

        private void SetStatus(string s)
        {
            // Worker threads may call this. BeginInvoke queues the update onto the UI thread and
            // returns without waiting.
            if (this.InvokeRequired) { this.BeginInvoke(new Action(() => status.Text = s)); return; }
            status.Text = s;
        }

        private void WriteServerIni()
        {
            // A list rather than a dictionary, so the keys reach the file in exactly the order set
            // is called.
            var kv = new List<KeyValuePair<string, string>>();
            Action<string, string> set = (k, v) => kv.Add(new KeyValuePair<string, string>(k, v));
            set("allowtamper", "1");
            set("password", tPass.Text.Trim());
            set("respawnrockets", kMisSpawn.Checked ? "1" : "0");
            set("respawnbombs", kBombSpawn.Checked ? "1" : "0");
            set("respawnboost", kBoostSpawn.Checked ? "1" : "0");
            set("rocketspickup", kMisPick.Checked ? "1" : "0");
            set("bombspickup", kBombPick.Checked ? "1" : "0");
            set("boostpickup", kBoostPick.Checked ? "1" : "0");
            set("healthpickup", kHealth.Checked ? "1" : "0");
            set("repairpickup", kRepair.Checked ? "1" : "0");
            set("bombsinitial", "500"); set("bombsnext", "500");
            set("rocketsinitial", "500"); set("rocketsnext", "500");
            set("healthinitial", "25000"); set("healthnext", "15000");
            set("repairinitial", "25000"); set("repairnext", "15000");
            set("boostinitial", "500"); set("boostnext", "500");
            set("maxplayers", cMax.SelectedItem.ToString());
            set("startmission", ((MapDef)cMap.SelectedItem).Mission.ToString());
            set("restarttime", "0");
            set("mapvisiblemode", "2");
            set("mapvisibleheight", "50.000000");
            set("gametype", cType.SelectedItem.ToString());
            set("numbombs", "5");
            set("numrockets", "10");
            // Replaces ';' and '=' with spaces so the name can't break the key=value line; "A=B;C"
            // becomes "A B C", and an empty result falls back to "RAS Server".
            string name = tName.Text.Trim().Replace(";", " ").Replace("=", " ");
            set("name", name.Length == 0 ? "RAS Server" : name);
            var sb = new StringBuilder();
            sb.AppendLine("[server]");
            foreach (var kv2 in kv) sb.AppendLine(kv2.Key + "=" + kv2.Value);
            // Overwrites the whole file on every host, with a single [server] section.
            File.WriteAllText(ServerIni, sb.ToString());
        }

        private static string CleanCode(string s)
        {
            // A null input becomes "". For example, " ab-12 c" becomes "AB12C", because the c <
            // 128 test keeps only ASCII letters and digits.
            string up = (s ?? "").Trim().ToUpperInvariant();
            var sb = new StringBuilder();
            foreach (char c in up)
                if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
            return sb.ToString();
        }

        // Only ever stop processes whose executable is OUR dedicated server binary.
        private bool IsOurServer(Process p)
        {
            // Reading MainModule can throw for processes this one can't inspect. Returning false
            // then means such a process is left running.
            try { return string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.GetFullPath(ServerExe), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private void StopServer()
        {
            // Both names are searched whatever ServerExe resolved to; IsOurServer narrows the
            // matches to the exact path.
            string[] names = { "acenet_server_release", "acenet_server_patched" };
            foreach (var n in names)
            {
                foreach (var p in Process.GetProcessesByName(n))
                {
                    if (!IsOurServer(p)) continue;
                    // Kill errors are ignored, and each kill waits up to 3 s for the process to
                    // exit.
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }
            }
            serverProc = null;
            if (hostWatch != null) hostWatch.Stop();
            // Puts the host panel back in its state from before hosting, so START HOSTING can be
            // used again.
            codeBig.Text = ""; codeBig.Tag = null; bCopy.Visible = false; bStopHost.Visible = false; bStartHost.Enabled = true;
            SetStatus("Server stopped.");
        }

        private void DoHost()
        {
            if (!File.Exists(ServerExe)) { SetStatus("Missing the dedicated server (" + Path.GetFileName(ServerExe) + ") in the game folder."); return; }
            // Disabled to block a second start while this one is pending. Each failure path below
            // enables it again.
            bStartHost.Enabled = false;
            SetStatus("Writing server settings...");
            WriteServerIni();

            string code = CleanCode(tCode.Text);
            // An empty code is written as an empty value, which the panel labels "blank = random".
            WritePrivateProfileString("ras_net", "code", code, NetIni);

            string[] names = { "acenet_server_release", "acenet_server_patched" };
            foreach (var n in names)
                foreach (var p in Process.GetProcessesByName(n))
                    if (IsOurServer(p)) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
            // Deletes any old code file so the poll below can only see a code written after this
            // start.
            try { File.Delete(CodeFile); } catch { }

            SetStatus("Starting server...");
            // UseShellExecute is false so that a Process object comes back and the poll can check
            // HasExited.
            try { serverProc = Process.Start(new ProcessStartInfo(ServerExe, "true") { WorkingDirectory = GameDir, UseShellExecute = false }); }
            catch (Exception ex) { SetStatus("Server start failed: " + ex.Message); bStartHost.Enabled = true; return; }

            // Marks the start of the 25 s limit used by the last branch of the poll.
            DateTime started = DateTime.Now;
            hostWatch = new System.Windows.Forms.Timer { Interval = 500 };
            hostWatch.Tick += (s, e) =>
            {
                string c = null;
                // A read error leaves c null, and the read is retried 500 ms later.
                try { if (File.Exists(CodeFile)) c = CleanCode(File.ReadAllText(CodeFile)); } catch { }
                // The checks run in order: code found, then process exited, then timeout. At 25.5
                // s with no file and the server still running, the timeout branch fires.
                if (!string.IsNullOrEmpty(c))
                {
                    hostWatch.Stop();
                    codeBig.Text = "CODE  " + c; codeBig.Tag = c; bCopy.Visible = true; bStopHost.Visible = true;
                    SetStatus("You're hosting! Friends can find you in the in-game Server Browser, or use Internet Connect in Multiplayer and type " + c + ".");
                    // With "Fly in my own server" checked, the client joins the code that was just
                    // shown.
                    if (kFly.Checked) LaunchGame("-client " + c);
                }
                else if (serverProc != null && serverProc.HasExited)
                {
                    hostWatch.Stop(); bStartHost.Enabled = true;
                    SetStatus("The server closed before it went online. Check your internet connection and try again.");
                }
                else if ((DateTime.Now - started).TotalSeconds > 25)
                {
                    // STOP SERVER is shown here because the process may still be running without
                    // having produced a code.
                    hostWatch.Stop(); bStartHost.Enabled = true; bStopHost.Visible = true;
                    SetStatus("The server started but couldn't reach the RAS Net relay. Check your internet connection.");
                }
            };
            hostWatch.Start();
        }

        private List<ServerRow> FetchServers()
        {
            string[] urls = { SERVERS_URL, SERVERS_FALLBACK };
            foreach (var url in urls)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    // The timeout applies to each request, so a refresh where both URLs time out
                    // takes about 12 s before returning null.
                    req.Timeout = 6000; req.UserAgent = "RASOnline/1.1";
                    string json;
                    using (var resp = req.GetResponse())
                    using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        json = rd.ReadToEnd();
                    var ser = new JavaScriptSerializer();
                    // The serializer maps JSON objects to Dictionary and arrays to ArrayList. A
                    // missing key or wrong type throws, and the catch moves on to the next URL.
                    var top = ser.Deserialize<Dictionary<string, object>>(json);
                    var arr = (System.Collections.ArrayList)top["servers"];
                    var rows = new List<ServerRow>();
                    foreach (var o in arr)
                    {
                        var d = (Dictionary<string, object>)o;
                        rows.Add(new ServerRow
                        {
                            Code = Convert.ToString(d["code"]),
                            Name = Convert.ToString(d["name"]),
                            Map = Convert.ToString(d["map"]),
                            Players = Convert.ToInt32(d["players"]),
                            Max = Convert.ToInt32(d["max"]),
                            Locked = Convert.ToBoolean(d["locked"])
                        });
                    }
                    // The first URL that downloads and parses fully wins, and the fallback is not
                    // tried.
                    return rows;
                }
                catch { continue; }
            }
            // Null means both URLs failed, while an empty list means a URL answered with no games;
            // DoRefresh shows a different message for each.
            return null;
        }

        private void DoRefresh(bool loud)
        {
            // A call made while a fetch is in flight is dropped, not queued.
            if (refreshing) return;
            refreshing = true;
            if (loud) SetStatus("Looking for games...");
            // The network call runs off the UI thread, and only the list and status updates are
            // marshalled back.
            var t = new Thread(() =>
            {
                var rows = FetchServers();
                this.BeginInvoke(new Action(() =>
                {
                    // Cleared before the null check, so a failed fetch still allows the next
                    // refresh.
                    refreshing = false;
                    if (rows == null)
                    {
                        SetStatus("Can't reach the RAS Net server list. Check your internet connection.");
                        return;
                    }
                    // Remembers the selected row's code so the same game stays selected after the
                    // list is rebuilt, as long as it is still listed.
                    string sel = list.SelectedItems.Count > 0 ? (string)list.SelectedItems[0].Tag : null;
                    list.BeginUpdate(); list.Items.Clear();
                    foreach (var r in rows)
                    {
                        // A locked server named "Bob" with 3 of 8 players shows as "Bob
                        // (password)" and "3/8".
                        var it = new ListViewItem(new string[] { r.Name + (r.Locked ? "  (password)" : ""), r.Map, r.Players + "/" + r.Max, r.Code });
                        it.Tag = r.Code;
                        list.Items.Add(it);
                        if (r.Code == sel) it.Selected = true;
                    }
                    list.EndUpdate();
                    SetStatus(rows.Count == 0 ? "No games online right now. Host one, or check back soon."
                        : (rows.Count + " game" + (rows.Count == 1 ? "" : "s") + " online. Double-click one to join."));
                }));
            });
            // A background thread doesn't keep the process alive once the form closes.
            t.IsBackground = true; t.Start();
        }

        private void DoJoin()
        {
            if (list.SelectedItems.Count == 0) { SetStatus("Pick a game from the list first."); return; }
            // Each row's Tag holds the server's code, which is set when DoRefresh fills the list.
            JoinCode((string)list.SelectedItems[0].Tag);
        }

        private void JoinCode(string raw)
        {
            string code = CleanCode(raw);
            // A code made only of stripped characters, such as "--", is empty after cleaning and
            // is rejected here.
            if (code.Length == 0) { SetStatus("Type a join code first."); return; }
            SetStatus("Joining " + code + "...");
            LaunchGame("-client " + code);
        }

        private void LaunchGame(string args)
        {
            // GameExe may be the fallback path from FirstExisting, which doesn't exist on disk.
            if (!File.Exists(GameExe)) { SetStatus("Can't find the game exe in " + GameDir); return; }
            try
            {
                // The client is started through the shell, and no handle to it is kept.
                Process.Start(new ProcessStartInfo(GameExe, args) { WorkingDirectory = GameDir, UseShellExecute = true });
                SetStatus("Launching Red Ace Squadron...");
            }
            catch (Exception ex) { SetStatus("Couldn't launch the game: " + ex.Message); }
        }
    }
}
