/*
 * Tests of the services, apps and settings pages and of the window's behaviour. Each test drives a
 * shown MainForm through reflective clicks on page hit rectangles. It then checks the saved
 * settings.txt, the text from BuildConfig or config.json, and form state. The settings page rows
 * are found by index: 0 is autostart, 1 is tray, 2 is notices and 4 is auto. Update checks use a
 * temporary program folder and a local HTTP server from Serve.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using NorviZa;
using Xunit;

namespace ValteRen.Tests
{
    /// <summary>Jobs 10, 11, 13, 14, 16 and 19: the services, apps and settings pages and the window.</summary>
    public class PagesTests : FormTest
    {
        /// <summary>
        /// This reads the settings file as the form last saved it under App.Base.
        /// </summary>
        static string Settings() { return File.ReadAllText(Path.Combine(App.Base, "settings.txt")); }

        [Fact]
        public void Service_set_to_direct_is_saved_and_the_running_core_restarts_with_it()
        {
            MainForm f = Form("sub=" + Link("Local", 4443), "notes=0");
            // By default the YouTube domain rule goes to the vpn outbound.
            Assert.Contains("\"youtube.com\",\"youtu.be\",\"googlevideo.com\",\"ytimg.com\",\"ggpht.com\"], \"outbound\": \"vpn\"", f.BuildConfig());
            Connect(f);
            f.ShowPage(2);
            // Chip index 1 is the service saved as svc.yt, as the later settings and config checks
            // show.
            Click(Page<ServicesPage>(f), "ChipDir", 1);
            // Because a core is running, the change starts a restart right away and busy is set
            // until it ends.
            Assert.True(f.busy);
            Until(() => !f.busy);
            Assert.True(Core.Running);
            Assert.Contains("svc.yt=direct", Settings());
            Assert.Contains("\"ggpht.com\"], \"outbound\": \"direct\"", File.ReadAllText(Path.Combine(App.Base, "config.json")));
        }

        [Fact]
        public void Apps_mode_routes_the_ticked_programs_found_by_search_and_refresh_adds_running_ones()
        {
            // Each app entry has three '*'-separated fields, a ticked flag, a name and a path, and
            // entries are joined by '|'.
            MainForm f = Form("apps=0*foo*/opt/foo|0*bar*/opt/bar");
            f.ShowPage(3);
            AppsPage page = Page<AppsPage>(f);
            Click(page, "SearchRect");
            // After typing "b" into the search, row 0 is the bar entry, so the next click ticks
            // bar and not foo.
            Raise(page, "OnKeyPress", new KeyPressEventArgs('b'));
            Click(page, "RowRect", 0);
            Assert.Equal("apps", f.RouteMode);
            // Only bar's flag turns from 0 to 1, and foo stays unticked.
            Assert.Contains("apps=0*foo*/opt/foo|1*bar*/opt/bar", Settings());
            string cfg = f.BuildConfig();
            Assert.Contains("{\"process_path\": [\"/opt/bar\"], \"outbound\": \"vpn\"}", cfg);
            // In apps mode only the ticked paths use the vpn, and all other traffic falls to
            // direct.
            Assert.Contains("\"final\": \"direct\"", cfg);

            // Segment 0 turns apps routing off, so the process rule goes and all traffic uses the
            // vpn.
            Click(page, "ModeSeg", 0);
            cfg = f.BuildConfig();
            Assert.DoesNotContain("process_path", cfg);
            Assert.Contains("\"final\": \"vpn\"", cfg);

            Click(page, "RefRect");
            Assert.True(f.apps.Count > 2);
            // Each entry adds two '*', so n entries give 2n+1 pieces and integer division gives
            // back n. For example, 3 entries give 7 pieces, and 7/2 is 3.
            Assert.Equal(f.apps.Count, Settings().Split('*').Length / 2);
        }

        [Fact]
        public void Theme_swatches_give_different_palettes_kept_for_the_next_start()
        {
            MainForm f = Form();
            f.ShowPage(5);
            HashSet<Color> seen = new HashSet<Color>();
            // Each swatch must recolour the form at once, and its background must differ from
            // every other theme's.
            for (int i = 0; i < PcThemes.List.Length; i++)
            {
                Click(Page<SettingsPage>(f), "SwatchRect", i);
                Assert.Equal(D.Bg, f.BackColor);
                seen.Add(D.Bg);
            }
            Assert.Equal(PcThemes.List.Length, seen.Count);
            Assert.Contains("theme=" + PcThemes.List[PcThemes.List.Length - 1].Id, Settings());
            Color last = D.Bg;
            // The shared palette is set back to the first theme, so that only the saved setting
            // can bring back the last theme's colour in the new form.
            D.SetTheme(PcThemes.List[0].Id);
            using (new MainForm()) Assert.Equal(last, D.Bg);
        }

        [Fact]
        public void Autostart_notes_and_tray_toggles_write_the_run_key_show_notices_and_hide_the_window_on_close()
        {
            MainForm f = Form();
            f.ShowPage(5);
            SettingsPage page = Page<SettingsPage>(f);
            // Row 0 turns autostart on by writing a quoted .exe path under the "ValteRen" Run
            // value; the second click removes the value.
            Click(page, "RowRect", 0);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith(".exe\"", (string)run.GetValue("ValteRen"));
            Click(page, "RowRect", 0);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue("ValteRen"));

            // The tray icon is a private field and is read by reflection.
            NotifyIcon tray = (NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            // Form() gave no notes line, so this first click writes notes=0; a report then leaves
            // the tray icon hidden.
            Click(page, "RowRect", 2);
            Assert.Contains("notes=0", Settings());
            f.Report("notice");
            Assert.False(tray.Visible);
            Click(page, "RowRect", 2);
            f.Report("notice");
            Assert.True(tray.Visible);

            // With tray=1, Close hides the window and keeps it; after row 1 is clicked off again,
            // Close disposes the form.
            Click(page, "RowRect", 1);
            Assert.Contains("tray=1", Settings());
            f.Close();
            Application.DoEvents();
            Assert.False(f.Visible);
            Assert.False(f.IsDisposed);
            f.Show();
            Click(page, "RowRect", 1);
            f.Close();
            Application.DoEvents();
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void Update_check_reports_each_outcome_and_a_newer_version_is_downloaded_in_place()
        {
            // A separate temporary folder keeps the fake executable and its backup away from the
            // real build output.
            App.Base = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valteren-upd")).FullName;
            File.WriteAllText(Path.Combine(App.Base, "ValteRen.exe"), "old");
            // An old backup is deleted so that the last assertion sees one made by this update.
            File.Delete(Path.Combine(App.Base, "ValteRen.exe.old"));
            // The update file has a version line and then the file name to download.
            string web = Serve(new Dictionary<string, byte[]> {
                { "/same", Encoding.ASCII.GetBytes("2.4.3\nnew.exe\n") },
                { "/v", Encoding.ASCII.GetBytes("2.5.0\nnew.exe\n") },
                { "/new.exe", new byte[200000] } });
            MainForm f = Form();
            f.ShowPage(5);
            SettingsPage page = Page<SettingsPage>(f);
            Click(page, "UpdCheckRect");
            Until(() => f.updStatus.StartsWith("Адрес обновлений не задан"));
            // A port from FreePort has nothing listening, so the check fails.
            f.cfg["upd"] = "http://127.0.0.1:" + FreePort() + "/v";
            Click(page, "UpdCheckRect");
            Until(() => f.updStatus.StartsWith("Проверка не удалась"));
            f.cfg["upd"] = web + "/same";
            Click(page, "UpdCheckRect");
            // The served version equals the installed 2.4.3, so the latest version is reported.
            Until(() => f.updStatus == "Установлена последняя версия 2.4.3");
            f.cfg["upd"] = web + "/v";
            Click(page, "UpdGoRect");
            Until(() => !f.updating);
            // Version 2.5.0 is newer, so new.exe is downloaded over ValteRen.exe and the old
            // contents are kept as ValteRen.exe.old.
            Assert.Equal("Версия 2.5.0 установлена — она запустится при следующем старте", f.updStatus);
            Assert.Equal(1f, f.updProgress);
            Assert.Equal(200000, new FileInfo(Path.Combine(App.Base, "ValteRen.exe")).Length);
            Assert.Equal("old", File.ReadAllText(Path.Combine(App.Base, "ValteRen.exe.old")));
        }

        [Fact]
        public void Side_navigation_shows_pages_header_double_click_maximizes_and_the_wheel_scrolls()
        {
            // Twenty servers make the list longer than the page, so it can scroll.
            string[] links = Enumerable.Range(1, 20).Select(i => Link("S" + i, 4000 + i)).ToArray();
            MainForm f = Form("sub=" + Sub(links));
            Click(f, "NavRect", 3);
            Assert.True(Page<AppsPage>(f).Visible);
            Assert.False(Page<OverviewPage>(f).Visible);
            Click(f, "NavRect", 1);
            ServersPage page = Page<ServersPage>(f);
            Assert.True(page.Visible);

            // A double click at y=30 lands in the header; the first maximizes to the screen's
            // working area and the second restores the earlier bounds.
            MouseEventArgs dbl = new MouseEventArgs(MouseButtons.Left, 2, 400, 30, 0);
            Rectangle normal = f.Bounds;
            Raise(page, "OnMouseDoubleClick", dbl);
            Until(() => f.Bounds == Screen.FromControl(f).WorkingArea, 3000);
            Raise(page, "OnMouseDoubleClick", dbl);
            Until(() => f.Bounds == normal, 3000);

            int top = RowTop(page);
            // A delta of -240 is two wheel notches, and it moves row 0 up by 60 pixels; the second
            // event moves it 60 more.
            Raise(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 400, 300, -240));
            Until(() => RowTop(page) == top - 60);
            Raise(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 400, 300, -240));
            Until(() => RowTop(page) == top - 120);
            Raise(page, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 400, 50, 0)); // header, over the hidden row S2
            // S1 is the first server and the default pick; it stays so because the press did not
            // reach a row.
            Assert.Equal("S1", f.curNode.Label);
        }

        /// <summary>
        /// This calls the page's private RowRect for row 0 and returns its top edge.
        /// </summary>
        static int RowTop(ServersPage p) { return ((Rectangle)typeof(ServersPage).GetMethod("RowRect", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(p, new object[] { 0 })).Y; }
    }
}
