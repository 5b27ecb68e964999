/*
 * The apps part of the main form: the route mode and the list of programs, kept in the settings as
 * "route" and "apps" (entries of on*name*path joined by |).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace NorviZa
{
    public partial class MainForm
    {
        public List<AppItem> apps = new List<AppItem>();

        /// <summary>"apps": only the ticked programs through the VPN; "all": everything.</summary>
        public string RouteMode { get { return cfg.ContainsKey("route") && cfg["route"] == "apps" ? "apps" : "all"; } }

        public void SetRouteMode(string mode)
        {
            cfg["route"] = mode;
            SaveCfg();
            if (Core.Running) Reconnect();
        }

        void LoadApps()
        {
            if (!cfg.ContainsKey("apps")) return;
            foreach (string e in cfg["apps"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = e.Split('*');
                if (p.Length == 3) apps.Add(new AppItem { On = p[0] == "1", Name = p[1], Path = p[2] });
            }
        }

        void SaveApps()
        {
            List<string> list = new List<string>();
            foreach (AppItem a in apps) list.Add((a.On ? "1" : "0") + "*" + a.Name + "*" + a.Path);
            cfg["apps"] = string.Join("|", list.ToArray());
            SaveCfg();
        }

        void AddPath(string path, string name)
        {
            if (!apps.Exists(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)))
                apps.Add(new AppItem { Name = name, Path = path });
        }

        public void AddApp()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Добавить приложение";
                d.Filter = "Программы (*.exe)|*.exe|Все файлы (*.*)|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                AddPath(d.FileName, Path.GetFileNameWithoutExtension(d.FileName));
                SaveApps();
            }
        }

        /// <summary>Adds the running programs that have a path and aren't listed yet.</summary>
        public void FillApps()
        {
            foreach (Process p in Process.GetProcesses())
            {
                try { AddPath(p.MainModule.FileName, p.ProcessName); }
                catch (Exception) { }
                p.Dispose();
            }
            SaveApps();
        }

        public void ToggleApp(int i)
        {
            apps[i].On = !apps[i].On;
            SaveApps();
            if (Core.Running) Reconnect();
        }
    }
}
