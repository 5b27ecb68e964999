/*
 * Tests the servers list and the subscription. The subscription comes as a base64 setting or as an
 * address fetched from a local HTTP server, and it fills f.nodes. Picking a row, pinging and
 * editing the address change curNode and settings.txt. Ping results feed pingNote, and the auto
 * setting decides whether the fastest server gets chosen. The edit dialog is filled by a timer
 * while the click that opened it is still running.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using NorviZa;
using Xunit;

namespace ValteRen.Tests
{
    /// <summary>Jobs 8, 9, 14 (auto) and 15: the servers list and the subscription.</summary>
    public class ServersTests : FormTest
    {
        [Fact]
        public void Subscription_address_lists_the_servers_and_a_row_click_picks_one_for_the_next_start()
        {
            string web = Serve(new Dictionary<string, byte[]> { { "/sub", Encoding.ASCII.GetBytes(Sub(Link("A", 4441), Link("B", 4442))) } });
            // When the sub setting is an address, its text is fetched while the form is built.
            MainForm f = Form("sub=" + web + "/sub");
            Assert.Equal(new[] { "A", "B" }, f.nodes.Select(n => n.Label));
            // With no node setting, the first server is picked.
            Assert.Equal("A", f.curNode.Label);
            f.ShowPage(1);
            Click(Page<ServersPage>(f), "RowRect", 1);
            Assert.Equal("B", f.curNode.Label);
            Assert.Contains("node=B", File.ReadAllLines(Path.Combine(Bin, "settings.txt")));
            // The new form reads node=B back from settings.txt.
            using (MainForm next = new MainForm()) Assert.Equal("B", next.curNode.Label);
        }

        [Fact]
        public void Ping_all_marks_closed_ports_and_picks_the_fastest_only_with_auto_on()
        {
            TcpListener open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            int port = ((IPEndPoint)open.LocalEndpoint).Port;
            // FreePort's port has been released, so nothing listens there and that server cannot
            // be reached.
            MainForm f = Form("sub=" + Sub(Link("Closed", FreePort()), Link("Open", port)), "auto=0");
            f.ShowPage(1);
            ServersPage page = Page<ServersPage>(f);
            Click(page, "PingRect");
            Until(() => f.pingNote.StartsWith("Отвечают"));
            Assert.Equal("Отвечают 1 из 2", f.pingNote);
            Assert.Equal(-1, f.nodes[0].Ping);
            Assert.True(f.nodes[1].Ping >= 0);
            // With auto=0 a ping does not change the pick, so the first server stays current.
            Assert.Equal("Closed", f.curNode.Label);

            f.ShowPage(5);
            Click(Page<SettingsPage>(f), "RowRect", 4); // "auto" back on
            Assert.Contains("auto=1", File.ReadAllLines(Path.Combine(Bin, "settings.txt")));
            f.ShowPage(1);
            // The old note is cleared so that Until waits for this ping's result.
            f.pingNote = "";
            Click(page, "PingRect");
            Until(() => f.pingNote.StartsWith("Отвечают"));
            Assert.Equal("Отвечают 1 из 2 · выбран Open", f.pingNote);
            Assert.Equal("Open", f.curNode.Label);
            open.Stop();
        }

        [Fact]
        public void Subscription_is_edited_in_the_dialog_refreshed_and_an_unreachable_one_gives_no_servers()
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "/sub", Encoding.ASCII.GetBytes(Sub(Link("A", 4441))) } };
            string web = Serve(files);
            MainForm f = Form("notes=0");
            Assert.Empty(f.nodes);
            f.ShowPage(5);
            SettingsPage page = Page<SettingsPage>(f);
            // The Windows Forms timer ticks from the message loop, so it can reach the dialog
            // while the edit click is waiting on it.
            Timer t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                InputForm d = Application.OpenForms.OfType<InputForm>().FirstOrDefault();
                if (d == null) return;
                t.Stop();
                // The padded address tests that the saved sub value is trimmed.
                d.Controls.OfType<TextBox>().First().Text = "  " + web + "/sub ";
                d.AcceptButton.PerformClick();
            };
            t.Start();
            Click(page, "SubEditRect");
            Assert.Contains("sub=" + web + "/sub", File.ReadAllLines(Path.Combine(Bin, "settings.txt")));
            Assert.Equal(new[] { "A" }, f.nodes.Select(n => n.Label));

            // The server thread reads this same dictionary, so a refresh sees the new content.
            files["/sub"] = Encoding.ASCII.GetBytes(Sub(Link("A", 4441), Link("C", 4443)));
            Click(page, "SubRefRect");
            Assert.Equal(new[] { "A", "C" }, f.nodes.Select(n => n.Label));

            // Without the path the server answers 404, which leaves no servers and no current
            // pick.
            files.Remove("/sub");
            Click(page, "SubRefRect");
            Assert.Empty(f.nodes);
            Assert.Null(f.curNode);
        }
    }
}
