/*
 * Draws the overview page and turns mouse input on it into calls on the main form. Every layout
 * rectangle is recomputed from the client size on each call, so OnPaint and the mouse handlers
 * agree on where the power orb, the protection button and the cards sit. StepAnim advances the
 * hover, breathing and speed values and reports whether another frame is needed. OnPaint reads
 * those values together with Live and the form's fields, then paints the header, the hero card,
 * two speed cards, the traffic chart and the connection list, in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorviZa
{
    /// <summary>
    /// Страница «Обзор»: только читает снимок <see cref="Live"/> и вызывает методы формы.
    /// </summary>
    public class OverviewPage : PageBase
    {
        /// <summary>
        /// Hover blend for the power orb; StepAnim aims it at 1 or 0 from hoverPower.
        /// </summary>
        private readonly AF orbHov = new AF(0);
        /// <summary>
        /// Hover blend for the protection button; StepAnim aims it at 1 or 0 from protectHover.
        /// </summary>
        private readonly AF protectHov = new AF(0);
        /// <summary>
        /// Set by OnMouseMove and cleared by OnMouseLeave; StepAnim only reads them, so hover
        /// changes show up on the next animation step.
        /// </summary>
        private bool hoverPower, protectHover;
        /// <summary>
        /// Accumulated seconds that grow only while the form is busy; PaintHero feeds them to a
        /// sine for the breathing effect, which freezes in place once busy ends.
        /// </summary>
        private float phase;

        // Плавные переходы значений в карточках скорости.
        private readonly AF downA = new AF(0), upA = new AF(0);

        public OverviewPage(MainForm form) : base(form)
        {
            // The speed cards get their own speed of 7; the two hover values keep the default.
            downA.speed = 7f; upA.speed = 7f;
        }

        /// <summary>
        /// Returns true if any stepped value reported true or the form is busy, so the caller keeps
        /// requesting frames while something still moves.
        /// </summary>
        public override bool StepAnim(float dt)
        {
            bool busy = false;
            orbHov.To(hoverPower ? 1f : 0f);
            protectHov.To(protectHover ? 1f : 0f);
            if (orbHov.Step(dt)) busy = true;
            if (protectHov.Step(dt)) busy = true;

            // While busy, phase grows and busy is forced to true, so the breathing never stops
            // asking for frames.
            if (f.busy) { phase += dt; busy = true; }

            if (Core.Running)
            {
                // Speed targets are refreshed only while running; when stopped, the values hold
                // their last state, but OnPaint then passes 0 anyway.
                downA.To(Live.Down); upA.To(Live.Up);
                if (downA.Step(dt)) busy = true;
                if (upA.Step(dt)) busy = true;
            }
            return busy;
        }

        // ── Геометрия страницы.

        private Rectangle ProtectRect()
        {
            Rectangle h = HeroRect();
            // A 150×30 button pinned 22 px from the hero's right edge and 26 px below its top. For
            // a hero at X 28 and width 617, Right is 645 and the button starts at x 473.
            return new Rectangle(h.Right - 22 - 150, h.Y + 26, 150, 30);
        }

        private Rectangle HeroRect()
        {
            int W = ClientSize.Width;
            // The right column is a third of the width inside the two 28 px margins, clamped to
            // 250..330. At W=1000: 944*0.33=311.52, so right is 311 and leftW=1000-56-16-311=617.
            // At W=700, 212 is raised to 250, so leftW=378.
            int right = Math.Max(250, Math.Min(330, (int)((W - 56) * 0.33f)));
            int leftW = W - 56 - 16 - right;
            return new Rectangle(28, 86, leftW, 300);
        }

        private Rectangle RightCard(int idx)
        {
            int W = ClientSize.Width;
            // Must use the same formula as HeroRect, or the cards would overlap the hero or leave
            // a gap.
            int right = Math.Max(250, Math.Min(330, (int)((W - 56) * 0.33f)));
            int leftW = W - 56 - 16 - right;
            // Cards repeat every 158 px and are 142 high: card 0 spans y 86..228 and card 1 spans
            // 244..386, ending level with the hero's bottom at 386.
            return new Rectangle(28 + leftW + 16, 86 + idx * 158, right, 142);
        }

        private Rectangle ChartRect()
        {
            // Starts at 402, 16 px below the hero and card bottoms at 386.
            return new Rectangle(28, 402, ClientSize.Width - 56, 152);
        }

        private Rectangle ConnsRect()
        {
            const int top = 570;
            // Takes the rest of the height above a 22 px bottom margin.
            int h = ClientSize.Height - top - 22;
            // The 100 px floor lets the list run past the bottom of a short window instead of
            // collapsing.
            if (h < 100) h = 100;
            return new Rectangle(28, top, ClientSize.Width - 56, h);
        }

        private PointF OrbCenter()
        {
            Rectangle h = HeroRect();
            // Must match cx and cy in PaintHero, or hit tests and drawing drift apart.
            return new PointF(h.X + 124f, h.Y + h.Height / 2f);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF o = OrbCenter();
            double dx = e.X - o.X, dy = e.Y - o.Y;
            // The hover radius 56 equals the resting orb radius; the click test in OnMouseDown
            // uses 60, so a click a few pixels outside the hover ring still toggles.
            bool onOrb = dx * dx + dy * dy <= 56 * 56;
            protectHover = ProtectRect().Contains(e.Location);
            hoverPower = onOrb;
            Cursor = (onOrb || protectHover) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverPower = protectHover = false;
            Cursor = Cursors.Default;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // A left double-click in the same top 80 px band that drags the window toggles
            // maximize.
            if (e.Button == MouseButtons.Left && e.Y < 80) f.ToggleMaximize();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right)
            {
                // A right-click anywhere opens the window menu at the screen position, before any
                // left-button handling.
                f.ShowWindowMenu(PointToScreen(e.Location));
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            // Order matters: the protection button first, then the orb, then the drag band. The
            // button starts at y 112 and the orb spans y 176..296, so neither overlaps the 80 px
            // drag band.
            if (ProtectRect().Contains(e.Location))
            {
                f.CheckProtection();
                return;
            }

            PointF o = OrbCenter();
            double dx = e.X - o.X, dy = e.Y - o.Y;
            if (dx * dx + dy * dy <= 60 * 60)
            {
                f.Toggle();
                return;
            }

            // Верхняя полоса страницы перетаскивает окно.
            if (e.Y < 80) f.DragWindow();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Draw.Setup(g);
            // The whole client area is cleared first, since every painter draws on top of it.
            using (SolidBrush bg = new SolidBrush(D.Bg)) g.FillRectangle(bg, ClientRectangle);

            // Connection state is read once here and passed down, so all cards in one paint agree.
            bool on = Core.Running;

            // Шапка.
            using (Font tf = T.F(18f, true)) Draw.Txt(g, "Обзор", tf, D.Text, 28, 14);
            using (Font sf = T.F(9.5f, false)) Draw.Txt(g, "Соединение и живой трафик", sf, D.Dim, 29, 47);
            // The protection result text appears only once the form has some.
            if (f.protectText.Length > 0)
                using (Font spf = T.F(9.5f, false)) Draw.TxtRClip(g, f.protectText, spf, D.Dim,
                    ClientSize.Width - 28 - 148, 47, 520);

            // Status pill вверху справа.
            using (Font pf = T.F(9.5f, false))
            {
                string stxt = on ? "Подключено" : "Отключено";
                // Width is the text width plus 44 px: the dot sits at +16, the text starts at +26,
                // and the rest is padding.
                int sw = Draw.TW(g, stxt, pf) + 44;
                // The pill's right edge sits 28+148 px from the window edge, the same 148 px
                // offset used for the protection text above.
                Rectangle sp = new Rectangle(ClientSize.Width - 28 - sw - 148, 22, sw, 28);
                Draw.FillRound(g, sp, 14f, D.Card);
                // A half-pixel inset puts the 1 px stroke on whole pixels, so it is not blurred
                // across two.
                Draw.StrokeRound(g, new RectangleF(sp.X + 0.5f, sp.Y + 0.5f, sp.Width - 1, sp.Height - 1), 14f, D.CardLine, 1f);
                Draw.Dot(g, sp.X + 16, sp.Y + 14, 3.4f, on ? D.White : D.Dim);
                // Centres the text vertically in the 28 px pill, then lifts it by 1 px.
                Draw.Txt(g, stxt, pf, on ? D.Text : D.Dim, sp.X + 26, sp.Y + (28 - Draw.TH(g, stxt, pf)) / 2 - 1);
            }

            PaintHero(g, on);
            // The smoothed rates show only while connected and 0 otherwise; totals show in both
            // cases.
            PaintSpeed(g, RightCard(0), false, Live.DownTotal, on ? (long)downA.V : 0);
            PaintSpeed(g, RightCard(1), true, Live.UpTotal, on ? (long)upA.V : 0);
            PaintChart(g, ChartRect(), on);
            PaintConns(g, ConnsRect(), on);
        }

        // ── Hero ──────────────────────────────────────────────────────────────

        private void PaintHero(Graphics g, bool on)
        {
            Rectangle r = HeroRect();
            Draw.Card(g, r);
            bool busy = f.busy;

            // Центр орба: x+124, по вертикали — середина карточки.
            float cx = r.X + 124f;
            float cy = r.Y + r.Height / 2f;
            float hov = orbHov.V;
            // Varies from -1 to 1 while busy and is 0 otherwise, so the rings and the orb pulse by
            // a few pixels only during connect or disconnect.
            float breath = busy ? (float)Math.Sin(phase * 5f) : 0f;

            if (on)
            {
                // Four glow discs, drawn largest first so the smaller, brighter ones lie on top.
                // At i=4 the radius is 104 and alpha is 7; at i=1 the radius is 68 and alpha is
                // 16. Full hover multiplies by 1.5, giving 10, 15, 19 and 24 after truncation.
                for (int i = 4; i >= 1; i--)
                {
                    float hr = 56 + i * 12 + breath * 3;
                    int a = (int)((7 + (4 - i) * 3) * (1f + hov * 0.5f));
                    if (a > 255) a = 255;
                    Draw.Dot(g, cx, cy, hr, Color.FromArgb(a, D.Glow.R, D.Glow.G, D.Glow.B));
                }
            }
            Draw.DotRing(g, cx, cy, 96 + breath * 2f, D.Ring);
            Draw.DotRing(g, cx, cy, 76 + breath * 1.5f, D.Ring);
            // The resting radius of 56 matches the hover test in OnMouseMove.
            float orbR = 56 + breath * 1.5f;
            if (on)
            {
                Draw.Dot(g, cx, cy, orbR, AnimUtil.Mix(D.White, D.BtnHover, hov));
                Draw.Power(g, cx, cy, 17f, D.Ink);
            }
            else
            {
                Draw.Dot(g, cx, cy, orbR, AnimUtil.Mix(D.OrbOff, D.RaisedHi, hov));
                Draw.DotRing(g, cx, cy, orbR, D.OrbEdge);
                Draw.Power(g, cx, cy, 17f, D.White);
            }

            // The text column starts 246 px into the card, clear of the outer ring at 124+96=220.
            int hx = r.X + 246;
            int hw = r.Right - hx - 22;
            // While busy, a running engine means the chip reads "disconnecting"; otherwise it
            // reads "connecting".
            string chip = busy ? (Core.Running ? "ОТКЛЮЧЕНИЕ" : "ПОДКЛЮЧЕНИЕ")
                : (on ? "ЗАЩИЩЕНО" : "ОТКЛЮЧЕНО");
            Draw.Pill(g, hx, r.Y + 24, chip, on || busy, true);

            Rectangle pc = ProtectRect();
            float ph = protectHov.V;
            Draw.FillRound(g, pc, 10f, AnimUtil.Mix(D.Field, D.Raised, ph));
            Draw.StrokeRound(g, new RectangleF(pc.X + 0.5f, pc.Y + 0.5f, pc.Width - 1, pc.Height - 1),
                10f, AnimUtil.Mix(D.FieldLine, D.LineHi, ph), 1f);
            using (Font pf = T.F(9f, false)) Draw.TxtC(g, f.protectBusy ? "Проверяю…" : "Проверить защиту", pf,
                AnimUtil.Mix(D.Text, D.White, ph), pc);

            string htxt = busy ? f.busyText : (on ? "Соединение активно" : "Движок не поднят");
            // An empty busyText falls back to the idle headline, so the line is never blank.
            if (htxt.Length == 0) htxt = on ? "Соединение активно" : "Движок не поднят";
            using (Font hf = T.F(17f, true)) Draw.TxtClip(g, htxt, hf, D.Text, hx, r.Y + 62, hw);
            using (Font bf = T.F(30f, true)) Draw.Txt(g, f.TimerText(), bf, D.Text, hx, r.Y + 96);

            // The hint appears only when idle and disconnected, in the gap above the divider at
            // +168.
            if (!on && !busy && f.hintText.Length > 0)
                using (Font xf = T.F(8.75f, false)) Draw.TxtClip(g, f.hintText, xf, D.Dim, hx, r.Y + 140, hw);

            // Разделитель цвета CardLine.
            using (Pen dl = new Pen(D.CardLine)) g.DrawLine(dl, hx, r.Y + 168, hx + hw, r.Y + 168);

            string[] lab = { "Внешний IP", "Протокол", "Шифрование", "Сервер" };
            // An empty IP shows a dash; the encryption value is fixed text.
            string[] val = { f.ipText.Length > 0 ? f.ipText : "—", f.ProtocolText(), "TLS 1.3", f.ServerShort() };
            int cw = hw / 2;
            for (int i = 0; i < 4; i++)
            {
                // A 2×2 grid: i=0 is at the top left, i=1 at the top right, i=2 at the bottom left
                // and i=3 at the bottom right. Rows are 46 px apart starting at +180, and each
                // column is half of hw.
                int col = i % 2, row = i / 2;
                int cx0 = hx + col * cw;
                int cy0 = r.Y + 180 + row * 46;
                using (Font lf = T.F(8f, false)) Draw.Txt(g, lab[i].ToUpperInvariant(), lf, D.Dim, cx0, cy0);
                using (Font vf = T.F(11f, true)) Draw.TxtClip(g, val[i], vf, D.Text, cx0, cy0 + 15, cw - 12);
            }
        }

        // ── Правая карточка скорости ─────────────────────────────────────────

        private void PaintSpeed(Graphics g, Rectangle r, bool up, long total, long rate)
        {
            Draw.Card(g, r);
            // Иконка отдачи/загрузки — белая стрелка на поле.
            RectangleF ic = new RectangleF(r.X + 18, r.Y + 16, 34, 34);
            Draw.FillRound(g, ic, 17f, D.Field);
            Draw.StrokeRound(g, new RectangleF(ic.X + 0.5f, ic.Y + 0.5f, ic.Width - 1, ic.Height - 1), 17f, D.FieldLine, 1f);
            // The arrow direction is the negation of up, so the download card gets the opposite
            // arrow of the upload card.
            Draw.Arrow(g, r.X + 35, r.Y + 33, 6.5f, !up, D.White);
            using (Font tf = T.F(11f, true)) Draw.Txt(g, up ? "Отдача" : "Загрузка", tf, D.Text, r.X + 62, r.Y + 23);
            using (Font szf = T.F(9f, false)) Draw.TxtR(g, Gfx.Size(total), szf, D.Dim, r.Right - 18, r.Y + 25);
            using (Font bf = T.F(21f, true)) Draw.TxtClip(g, Gfx.Speed(rate), bf, D.Text, r.X + 18, r.Y + 78, r.Width - 36);
        }

        // ── График ───────────────────────────────────────────────────────────

        private void PaintChart(Graphics g, Rectangle r, bool on)
        {
            Draw.Card(g, r);
            using (Font tf = T.F(11f, true)) Draw.Txt(g, "Трафик · 90 секунд", tf, D.Text, r.X + 20, r.Y + 16);
            using (Font lf = T.F(9f, false)) Draw.TxtR(g, f.LatencyText(), lf, D.Dim, r.Right - 20, r.Y + 19);

            // The plot is inset 16 px at the sides, 46 px at the top below the title and 16 px at
            // the bottom.
            Rectangle plot = new Rectangle(r.X + 16, r.Y + 46, r.Width - 32, r.Height - 62);
            using (Pen grid = new Pen(D.Sep))
                for (int i = 1; i <= 3; i++)
                {
                    // Three grid lines at 1/4, 2/4 and 3/4 of the plot height.
                    int y = plot.Top + plot.Height * i / 4;
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                }

            // Both series share one maximum, so their heights are comparable. Starting at 1 keeps
            // the scale positive. The loop assumes UpHist is at least as long as DownHist.
            long max = 1;
            bool any = false;
            for (int i = 0; i < Live.DownHist.Length; i++)
            {
                if (Live.DownHist[i] > max) max = Live.DownHist[i];
                if (Live.UpHist[i] > max) max = Live.UpHist[i];
                if (Live.DownHist[i] > 0 || Live.UpHist[i] > 0) any = true;
            }

            // An all-zero history shows a hint instead of flat lines.
            if (!any)
            {
                using (Font nf = T.F(9.5f, false)) Draw.TxtC(g, "нет данных — подключись, чтобы увидеть трафик", nf, D.Dim, plot);
                return;
            }

            // Upload is drawn first, thinner and dimmer, so the filled download series lies on
            // top.
            DrawSeries(g, plot, Live.UpHist, max,
                D.Dim, 1.4f, false);
            DrawSeries(g, plot, Live.DownHist, max, D.Text, 1.9f, true);
        }

        private static void DrawSeries(Graphics g, Rectangle r, long[] data, long max, Color c, float w, bool fill)
        {
            // At least two points are needed, because x divides by Length-1.
            if (data.Length < 2) return;
            PointF[] pts = new PointF[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Points span the plot evenly from Left to Right; 10 points on a 900 px plot land
                // 100 px apart.
                float x = r.Left + (float)r.Width * i / (data.Length - 1);
                float v = (float)data[i] / Math.Max(1, max);
                // 6 px of headroom: a value equal to max lands 6 px below the plot top, and 0
                // lands on the bottom edge.
                float y = r.Bottom - v * (r.Height - 6);
                pts[i] = new PointF(x, y);
            }

            if (fill)
            {
                using (GraphicsPath gp = new GraphicsPath())
                {
                    // The fill follows the same 0.4-tension curve as the line, then closes along
                    // the bottom edge from right to left.
                    gp.AddCurve(pts, 0.4f);
                    gp.AddLine(new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom));
                    gp.CloseFigure();
                    // A vertical gradient from alpha 30 at the top to 0 at the bottom, started 10
                    // px above the plot so peaks are not at full strength. Max(1, …) keeps the
                    // brush rectangle from having zero width.
                    using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(r.Left, r.Top - 10, Math.Max(1, r.Width), r.Height + 10),
                        Color.FromArgb(30, c), Color.FromArgb(0, c), 90f))
                        g.FillPath(lb, gp);
                }
            }

            using (GraphicsPath gl = new GraphicsPath())
            {
                gl.AddCurve(pts, 0.4f);
                using (Pen pn = new Pen(c, w))
                {
                    pn.LineJoin = LineJoin.Round; pn.StartCap = LineCap.Round; pn.EndCap = LineCap.Round;
                    g.DrawPath(pn, gl);
                }
            }

            if (fill)
            {
                // Only the filled series gets a marker, on its newest point: a faint 5 px halo
                // with a 2.6 px solid dot.
                PointF last = pts[pts.Length - 1];
                Draw.Dot(g, last.X, last.Y, 5f, Color.FromArgb(46, c.R, c.G, c.B));
                Draw.Dot(g, last.X, last.Y, 2.6f, c);
            }
        }

        // ── Таблица соединений ───────────────────────────────────────────────

        private void PaintConns(Graphics g, Rectangle r, bool on)
        {
            Draw.Card(g, r);
            using (Font tf = T.F(11f, true)) Draw.Txt(g, "Через сервер сейчас", tf, D.Text, r.X + 20, r.Y + 16);

            List<Conn> cs = f.conns;
            // The count label shows whenever the list is non-empty, even while disconnected.
            if (cs != null && cs.Count > 0)
                using (Font cf = T.F(9f, false)) Draw.TxtR(g, cs.Count == 1 ? "1 активное" : (cs.Count + " активных"), cf, D.Dim, r.Right - 20, r.Y + 19);

            if (!on || cs == null || cs.Count == 0)
            {
                using (Font nf = T.F(9.5f, false)) Draw.Txt(g, "соединений нет", nf, D.Dim, r.X + 20, r.Y + 52);
                return;
            }

            int y = r.Y + 47;
            const int rowH = 28;
            // Rows that fit below the 47 px header at 28 px each, at least one.
            int maxRows = (r.Height - 50) / rowH;
            if (maxRows < 1) maxRows = 1;
            bool showMore = cs.Count > maxRows;
            // On overflow, the last slot holds the "more" line. With height 150, 100/28 gives 3
            // rows; 5 connections show 2 rows plus "3 more".
            int shown = showMore ? Math.Max(1, maxRows - 1) : cs.Count;
            for (int i = 0; i < cs.Count && i < shown; i++)
            {
                Conn c = cs[i];
                // The separator goes above every row except the first.
                if (i > 0) using (Pen dl = new Pen(D.Sep)) g.DrawLine(dl, r.X + 20, y - 3, r.Right - 20, y - 3);
                // Columns: the host takes 52% of the inner width, the rule or network starts at
                // 54% and spans 26%, and the byte total is right-aligned.
                using (Font hf = T.F(10f, false)) Draw.TxtClip(g, c.Host, hf, D.Text, r.X + 20, y + 2, (r.Width - 40) * 52 / 100);
                using (Font rf = T.F(8.5f, false)) Draw.TxtClip(g, c.Rule.Length > 0 ? c.Rule : c.Net, rf, D.Dim, r.X + 20 + (r.Width - 40) * 54 / 100, y + 4, (r.Width - 40) * 26 / 100);
                using (Font sf = T.F(9f, false)) Draw.TxtR(g, Gfx.Size(c.Up + c.Down), sf, D.Dim, r.Right - 20, y + 3);
                y += rowH;
            }
            if (showMore)
            {
                int extra = cs.Count - shown;
                // Russian plural choice from the last one and two digits: 1 and 21 take the
                // singular; 3 and 22 take the 2–4 form; 11, 12 and 5 take the many form, because
                // 11–14 are excluded from the first two cases.
                int m10 = extra % 10, m100 = extra % 100;
                string suffix;
                if (m10 == 1 && m100 != 11) suffix = "соединение";
                else if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) suffix = "соединения";
                else suffix = "соединений";
                using (Font mf = T.F(9f, false)) Draw.Txt(g, "ещё " + extra + " " + suffix + "…", mf, D.Faint, r.X + 20, y + 3);
            }
        }
    }
}
