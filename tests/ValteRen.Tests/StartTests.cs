/*
 * Runs the built ValteRen.exe under mono as a separate process from the program folder. The tests
 * cover a silent start with a single running copy, the -cfg print of the core config, and the
 * -shot render of a page to a PNG.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace ValteRen.Tests
{
    /// <summary>Jobs 1-4: the program as a user starts it.</summary>
    public class StartTests : FormTest
    {
        [Fact]
        public void Start_opens_the_window_writes_crash_log_and_a_second_copy_exits()
        {
            Process first = Run("-silent");
            try
            {
                // Four seconds gives the first copy time to start and write the log.
                Thread.Sleep(4000);
                Assert.False(first.HasExited);
                Assert.StartsWith("start ", File.ReadAllText(Path.Combine(Bin, "crash.log")));
                Process second = Run("-silent");
                // A second copy has to exit by itself while the first keeps running.
                Assert.True(second.WaitForExit(15000));
                Assert.False(first.HasExited);
            }
            finally { first.Kill(); first.WaitForExit(); }
        }

        [Fact]
        public void Cfg_prints_the_config_with_the_chosen_server()
        {
            File.WriteAllText(Path.Combine(Bin, "settings.txt"), "sub=" + Sub(Link("A", 4441), Link("B", 4442)) + "\nnode=B\n");
            Process p = Run("-cfg");
            // Standard output is read to its end before waiting, so a full pipe cannot hold up the
            // child.
            string text = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(20000));
            // node=B selects the second link, whose port is 4442.
            Assert.Contains("\"type\": \"vless\", \"tag\": \"vpn\", \"server\": \"127.0.0.1\", \"server_port\": 4442", text);
            Assert.Equal(text.Trim(), File.ReadAllText(Path.Combine(Bin, "config.json")).Trim());
        }

        [Fact]
        public void Shot_saves_the_page_as_a_png_of_the_given_size()
        {
            string png = Path.Combine(Path.GetTempPath(), "valteren-shot.png");
            File.Delete(png);
            // Page 5 is rendered with demo data at 1000 by 700 pixels.
            Process p = Run("-shot \"" + png + "\" -page 5 -demo -w 1000 -h 700");
            Assert.True(p.WaitForExit(30000));
            using (Bitmap b = new Bitmap(png))
            {
                Assert.Equal(new Size(1000, 700), b.Size);
                // A corner pixel that differs from the centre one shows that something was drawn.
                Assert.NotEqual(b.GetPixel(10, 10), b.GetPixel(500, 350));
            }
        }
    }
}
