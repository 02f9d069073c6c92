using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObdeTec.Core
{
    /// <summary>
    /// Construit les documents imprimés (reçus, factures, rapports) ligne par ligne dans Doc.
    /// Chaque ligne posée ici est gardée pour refaire le reçu entier en un seul élément (Visual).
    /// </summary>
    public class DocBuilder
    {
        private readonly double _width, _size;
        private readonly List<Func<UIElement>> _parts = new();

        public FlowDocument Doc { get; }
        /// <summary>Le document contient un tableau : il s'imprime page par page, jamais en image.</summary>
        public bool HasGrid { get; private set; }

        public DocBuilder(double pageWidth, double fontSize)
        {
            _width = pageWidth;
            _size = fontSize;
            Doc = new FlowDocument
            {
                PageWidth = pageWidth, ColumnWidth = pageWidth, FontSize = fontSize,
                Foreground = Brushes.Black, Background = Brushes.White, Tag = this
            };
        }

        /// <summary>Le constructeur qui a fait ce document, sinon null.</summary>
        public static DocBuilder? Of(FlowDocument doc) => doc.Tag as DocBuilder;

        /// <summary>Le reçu entier en un seul élément, refait à chaque appel (impression en image, aperçu).</summary>
        public UIElement Visual
        {
            get
            {
                var panel = new StackPanel { Background = Brushes.White };
                TextElement.SetFontFamily(panel, Doc.FontFamily);
                foreach (var part in _parts) panel.Children.Add(part());
                return panel;
            }
        }

        private void Add(Func<UIElement> part)
        {
            _parts.Add(part);
            Doc.Blocks.Add(new BlockUIContainer(part()) { Margin = new Thickness(0) });
        }

        private TextBlock Line(string? text, bool bold, double size) => new TextBlock
        {
            Text = text ?? "", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = size > 0 ? size : _size
        };

        public void Image(byte[] png, double width) =>
            Add(() => new System.Windows.Controls.Image { Source = Ui.Image(png), Width = width, HorizontalAlignment = HorizontalAlignment.Center });

        public void Center(string? text, bool bold = false, double size = 0) =>
            Add(() => { var t = Line(text, bold, size); t.TextAlignment = TextAlignment.Center; return t; });

        public void Text(string? text, bool bold = false, double size = 0) => Add(() => Line(text, bold, size));

        /// <summary>Libellé à gauche, valeur à droite.</summary>
        public void Row(string? left, string? right, bool bold = false, double size = 0) => Add(() =>
        {
            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var r = Line(right, bold, size);
            r.Margin = new Thickness(8, 0, 0, 0);
            System.Windows.Controls.Grid.SetColumn(r, 1);
            g.Children.Add(Line(left, bold, size));
            g.Children.Add(r);
            return g;
        });

        /// <summary>Ligne du caractère [c] sur toute la largeur (le surplus est coupé au bord).</summary>
        public void Sep(char c) => Add(() =>
        {
            var t = Line(new string(c, (int)(_width / (_size * 0.25))), false, 0);
            t.TextWrapping = TextWrapping.NoWrap;
            return t;
        });

        public void Space(double h) => Add(() => new Border { Height = h });

        /// <summary>
        /// Tableau : ligne d'en-tête, lignes, puis ligne de total si [footer] (une cellule par
        /// colonne, null = vide). Les colonnes [rightAlignedColumns] sont alignées à droite.
        /// </summary>
        public void Grid(string?[] headers, IEnumerable<string?[]> rows, double[] relativeWidths, int[] rightAlignedColumns, string?[]? footer)
        {
            HasGrid = true;
            var table = new Table { CellSpacing = 0 };
            foreach (double w in relativeWidths) table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            void AddRow(string?[] cells, bool bold)
            {
                var row = new TableRow();
                if (bold) row.Background = Brushes.Gainsboro;
                for (int i = 0; i < cells.Length; i++)
                    row.Cells.Add(new TableCell(new Paragraph(new Run(cells[i] ?? "")) { Margin = new Thickness(0) })
                    {
                        Padding = new Thickness(4, 2, 4, 2),
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0, 0, 0, 0.5),
                        TextAlignment = rightAlignedColumns.Contains(i) ? TextAlignment.Right : TextAlignment.Left,
                        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
                    });
                group.Rows.Add(row);
            }

            AddRow(headers, true);
            foreach (var r in rows) AddRow(r, false);
            if (footer != null) AddRow(footer, true);
            Doc.Blocks.Add(table);
        }

        /// <summary>Tableau d'un DataTable : colonnes de même largeur, nombres décimaux à deux décimales.</summary>
        public void Grid(DataTable dt, int[]? rightAlignedColumns, string?[]? footer)
        {
            var cols = dt.Columns.Cast<DataColumn>().ToArray();
            Grid(cols.Select(c => c.ColumnName).ToArray(),
                 dt.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v is double d ? d.ToString("N2", Fmt.Culture) : Convert.ToString(v, Fmt.Culture)).ToArray()),
                 cols.Select(_ => 1.0).ToArray(), rightAlignedColumns ?? Array.Empty<int>(), footer);
        }
    }
}
