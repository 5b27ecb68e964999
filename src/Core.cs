/*
 * Core runs the proxy core (sing-box.exe in the program's folder) as a child process with the
 * config the form generates, and says whether it runs. Stats keeps the traffic and session counts
 * in stats.txt beside the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace NorviZa
{
    static class Core
    {
        /// <summary>Counts as running with no process at all, for -shot -on and -demo.</summary>
        public static bool ForceOn;
        static Process proc;
        static string lastErr = "";

        public static string Exe { get { return Path.Combine(App.Base, "sing-box.exe"); } }
        public static string CfgPath { get { return Path.Combine(App.Base, "config.json"); } }

        public static bool Running { get { Process p = proc; return ForceOn || (p != null && !p.HasExited); } }

        /// <summary>
        /// Writes the config and starts the core with it, then waits up to 8 s for its API port.
        /// Returns null once it listens, or the reason it did not start.
        /// </summary>
        public static string Start(string json)
        {
            Stop();
            if (!File.Exists(Exe)) return "Ядро не найдено: " + Exe;
            File.WriteAllText(CfgPath, json);
            ProcessStartInfo psi = new ProcessStartInfo(Exe, "run -c \"" + CfgPath + "\"");
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = App.Base;
            psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
            Process p;
            try { p = Process.Start(psi); }
            catch (Exception ex) { return "Ядро не запустилось: " + ex.Message; }
            lastErr = "";
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (!string.IsNullOrEmpty(e.Data)) lastErr = e.Data; };
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
            p.BeginErrorReadLine(); p.BeginOutputReadLine();
            proc = p;
            for (int i = 0; i < 80; i++)
            {
                if (p.HasExited) { p.WaitForExit(); proc = null; return "Ядро остановилось: " + (lastErr.Length > 0 ? lastErr : "код " + p.ExitCode); }
                try { using (TcpClient c = new TcpClient("127.0.0.1", 9090)) return null; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Stop();
            return "Ядро не ответило на 127.0.0.1:9090";
        }

        public static void Stop()
        {
            Process p = proc;
            proc = null;
            if (p == null) return;
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } }
            catch (Exception) { }
        }
    }

    static class Stats
    {
        public static long TodayDown, TodayUp, TotalDown, TotalUp;
        public static int Sessions;
        public static string LastConnect = "";
        /// <summary>One line a session, oldest first.</summary>
        public static List<string> History = new List<string>();

        static string FilePath { get { return Path.Combine(App.Base, "stats.txt"); } }
        static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }

        /// <summary>Reads stats.txt; the today counts start from zero when they were kept on another date.</summary>
        public static void Load()
        {
            TodayDown = TodayUp = TotalDown = TotalUp = 0; Sessions = 0; LastConnect = "";
            List<string> hist = new List<string>();
            Dictionary<string, string> v = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int e = line.IndexOf('=');
                        if (e <= 0) continue;
                        if (line.StartsWith("h=")) hist.Add(line.Substring(2));
                        else v[line.Substring(0, e)] = line.Substring(e + 1);
                    }
            }
            catch (IOException) { }
            string day;
            bool today = v.TryGetValue("day", out day) && day == Today;
            TodayDown = today ? Num(v, "todayDown") : 0;
            TodayUp = today ? Num(v, "todayUp") : 0;
            TotalDown = Num(v, "totalDown"); TotalUp = Num(v, "totalUp");
            Sessions = (int)Num(v, "sessions");
            if (v.ContainsKey("last")) LastConnect = v["last"];
            History = hist;
        }

        static long Num(Dictionary<string, string> v, string k)
        {
            long n;
            return v.ContainsKey(k) && long.TryParse(v[k], out n) ? n : 0;
        }

        /// <summary>Adds one finished session and its traffic, and saves.</summary>
        public static void Record(DateTime start, TimeSpan length, long down, long up)
        {
            Load();
            TodayDown += down; TodayUp += up; TotalDown += down; TotalUp += up; Sessions++;
            LastConnect = start.ToString("dd.MM.yyyy HH:mm");
            History.Add(LastConnect + " · " + length.ToString(@"hh\:mm\:ss") + " · " + Gfx.Size(down) + " ↓ · " + Gfx.Size(up) + " ↑");
            if (History.Count > 50) History.RemoveRange(0, History.Count - 50);
            List<string> lines = new List<string> {
                "day=" + Today, "todayDown=" + TodayDown, "todayUp=" + TodayUp, "totalDown=" + TotalDown,
                "totalUp=" + TotalUp, "sessions=" + Sessions, "last=" + LastConnect };
            foreach (string h in History) lines.Add("h=" + h);
            File.WriteAllLines(FilePath, lines.ToArray());
        }
    }
}
