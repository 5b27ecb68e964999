/*
 * The main window: a borderless, custom-drawn form with the side navigation on its left and the
 * six pages filling the rest. It loads and saves the settings (settings.txt beside the program),
 * drives the pages' animation from one timer, moves, maximizes and menus the window in managed
 * code, keeps the tray icon and its notices, the autostart entry and the Ctrl+Alt+V key. The
 * connection, servers, apps and update parts of the form live in the MainForm.*.cs files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorviZa
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Settings as key=value strings, filled from settings.txt in the constructor and written
        /// back whole by SaveCfg. Only "sub" and "upd" are sure to exist, so other keys are read
        /// through ContainsKey checks such as On.
        /// </summary>
        public Dictionary<string, string> cfg = new Dictionary<string, string>();

        /// <summary>
        /// SideW is the sidebar width and also the form's left padding, so docked pages start right
        /// of the sidebar. NavTop is the first nav row's top and NavH the row pitch. For example,
        /// NavRect(2) gives x 14, y 96 + 2·44 = 184, width 204 and height 38.
        /// </summary>
        const int SideW = 232, NavTop = 96, NavH = 44;
        /// <summary>
        /// The index of each name matches the pages array built in the constructor. Both hold six
        /// entries, so a nav index is also a page index.
        /// </summary>
        static readonly string[] NavNames = { "Обзор", "Серверы", "Сервисы", "Приложения", "Соединения", "Настройки" };
        readonly PageBase[] pages;
        int cur, hoverNav = -1;
        readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Seconds gathered since the last forced repaint of the page while connected; see Tick.
        /// </summary>
        float slow;
        /// <summary>
        /// lastOn and lastBusy are the states seen by the previous Tick, kept so a change can be
        /// detected. exiting is set once by ForceExit.
        /// </summary>
        bool lastOn, lastBusy, exiting;
        /// <summary>Set by background work when something on screen changed; the timer repaints.</summary>
        volatile bool dirty;
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Until this time, Tick keeps the tray icon shown even when the tray setting is off, so a
        /// notice stays visible.
        /// </summary>
        DateTime noteUntil;

        static string CfgPath { get { return Path.Combine(App.Base, "settings.txt"); } }

        public MainForm()
        {
            // Defaults, so these two keys exist even without a settings file. A file line with the
            // same key replaces them.
            cfg["sub"] = ""; cfg["upd"] = "";
            if (File.Exists(CfgPath))
                foreach (string line in File.ReadAllLines(CfgPath))
                {
                    int e = line.IndexOf('=');
                    // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c".
                    // Lines with no '=' or starting with '=' are skipped, and a later duplicate
                    // key overwrites an earlier one.
                    if (e > 0) cfg[line.Substring(0, e)] = line.Substring(e + 1);
                }
            // The theme is set before the controls are built, because BackColor below takes D.Bg.
            // A missing key passes an empty id.
            D.SetTheme(cfg.ContainsKey("theme") ? cfg["theme"] : "");
            LoadApps();
            LoadNodes();

            Text = "ValteRen";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 760);
            MinimumSize = new Size(980, 640);
            BackColor = D.Bg;
            KeyPreview = true;
            Padding = new Padding(SideW, 0, 0, 0);
            // All painting is custom and double-buffered, and a resize repaints the whole form.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            pages = new PageBase[] { new OverviewPage(this), new ServersPage(this), new ServicesPage(this),
                new AppsPage(this), new ConnsPage(this), new SettingsPage(this) };
            // All six pages are created once and stay in Controls. Switching pages only changes
            // Visible.
            foreach (PageBase p in pages) { p.Dock = DockStyle.Fill; p.Visible = false; Controls.Add(p); }
            pages[0].Visible = true;

            tray.Icon = SystemIcons.Application;
            tray.Text = "ValteRen";
            ContextMenuStrip tm = new ContextMenuStrip();
            tm.Items.Add("Открыть", null, delegate { ShowFromTray(); });
            // ForceExit sets exiting before Close, so OnFormClosing lets the close through instead
            // of hiding to the tray.
            tm.Items.Add("Выход", null, delegate { ForceExit(); Close(); });
            tray.ContextMenuStrip = tm;
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowFromTray(); };

            // A 15 ms interval gives roughly 66 ticks a second. Tick measures the real elapsed
            // time rather than assuming this interval.
            anim.Interval = 15;
            anim.Tick += delegate { Tick(); };
            anim.Start();
        }

        /// <summary>
        /// Only the exact value "1" counts as on. An absent key or any other text is off.
        /// </summary>
        bool On(string key) { return cfg.ContainsKey(key) && cfg[key] == "1"; }
        bool TrayOn { get { return On("tray"); } }

        public void SaveCfg()
        {
            List<string> lines = new List<string>();
            // Every key is written, defaults included, one line each; the previous file content is
            // replaced.
            foreach (KeyValuePair<string, string> kv in cfg) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(CfgPath, lines.ToArray());
        }

        /// <summary>Runs work off the UI thread; the screen repaints when it ends.</summary>
        void Background(ThreadStart work)
        {
            // dirty is set in finally, so the next Tick repaints whether the work returned or
            // threw.
            Thread t = new Thread(delegate() { try { work(); } finally { dirty = true; } });
            // A background thread does not keep the process alive after the form closes.
            t.IsBackground = true;
            t.Start();
        }

        public void ShowPage(int i)
        {
            // An index out of range falls back to the first page.
            if (i < 0 || i >= pages.Length) i = 0;
            cur = i;
            for (int j = 0; j < pages.Length; j++) pages[j].Visible = j == i;
            pages[i].RefreshData();
            pages[i].Focus();
            pages[i].Invalidate();
            // Only the sidebar strip is invalidated, so the selection highlight moves.
            Invalidate(new Rectangle(0, 0, SideW, ClientSize.Height));
        }

        void Tick()
        {
            float dt = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            bool on = Core.Running;
            slow += dt;
            // While connected, the page is repainted at least every half second even when nothing
            // animates.
            bool live = on && slow >= 0.5f;
            if (live) slow = 0;
            // changed is true when background work flagged dirty, or when the running or busy
            // state flipped since the last tick.
            bool changed = dirty || on != lastOn || busy != lastBusy;
            dirty = false; lastOn = on; lastBusy = busy;
            // The page is repainted only if its animation advanced, a live refresh is due, or the
            // state changed.
            if (pages[cur].StepAnim(dt) || live || changed) pages[cur].Invalidate();
            if (changed) Invalidate(new Rectangle(0, 0, SideW, ClientSize.Height));
            // The icon stays visible while the tray setting is on or a notice's five seconds last.
            // Once exiting, the icon is disposed and left alone.
            bool wantTray = TrayOn || DateTime.Now < noteUntil;
            if (tray.Visible != wantTray && !exiting) tray.Visible = wantTray;
        }

        Rectangle NavRect(int i) { return new Rectangle(14, NavTop + i * NavH, SideW - 28, NavH - 6); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Draw.Setup(g);
            using (SolidBrush b = new SolidBrush(D.Side)) g.FillRectangle(b, 0, 0, SideW, ClientSize.Height);
            using (Pen p = new Pen(D.SideLine)) g.DrawLine(p, SideW - 1, 0, SideW - 1, ClientSize.Height);
            bool on = Core.Running;
            Draw.Dot(g, 38, 40, 12, on ? D.White : D.OrbOff);
            Draw.DotRing(g, 38, 40, 12, D.OrbEdge);
            Draw.Power(g, 38, 40, 5f, on ? D.Ink : D.White);
            using (Font f = T.F(14f, true)) Draw.Txt(g, "ValteRen", f, D.Text, 60, 28);
            for (int i = 0; i < NavNames.Length; i++)
            {
                Rectangle r = NavRect(i);
                if (i == cur) Draw.FillRound(g, r, 10, D.Active);
                else if (i == hoverNav) Draw.FillRound(g, r, 10, D.Hover);
                if (i == cur) Draw.Dot(g, r.X + 16, r.Y + r.Height / 2f, 3f, D.White);
                using (Font f = T.F(10.5f, i == cur)) Draw.Txt(g, NavNames[i], f, i == cur ? D.Text : D.Dim, r.X + 30, r.Y + 9);
            }
            using (Font f = T.F(9f))
            {
                Draw.Dot(g, 30, ClientSize.Height - 47, 3.4f, on ? D.White : D.Dim);
                Draw.Txt(g, busy ? busyText : (on ? "Подключено" : "Отключено"), f, on ? D.Text : D.Dim, 40, ClientSize.Height - 55);
                // This text matches Installed in the update part, and both must change together.
                Draw.Txt(g, "версия 2.4.3", f, D.Faint, 24, ClientSize.Height - 32);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = -1;
            // Nav rows are 38 high on a 44 pitch, so they never overlap and at most one index
            // matches.
            for (int i = 0; i < NavNames.Length; i++) if (NavRect(i).Contains(e.Location)) h = i;
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            if (h != hoverNav) { hoverNav = h; Invalidate(new Rectangle(0, 0, SideW, ClientSize.Height)); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverNav = -1;
            Invalidate(new Rectangle(0, 0, SideW, ClientSize.Height));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The form only gets mouse events where no page covers it, which means the sidebar.
            if (e.Button == MouseButtons.Right) { ShowWindowMenu(PointToScreen(e.Location)); return; }
            if (e.Button != MouseButtons.Left) return;
            for (int i = 0; i < NavNames.Length; i++) if (NavRect(i).Contains(e.Location)) { ShowPage(i); return; }
            // The strip above y 76 acts as the title bar. A left press there starts a drag.
            if (e.Y < 76) DragWindow();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && e.Y < 76) ToggleMaximize();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A wheel notch of 120 scrolls by 30. The sign is flipped, so turning the wheel up
            // gives a negative scroll.
            pages[cur].ScrollBy(-e.Delta / 4);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets the form see this key even when a page has focus. It only works
            // while the window is focused.
            if (e.Control && e.Alt && e.KeyCode == Keys.V) { Toggle(); e.Handled = true; }
        }

        /// <summary>The bounds to restore while the window fills the screen; empty otherwise.</summary>
        Rectangle restoreBounds;
        public bool Maxed { get { return !restoreBounds.IsEmpty; } }

        /// <summary>Fills the working area or restores the earlier bounds, in managed code so it needs no window manager.</summary>
        public void ToggleMaximize()
        {
            // WorkingArea leaves out the taskbar. Clearing restoreBounds is what makes Maxed false
            // again.
            if (Maxed) { Bounds = restoreBounds; restoreBounds = Rectangle.Empty; }
            else { restoreBounds = Bounds; Bounds = Screen.FromControl(this).WorkingArea; }
        }

        /// <summary>Moves the window with the mouse for as long as the left button stays down.</summary>
        public void DragWindow()
        {
            // The window is not dragged while maximized, because the next restore would jump back
            // to restoreBounds.
            if (WindowState != FormWindowState.Normal || Maxed) return;
            Point start = Cursor.Position, loc = Location;
            // This runs on the UI thread and returns only when the left button is released.
            // DoEvents keeps the window painting and responsive meanwhile, and the sleep paces the
            // polling.
            while ((Control.MouseButtons & MouseButtons.Left) != 0 && !IsDisposed)
            {
                Point c = Cursor.Position;
                Location = new Point(loc.X + c.X - start.X, loc.Y + c.Y - start.Y);
                Application.DoEvents();
                Thread.Sleep(8);
            }
        }

        public void ShowWindowMenu(Point screen)
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("Свернуть", null, delegate { WindowState = FormWindowState.Minimized; });
            m.Items.Add(Maxed ? "Восстановить" : "Развернуть", null, delegate { ToggleMaximize(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Закрыть", null, delegate { Close(); });
            // Disposal is posted rather than done inside the menu's own Closed event.
            m.Closed += delegate { BeginInvoke((MethodInvoker)m.Dispose); };
            m.Show(screen);
        }

        public void SetTheme(string id)
        {
            D.SetTheme(id);
            // D.T.Id is the id of the theme actually applied, so an unknown id is saved as the
            // theme it resolved to.
            cfg["theme"] = D.T.Id;
            SaveCfg();
            BackColor = D.Bg;
            foreach (PageBase p in pages) p.BackColor = D.Bg;
            // Passing true also invalidates the child pages.
            Invalidate(true);
        }

        /// <summary>Shows text as a tray notice when notices are on; without the tray the icon shows for the notice alone.</summary>
        public void Report(string text)
        {
            // Background work may call this, so the call is moved onto the UI thread first.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)delegate { Report(text); }); return; }
            // Notices are on when the key is absent. Only a stored value other than "1" turns them
            // off.
            if (cfg.ContainsKey("notes") && cfg["notes"] != "1") return;
            // The balloon shows for 4000 ms. noteUntil keeps the icon up for five seconds, after
            // which Tick hides it again if the tray is off.
            noteUntil = DateTime.Now.AddSeconds(5);
            tray.Visible = true;
            tray.ShowBalloonTip(4000, "ValteRen", text, ToolTipIcon.Info);
        }

        public void SetAutostartEx(bool on)
        {
            // This is the per-user Run key. The path is quoted so a path with spaces starts
            // correctly.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // Passing false means removing a missing value does not throw.
                if (on) k.SetValue("ValteRen", "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue("ValteRen", false);
            }
        }

        void ShowFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (On("autoconnect") && !Program.Quiet) Toggle();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // With the tray on, minimizing hides the window from the taskbar.
            if (WindowState == FormWindowState.Minimized && TrayOn) Hide();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close with the tray on only hides the window. System shutdowns and other
            // close reasons, or a close after ForceExit, go through.
            if (!exiting && TrayOn && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // ForceExit returns at once if already run, so calling it again after the tray's Exit
            // item does nothing.
            ForceExit();
            base.OnFormClosed(e);
        }

        /// <summary>A real exit: ends a running session and its core, and removes the tray icon.</summary>
        public void ForceExit()
        {
            if (exiting) return;
            exiting = true;
            anim.Stop();
            if (inSession) Disconnect();
            tray.Visible = false;
            // Disposing the icon removes it from the notification area at once.
            tray.Dispose();
        }

        /// <summary>Paints the form and its shown page into g, as the screen shows them.</summary>
        internal void PaintInto(Graphics g)
        {
            // The sidebar is painted first through OnPaint, then the page is painted shifted to
            // its place and clipped to its size. Save and Restore undo both the shift and the
            // clip.
            OnPaint(new PaintEventArgs(g, ClientRectangle));
            PageBase p = pages[cur];
            System.Drawing.Drawing2D.GraphicsState st = g.Save();
            g.TranslateTransform(p.Left, p.Top);
            g.SetClip(new Rectangle(0, 0, p.Width, p.Height));
            InvokePaint(p, new PaintEventArgs(g, p.ClientRectangle));
            g.Restore(st);
        }
    }

    /// <summary>Screenshots of the main form, painted by the form itself so they work without user32 too.</summary>
    static class Shot
    {
        /// <summary>
        /// The signature follows Win32 PrintWindow, but flags is ignored. A handle that is not a
        /// MainForm gives false.
        /// </summary>
        public static bool PrintWindow(IntPtr hwnd, IntPtr hdc, int flags)
        {
            MainForm f = Control.FromHandle(hwnd) as MainForm;
            if (f == null) return false;
            using (Graphics g = Graphics.FromHdc(hdc)) f.PaintInto(g);
            return true;
        }
    }
}
