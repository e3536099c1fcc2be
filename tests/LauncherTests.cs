/*
 * Drives the launcher's main window end to end from xUnit tests without touching the screen.
 * Launcher builds the form by reflection inside a fresh temp game folder, overwrites its private
 * path fields, and points the default web proxy at a loopback port where a Python lobby may
 * listen. It also pumps the WinForms message loop while the form's background work finishes. Tests
 * then set private controls, click buttons, and read the status label and the log file the copied
 * client writes. Dispose stops the form's timers, kills the processes, closes the form and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RasOnline.Tests
{
    // The form as Program creates it, its paths pointed at a game folder of its own that holds the
    // stand-in server and game from stubs/, and the lobby stand-in where a test asks for one.
    class Launcher : IDisposable
    {
        /// <summary>
        /// The name is unique per instance, so the two launchers in the stop test never share an
        /// ini file, a log or a server exe.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ras-" + Guid.NewGuid().ToString("N"));
        public readonly Form Form;
        public readonly string ServerExe, GameLog;
        public Process Lobby;
        /// <summary>
        /// Processes to kill on Dispose; the form's own server process is added there during
        /// Dispose.
        /// </summary>
        readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Chosen once per instance: the lobby binds it and the proxy points at it, so requests
        /// that use the default proxy reach the lobby.
        /// </summary>
        readonly int port = FreePort();

        /// <summary>
        /// Static, so the directory search runs once for the whole test run.
        /// </summary>
        public static readonly string Stubs = FindStubs();

        public Launcher(bool host, string lobbyJson = null)
        {
            Directory.CreateDirectory(Dir);
            ServerExe = Path.Combine(Dir, "acenet_server_release.exe");
            GameLog = Path.Combine(Dir, "acenet_client.log");
            File.Copy(Path.Combine(Stubs, "bin", "acenet_server_release.exe"), ServerExe);
            File.Copy(Path.Combine(Stubs, "acenet_client_release.exe"), Path.Combine(Dir, "acenet_client_release.exe"));
            // The lobby is started and accepting before the form exists, because showing the form
            // starts a list refresh.
            if (lobbyJson != null) StartLobby(lobbyJson);
            // With no lobby, the proxy is a port nothing listens on, so the fetch fails at once.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // The form is loaded by name and given the host flag, which picks the tab it opens on.
            var type = Assembly.Load("RasOnline").GetType("RasOnline.MainForm");
            Form = (Form)Activator.CreateInstance(type, new object[] { host });
            // The path fields are replaced before Show, so the first refresh and every later
            // action use the temp folder.
            Set("GameDir", Dir); Set("GameExe", Path.Combine(Dir, "acenet_client_release.exe")); Set("ServerExe", ServerExe);
            Set("ServerIni", Path.Combine(Dir, "server.ini")); Set("NetIni", Path.Combine(Dir, "ras_net.ini")); Set("CodeFile", Path.Combine(Dir, "ras_net_code.txt"));
            Form.Show();
            WaitFor(() => !Get<bool>("refreshing"));
        }

        static string FindStubs()
        {
            // Walks up from the test output directory until a folder holds a built stubs/bin
            // server.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "bin", "acenet_server_release.exe"))) return Path.Combine(d.FullName, "stubs");
            throw new InvalidOperationException("stubs/bin is not built: run stubs/build");
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped again so the
            // lobby can bind that number.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        public void StartLobby(string json)
        {
            File.WriteAllText(Path.Combine(Dir, "servers.json"), json);
            // lobby.py gets the port and the json path, so rewriting servers.json changes what the
            // next refresh lists.
            Lobby = Start("python3", "\"" + Path.Combine(Stubs, "lobby.py") + "\" " + port + " \"" + Path.Combine(Dir, "servers.json") + "\"", Dir);
            // Each failed connect throws SocketException and counts as not ready; the wait ends at
            // the first connect that succeeds.
            WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
        }

        public Process Start(string exe, string args, string dir)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false });
            started.Add(p); return p;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails here with a
        /// NullReferenceException.
        /// </summary>
        public T Get<T>(string field) { return (T)Form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); }
        public void Set(string field, object value) { Form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, value); }
        public string Status { get { return Get<Label>("status").Text; } }
        /// <summary>
        /// Empty until the client has run, which lets tests assert that no game was launched.
        /// </summary>
        public string Log { get { return File.Exists(GameLog) ? File.ReadAllText(GameLog) : ""; } }

        public void Click(string button) { Get<Button>(button).PerformClick(); }

        public void Refresh()
        {
            Click("bRefresh");
            // Refresh runs in the background, so the test waits until the form clears its
            // refreshing flag.
            WaitFor(() => !Get<bool>("refreshing"));
        }

        // Pumps the message loop until the condition holds; false after the time is up.
        public static bool WaitFor(Func<bool> done, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // With the default 15 seconds and 20 ms sleeps, the condition is checked about 750
            // times; DoEvents lets timer ticks and queued UI updates run in between.
            while (!done()) { if (DateTime.Now > until) return false; Application.DoEvents(); Thread.Sleep(20); }
            // One last pump applies the UI updates queued alongside the change, so the asserts
            // that follow see them.
            Application.DoEvents();
            return true;
        }

        public void Dispose()
        {
            // The timers are stopped first so no tick fires during the DoEvents calls below while
            // processes are being killed.
            foreach (var t in new[] { "joinRefresh", "hostWatch" }) { var timer = Get<System.Windows.Forms.Timer>(t); if (timer != null) timer.Stop(); }
            var server = Get<Process>("serverProc");
            // The form starts its server itself, so that process is not in the list until it is
            // added here.
            if (server != null) started.Add(server);
            // InvalidOperationException is ignored for a process the call can no longer query.
            foreach (var p in started) { try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch (InvalidOperationException) { } }
            Form.Close();
            Application.DoEvents();
            // If a file is still held open, the folder is left behind rather than failing the
            // test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    public class LauncherTests
    {
        /// <summary>
        /// The second game is locked, which the expected rows show as a suffix on its name.
        /// </summary>
        const string TwoGames = "[{\"code\":\"AAA111\",\"name\":\"Alpha\",\"map\":\"Islands\",\"players\":2,\"max\":8,\"locked\":false},"
            + "{\"code\":\"BBB222\",\"name\":\"Bravo\",\"map\":\"Desert\",\"players\":1,\"max\":4,\"locked\":true}]";

        /// <summary>
        /// Gives the row's texts in column order: name, map, players/max, code.
        /// </summary>
        static string[] Row(ListViewItem it) { return it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }

        [Fact]
        public void StartsOnTheTabAskedForAndDragsByTheTitle()
        {
            using (var l = new Launcher(false))
            {
                Assert.True(l.Get<Panel>("join").Visible);
                Assert.False(l.Get<Panel>("host").Visible);
                // A press in the top 90 px goes through the user32 stand-in and leaves the form running.
                l.Form.GetType().GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(l.Form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 200, 40, 0) });
            }
            using (var l = new Launcher(true))
            {
                Assert.True(l.Get<Panel>("host").Visible);
                Assert.False(l.Get<Panel>("join").Visible);
            }
        }

        [Fact]
        public void BrowseListsTheLobbysGames()
        {
            using (var l = new Launcher(false, TwoGames))
            {
                var items = l.Get<ListView>("list").Items;
                Assert.Equal(2, items.Count);
                // Players and max are shown as "2/8".
                Assert.Equal(new[] { "Alpha", "Islands", "2/8", "AAA111" }, Row(items[0]));
                // A locked game's name gets two spaces and "(password)".
                Assert.Equal(new[] { "Bravo  (password)", "Desert", "1/4", "BBB222" }, Row(items[1]));
                Assert.Equal("2 games online. Double-click one to join.", l.Status);

                File.WriteAllText(Path.Combine(l.Dir, "servers.json"), "[]");
                l.Refresh();
                Assert.Empty(items);
                Assert.Equal("No games online right now. Host one, or check back soon.", l.Status);

                // With the lobby gone nothing listens on the proxy port, so the fetch fails and
                // the status says so.
                l.Lobby.Kill(); l.Lobby.WaitForExit();
                l.Refresh();
                Assert.StartsWith("Can't reach the RAS Net server list.", l.Status);
            }
        }

        [Fact]
        public void JoinGameStartsTheGameWithTheSelectedCode()
        {
            using (var l = new Launcher(false, TwoGames))
            {
                l.Click("bJoin");
                Assert.Equal("Pick a game from the list first.", l.Status);
                // No selection means no launch, so the client never wrote its log.
                Assert.Equal("", l.Log);

                l.Get<ListView>("list").Items[1].Selected = true;
                l.Click("bJoin");
                // The client logs its arguments, so the selected row's code should appear after
                // -client; on failure the message shows the status and the log.
                Assert.True(Launcher.WaitFor(() => l.Log.Contains("-client BBB222")), l.Status + " / " + l.Log);
            }
        }

        [Fact]
        public void JoinCodeCleansTheTypedCode()
        {
            using (var l = new Launcher(false))
            {
                var box = l.Get<TextBox>("tJoinCode");
                // Trimmed, with the dash and spaces dropped and the letters upper-cased: " ab-12 x
                // " becomes "AB12X".
                box.Text = " ab-12 x ";
                l.Click("bJoinCode");
                Assert.True(Launcher.WaitFor(() => l.Log.Contains("-client AB12X")), l.Status + " / " + l.Log);

                // Every character is dropped, which leaves an empty code.
                box.Text = "-- !";
                l.Click("bJoinCode");
                Assert.Equal("Type a join code first.", l.Status);

                // The game exe is checked before launch, so deleting it gives the missing-exe
                // message.
                File.Delete(Path.Combine(l.Dir, "acenet_client_release.exe"));
                box.Text = "ab12";
                l.Click("bJoinCode");
                Assert.Equal("Can't find the game exe in " + l.Dir, l.Status);
            }
        }

        [Fact]
        public void HostWritesTheSettingsAndShowsTheServersCode()
        {
            using (var l = new Launcher(true))
            {
                File.Delete(l.ServerExe);
                l.Click("bStartHost");
                Assert.Equal("Missing the dedicated server (acenet_server_release.exe) in the game folder.", l.Status);

                // /bin/true exits at once, so the form sees its server end before going online.
                File.Copy("/bin/true", l.ServerExe);
                l.Click("bStartHost");
                Assert.True(Launcher.WaitFor(() => l.Status.StartsWith("The server closed before it went online.")), l.Status);

                // Overwrite is needed because the /bin/true copy sits at that path.
                File.Copy(Path.Combine(Launcher.Stubs, "bin", "acenet_server_release.exe"), l.ServerExe, true);
                l.Get<ComboBox>("cMap").SelectedIndex = 2;
                l.Get<ComboBox>("cMax").SelectedItem = 4;
                l.Get<TextBox>("tPass").Text = "secret";
                l.Get<CheckBox>("kBombSpawn").Checked = true;
                l.Get<CheckBox>("kMisPick").Checked = false;
                l.Get<CheckBox>("kHealth").Checked = false;
                // Trimmed, with ';' and '=' turned into spaces, this becomes "name=Red Wing 1" in
                // server.ini.
                l.Get<TextBox>("tName").Text = " Red;Wing=1 ";
                // Upper-cased without the dash, this becomes MYCODE, which the client is then
                // launched with.
                l.Get<TextBox>("tCode").Text = "my-code";
                l.Click("bStartHost");
                Assert.True(Launcher.WaitFor(() => l.Log.Contains("-client MYCODE")), l.Status + " / " + l.Log);

                var ini = File.ReadAllLines(Path.Combine(l.Dir, "server.ini"));
                Assert.Equal("[server]", ini[0]);
                // Map index 2 gives startmission=103, and the three boxes set above give
                // respawnbombs=1, rocketspickup=0 and healthpickup=0.
                foreach (var line in new[] { "startmission=103", "maxplayers=4", "password=secret", "respawnbombs=1", "rocketspickup=0",
                                             "respawnrockets=1", "healthpickup=0", "repairpickup=1", "name=Red Wing 1" })
                    Assert.Contains(line, ini);
                Assert.Contains("code=MYCODE", File.ReadAllLines(Path.Combine(l.Dir, "ras_net.ini")));
                // The label shows the word CODE, two spaces, and then the code.
                Assert.Equal("CODE  MYCODE", l.Get<Label>("codeBig").Text);

                l.Click("bCopy");
                Assert.Equal("MYCODE", Clipboard.GetText());
                Assert.Equal("Join code copied.", l.Status);
            }
        }

        [Fact]
        public void StopEndsOnlyThisFoldersServer()
        {
            using (var other = new Launcher(true))
            using (var l = new Launcher(true))
            {
                // A process from the same exe name but the other folder, which Stop must leave
                // running.
                var elsewhere = other.Start(other.ServerExe, "true", other.Dir);
                l.Get<CheckBox>("kFly").Checked = false;
                l.Click("bStartHost");
                // The Stop button appears only once the server is up.
                Assert.True(Launcher.WaitFor(() => l.Get<Button>("bStopHost").Visible), l.Status);
                var server = l.Get<Process>("serverProc");

                l.Click("bStopHost");
                Assert.Equal("Server stopped.", l.Status);
                // This folder's server exits while the other folder's one keeps running.
                Assert.True(server.WaitForExit(5000));
                Assert.False(elsewhere.HasExited);
                // Stopping clears the code, hides Copy and enables Start again.
                Assert.Equal("", l.Get<Label>("codeBig").Text);
                Assert.False(l.Get<Button>("bCopy").Visible);
                Assert.True(l.Get<Button>("bStartHost").Enabled);
            }
        }
    }
}
