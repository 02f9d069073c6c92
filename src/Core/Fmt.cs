/*
 * Formats money, quantities and dates for display with French conventions. The number of decimals
 * and the currency come from Settings on each call. It also parses numbers typed with either ","
 * or "." as the decimal mark.
 */
using System;
using System.Globalization;

namespace ObdeTec.Core
{
    public static class Fmt
    {
        public static CultureInfo Culture = CultureInfo.GetCultureInfo("fr-FR");

        public static string Money(double v) => v.ToString("N" + Settings.Decimals, Culture);
        public static string MoneyC(double v) => Money(v) + " " + Settings.Currency;
        /// <summary>
        /// Whole quantities show no decimals and others show three: 2 gives "2" and 1.5 gives
        /// "1,500".
        /// </summary>
        public static string Qty(double v) => v.ToString(v % 1 == 0 ? "N0" : "N3", Culture);
        public static double Round(double v) => Math.Round(v, Settings.Decimals, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Produces the same text layout that DbWire uses to send DateTime values.
        /// </summary>
        public static string D(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");
        public static string Day(DateTime d) => d.ToString("dd/MM/yyyy");
        public static string DayTime(DateTime d) => d.ToString("dd/MM/yyyy HH:mm");
        public static string Now => D(DateTime.Now);

        public static bool TryParse(string? s, out double v)
        {
            // fr-FR groups digits with no-break or narrow spaces, so all three kinds of space are
            // removed and the comma becomes a point. For example, "1 234,50" parses as 1234.5.
            s = (s ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
            s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }

        public static double Parse(string? s, double def = 0) => TryParse(s, out var v) ? v : def;
    }
}
