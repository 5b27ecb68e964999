using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NorviZa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteRen.Tests
{
    /// <summary>Shared setup: every test starts from a clean program folder and ends with the core stopped.</summary>
    public abstract class FormTest : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly List<Form> forms = new List<Form>();

        protected FormTest()
        {
            App.Base = Bin;
            ServicePointManager.DefaultConnectionLimit = 32; // as Program.Main sets it
            foreach (string f in new[] { "settings.txt", "stats.txt", "config.json", "crash.log" }) File.Delete(Path.Combine(Bin, f));
        }

        public void Dispose()
        {
            foreach (MainForm f in forms) { f.ForceExit(); f.Dispose(); }
            Core.ForceOn = false;
            Core.Stop();
            Live.End();
            App.Base = Bin;
        }

        /// <summary>A shown main form over settings.txt holding these lines.</summary>
        protected MainForm Form(params string[] settings)
        {
            File.WriteAllLines(Path.Combine(App.Base, "settings.txt"), settings);
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            forms.Add(f);
            return f;
        }

        protected static T Page<T>(MainForm f) where T : Control { return f.Controls.OfType<T>().First(); }

        /// <summary>Waits, pumping messages, until cond holds.</summary>
        protected static void Until(Func<bool> cond, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!cond())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>A left click in the middle of the rectangle (or at the point) that the control's own method gives.</summary>
        protected static void Click(Control c, string where, params object[] args)
        {
            object r = c.GetType().GetMethod(where, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, args);
            Point p = r is Rectangle rc ? new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2) : Point.Round((PointF)r);
            Raise(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        }

        protected static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
            Application.DoEvents();
        }

        /// <summary>An HTTP server on this machine answering each path with its bytes; returns its address.</summary>
        protected static string Serve(Dictionary<string, byte[]> files)
        {
            int port = FreePort();
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext c = l.GetContext();
                    byte[] b;
                    if (!files.TryGetValue(c.Request.Url.AbsolutePath, out b)) { c.Response.StatusCode = 404; c.Response.Close(); continue; }
                    c.Response.ContentLength64 = b.Length;
                    try { c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port;
        }

        protected static int FreePort()
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        protected static string Link(string label, int port) { return "vless://id-1@127.0.0.1:" + port + "?type=ws&security=tls#" + Uri.EscapeDataString(label); }

        /// <summary>A base64 subscription of these links, one a line.</summary>
        protected static string Sub(params string[] links) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", links))); }

        /// <summary>Connects with the overview's power orb and waits for the session.</summary>
        protected static void Connect(MainForm f)
        {
            f.ShowPage(0);
            Click(Page<OverviewPage>(f), "OrbCenter");
            Until(() => !f.busy);
            Assert.True(Core.Running, f.hintText);
        }

        /// <summary>Downloads a file through the client's proxy port (by hand: WebProxy never proxies 127.0.0.1); returns the body length.</summary>
        protected static long ViaProxy(string url)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", 10889))
            {
                byte[] req = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                c.GetStream().Write(req, 0, req.Length);
                MemoryStream m = new MemoryStream();
                c.GetStream().CopyTo(m);
                string text = Encoding.ASCII.GetString(m.ToArray());
                Assert.StartsWith("HTTP/1.1 200", text);
                return m.Length - text.IndexOf("\r\n\r\n") - 4;
            }
        }

        /// <summary>Runs ValteRen.exe from the program folder as a user starts it.</summary>
        protected static Process Run(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "ValteRen.exe") + "\" " + args);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.WorkingDirectory = Bin;
            return Process.Start(psi);
        }
    }
}
