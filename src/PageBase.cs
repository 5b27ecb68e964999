/*
 * Base control for the custom-drawn pages of MainForm. It paints with double buffering and passes
 * window actions to the owning form. Points within 6 px of the form's client edge report resize
 * areas, and a double-click in the top 76 px toggles maximize. Subclasses call HeaderMouseDown to
 * get dragging and the window menu, and WrapText is a shared word-wrap helper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NorviZa.Libs;

namespace NorviZa
{
    public abstract class PageBase : Control
    {
        protected MainForm f;

        protected PageBase(MainForm form)
        {
            f = form;
            // User painting with double buffering avoids flicker, and ResizeRedraw repaints the
            // whole page on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = D.Bg;
        }

        public virtual void RefreshData() { }
        public virtual void ScrollBy(int dy) { }
        /// <summary>
        /// Subclasses return true while something still changes, such as an animation that is still
        /// moving.
        /// </summary>
        public virtual bool StepAnim(float dt) { return false; }

        protected void PaintHeader(Graphics g, string title, string sub)
        {
            using (Font fT = T.F(18, true)) Draw.Txt(g, title, fT, D.Text, 28, 14);
            using (Font fS = T.F(9.5f, false)) Draw.Txt(g, sub, fS, D.Dim, 29, 47);
        }

        private const int WM_NCHITTEST = 0x0084;
        protected override void WndProc(ref Message m)
        {
            // Applies only in the normal window state; a maximized window gets the default hit
            // test and cannot be resized from its edges.
            if (m.Msg == WM_NCHITTEST && f != null && f.WindowState == FormWindowState.Normal)
            {
                int lp = unchecked((int)m.LParam.ToInt64());
                // lParam packs the screen coordinates as signed 16-bit halves. The short cast
                // keeps negative values, so an x of -10 arrives as 0xFFF6 and becomes -10 again.
                Point sp = new Point((short)(lp & 0xffff), (short)((lp >> 16) & 0xffff));
                Point cp = f.PointToClient(sp);
                int b = 6;
                bool L = cp.X <= b, R = cp.X >= f.ClientSize.Width - b, T = cp.Y <= b, B = cp.Y >= f.ClientSize.Height - b;
                // Corners are tested before edges, so a point inside two 6 px strips resizes
                // diagonally.
                if (T && L) { m.Result = (IntPtr)13; return; }
                if (T && R) { m.Result = (IntPtr)14; return; }
                if (B && L) { m.Result = (IntPtr)16; return; }
                if (B && R) { m.Result = (IntPtr)17; return; }
                if (L) { m.Result = (IntPtr)10; return; }
                if (R) { m.Result = (IntPtr)11; return; }
                if (T) { m.Result = (IntPtr)12; return; }
                if (B) { m.Result = (IntPtr)15; return; }
            }
            base.WndProc(ref m);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && e.Y < 76) f.ToggleMaximize();
        }

        protected void HeaderMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                f.ShowWindowMenu(PointToScreen(e.Location));
                return;
            }
            // A left-button drag starts only in the top 76 px, the same header band used for
            // double-click maximize.
            if (e.Button == MouseButtons.Left && e.Y < 76) f.DragWindow();
        }

        public static void WrapText(Graphics g, string text, Font font, int maxW, out string[] lines)
        {
            List<string> res = new List<string>();
            string[] words = text.Split(new char[] { ' ' });
            string cur = "";
            foreach (string w in words)
            {
                string test = cur.Length == 0 ? w : cur + " " + w;
                // Greedy fill: a word starts a new line only when the current line is non-empty. A
                // single word wider than maxW therefore stays unbroken on its own line, and empty
                // text yields no lines at all.
                if (Draw.TW(g, test, font) > maxW && cur.Length > 0) { res.Add(cur); cur = w; }
                else cur = test;
            }
            if (cur.Length > 0) res.Add(cur);
            lines = res.ToArray();
        }
    }

}
