/*
 * The colour themes that D reads. A theme is given by a few base colours (background, card, text,
 * accent and ink, the colour drawn on top of the accent); every other role is blended from them, so
 * all themes keep the same contrast steps.
 */
using System.Drawing;

namespace NorviZa
{
    public class PcTheme
    {
        public string Id, Title;
        public Color Bg, Side, SideLine, Card, CardLine, Field, FieldLine, Hover, Active, Text, Dim, Faint,
            White, Ink, OrbOff, Ring, OrbEdge, Glow, Sep, Raised, RaisedHi, LineHi, LineMid, RowBase,
            Btn, BtnHover, BtnDisabled, BtnBusy, ToggleOff, ToggleOffHover;

        public PcTheme(string id, string title, Color bg, Color card, Color text, Color accent, Color ink)
        {
            Id = id; Title = title;
            Bg = bg; Card = card; Text = text; White = accent; Ink = ink; Glow = accent;
            Side = AnimUtil.Mix(bg, card, 0.5f);
            SideLine = On(0.07f); CardLine = On(0.08f); Sep = On(0.06f); Ring = On(0.06f);
            Field = On(0.04f); FieldLine = On(0.13f); RowBase = On(0.02f);
            Hover = On(0.05f); Active = On(0.09f); Raised = On(0.08f); RaisedHi = On(0.12f);
            LineMid = On(0.2f); LineHi = On(0.3f); OrbOff = Field; OrbEdge = On(0.18f);
            Dim = AnimUtil.Mix(bg, text, 0.55f); Faint = AnimUtil.Mix(bg, text, 0.33f);
            Btn = text; BtnHover = accent; BtnDisabled = On(0.1f); BtnBusy = On(0.7f);
            ToggleOff = On(0.1f); ToggleOffHover = On(0.16f);
        }

        /// <summary>The card colour with share t of the text colour blended in.</summary>
        Color On(float t) { return AnimUtil.Mix(Card, Text, t); }
    }

    public static class PcThemes
    {
        /// <summary>List[0], the dark graphite theme, is the default.</summary>
        public static readonly PcTheme[] List = {
            new PcTheme("graphite", "Графит", Color.FromArgb(14, 15, 18), Color.FromArgb(22, 24, 28), Color.FromArgb(233, 235, 239), Color.White, Color.FromArgb(14, 15, 18)),
            new PcTheme("midnight", "Полночь", Color.FromArgb(10, 15, 32), Color.FromArgb(18, 26, 48), Color.FromArgb(226, 234, 255), Color.FromArgb(170, 200, 255), Color.FromArgb(10, 15, 32)),
            new PcTheme("light", "Светлая", Color.FromArgb(240, 241, 244), Color.White, Color.FromArgb(21, 23, 27), Color.Black, Color.White),
            new PcTheme("black", "Чёрная", Color.Black, Color.FromArgb(12, 12, 12), Color.FromArgb(242, 242, 242), Color.White, Color.Black)
        };

        /// <summary>The theme with this id, or List[0] for an unknown one.</summary>
        public static PcTheme Get(string id)
        {
            foreach (PcTheme t in List) if (t.Id == id) return t;
            return List[0];
        }
    }
}
