/*
 * Exposes the current colour theme as named static colours, so drawing code asks D for a role such
 * as Card or Text rather than holding a theme. Each colour is an expression-bodied getter, so no
 * value is cached and a theme switch reaches the next paint unchanged. A separately builds a
 * colour with a clamped alpha.
 */
using System.Drawing;

namespace NorviZa
{
    /// <summary>
    /// Палитра GUI — слой темы.
    /// Все свойства читают активную тему; меняется она только через SetTheme.
    /// </summary>
    internal static class D
    {
        // Слой темы. Меняется через SetTheme; палитра читает активную тему на каждый вызов.
        public static PcTheme T = PcThemes.List[0];

        /// <summary>
        /// Only swaps the theme that later reads return; nothing is repainted here, so callers must
        /// invalidate their views.
        /// </summary>
        public static void SetTheme(string id)
        {
            T = PcThemes.Get(id);
        }

        public static Color Bg => T.Bg;
        public static Color Side => T.Side;
        public static Color SideLine => T.SideLine;
        public static Color Card => T.Card;
        public static Color CardLine => T.CardLine;
        public static Color Field => T.Field;
        public static Color FieldLine => T.FieldLine;

        public static Color Hover => T.Hover;
        public static Color Active => T.Active;

        public static Color Text => T.Text;
        public static Color Dim => T.Dim;
        public static Color Faint => T.Faint;

        public static Color White => T.White;
        public static Color Ink => T.Ink;

        public static Color OrbOff => T.OrbOff;
        public static Color Ring => T.Ring;
        public static Color OrbEdge => T.OrbEdge;
        public static Color Glow => T.Glow;
        public static Color Sep => T.Sep;

        /// <summary>Цвет c с прозрачностью a (ограничена диапазоном 0..255).</summary>
        public static Color A(Color c, int a)
        {
            // Clamping keeps Color.FromArgb from throwing on out-of-range alpha: A(c, 300) gives
            // alpha 255 and A(c, -5) gives 0.
            if (a < 0) a = 0;
            if (a > 255) a = 255;
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        // Токены поверхностей, строк списков и кнопок.

        public static Color Raised => T.Raised;
        public static Color RaisedHi => T.RaisedHi;
        public static Color LineHi => T.LineHi;
        public static Color LineMid => T.LineMid;
        public static Color RowBase => T.RowBase;

        public static Color Btn => T.Btn;
        public static Color BtnHover => T.BtnHover;
        public static Color BtnDisabled => T.BtnDisabled;
        public static Color BtnBusy => T.BtnBusy;

        public static Color ToggleOff => T.ToggleOff;
        public static Color ToggleOffHover => T.ToggleOffHover;
    }
}
