/*
 * Lists f.nodes as scrollable rows in one card, with a button at the card's bottom that calls
 * f.PingAll and shows f.pingNote beside it. ScrollBy moves and clamps scrollTarget, and StepAnim
 * moves scrollA toward it. RowRect offsets rows by scrollA.V, so hit tests and painting use the
 * same positions. A left click on a row calls f.PickNode with that node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NorviZa {
    public class ServersPage : PageBase {
        bool hoverPing;
        /// <summary>
        /// The wanted scroll offset in pixels, kept between 0 and the maximum computed in ScrollBy;
        /// scrollA is set toward it on each step.
        /// </summary>
        float scrollTarget;
        int hoverIdx = -1;
        AF scrollA = new AF(0);
        /// <summary>
        /// One entry per node index, added in StepAnim as f.nodes grows and never removed.
        /// </summary>
        List<AF> rowHov = new List<AF>(), rowSel = new List<AF>();
        AF pingHov = new AF(0);

        public ServersPage(MainForm form) : base(form) { scrollA.speed = 20f; }

        public override bool StepAnim(float dt) {
            bool go = false;
            scrollA.To(scrollTarget);
            if (scrollA.Step(dt)) go = true;
            while (rowHov.Count < f.nodes.Count) { rowHov.Add(new AF(0)); rowSel.Add(new AF(0)); }
            for (int i = 0; i < f.nodes.Count; i++) {
                Node n = f.nodes[i];
                rowHov[i].To(hoverIdx == i ? 1 : 0);
                // Selection is matched by Label rather than by reference, so every node sharing
                // the current node's label is highlighted.
                rowSel[i].To(f.curNode != null && f.curNode.Label == n.Label ? 1 : 0);
                if (rowHov[i].Step(dt)) go = true;
                if (rowSel[i].Step(dt)) go = true;
            }
            pingHov.To(hoverPing ? 1 : 0);
            if (pingHov.Step(dt)) go = true;
            return go;
        }

        Rectangle CardRect() { return new Rectangle(28, 86, ClientSize.Width - 56, ClientSize.Height - 86 - 22); }
        int RowH { get { return 58; } }
        Rectangle RowRect(int i) {
            Rectangle r = CardRect();
            // Rows are 58 pixels tall with an 8-pixel gap; row 2 with a scroll of 40 starts 14 + 2
            // * 66 - 40 = 106 pixels below the card top.
            return new Rectangle(r.X + 14, r.Y + 14 + i * (RowH + 8) - (int)scrollA.V, r.Width - 28, RowH);
        }
        // A row is drawn only if some part of it lies between the header line and the ping
        // button area; partly visible rows are still drawn whole.
        bool Drawn(Rectangle r) {
            Rectangle cr = CardRect();
            return r.Bottom >= cr.Y + 52 && r.Top <= cr.Bottom - 64;
        }
        Rectangle PingRect() {
            Rectangle r = CardRect();
            return new Rectangle(r.X + 14, r.Bottom - 54, 210, 38);
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // One standard wheel notch of 120 moves the list by 30 pixels, with the sign flipped
            // so that rolling down increases the offset.
            ScrollBy(-e.Delta / 4);
        }

        public override void ScrollBy(int dy) {
            // Content height minus the visible part of the card: with 10 nodes and a card 400
            // pixels tall this is 10 * 66 + 20 - 330 = 350, and it is 0 when all rows fit.
            int maxH = Math.Max(0, f.nodes.Count * (RowH + 8) + 20 - (CardRect().Height - 70));
            scrollTarget += dy;
            if (scrollTarget < 0) scrollTarget = 0;
            if (scrollTarget > maxH) scrollTarget = maxH;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            int hi = -1;
            // Only rows that OnPaint draws can be hovered or clicked.
            for (int i = 0; i < f.nodes.Count; i++) if (RowRect(i).Contains(e.Location) && Drawn(RowRect(i))) hi = i;
            bool hp = PingRect().Contains(e.Location);
            Cursor = (hi >= 0 || hp) ? Cursors.Hand : Cursors.Default;
            if (hi != hoverIdx || hp != hoverPing) { hoverIdx = hi; hoverPing = hp; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hoverIdx = -1; hoverPing = false;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right) { f.ShowWindowMenu(PointToScreen(e.Location)); return; }
            if (e.Button != MouseButtons.Left) return;
            // The ping button is tested before the rows, so a click on it goes to the button even
            // where a scrolled row lies underneath.
            if (PingRect().Contains(e.Location)) { f.PingAll(); return; }
            for (int i = 0; i < f.nodes.Count; i++) if (RowRect(i).Contains(e.Location) && Drawn(RowRect(i))) { f.PickNode(f.nodes[i]); Invalidate(); return; }
            HeaderMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Draw.Setup(g);
            using (SolidBrush bb = new SolidBrush(D.Bg)) g.FillRectangle(bb, ClientRectangle);
            PaintHeader(g, "Серверы", "Выбери канал и проверь задержку");

            Rectangle cr = CardRect();
            Draw.Card(g, cr);
            using (Font f1 = T.F(11f, true)) Draw.Txt(g, "Каналы", f1, D.Text, cr.X + 20, cr.Y + 18);
            using (Font f2 = T.F(9f)) Draw.TxtR(g, f.nodes.Count + " шт.", f2, D.Dim, cr.Right - 20, cr.Y + 21);
            using (Pen pen = new Pen(D.Sep)) g.DrawLine(pen, cr.X + 16, cr.Y + 48, cr.Right - 16, cr.Y + 48);

            if (f.nodes.Count == 0) {
                using (Font f3 = T.F(9.5f))
                    Draw.Txt(g, "список серверов пуст — проверь подписку в настройках", f3, D.Dim, cr.X + 20, cr.Y + 62);
            }
            for (int i = 0; i < f.nodes.Count; i++) {
                Rectangle r = RowRect(i);
                if (!Drawn(r)) continue;
                Node n = f.nodes[i];
                // The lists can be shorter than f.nodes until the next StepAnim, so missing
                // entries count as 0.
                float hv = i < rowHov.Count ? rowHov[i].V : 0;
                float sv = i < rowSel.Count ? rowSel[i].V : 0;
                Color rb = AnimUtil.Mix(D.RowBase, D.Hover, hv);
                rb = AnimUtil.Mix(rb, D.Raised, sv);
                Draw.FillRound(g, r, 12, rb);
                Draw.StrokeRound(g, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 12, AnimUtil.Mix(D.CardLine, D.FieldLine, Math.Max(hv, sv)), 1);
                if (sv > 0.01f) Draw.FillRound(g, new RectangleF(r.X + 7, r.Y + 16, 3f, r.Height - 32), 1.5f, Color.FromArgb((int)(sv * 255), D.White.R, D.White.G, D.White.B));
                // Text is clipped 160 pixels short of the row width to leave room for the
                // right-aligned ping.
                using (Font fn = T.F(11f, sv > 0.5f))
                    Draw.TxtClip(g, n.Label, fn, D.Text, r.X + 20, r.Y + 10, r.Width - 160);
                using (Font fm = T.F(8.5f))
                    Draw.TxtClip(g, n.Kind() + " · " + n.Host + ":" + n.Port, fm, D.Dim, r.X + 20, r.Y + 31, r.Width - 160);
                // A negative Ping is shown as a dash in the faint color instead of a millisecond
                // value.
                string pingTxt = n.Ping < 0 ? "—" : (n.Ping + " мс");
                using (Font fp = T.F(9.5f))
                    Draw.TxtR(g, pingTxt, fp, n.Ping < 0 ? D.Faint : D.Text, r.Right - 18, r.Y + 19);
            }

            // кнопка «Проверить пинг всех»
            Rectangle pr = PingRect();
            float phv = pingHov.V;
            Draw.FillRound(g, pr, 10, AnimUtil.Mix(D.Side, D.Raised, phv));
            Draw.StrokeRound(g, new RectangleF(pr.X + 0.5f, pr.Y + 0.5f, pr.Width - 1, pr.Height - 1), 10, AnimUtil.Mix(D.FieldLine, D.LineHi, phv), 1);
            using (Font f4 = T.F(9.5f)) Draw.TxtC(g, "Проверить пинг всех", f4, AnimUtil.Mix(D.Text, D.White, phv), pr);
            // The note is drawn only when f.pingNote is non-empty. It is clipped to the space
            // between the button and the card's right edge, less a 16-pixel margin on each side.
            if (f.pingNote.Length > 0)
                using (Font f5 = T.F(8.5f)) Draw.TxtClip(g, f.pingNote, f5, D.Dim, pr.Right + 16, pr.Y + 12, cr.Right - pr.Right - 32);
        }
    }
}
