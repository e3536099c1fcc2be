/*
 * Starts the WinForms app with TLS 1.2 enabled, passing host mode to MainForm when any argument
 * equals "--host" ignoring case; ServerRow and MapDef hold a server entry and a map tied to a
 * mission.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RasOnline
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The |= keeps protocols already enabled; any failure is ignored so startup continues.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool isHost = Array.Exists(args, a => a.Equals("--host", StringComparison.OrdinalIgnoreCase));
            Application.Run(new MainForm(isHost));
        }
    }

    class ServerRow
    {
        public string Code;
        public string Name;
        public string Map;
        public int Players;
        public int Max;
        public bool Locked;
    }

    class MapDef
    {
        public string Name;
        public int Mission; // mision al que corresponde el mapa
        public MapDef(string n, int m) { Name = n; Mission = m; }
        /// <summary>
        /// List controls showing MapDef objects display this name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
