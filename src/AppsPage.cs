/*
 * Draws and drives the program-routing page by hand in OnPaint: a two-segment mode switch, an
 * explanatory card, a searchable checkbox list of programs and two action buttons. The mouse and
 * key handlers either update state fields (hover indices, query, search focus, scroll target) or
 * call into f. StepAnim then moves each AF value toward a target taken from that state and reports
 * whether anything is still moving. Painting and hit-testing both use the same rectangle helpers,
 * so they agree on layout. FilteredIdx maps each visible row position to an index in f.apps, and
 * every row-based handler goes through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorviZa
{
    public class AppsPage : PageBase
    {
        /// <summary>
        /// A value of -1 means nothing is hovered. hoverIdx holds an index into f.apps, not a
        /// position in the filtered list, so it lines up with rowHov and rowOn.
        /// </summary>
        int hoverIdx = -1, hoverBtn = -1, hoverMode = -1;
        bool searchFocus;
        string query = "";
        /// <summary>
        /// Scroll offset in pixels, set by ScrollBy and reset to 0 on each search edit. scrollA is
        /// stepped toward it, and RowRect subtracts scrollA's V.
        /// </summary>
        float scrollTarget;
        AF scrollA = new AF(0);
        /// <summary>
        /// Per-app values indexed like f.apps. StepAnim grows or trims both lists to match its
        /// count, so painting bounds-checks before reading them.
        /// </summary>
        List<AF> rowHov = new List<AF>();
        List<AF> rowOn = new List<AF>();
        AF[] btnHov = new AF[2];
        AF[] modeHov = new AF[2];
        AF[] modeSel = new AF[2];
        AF searchHov = new AF(0);
        /// <summary>
        /// Grows by dt only while the search box has focus, and is reset to 0 on each edit so the
        /// caret is visible right after typing.
        /// </summary>
        float caretBlink;

        public AppsPage(MainForm form) : base(form)
        {
            TabStop = true;
            scrollA.speed = 20f;
            for (int i = 0; i < 2; i++)
            {
                btnHov[i] = new AF(0);
                modeHov[i] = new AF(0);
                // The expression groups as (i == 0) == (RouteMode == "all"). Segment 0 starts at 1
                // when the mode is "all", and segment 1 starts at 1 for any other mode, so nothing
                // animates on first show.
                modeSel[i] = new AF(i == 0 == (form.RouteMode == "all") ? 1 : 0);
            }
        }

        /// <summary>
        /// Returns true while any value is still stepping, and also whenever the search box has
        /// focus, because the caret must keep blinking.
        /// </summary>
        public override bool StepAnim(float dt)
        {
            bool need = false;
            scrollA.To(scrollTarget);
            if (scrollA.Step(dt)) need = true;
            searchHov.To(searchFocus ? 1f : 0f);
            if (searchHov.Step(dt)) need = true;
            // New rows start at their current On state rather than 0, so a newly listed checked
            // program does not animate in from unchecked.
            while (rowHov.Count < f.apps.Count) { int k = rowHov.Count; rowHov.Add(new AF(0)); rowOn.Add(new AF(k < f.apps.Count && f.apps[k].On ? 1f : 0f)); }
            // When f.apps shrinks, entries are removed from the end to keep both lists the same
            // length as f.apps.
            while (rowHov.Count > f.apps.Count) { rowHov.RemoveAt(rowHov.Count - 1); rowOn.RemoveAt(rowOn.Count - 1); }
            for (int i = 0; i < f.apps.Count; i++)
            {
                rowHov[i].To(hoverIdx == i ? 1f : 0f);
                rowOn[i].To(f.apps[i].On ? 1f : 0f);
                if (rowHov[i].Step(dt)) need = true;
                if (rowOn[i].Step(dt)) need = true;
            }
            for (int i = 0; i < 2; i++)
            {
                btnHov[i].To(hoverBtn == i ? 1f : 0f);
                modeHov[i].To(hoverMode == i ? 1f : 0f);
                modeSel[i].To(i == 0 == (f.RouteMode == "all") ? 1f : 0f);
                if (btnHov[i].Step(dt)) need = true;
                if (modeHov[i].Step(dt)) need = true;
                if (modeSel[i].Step(dt)) need = true;
            }
            if (searchFocus) { caretBlink += dt; need = true; }
            return need;
        }

        Rectangle ModeSeg(int i)
        {
            // The segments are right-aligned 28 + 148 px from the right edge. For example, with a
            // width of 800: wrapAt = 800 - 28 - 148 - 248 = 376, so segment 0 spans x 376–498 and
            // segment 1 spans x 502–624.
            int segW = 122, gap = 4, wrapAt = ClientSize.Width - 28 - 148 - (segW * 2 + gap);
            return new Rectangle(wrapAt + i * (segW + gap), 16, segW, 36);
        }
        Rectangle WarnRect() { return new Rectangle(28, 86, ClientSize.Width - 56, 88); }
        Rectangle ListRect() { return new Rectangle(28, 190, ClientSize.Width - 56, ClientSize.Height - 190 - 22 - 52); }
        /// <summary>
        /// Row i of the filtered list is 34 px tall. It starts 48 px below the list top, under the
        /// header separator, and is shifted up by the current scroll value.
        /// </summary>
        Rectangle RowRect(int i) { Rectangle l = ListRect(); return new Rectangle(l.X + 10, l.Y + 48 + i * 34 - (int)scrollA.V, l.Width - 20, 34); }
        // Rows scrolled up under the list header, or past the bottom edge where painting stops,
        // are skipped, so they can't be hovered or clicked there.
        bool Hittable(Rectangle r) { Rectangle l = ListRect(); return r.Top >= l.Y + 44 && r.Bottom <= l.Bottom - 6; }
        Rectangle SearchRect()
        {
            Rectangle l = ListRect();
            return new Rectangle(l.Right - 20 - 230, l.Y + 11, 230, 30);
        }
        Rectangle AddRect() { return new Rectangle(28, ClientSize.Height - 22 - 38, 220, 38); }
        Rectangle RefRect() { return new Rectangle(260, ClientSize.Height - 22 - 38, 250, 38); }

        /// <summary>
        /// Returns indices into f.apps whose Name or Path contains the trimmed query, ignoring
        /// case. An empty or whitespace-only query keeps every index, in order.
        /// </summary>
        List<int> FilteredIdx()
        {
            List<int> res = new List<int>();
            string q = query.Trim();
            for (int i = 0; i < f.apps.Count; i++)
            {
                AppItem a = f.apps[i];
                if (q.Length == 0 || a.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || a.Path.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) res.Add(i);
            }
            return res;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A 120-unit wheel notch becomes ScrollBy(-30). A positive delta therefore moves the
            // list back toward the top.
            ScrollBy(-e.Delta / 4);
        }

        public override void ScrollBy(int dy)
        {
            // The limit is the total row height plus 10 px of padding, minus the visible height
            // below the header. For example, with 20 rows and a list 336 px tall: 20 * 34 + 10 -
            // 290 = 400. When the rows fit, max is 0.
            int max = Math.Max(0, FilteredIdx().Count * 34 + 10 - (ListRect().Height - 46));
            scrollTarget += dy; if (scrollTarget < 0) scrollTarget = 0; if (scrollTarget > max) scrollTarget = max;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int ih = -1;
            Rectangle list = ListRect();
            List<int> fl = FilteredIdx();
            if (list.Contains(e.Location))
                for (int k = 0; k < fl.Count; k++)
                {
                    Rectangle r = RowRect(k);
                    if (r.Contains(e.Location) && Hittable(r)) ih = fl[k];
                }
            int hb = -1;
            if (AddRect().Contains(e.Location)) hb = 0;
            if (RefRect().Contains(e.Location)) hb = 1;
            int hm = -1;
            if (ModeSeg(0).Contains(e.Location)) hm = 0;
            if (ModeSeg(1).Contains(e.Location)) hm = 1;
            bool hs = SearchRect().Contains(e.Location);
            if (ih != hoverIdx || hb != hoverBtn || hm != hoverMode) { hoverIdx = ih; hoverBtn = hb; hoverMode = hm; }
            // Shows a hand over any clickable target, an I-beam over the search box, and the
            // default cursor elsewhere.
            Cursor = (ih >= 0 || hb >= 0 || hm >= 0) ? Cursors.Hand : (hs ? Cursors.IBeam : Cursors.Default);
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverIdx = hoverBtn = hoverMode = -1; Cursor = Cursors.Default; }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A right click anywhere opens the window menu at the screen point and does nothing
            // else.
            if (e.Button == MouseButtons.Right) { f.ShowWindowMenu(PointToScreen(e.Location)); return; }
            if (e.Button != MouseButtons.Left) return;
            // Clicking the search box takes keyboard focus so that typing reaches OnKeyPress. Any
            // other left click drops search focus before its own action.
            if (SearchRect().Contains(e.Location)) { searchFocus = true; Focus(); return; }
            searchFocus = false;
            if (ModeSeg(0).Contains(e.Location)) { f.SetRouteMode("all"); Invalidate(); return; }
            if (ModeSeg(1).Contains(e.Location)) { f.SetRouteMode("apps"); Invalidate(); return; }
            if (AddRect().Contains(e.Location)) { f.AddApp(); Invalidate(); return; }
            if (RefRect().Contains(e.Location)) { f.FillApps(); Invalidate(); return; }
            List<int> fl = FilteredIdx();
            Rectangle list = ListRect();
            if (list.Contains(e.Location))
                for (int k = 0; k < fl.Count; k++)
                {
                    Rectangle rr = RowRect(k);
                    // Ticking a program while in all-traffic mode first switches to per-program
                    // mode, then toggles the program by its app index from fl.
                    if (rr.Contains(e.Location) && Hittable(rr)) { if (f.RouteMode != "apps") f.SetRouteMode("apps"); f.ToggleApp(fl[k]); return; }
                }
            // Left clicks that hit nothing on this page fall through to the shared header handler.
            HeaderMouseDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Escape and Enter are claimed as input keys so that OnKeyDown receives them.
            if (keyData == Keys.Escape || keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!searchFocus) return;
            // Char 8 is Backspace. Other accepted input is printable characters, excluding DEL, up
            // to 48 characters. Each edit resets the caret blink and the scroll target, because
            // the filtered list changes and the old offset could exceed its new length.
            if (e.KeyChar == 8) { if (query.Length > 0) query = query.Substring(0, query.Length - 1); caretBlink = 0; scrollTarget = 0; Invalidate(); e.Handled = true; }
            else if (e.KeyChar >= 32 && e.KeyChar != 127 && query.Length < 48)
            {
                query += e.KeyChar;
                caretBlink = 0;
                scrollTarget = 0;
                Invalidate();
                e.Handled = true;
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!searchFocus) return;
            // Escape clears the query and leaves the box. Enter leaves the box but keeps the
            // filter.
            if (e.KeyCode == Keys.Escape) { query = ""; searchFocus = false; Invalidate(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { searchFocus = false; Invalidate(); e.Handled = true; }
        }
        /// <summary>
        /// hover comes from btnHov and sets how far each color is mixed. The primary style changes
        /// only its fill and uses bold ink text. The secondary style also mixes its outline and
        /// text color.
        /// </summary>
        void Btn(Graphics g, Rectangle r, string text, float hover, bool primary)
        {
            if (primary)
            {
                Draw.FillRound(g, r, 10, AnimUtil.Mix(D.Btn, D.White, hover));
                using (Font fb = T.F(9.5f, true)) Draw.TxtC(g, text, fb, D.Ink, r);
            }
            else
            {
                Draw.FillRound(g, r, 10, AnimUtil.Mix(D.Side, D.Raised, hover));
                Draw.StrokeRound(g, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 10, AnimUtil.Mix(D.FieldLine, D.LineHi, hover), 1f);
                using (Font fb = T.F(9.5f, false)) Draw.TxtC(g, text, fb, AnimUtil.Mix(D.Text, D.White, hover), r);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; Draw.Setup(g);
            using (SolidBrush b = new SolidBrush(D.Bg)) g.FillRectangle(b, ClientRectangle);
            PaintHeader(g, "Приложения", "Какие программы пускать через VPN");
            string mode = f.RouteMode;
            string[] mlabels = { "Весь трафик", "По программам" };
            for (int i = 0; i < 2; i++)
            {
                Rectangle r = ModeSeg(i);
                float h = modeHov[i].V, s = modeSel[i].V;
                Color back = AnimUtil.Mix(D.Field, D.Hover, h), selc = AnimUtil.Mix(D.Btn, D.BtnHover, h);
                Draw.FillRound(g, r, 10, AnimUtil.Mix(back, selc, s));
                // The outline is dropped once selection reaches 0.99, since the selected fill then
                // stands on its own.
                if (s < 0.99f) Draw.StrokeRound(g, new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1), 10, AnimUtil.Mix(D.CardLine, D.FieldLine, h), 1f);
                Color txt = AnimUtil.Mix(AnimUtil.Mix(D.Dim, D.Text, h), D.Ink, s);
                using (Font fb = T.F(9f, s > 0.5f)) Draw.TxtC(g, mlabels[i], fb, txt, r);
            }
            string[] wlines;
            using (Font fn = T.F(9f, false))
            {
                Rectangle wr = WarnRect();
                Draw.Card(g, wr);
                WrapText(g, "Отметь программы, которые должны идти через VPN. В режиме «По программам» через VPN идут только отмеченные, остальное — напрямую. В режиме «Весь трафик» через VPN идёт всё.", fn, wr.Width - 40, out wlines);
                // At most three wrapped lines are drawn, at 17 px spacing inside the 88 px card.
                // Any further lines are not shown.
                for (int i = 0; i < wlines.Length && i < 3; i++) Draw.Txt(g, wlines[i], fn, D.Dim, wr.X + 20, wr.Y + 13 + i * 17);
            }
            Rectangle l = ListRect();
            Draw.Card(g, l);
            using (Font ft = T.F(11f, true)) Draw.Txt(g, "Программы", ft, D.Text, l.X + 20, l.Y + 16);
            int on = 0;
            for (int i = 0; i < f.apps.Count; i++) if (f.apps[i].On) on++;
            // In per-program mode, counts checked programs out of all programs, not only the
            // filtered ones. The text is right-aligned 14 px left of the search box.
            using (Font fn = T.F(9f, false)) Draw.TxtR(g, mode == "apps" ? ("выбрано " + on + " из " + f.apps.Count) : "режим: весь трафик", fn, D.Dim, SearchRect().X - 14, l.Y + 21);
            {
                Rectangle r = SearchRect();
                float h = searchHov.V;
                Draw.FillRound(g, r, 9, AnimUtil.Mix(D.Field, D.Raised, h));
                Draw.StrokeRound(g, new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1), 9, searchFocus ? D.Text : AnimUtil.Mix(D.FieldLine, D.LineHi, h), 1f);
                using (Font fs = T.F(9.5f, false))
                {
                    if (query.Length == 0) Draw.Txt(g, "Поиск по программе…", fs, D.Faint, r.X + 12, r.Y + 7);
                    else Draw.TxtClip(g, query, fs, D.Text, r.X + 12, r.Y + 7, r.Width - 24);
                    // Blinks on half-units of accumulated dt. For example, caretBlink 0.3 gives 0
                    // (shown), 0.7 gives 1 (hidden) and 1.2 gives 2 (shown).
                    if (searchFocus && ((int)(caretBlink * 2) % 2 == 0))
                    {
                        // The caret x is clamped to the same width that clips the query text, so
                        // it stays inside the box for long queries.
                        int cx = query.Length > 0 ? Math.Min(Draw.TW(g, query, fs), r.Width - 24) : 0;
                        using (Pen pc = new Pen(D.Text, 1)) g.DrawLine(pc, r.X + 13 + cx, r.Y + 7, r.X + 13 + cx, r.Y + 22);
                    }
                }
            }
            using (Pen ps = new Pen(D.Sep)) g.DrawLine(ps, l.X + 16, l.Y + 48, l.Right - 16, l.Y + 48);
            List<int> shown = FilteredIdx();
            // An empty list and a search with no matches get different messages. The first points
            // to the refresh button.
            if (f.apps.Count == 0)
                using (Font fe = T.F(9.5f, false)) Draw.Txt(g, "список пуст — нажми «Обновить список запущенных»", fe, D.Dim, l.X + 20, l.Y + 60);
            else if (shown.Count == 0)
                using (Font fe = T.F(9.5f, false)) Draw.Txt(g, "ничего не найдено по запросу", fe, D.Dim, l.X + 20, l.Y + 60);
            for (int si = 0; si < shown.Count; si++)
            {
                int i = shown[si];
                AppItem a = f.apps[i];
                Rectangle r = RowRect(si);
                // Rows that stick out past the list's top or bottom are skipped entirely rather
                // than clipped.
                if (r.Top < l.Y + 46 || r.Bottom > l.Bottom - 6) continue;
                // Values are read by app index i, with fallbacks for a frame painted before
                // StepAnim has resized the lists.
                float h = i < rowHov.Count ? rowHov[i].V : 0f, onv = i < rowOn.Count ? rowOn[i].V : (a.On ? 1f : 0f);
                if (h > 0.01f) Draw.FillRound(g, r, 8, Color.FromArgb((int)(h * 255), D.Hover.R, D.Hover.G, D.Hover.B));
                RectangleF checkBox = new RectangleF(r.X + 10, r.Y + 8, 18, 18);
                Draw.FillRound(g, checkBox, 5, AnimUtil.Mix(D.Field, D.Text, onv));
                if (onv < 0.99f) Draw.StrokeRound(g, new RectangleF(checkBox.X + .5f, checkBox.Y + .5f, checkBox.Width - 1, checkBox.Height - 1), 5, D.FieldLine, 1f);
                // The check mark's alpha follows onv, so it fades in and out with the toggle.
                if (onv > 0.01f)
                    using (Pen pc = new Pen(Color.FromArgb((int)(onv * 255), D.Ink), 1.8f))
                    {
                        pc.StartCap = pc.EndCap = LineCap.Round;
                        pc.LineJoin = LineJoin.Round;
                        g.DrawLines(pc, new PointF[] { new PointF(checkBox.X + 4.5f, checkBox.Y + 9.2f), new PointF(checkBox.X + 7.8f, checkBox.Y + 12.5f), new PointF(checkBox.X + 13.6f, checkBox.Y + 5.8f) });
                    }
                // The name is clipped to 190 px, and the path starts just past it at x + 236.
                using (Font fn = T.F(10f, false)) Draw.TxtClip(g, a.Name, fn, D.Text, r.X + 38, r.Y + 8, 190);
                using (Font fp = T.F(8.5f, false)) Draw.TxtClip(g, a.Path, fp, D.Dim, r.X + 236, r.Y + 10, r.Width - 250);
            }
            Btn(g, AddRect(), "+ Добавить приложение", btnHov[0].V, true);
            Btn(g, RefRect(), "Обновить список запущенных", btnHov[1].V, false);
        }
    }
}
