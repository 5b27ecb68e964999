/*
 * Tests of connection sessions, each run against a shown MainForm built by Form from the given
 * settings lines. Controls are pressed with Click, which asks a page's private method for a hit
 * rectangle. Until then pumps messages until flags such as busy clear. Sessions run through the
 * static Core and Live, which Dispose stops after every test. Traffic tests send raw HTTP through
 * the proxy port 10889 to loopback servers made by Serve or a bare TcpListener.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NorviZa;
using Xunit;

namespace ValteRen.Tests
{
    /// <summary>Jobs 5-7, 12, 17, 18: sessions through the stand-in core.</summary>
    public class ConnectionTests : FormTest
    {
        [Fact]
        public void Orb_connects_and_disconnects_with_the_session_figures()
        {
            // notes=0 is set for the session tests, and Link("Local", 4443) gives one VLESS WS TLS
            // server on loopback.
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            Connect(f);
            Assert.Equal("VLESS WS TLS", f.ProtocolText());
            Assert.Equal("Local", f.ServerShort());
            // Just over one second must pass so that the session timer can leave its zero reading.
            Thread.Sleep(1100);
            Assert.NotEqual("00:00:00", f.TimerText());
            // Pressing the orb while a session runs ends it, and the timer goes back to zero.
            Click(Page<OverviewPage>(f), "OrbCenter");
            Until(() => !f.busy);
            Assert.False(Core.Running);
            Assert.Equal("00:00:00", f.TimerText());
        }

        [Fact]
        public void Core_that_is_missing_leaves_the_client_off_with_the_reason()
        {
            // The temporary folder is used as the program folder here, so no core is found there;
            // Dispose sets App.Base back to Bin.
            App.Base = System.IO.Path.GetTempPath();
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            Click(Page<OverviewPage>(f), "OrbCenter");
            Until(() => !f.busy);
            Assert.False(Core.Running);
            Assert.StartsWith("Ядро не найдено", f.hintText);
        }

        [Fact]
        public void Protection_check_ends_in_a_verdict_or_its_failure_text()
        {
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            Connect(f);
            Click(Page<OverviewPage>(f), "ProtectRect");
            // This waits up to 40 seconds because the check makes network probes; any verdict
            // text, or the failure text, is accepted.
            Until(() => !f.protectBusy, 40000);
            Assert.Matches("^(Проверка не удалась|Выход через туннель|Не защищено|Утечка DNS|Защищено)", f.protectText);
        }

        [Fact]
        public void Traffic_through_the_proxy_port_shows_in_the_live_speeds_and_chart()
        {
            // The served file is 3,000,000 zero bytes, large enough to stand out from the chart's
            // background traffic.
            string web = Serve(new Dictionary<string, byte[]> { { "/f", new byte[3000000] } });
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            Connect(f);
            Live.End(); Live.Begin(); // a quick restart while the first poller still waits on its stream
            // The pause gives the restarted poller time to take its first reading before the
            // baseline is taken.
            Thread.Sleep(1500);
            long before = Live.DownTotal;
            Assert.Equal(3000000, ViaProxy(web + "/f"));
            Until(() => Live.DownTotal - before >= 3000000);
            Thread.Sleep(1500);
            // The 100,000 byte margin covers headers and small extra traffic. A download counted
            // by both pollers would reach about 6,000,000 and fail.
            Assert.InRange(Live.DownTotal - before, 3000000, 3100000); // counted once
            Assert.Contains(Live.DownHist, v => v > 0);
        }

        [Fact]
        public void Open_connections_are_listed_and_close_all_drops_them()
        {
            // The raw server sends a header promising 100,000 bytes but only five, so the proxied
            // connection stays open and listed.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            new Thread(delegate ()
            {
                using (TcpClient c = server.AcceptTcpClient())
                {
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\nhello");
                    c.GetStream().Write(head, 0, head.Length);
                    // The server reads until the client side closes or resets, which keeps the
                    // socket alive for the whole test.
                    try { while (c.GetStream().Read(new byte[100], 0, 100) > 0) { } } catch (System.IO.IOException) { }
                }
            }) { IsBackground = true }.Start();
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            Connect(f);
            using (TcpClient client = new TcpClient("127.0.0.1", 10889))
            {
                byte[] req = Encoding.ASCII.GetBytes("GET http://127.0.0.1:" + port + "/ HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                NetworkStream s = client.GetStream();
                s.Write(req, 0, req.Length);
                Assert.True(s.Read(new byte[100], 0, 100) > 0);
                // The connection must show the loopback host, the vpn rule and some download bytes
                // before it is closed.
                Until(() => f.conns.Any(c => c.Host == "127.0.0.1" && c.Rule == "vpn" && c.Down > 0));
                // Page 4 is the connections page that holds CloseRect.
                f.ShowPage(4);
                Click(Page<ConnsPage>(f), "CloseRect");
                Until(() => f.conns.Count == 0);
                // The proxied connection ends at once instead of waiting out the read timeout.
                s.ReadTimeout = 5000;
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                // Either a zero-length read or an IOException leaves the loop; only the elapsed
                // time decides the result.
                try { while (s.Read(new byte[4096], 0, 4096) > 0) { } } catch (System.IO.IOException) { }
                Assert.True(sw.ElapsedMilliseconds < 4000);
            }
            server.Stop();
        }

        [Fact]
        public void A_finished_session_is_counted_in_the_statistics_and_today_restarts_on_a_new_day()
        {
            // The stats hold a past day, so today's counters should restart while the totals carry
            // on.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(App.Base, "stats.txt"), new[] { "day=2000-01-01", "todayDown=5", "totalDown=7", "sessions=2", "h=old" });
            string web = Serve(new Dictionary<string, byte[]> { { "/f", new byte[1000000] } });
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            Connect(f);
            Thread.Sleep(1500);
            long before = Live.DownTotal;
            ViaProxy(web + "/f");
            Until(() => Live.DownTotal - before >= 1000000);
            Click(Page<OverviewPage>(f), "OrbCenter");
            Until(() => !f.busy);
            Stats.Load();
            // Two old sessions plus this one give 3.
            Assert.Equal(3, Stats.Sessions);
            // TotalDown is the old 7 plus today's bytes, and the old todayDown of 5 is dropped
            // because the day changed.
            Assert.True(Stats.TodayDown >= 1000000 && Stats.TotalDown == Stats.TodayDown + 7);
            // The history has the old "h=old" line and one entry for this session.
            Assert.Equal(2, Stats.History.Count);
            Assert.NotEqual("", Stats.LastConnect);
        }

        [Fact]
        public void Ctrl_Alt_V_toggles_the_connection()
        {
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            // The same key event is raised twice, once to connect and once to disconnect.
            KeyEventArgs key = new KeyEventArgs(Keys.Control | Keys.Alt | Keys.V);
            Raise(f, "OnKeyDown", key);
            Until(() => !f.busy);
            Assert.True(Core.Running, f.hintText);
            Raise(f, "OnKeyDown", key);
            Until(() => !f.busy);
            Assert.False(Core.Running);
        }
    }
}
