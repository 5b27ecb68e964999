/*
 * The update part of the main form. cfg["upd"] is the address of a version file: its first line is
 * the newest version, its second the address of that version's ValteRen.exe (absolute, or relative
 * to the version file). UpdatePc downloads it and puts it in place of the installed program.
 */
using System;
using System.IO;
using System.Net;

namespace NorviZa
{
    public partial class MainForm
    {
        public float updProgress;
        public string updStatus = "";
        public volatile bool updating;
        const string Installed = "2.4.3";
        Version updVersion;
        string updUrl;

        public void CheckUpdates()
        {
            if (!updating) Background(delegate { CheckVersion(); });
        }

        /// <summary>Reads the version file; true when it names a newer version than the installed one.</summary>
        bool CheckVersion()
        {
            string addr = cfg["upd"].Trim();
            if (addr.Length == 0) { updStatus = "Адрес обновлений не задан (upd в settings.txt)"; return false; }
            updStatus = "Проверяю…";
            dirty = true;
            try
            {
                string[] lines = Fetch(addr).Trim().Split('\n');
                updVersion = new Version(lines[0].Trim());
                updUrl = lines.Length > 1 ? new Uri(new Uri(addr), lines[1].Trim()).ToString() : null;
                if (updVersion <= new Version(Installed)) { updStatus = "Установлена последняя версия " + Installed; return false; }
                if (updUrl == null) { updStatus = "Версия " + updVersion + " без адреса пакета"; return false; }
                updStatus = "Доступна версия " + updVersion;
                return true;
            }
            catch (Exception ex) { updStatus = "Проверка не удалась: " + ex.Message; return false; }
        }

        /// <summary>Downloads a newer version with progress and installs it for the next start.</summary>
        public void UpdatePc()
        {
            if (updating) return;
            updating = true;
            updProgress = 0;
            Background(delegate
            {
                try { if (CheckVersion()) Install(); }
                catch (Exception ex) { updStatus = "Обновление не удалось: " + ex.Message; }
                finally { updating = false; }
            });
        }

        void Install()
        {
            string exe = Path.Combine(App.Base, "ValteRen.exe"), tmp = exe + ".new";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(updUrl);
            req.Proxy = null; req.Timeout = 15000; req.ReadWriteTimeout = 15000;
            using (WebResponse resp = req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream dst = File.Create(tmp))
            {
                long total = resp.ContentLength, got = 0;
                byte[] buf = new byte[65536];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    got += n;
                    if (total > 0) updProgress = (float)got / total;
                    updStatus = "Загрузка " + Gfx.Size(got) + (total > 0 ? " из " + Gfx.Size(total) : "");
                    dirty = true;
                }
            }
            if (File.Exists(exe))
            {
                File.Delete(exe + ".old");
                File.Move(exe, exe + ".old");
            }
            File.Move(tmp, exe);
            updProgress = 1;
            updStatus = "Версия " + updVersion + " установлена — она запустится при следующем старте";
        }
    }
}
