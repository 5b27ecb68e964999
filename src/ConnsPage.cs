/*
 * Draws the live connections page: a card with a search box, a count, a Close all button and one
 * row per connection from the form's conns list, filtered by the query. The search box is drawn by
 * hand rather than being a TextBox. The page keeps its own focus flag and query string, changes
 * them in the key handlers and then redraws. StepAnim steps two hover values and the caret timer,
 * and OnPaint reads them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NorviZa.Libs;

namespace NorviZa
{
    public class ConnsPage : PageBase
    {
        /// <summary>
        /// Text typed into the search box; OnKeyPress limits it to 48 characters.
        /// </summary>
        private string query = "";
        private bool searchFocus, hoverClose;
        /// <summary>
        /// Seconds since the last edit while the search box is focused; each edit resets it to 0 so
        /// the caret shows at once.
        /// </summary>
        private float caretBlink;
        private AF searchHov = new AF(0), closeHov = new AF(0);
        /// <summary>
        /// TabStop lets the page take keyboard focus, so key presses reach it after a click on the
        /// search box.
        /// </summary>
        public ConnsPage(MainForm form) : base(form) { TabStop = true; }

        /// <summary>
        /// Example: a 900 by 600 page gives a card at (28, 86) sized 844 by 492, with the search
        /// box and the button 46 px below its top.
        /// </summary>
        private Rectangle CardRect() { return new Rectangle(28, 86, ClientSize.Width - 56, ClientSize.Height - 86 - 22); }
        private Rectangle SearchRect() { Rectangle cr = CardRect(); return new Rectangle(cr.X + 20, cr.Y + 46, 280, 30); }
        private Rectangle CloseRect() { Rectangle cr = CardRect(); return new Rectangle(cr.Right - 20 - 124, cr.Y + 46, 124, 30); }

        public override bool StepAnim(float dt)
        {
            bool any = false;
            // searchHov follows focus rather than the mouse, so the search box stays highlighted
            // while the user types.
            searchHov.To(searchFocus ? 1 : 0); closeHov.To(hoverClose ? 1 : 0);
            if (searchHov.Step(dt)) any = true;
            if (closeHov.Step(dt)) any = true;
            if (searchFocus) { caretBlink += dt; any = true; }
            return any;
        }

        private List<Conn> Filtered()
        {
            List<Conn> list = new List<Conn>();
            // Matches the trimmed query, ignoring case, as a substring of host, rule or network.
            // An empty query keeps every connection, and a null list gives an empty result.
            string q = query.Trim();
            if (f.conns != null)
                foreach (Conn c in f.conns)
                    if (q.Length == 0 || c.Host.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        c.Rule.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || c.Net.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        list.Add(c);
            return list;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool ch = CloseRect().Contains(e.Location) && Core.Running;
            bool sh = SearchRect().Contains(e.Location);
            hoverClose = ch;
            Cursor = ch ? Cursors.Hand : (sh ? Cursors.IBeam : Cursors.Default);
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverClose = false; Cursor = Cursors.Default; }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right) { f.ShowWindowMenu(PointToScreen(e.Location)); return; }
            if (e.Button == MouseButtons.Left)
            {
                // A click on the search box focuses it and returns before the header logic, so it
                // never starts a window drag; any other left click drops search focus.
                if (SearchRect().Contains(e.Location)) { searchFocus = true; Focus(); return; }
                searchFocus = false;
                if (CloseRect().Contains(e.Location) && Core.Running) { f.CloseAllConns(); return; }
            }
            HeaderMouseDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, Escape and Enter would be treated as dialog keys and never reach
            // OnKeyDown.
            if (keyData == Keys.Escape || keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!searchFocus) return;
            // Character 8 is Backspace. Other characters from 32 up, except 127, are added while
            // the query is shorter than 48, so a 49th character is dropped.
            if (e.KeyChar == 8) { if (query.Length > 0) query = query.Substring(0, query.Length - 1); caretBlink = 0; Invalidate(); e.Handled = true; }
            else if (e.KeyChar >= 32 && e.KeyChar != 127 && query.Length < 48) { query += e.KeyChar; caretBlink = 0; Invalidate(); e.Handled = true; }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!searchFocus) return;
            // Escape clears the filter and leaves the box; Enter leaves the box but keeps the
            // filter.
            if (e.KeyCode == Keys.Escape) { query = ""; searchFocus = false; Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { searchFocus = false; Invalidate(); e.Handled = true; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Draw.Setup(g);
            using (SolidBrush sb = new SolidBrush(D.Bg)) g.FillRectangle(sb, ClientRectangle);
            PaintHeader(g, "Соединения", "Что сейчас идёт через сервер — сайт, правило, объём");

            Rectangle card = CardRect();
            Draw.Card(g, card);
            using (Font fT = T.F(11f, true)) Draw.Txt(g, "Активные соединения", fT, D.Text, card.X + 20, card.Y + 16);

            // поиск
            Rectangle sr = SearchRect();
            float sh = searchHov.V;
            Draw.FillRound(g, sr, 9, AnimUtil.Mix(D.Field, D.Raised, sh));
            Draw.StrokeRound(g, new RectangleF(sr.X + .5f, sr.Y + .5f, sr.Width - 1, sr.Height - 1), 9, searchFocus ? D.Text : AnimUtil.Mix(D.FieldLine, D.LineHi, sh), 1f);
            using (Font fq = T.F(9.5f))
            {
                if (query.Length == 0) Draw.Txt(g, "Поиск по домену…", fq, D.Faint, sr.X + 12, sr.Y + 7);
                else Draw.TxtClip(g, query, fq, D.Text, sr.X + 12, sr.Y + 7, sr.Width - 24);
                // The caret shows for the first half of each second: a caretBlink of 0.3 gives 0
                // and draws it, while 0.7 gives 1 and hides it.
                if (searchFocus && ((int)(caretBlink * 2) % 2 == 0))
                {
                    // Clamped to the inner width of the box, so a long query keeps the caret at
                    // the right edge.
                    int cx = query.Length > 0 ? Math.Min(Draw.TW(g, query, fq), sr.Width - 24) : 0;
                    using (Pen p = new Pen(D.Text, 1f)) g.DrawLine(p, sr.X + 13 + cx, sr.Y + 7, sr.X + 13 + cx, sr.Y + 22);
                }
            }

            // счётчик + закрыть все
            List<Conn> shown = Filtered();
            using (Font fCnt = T.F(9f))
            {
                // The total always counts the whole list; the found part appears only for a
                // non-blank query, so 4 connections with one match show 4 and найдено 1.
                string cnt = (f.conns == null ? 0 : f.conns.Count) + " шт." + (query.Trim().Length > 0 ? " · найдено " + shown.Count : "");
                Draw.TxtR(g, cnt, fCnt, D.Dim, CloseRect().X - 14, card.Y + 21);
            }
            Rectangle closeBtn = CloseRect();
            // Affects colours only: the button is drawn dimmed when not connected or when the list
            // is empty.
            bool canClose = Core.Running && f.conns != null && f.conns.Count > 0;
            float ch = closeHov.V;
            Draw.FillRound(g, closeBtn, 9, AnimUtil.Mix(D.Side, D.Raised, canClose ? ch : 0));
            Draw.StrokeRound(g, new RectangleF(closeBtn.X + .5f, closeBtn.Y + .5f, closeBtn.Width - 1, closeBtn.Height - 1), 9, AnimUtil.Mix(canClose ? D.FieldLine : D.CardLine, D.LineHi, ch), 1f);
            using (Font fC = T.F(9f)) Draw.TxtC(g, "Закрыть все", fC, AnimUtil.Mix(canClose ? D.Text : D.Faint, D.White, ch), closeBtn);

            // The empty-state messages are checked in order: not connected, then no connections,
            // then no matches for the query.
            if (!Core.Running)
            {
                using (Font fE = T.F(9.5f)) Draw.Txt(g, "не подключено — соединений нет", fE, D.Dim, card.X + 20, card.Y + 96);
                return;
            }
            if (f.conns == null || f.conns.Count == 0)
            {
                using (Font fE = T.F(9.5f)) Draw.Txt(g, "соединений нет", fE, D.Dim, card.X + 20, card.Y + 96);
                return;
            }
            if (shown.Count == 0)
            {
                using (Font fE = T.F(9.5f)) Draw.Txt(g, "ничего не найдено по запросу", fE, D.Dim, card.X + 20, card.Y + 96);
                return;
            }

            // Rows are 34 px apart, starting 90 px into the card, and the page does not scroll.
            // Drawing stops when a row would cross 10 px above the bottom, so a 492 px card shows
            // 11 rows.
            int y = card.Y + 90;
            int rowH = 34;
            for (int i = 0; i < shown.Count; i++)
            {
                if (y + rowH > card.Bottom - 10) break;
                Conn c = shown[i];
                if (i > 0) using (Pen p = new Pen(D.Sep)) g.DrawLine(p, card.X + 20, y - 4, card.Right - 20, y - 4);
                // The host takes 48% of the inner width but ends 10 px before the rule column,
                // which starts at a fixed 250 px offset with 30%; the right column shows only
                // downloaded bytes.
                using (Font fh = T.F(10.5f)) Draw.TxtClip(g, c.Host, fh, D.Text, card.X + 20, y + 2, Math.Min((card.Width - 40) * 48 / 100, 240));
                // Shows a dash when the rule is empty, and adds the network only when it is
                // non-empty.
                using (Font fr = T.F(9f)) Draw.TxtClip(g, (c.Rule.Length > 0 ? c.Rule : "—") + (c.Net.Length > 0 ? " · " + c.Net : ""), fr, D.Dim, card.X + 20 + 250, y + 3, (card.Width - 40) * 30 / 100);
                using (Font fb = T.F(9f)) Draw.TxtR(g, Gfx.Size(c.Down) + "  ↓", fb, D.Dim, card.Right - 20, y + 3);
                y += rowH;
            }
        }
    }
}
