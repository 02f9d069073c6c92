/*
 * Spells out an amount in French words for vouchers. The whole part is split into millions,
 * thousands and a remainder under 1000. The remainder and the thousands are spelled by Below1000,
 * which uses Below100 and the word tables U (0–19) and T (tens). Cents are then added as "et …
 * centimes".
 */
using System;
using System.Collections.Generic;

namespace ObdeTec.Core
{
    /// <summary>French number-to-words for value tickets and vouchers:
    /// "Deux mille sept cent cinquante" style.</summary>
    public static class NumberToWords
    {
        private static readonly string[] U = { "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze",
                                               "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf" };
        private static readonly string[] T = { "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt" };

        private static string Below100(int n)
        {
            if (n < 20) return U[n];
            int t = n / 10, u = n % 10;
            // The seventies and nineties reuse the sixty and eighty words plus the 10–19 word. For
            // example, 71 gives t=7, u=1, so "soixante et onze"; 93 gives "quatre-vingt-treize".
            if (t == 7 || t == 9)   // 70-79, 90-99
                return T[t] + (u == 1 && t == 7 ? " et " : "-") + U[10 + u];
            // Only a bare 80 takes the plural: "quatre-vingts". 81 to 89 fall through to the
            // hyphen form without "et".
            if (u == 0) return T[t] + (t == 8 ? "s" : "");
            if (u == 1 && t != 8) return T[t] + " et un";
            return T[t] + "-" + U[u];
        }

        private static string Below1000(int n)
        {
            int h = n / 100, r = n % 100;
            // "cent" takes an s only when a multiple of a hundred stands alone. 200 becomes "deux
            // cents", but 250 becomes "deux cent cinquante".
            string s = h switch { 0 => "", 1 => "cent", _ => U[h] + " cent" + (r == 0 ? "s" : "") };
            if (r > 0) s += (s.Length > 0 ? " " : "") + Below100(r);
            return s;
        }

        public static string French(double amount)
        {
            string Words(long n)
            {
                if (n == 0) return "zéro";
                var parts = new List<string>();
                long mill = n / 1_000_000; n %= 1_000_000;
                long th = n / 1000; int r = (int)(n % 1000);
                if (mill > 0) parts.Add(Words(mill) + (mill > 1 ? " millions" : " million"));
                // Exactly one thousand is "mille", never "un mille". Before "mille", "cent" and
                // "vingt" take no s: "deux cent mille", "quatre-vingt mille".
                if (th > 0) parts.Add(th == 1 ? "mille" : Below1000((int)th).Replace("cents", "cent").Replace("vingts", "vingt") + " mille");
                if (r > 0) parts.Add(Below1000(r));
                return string.Join(" ", parts);
            }
            long whole = (long)Math.Floor(Math.Abs(amount));
            // The sign is dropped through Math.Abs. Cents are rounded, so 2.999 gives whole=2 and
            // cents=100, which the next line carries into whole=3, cents=0.
            int cents = (int)Math.Round((Math.Abs(amount) - whole) * 100);
            if (cents == 100) { whole++; cents = 0; }
            string s = Words(whole);
            if (cents > 0) s += " et " + Below100(cents) + " centimes";
            return s;
        }
    }
}
