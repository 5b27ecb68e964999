/*
 * Human-readable sizes and speeds in the units the interface shows.
 */
using System.Globalization;

namespace NorviZa.Libs
{
    public static class Gfx
    {
        static readonly string[] Units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };

        /// <summary>1536 gives "1,5 КБ"; bytes under 1024 stay whole ("512 Б").</summary>
        public static string Size(long bytes)
        {
            double v = bytes < 0 ? 0 : bytes;
            int u = 0;
            while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 ? "0" : (u >= 3 ? "0.##" : "0.#"), CultureInfo.GetCultureInfo("ru-RU")) + " " + Units[u];
        }

        public static string Speed(long bytesPerSecond)
        {
            return Size(bytesPerSecond) + "/с";
        }
    }
}
