using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObdeTec.Core
{
    /// <summary>
    /// Code-barres Code 128 : jeu C pour une suite de chiffres (deux chiffres par symbole, le
    /// dernier chiffre d'un nombre impair passe au jeu B), jeu B sinon.
    /// </summary>
    public static class Barcode128
    {
        // Largeurs barre/espace/... (en modules) des symboles 0 à 105 ; 106 = stop
        private static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        /// <summary>Largeurs des barres et espaces : départ, données, clé modulo 103, stop.</summary>
        internal static string Widths(string value)
        {
            var codes = new List<int>();
            if (value.All(char.IsAsciiDigit))
            {
                codes.Add(105);   // départ C
                int n = value.Length - value.Length % 2;
                for (int i = 0; i < n; i += 2) codes.Add((value[i] - '0') * 10 + value[i + 1] - '0');
                if (n < value.Length) { codes.Add(100); codes.Add(value[n] - 32); }   // passage au jeu B
            }
            else
            {
                codes.Add(104);   // départ B
                codes.AddRange(value.Select(ch => ch - 32));
            }
            int sum = codes[0];
            for (int i = 1; i < codes.Count; i++) sum += codes[i] * i;
            codes.Add(sum % 103);
            codes.Add(106);
            return string.Concat(codes.Select(k => Patterns[k]));
        }

        /// <summary>Dessine le code-barres sur [width] x [height], avec 10 modules de marge blanche de chaque côté.</summary>
        public static UIElement Render(string value, double width, double height)
        {
            string w = Widths(value);
            double module = width / (w.Sum(c => c - '0') + 20);
            var bars = new GeometryGroup();
            double x = 10 * module;
            for (int i = 0; i < w.Length; i++)
            {
                double bw = (w[i] - '0') * module;
                if (i % 2 == 0) bars.Children.Add(new RectangleGeometry(new Rect(x, 0, bw, height)));
                x += bw;
            }
            return new System.Windows.Shapes.Path { Data = bars, Fill = Brushes.Black, Width = width, Height = height, FlowDirection = FlowDirection.LeftToRight };
        }
    }
}
