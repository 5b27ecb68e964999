/*
 * Starts the client. It sets TLS options, resets crash.log and hooks the UI and domain exception
 * handlers. It then takes a named mutex, keyed separately for screenshot runs, and exits if
 * another copy already holds it. With -cfg it only calls DumpCfg on a new MainForm. With -shot it
 * shows a MainForm off-screen, optionally fills it with demo data, waits, and saves the window as
 * a PNG; otherwise it runs the form's message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;

namespace NorviZa
{
    static class Program
    {
        /// <summary>
        /// Set only in screenshot mode; the exception handlers check it before showing any message
        /// box.
        /// </summary>
        public static bool Quiet;

        [STAThread]
        static void Main()
        {
            // If the first combination is rejected, TLS 1.1 and 1.2 alone are tried; a second
            // failure is ignored and the default setting stays.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11; }
            catch (Exception) { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch (Exception) { } }
            ServicePointManager.DefaultConnectionLimit = 32;
            // Overwrites any earlier log so crash.log holds only this run, starting with the
            // launch time; the handlers below append to it.
            try { File.WriteAllText(Path.Combine(App.Base, "crash.log"), "start " + DateTime.Now.ToString("HH:mm:ss") + "\r\n"); }
            catch (Exception) { }
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
            {
                try { File.AppendAllText(Path.Combine(App.Base, "crash.log"), "UI: " + e.Exception + "\r\n"); }
                catch (Exception) { }
                // The error box is skipped when Quiet is set or -silent appears anywhere in the
                // command line, in any letter case.
                if (!Quiet && Environment.CommandLine.IndexOf("-silent", StringComparison.OrdinalIgnoreCase) < 0) MessageBox.Show(e.Exception.Message, "ValteRen");
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                try { File.AppendAllText(Path.Combine(App.Base, "crash.log"), "APP: " + e.ExceptionObject + "\r\n"); }
                catch (Exception) { }
            };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                bool created;
                // A separate mutex name for -shot lets a screenshot run alongside the normal
                // client. The mutex is held for the whole using block, so a second copy of the
                // same mode returns at once.
                string mname = Environment.CommandLine.IndexOf("-shot", StringComparison.OrdinalIgnoreCase) >= 0 ? "ValteRen-PC-2-shot" : "ValteRen-PC-2";
                using (Mutex mtx = new Mutex(true, mname, out created))
            {
            if (!created || !App.Lock(mname)) return;

            string shot = null;
            string[] av = Environment.GetCommandLineArgs();
            // Takes the argument after -shot as the PNG path; stopping one short of the end means
            // a trailing -shot with no path is ignored.
            for (int i = 0; i < av.Length - 1; i++) if (av[i] == "-shot") shot = av[i + 1];

            if (Environment.CommandLine.IndexOf("-cfg", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MainForm cfgF = new MainForm();
                cfgF.DumpCfg();
                return;
            }
            if (shot != null)
            {
                Quiet = true;
                // Size defaults to 1180 by 760, but a -w or -h value that fails to parse sets that
                // dimension to 0, because TryParse writes 0 on failure.
                int page = 0, W = 1180, H = 760;
                for (int i = 0; i < av.Length - 1; i++)
                {
                    if (av[i] == "-page") Int32.TryParse(av[i + 1], out page);
                    if (av[i] == "-w") Int32.TryParse(av[i + 1], out W);
                    if (av[i] == "-h") Int32.TryParse(av[i + 1], out H);
                }
                bool demo = false;
                int wait = 900;
                for (int i = 0; i < av.Length; i++)
                {
                    if (av[i] == "-on") Core.ForceOn = true;
                    if (av[i] == "-demo") { Core.ForceOn = true; demo = true; }
                    if (av[i] == "-wait" && i + 1 < av.Length) Int32.TryParse(av[i + 1], out wait);
                }
                MainForm sf = new MainForm();
                sf.Width = W; sf.Height = H; sf.StartPosition = FormStartPosition.Manual;
                // Placed at x = -3200 so the window is normally off-screen while it still renders.
                sf.Location = new Point(-3200, 0); sf.ShowInTaskbar = false;
                sf.Show(); sf.ShowPage(page); Application.DoEvents();
                if (demo)
                {
                    // Sets the start time 5077 seconds, that is 1 h 24 min 37 s, before now.
                    sf.since = DateTime.Now.AddSeconds(-(3600 + 24 * 60 + 37));
                    sf.ipText = "203.0.113.19";
                    for (int q = 0; q < Live.DownHist.Length; q++)
                    {
                        // Synthetic history: down values run from about 0.6 to 7.1 million. The
                        // sine term gives 0.1 to 1.0, q % 7 adds up to 0.18, and the sum is
                        // multiplied by 6,000,000. Up values run from 70,000 to 490,000.
                        Live.DownHist[q] = (long)((Math.Sin(q * 0.22) * 0.45 + 0.55 + (q % 7) * 0.03) * 6000000);
                        Live.UpHist[q] = (long)((Math.Cos(q * 0.19) * 0.30 + 0.4) * 700000);
                    }
                    Live.Down = 6080000; Live.Up = 512000; Live.DownTotal = 1331439000; Live.UpTotal = 91200000;
                    List<Conn> cs = new List<Conn>();
                    string[] names = { "rr3---sn-gvbxgn-tt1d.googlevideo.com", "api.telegram.org", "cdn.discordapp.com", "abs.twimg.com" };
                    string[] nets = { "tcp", "tcp", "tcp", "tcp" };
                    string[] rules = { "vpn", "vpn", "vpn", "vpn" };
                    long[] sizes = { 48200000, 3100000, 1250000, 420000 };
                    for (int q = 0; q < names.Length; q++)
                    {
                        Conn co = new Conn();
                        co.Host = names[q]; co.Net = nets[q]; co.Rule = rules[q]; co.Down = sizes[q]; co.Up = sizes[q] / 12;
                        cs.Add(co);
                    }
                    sf.conns = cs;
                    if (sf.curNode != null) sf.curNode.Ping = 18;
                }
                int waited = 0;
                // Waits at least 200 ms, in 100 ms steps, while pumping messages so the page can
                // paint; the default of 900 gives nine steps.
                if (wait < 200) wait = 200;
                while (waited < wait) { Application.DoEvents(); Thread.Sleep(100); waited += 100; }
                Application.DoEvents();
                Bitmap bmp = new Bitmap(sf.Width, sf.Height);
                using (Graphics tg = Graphics.FromImage(bmp))
                {
                    // GetHdc locks the Graphics object, so the device context must be released
                    // before the bitmap is used again.
                    IntPtr hdc = tg.GetHdc();
                    Shot.PrintWindow(sf.Handle, hdc, 1);
                    tg.ReleaseHdc(hdc);
                }
                bmp.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                sf.ForceExit(); sf.Close();
                return;
            }
            Application.Run(new MainForm());
            }
            }
            catch (Exception ex)
            {
                // Replaces the log with the exception text, dropping the start line written
                // earlier.
                try { File.WriteAllText(Path.Combine(App.Base, "crash.log"), ex.ToString()); }
                catch (Exception) { }
                if (!Quiet && Environment.CommandLine.IndexOf("-silent", StringComparison.OrdinalIgnoreCase) < 0)
                    MessageBox.Show(ex.Message, "ValteRen");
            }
        }
    }
}
