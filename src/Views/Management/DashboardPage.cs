/*
 * Builds a read-only sales dashboard as a scrolling WPF page, assembling its whole visual tree
 * once in the constructor from SQLite queries run at that moment. The page has three parts: four
 * headline cards for today and the current month, two bar charts for monthly and hourly sales, and
 * three ranked lists covering the last 30 days. DashboardPage runs the queries through Db and
 * wraps each result in a titled card. The static Chart class turns (label, value) lists into bar
 * shapes without any charting library, so changing a query's result shape means changing the
 * matching Chart call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ObdeTec.Core;

namespace ObdeTec.Views.Management
{
    public class DashboardPage : ScrollViewer
    {
        public DashboardPage()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var root = new StackPanel();

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            header.Children.Add(new TextBlock { Text = L.T("Mgmt.Dashboard"), Style = Ui.Style("Title") });
            root.Children.Add(header);

            var now = DateTime.Today;
            var month = new DateTime(now.Year, now.Month, 1);
            var kpis = new UniformGrid { Columns = 4, Margin = new Thickness(-6, 0, -6, 12) };

            // Net adds type 3 documents and subtracts type 4 documents over the half-open range
            // [f, t), so t is exclusive; with no matching rows, sum returns null and the result
            // falls back to 0.
            double Net(DateTime f, DateTime t) => Db.Scalar<double?>("select sum(case when DocumentTypeId=3 then Total else -Total end) from Document where DocumentTypeId in (3,4) and Date>=@f and Date<@t", new { f = Fmt.D(f), t = Fmt.D(t) }) ?? 0;
            // Count counts only type 3 documents, so the type 4 documents that reduce Net are not
            // counted as receipts.
            long Count(DateTime f, DateTime t) => Db.Scalar<long>("select count(*) from Document where DocumentTypeId=3 and Date>=@f and Date<@t", new { f = Fmt.D(f), t = Fmt.D(t) });

            var today = Net(now, now.AddDays(1)); var yesterday = Net(now.AddDays(-1), now);
            // thisMonth runs from the 1st through the end of today, while lastMonth covers the
            // whole previous month up to the 1st of this one.
            var thisMonth = Net(month, now.AddDays(1)); var lastMonth = Net(month.AddMonths(-1), month);
            var cnt = Count(now, now.AddDays(1)); var cntM = Count(month, now.AddDays(1));

            // Kpi is a local helper that captures kpis and adds each card to it in call order,
            // which decides the card's position in the four-column grid.
            void Kpi(string label, string value, string sub, Brush accent)
            {
                var card = new Border { Style = Ui.Style("Card"), Margin = new Thickness(6), BorderBrush = accent, BorderThickness = new Thickness(0, 3, 0, 0) };
                var s = new StackPanel();
                s.Children.Add(new TextBlock { Text = label, Style = Ui.Style("MutedText"), FontSize = 13 });
                s.Children.Add(new TextBlock { Text = value, FontSize = 26, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 2) });
                s.Children.Add(new TextBlock { Text = sub, Style = Ui.Style("MutedText") });
                card.Child = s; kpis.Children.Add(card);
            }
            Kpi(L.T("Dash.Today"), Fmt.MoneyC(today), L.T("Dash.Yesterday") + ": " + Fmt.Money(yesterday), Ui.Res("AccentBrush"));
            Kpi(L.T("Dash.ThisMonth"), Fmt.MoneyC(thisMonth), L.T("Dash.LastMonth") + ": " + Fmt.Money(lastMonth), Ui.Res("SuccessBrush"));
            Kpi(L.T("Dash.Receipts"), cnt.ToString(), L.T("Dash.ThisMonth") + ": " + cntM, Ui.Res("Warning"));
            // Average basket is month net sales divided by month receipt count, e.g. 12,000 over
            // 300 receipts gives 40; with no receipts it shows 0 rather than dividing by zero.
            Kpi(L.T("Dash.AvgBasket"), Fmt.MoneyC(cntM > 0 ? thisMonth / cntM : 0), L.T("Dash.ThisMonth"), Ui.Brush("#8E24AA", "#38404A"));
            root.Children.Add(kpis);

            // LAYOUT
            var layout = new Grid();
            // The two chart cards sit in star columns in a 3:2 ratio with a fixed 14-pixel gap;
            // the monthly card takes column 0 by default.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            // Lists the 12 months oldest first, ending with the current one: i = 0 gives month
            // minus 11 and i = 11 gives month itself. Each month runs its own Net query, so the
            // current month here is only partial.
            var last12 = Enumerable.Range(0, 12).Select(i => month.AddMonths(i - 11)).Select(m => (m.ToString("MMM", Fmt.Culture), Net(m, m.AddMonths(1)))).ToList();
            layout.Children.Add(Card(L.T("Dash.MonthlySales"), Chart.Bars(last12, 240, Ui.Res("AccentBrush"))));
            // substr takes the two characters at 1-based positions 12–13 of the stored Date text
            // as the group key, and only type 3 documents from the last 30 days are summed.
            var hourly = Db.Query<(string, double)>("select substr(Date,12,2), sum(Total) from Document where DocumentTypeId=3 and Date>=@f group by 1 order by 1", new { f = Fmt.D(now.AddDays(-30)) }).ToDictionary(x => x.Item1, x => x.Item2);
            // Range(6, 18) yields hours 06 through 23. Keys are zero-padded so that they match the
            // two-character text keys, and an hour with no sales shows 0. Each total is divided by
            // 30 to give a per-day average.
            var hours = Enumerable.Range(6, 18).Select(h => (h.ToString("00"), hourly.TryGetValue(h.ToString("00"), out var v) ? v / 30 : 0)).ToList();
            var hr = Card(L.T("Dash.HourlySales"), Chart.Bars(hours, 240, Ui.Res("SuccessBrush"))); Grid.SetColumn(hr, 2); layout.Children.Add(hr);
            root.Children.Add(layout);

            // LISTS
            var lists = new UniformGrid { Columns = 3, Margin = new Thickness(-7, 7, -7, 0) };
            var since = Fmt.D(now.AddDays(-30));
            // Each list ranks the top 8 by summed totals of type 3 documents since the same cutoff
            // 30 days back. The 7 passed to Card is its margin, which offsets the grid's negative
            // margin.
            lists.Children.Add(Card(L.T("Dash.TopProducts"), Chart.HBars(Db.Query<(string, double)>("select p.Name, sum(i.Total) as T from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=3 and d.Date>=@f30 group by p.Id order by T desc limit 8", new { f30 = since }), Ui.Res("AccentBrush")), 7));
            // The left join keeps products with no group; they all fall into one null group id and
            // show the dash label.
            lists.Children.Add(Card(L.T("Dash.TopGroups"), Chart.HBars(Db.Query<(string, double)>("select coalesce(g.Name,'—'), sum(i.Total) as T from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId left join ProductGroup g on g.Id=p.GroupId where d.DocumentTypeId=3 and d.Date>=@f30 group by g.Id order by T desc limit 8", new { f30 = since }), Ui.Res("Warning")), 7));
            // This list sums whole document totals instead of line totals, and the inner join
            // leaves out documents with no customer.
            lists.Children.Add(Card(L.T("Dash.TopCustomers"), Chart.HBars(Db.Query<(string, double)>("select c.Name, sum(d.Total) as T from Document d join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=3 and d.Date>=@f30 group by c.Id order by T desc limit 8", new { f30 = since }), Ui.Brush("#8E24AA", "#38404A")), 7));
            root.Children.Add(lists);

            root.Children.Add(new TextBlock { Text = L.T("Dash.Last30"), Style = Ui.Style("MutedText"), Margin = new Thickness(0, 8, 0, 0) });
            Content = root;
        }

        /// <summary>
        /// Card stacks a bold title above the given content inside a Border styled as a card, and
        /// margin defaults to none.
        /// </summary>
        static Border Card(string title, UIElement content, double margin = 0)
        {
            var b = new Border { Style = Ui.Style("Card"), Margin = new Thickness(margin) };
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            s.Children.Add(content);
            b.Child = s; return b;
        }
    }

    // ---- simple vector charts (no library) ----
    public static class Chart
    {
        public static UIElement Bars(List<(string label, double value)> data, double height, Brush fill)
        {
            // The floor of 1 keeps the scale non-zero. Both callers pass 12 or 18 items, so data
            // is never empty here.
            double max = Math.Max(1, data.Max(d => d.value));
            var g = new Grid { Height = height };
            for (int i = 0; i < data.Count; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < data.Count; i++)
            {
                var (label, v) = data[i];
                var col = new DockPanel { Margin = new Thickness(3, 0, 3, 0) };
                var lab = new TextBlock { Text = label, FontSize = 11, Foreground = Ui.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center };
                // The label is docked first, so it holds the bottom row, and the value area fills
                // the space above it.
                DockPanel.SetDock(lab, Dock.Bottom);
                col.Children.Add(lab);
                var stack = new DockPanel();
                // Height scales by value over the largest value inside height minus 40, which
                // leaves room for the text. For example, with height 240, max 1000 and v 250, the
                // bar is 200 × 0.25 = 50. A zero or negative value still draws a 2-pixel stub.
                var bar = new Rectangle { Fill = fill, RadiusX = 3, RadiusY = 3, Height = Math.Max(2, (height - 40) * v / max), VerticalAlignment = VerticalAlignment.Bottom, ToolTip = Fmt.Money(v) };
                DockPanel.SetDock(bar, Dock.Bottom);
                stack.Children.Add(bar);
                // Values of 1000 and above are shortened, so 1500 shows as "1.5k", while smaller
                // values are rounded to whole numbers.
                stack.Children.Add(new TextBlock { Text = v >= 1000 ? (v / 1000).ToString("0.#") + "k" : v.ToString("0"), FontSize = 10, Foreground = Ui.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom });
                col.Children.Add(stack);
                Grid.SetColumn(col, i);
                g.Children.Add(col);
            }
            return g;
        }

        public static UIElement HBars(List<(string label, double value)> data, Brush fill)
        {
            var panel = new StackPanel();
            // An empty list shows a localized "no data" line instead of reaching Max, which would
            // fail on an empty sequence.
            if (data.Count == 0) { panel.Children.Add(new TextBlock { Text = L.T("Dash.NoData"), Style = Ui.Style("MutedText") }); return panel; }
            double max = Math.Max(1, data.Max(d => d.value));
            foreach (var (label, v) in data)
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                var val = new TextBlock { Text = Fmt.Money(v), Width = 90, TextAlignment = TextAlignment.Right, FontSize = 12 };
                DockPanel.SetDock(val, Dock.Right);
                row.Children.Add(val);
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = label, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
                var track = new Grid { Height = 6, Margin = new Thickness(0, 2, 8, 0) };
                // Two star columns split the track in the ratio v : max − v, and the fill Border
                // sits in column 0. For example, with max 500 and v 200 the bar covers 40% of the
                // track; the row with the largest value fills it.
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(v, GridUnitType.Star) });
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, max - v), GridUnitType.Star) });
                track.Children.Add(new Border { Background = fill, CornerRadius = new CornerRadius(3) });
                inner.Children.Add(track);
                row.Children.Add(inner);
                panel.Children.Add(row);
            }
            return panel;
        }
    }
}
