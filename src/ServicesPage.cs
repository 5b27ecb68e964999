/*
 * Shows one card per entry of Services.All in a two-column grid, each with two mode chips and an
 * open-site chip. Mouse moves set hoverCard and hoverBtn, and StepAnim turns those and the mode
 * read from f.cfg into per-chip targets in chipHov and chipSel, which OnPaint reads for colors. A
 * left click on a mode chip writes the mode into f.cfg, saves it and calls f.Reconnect while
 * Core.Running is true. Clicks that hit no chip fall through to HeaderMouseDown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorviZa {
    public class ServicesPage : PageBase {
        /// <summary>
        /// Both stay -1 while the pointer is over no chip; otherwise hoverCard is the service index
        /// and hoverBtn the chip within that card.
        /// </summary>
        int hoverCard = -1, hoverBtn = -1;   // btn: 0 через VPN · 1 напрямую · 2 открыть
        /// <summary>
        /// chipHov holds three entries per service at i * 3 + b, and chipSel holds two at i * 2 +
        /// b, with b numbered as in hoverBtn.
        /// </summary>
        AF[] chipHov, chipSel;

        public ServicesPage(MainForm form) : base(form) {
            chipHov = new AF[Services.All.Length * 3];
            for (int i = 0; i < chipHov.Length; i++) chipHov[i] = new AF(0f);
            chipSel = new AF[Services.All.Length * 2];
            for (int i = 0; i < chipSel.Length; i++) {
                // Even slots are the VPN chip and odd slots the direct chip of service i / 2; the
                // one matching the saved mode starts at 1 and the other at 0.
                string m = (i % 2 == 0) ? "vpn" : "direct";
                chipSel[i] = new AF(Services.Mode(form.cfg, Services.All[i / 2].Key) == m ? 1 : 0);
            }
        }

        // две колонки по 3 карточки
        Rectangle CardRect(int i) {
            int w = ClientSize.Width;
            // Two columns share the width left after 28-pixel side margins and a 16-pixel gap: at
            // width 800, cw is (800 - 72) / 2 = 364, so card 3 (column 1, row 1) sits at x 408, y
            // 214.
            int cw = (w - 56 - 16) / 2;
            int ch = 112;
            int col = i % 2, row = i / 2;
            return new Rectangle(28 + col * (cw + 16), 86 + row * (ch + 16), cw, ch);
        }
        Rectangle ChipVpn(int i)  { var r = CardRect(i); return new Rectangle(r.X + 16,  r.Y + 68, 108, 30); }
        Rectangle ChipDir(int i)  { var r = CardRect(i); return new Rectangle(r.X + 130, r.Y + 68, 104, 30); }
        Rectangle ChipOpen(int i) { var r = CardRect(i); return new Rectangle(r.Right - 96, r.Y + 68, 80, 30); }

        public override bool StepAnim(float dt) {
            bool go = false;
            for (int i = 0; i < Services.All.Length; i++) {
                for (int b = 0; b < 3; b++) {
                    int k = i * 3 + b;
                    chipHov[k].To((hoverCard == i && hoverBtn == b) ? 1 : 0);
                    if (chipHov[k].Step(dt)) go = true;
                }
                // The mode is reread from f.cfg on every step, so a change made by a click shows
                // up on the next step.
                string m = Services.Mode(f.cfg, Services.All[i].Key);
                for (int b = 0; b < 2; b++) {
                    int k = i * 2 + b;
                    chipSel[k].To(((b == 0 && m == "vpn") || (b == 1 && m == "direct")) ? 1 : 0);
                    if (chipSel[k].Step(dt)) go = true;
                }
            }
            return go;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            int hc = -1, hb = -1;
            for (int i = 0; i < Services.All.Length; i++) {
                // Later tests override earlier ones, so where rectangles overlap the last match
                // wins.
                if (ChipVpn(i).Contains(e.Location))  { hb = 0; hc = i; }
                if (ChipDir(i).Contains(e.Location))  { hb = 1; hc = i; }
                if (ChipOpen(i).Contains(e.Location)) { hb = 2; hc = i; }
            }
            if (hc != hoverCard || hb != hoverBtn) {
                hoverCard = hc; hoverBtn = hb;
                Cursor = hb >= 0 ? Cursors.Hand : Cursors.Default;
            }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hoverCard = hoverBtn = -1;
            Cursor = Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // A right click opens the window menu at the pointer's screen position and does
            // nothing else.
            if (e.Button == MouseButtons.Right) { f.ShowWindowMenu(PointToScreen(e.Location)); return; }
            if (e.Button != MouseButtons.Left) return;
            for (int i = 0; i < Services.All.Length; i++) {
                string key = Services.All[i].Key;
                if (ChipVpn(i).Contains(e.Location)) {
                    // The key is "svc." plus the service key; clicking the chip that is already
                    // selected still saves and, while running, reconnects.
                    f.cfg["svc." + key] = "vpn";
                    f.SaveCfg();
                    if (Core.Running) f.Reconnect();
                    Invalidate();
                    return;
                }
                if (ChipDir(i).Contains(e.Location)) {
                    f.cfg["svc." + key] = "direct";
                    f.SaveCfg();
                    if (Core.Running) f.Reconnect();
                    Invalidate();
                    return;
                }
                if (ChipOpen(i).Contains(e.Location)) {
                    try {
                        // Keys are matched as exact strings, and any key not listed opens the
                        // Steam store page.
                        string url = key == "tg" ? "https://t.me"
                                   : key == "music" ? "https://music.yandex.ru"
                                   : key == "yt" ? "https://www.youtube.com"
                                   : key == "discord" ? "https://discord.com/app"
                                   : key == "vk" ? "https://vk.com"
                                   : "https://store.steampowered.com";
                        System.Diagnostics.Process.Start(url);
                    } catch (Exception) { }
                    return;
                }
            }
            HeaderMouseDown(e);
        }

        void ToggleChip(Graphics g, Rectangle r, string text, float hov, float sel) {
            Color bg = AnimUtil.Mix(D.Field, D.Raised, hov);
            // The fill is first mixed from D.Field toward D.Raised by hov, then toward D.Text by
            // sel.
            Draw.FillRound(g, r, 9, AnimUtil.Mix(bg, D.Text, sel));
            // The outline is skipped once sel reaches 0.99, so a fully selected chip has no
            // border.
            if (sel < 0.99f)
                Draw.StrokeRound(g, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 9, AnimUtil.Mix(D.CardLine, D.FieldLine, hov), 1);
            Color fg = AnimUtil.Mix(AnimUtil.Mix(D.Dim, D.Text, hov), D.Ink, sel);
            using (Font fl = T.F(9.5f, sel > 0.5f)) Draw.TxtC(g, text, fl, fg, r);
        }

        void OpenChip(Graphics g, Rectangle r, string text, float hov) {
            Draw.FillRound(g, r, 9, AnimUtil.Mix(D.Side, D.Raised, hov));
            Draw.StrokeRound(g, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 9, AnimUtil.Mix(D.FieldLine, D.LineHi, hov), 1);
            using (Font fl = T.F(9.5f)) Draw.TxtC(g, text, fl, AnimUtil.Mix(D.Text, D.White, hov), r);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Draw.Setup(g);
            using (SolidBrush bb = new SolidBrush(D.Bg)) g.FillRectangle(bb, ClientRectangle);
            PaintHeader(g, "Сервисы", "Что пускать через VPN, а что — напрямую");

            for (int i = 0; i < Services.All.Length; i++) {
                Svc s = Services.All[i];
                Rectangle r = CardRect(i);
                Draw.Card(g, r);
                RectangleF tile = new RectangleF(r.X + 16, r.Y + 18, 38, 38);
                Draw.FillRound(g, tile, 19, D.Field);
                Draw.StrokeRound(g, new RectangleF(tile.X + 0.5f, tile.Y + 0.5f, tile.Width - 1, tile.Height - 1), 19, D.FieldLine, 1);
                // The tile shows the upper-cased first letter of s.Name, so every name must be
                // non-empty: Substring(0, 1) throws on an empty string.
                using (Font fi = T.F(12f, true)) Draw.TxtC(g, s.Name.Substring(0, 1).ToUpperInvariant(), fi, D.Text, new Rectangle(r.X + 16, r.Y + 17, 38, 38));
                // Name and hint start at x + 66, to the right of the tile, and are clipped 16
                // pixels short of the card's right edge.
                using (Font fn = T.F(11.5f, true)) Draw.TxtClip(g, s.Name, fn, D.Text, r.X + 66, r.Y + 18, r.Width - 82);
                using (Font fh = T.F(9f)) Draw.TxtClip(g, s.Hint, fh, D.Dim, r.X + 66, r.Y + 38, r.Width - 82);

                ToggleChip(g, ChipVpn(i), "через VPN", chipHov[i * 3].V, chipSel[i * 2].V);
                ToggleChip(g, ChipDir(i), "напрямую", chipHov[i * 3 + 1].V, chipSel[i * 2 + 1].V);
                OpenChip(g, ChipOpen(i), "Открыть ↗", chipHov[i * 3 + 2].V);
            }
            // Its y, 86 + 3 * 128 + 4 = 474, places the note just below the third card row of the
            // grid that CardRect lays out.
            using (Font f2 = T.F(8.5f)) Draw.Txt(g, "Изменения применяются сразу: правила переписываются в маршрутах ядра.", f2, D.Dim, 30, 86 + 3 * (112 + 16) + 4);
        }
    }
}
