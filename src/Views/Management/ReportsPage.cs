/*
 * Builds a two-pane report screen: a list of fixed SQL reports on the left, and a period toolbar,
 * result grid and totals footer on the right. Picking a report stores it in _current and calls
 * Run, and so does picking a period preset. Run sends the two dates as @f and @t, loads the rows
 * into _dt, binds the grid and fills the footer from Footer. Print and Export only reuse the last
 * _dt and _current, so they do nothing until a report has run once. Editing the dates by hand does
 * not rerun anything until Run is pressed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>
/// Reports grouped by area (Sales / Purchases / Stock) — every report is a SQL block the user can run, print and export.
/// Lines and amounts respect the document type (a “Return” count brings its amounts back).
/// Dates are compared as strings, and the end day is inclusive.
/// </summary>
public class ReportsPage : DockPanel
{
    // Document filters: sales alone, sales with returns.
    private const string SalesDocs = "d.DocumentTypeId=3";
    /// <summary>
    /// Every report that uses this filter also multiplies each amount by -1 when DocumentTypeId is
    /// 4, so returns count against sales: selling 10 of a product and taking back 3 nets to 7.
    /// Payment amounts are the exception: CreateRefund already stores refund payments as negative,
    /// so the two payment reports sum them as stored.
    /// </summary>
    private const string NetDocs   = "d.DocumentTypeId in (3,4)";
    private static readonly List<Report> Reports = new()
    {
        new("Sales", "Report.SalesProducts", $"select p.Code as Code, p.Name as Produit, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.Quantity) as Quantité, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.TotalBeforeTax) as HT, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.TaxAmount) as TVA, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.Total) as TTC, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*(i.Total-i.TaxAmount-i.Quantity*i.ProductCost)) as Marge\r\n" +
            $"            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where {NetDocs} and d.Date>=@f and d.Date<@t group by p.Id order by TTC desc", new[] { 2, 3, 4, 5, 6 }),
        new("Sales", "Report.SalesGroups", $"select coalesce(g.Name,'—') as Groupe, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.Quantity) as Quantité, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.TotalBeforeTax) as HT, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.Total) as TTC\r\n" +
            $"            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId left join ProductGroup g on g.Id=p.GroupId where {NetDocs} and d.Date>=@f and d.Date<@t group by g.Id order by TTC desc", new[] { 1, 2, 3 }),
        new("Sales", "Report.SalesCustomers", $"select coalesce(c.Name,'—') as Client, sum(case when d.DocumentTypeId=3 then 1 else 0 end) as Documents, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*d.TotalBeforeTax) as HT, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*d.Total) as TTC\r\n" +
            $"            from Document d left join Customer c on c.Id=d.CustomerId where {NetDocs} and d.Date>=@f and d.Date<@t group by d.CustomerId order by TTC desc", new[] { 1, 2, 3 }),
        new("Sales", "Report.SalesUsers", $"select trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as Utilisateur, sum(case when d.DocumentTypeId=3 then 1 else 0 end) as Documents, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*d.Total) as TTC\r\n" +
            $"            from Document d left join User u on u.Id=d.UserId where {NetDocs} and d.Date>=@f and d.Date<@t group by d.UserId order by TTC desc", new[] { 1, 2 }),
        new("Sales", "Report.SalesPaymentTypes", $"select pt.Name as Paiement, count(*) as Nombre, sum(p.Amount) as Montant\r\n" +
            $"            from Payment p join PaymentType pt on pt.Id=p.PaymentTypeId join Document d on d.Id=p.DocumentId where {NetDocs} and p.Date>=@f and p.Date<@t group by pt.Id order by Montant desc", new[] { 1, 2 }),
        new("Sales", "Report.SalesPaymentUsers", $"select trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as Utilisateur, pt.Name as Paiement, sum(p.Amount) as Montant\r\n" +
            $"            from Payment p join PaymentType pt on pt.Id=p.PaymentTypeId join Document d on d.Id=p.DocumentId left join User u on u.Id=p.UserId where {NetDocs} and p.Date>=@f and p.Date<@t group by p.UserId, pt.Id order by 1, 2", new[] { 2 }),
        new("Sales", "Report.DailyTotals", "select substr(d.Date,1,10) as Jour, count(*) as Tickets, sum(case when d.DocumentTypeId=3 then d.Total else -d.Total end) as Total, sum(case when d.DocumentTypeId=3 then d.Tax else -d.Tax end) as TVA\r\n" +
            "            from Document d where d.DocumentTypeId in (3,4) and d.Date>=@f and d.Date<@t group by 1 order by 1", new[] { 1, 2, 3 }),
        new("Sales", "Report.Hourly", "select substr(d.Date,12,2)||'h' as Heure, count(*) as Tickets, sum(d.Total) as Total, round(avg(d.Total),2) as PanierMoyen\r\n" +
            "            from Document d where d.DocumentTypeId=3 and d.Date>=@f and d.Date<@t group by 1 order by 1", new[] { 1, 2, 3 }),
        new("Sales", "Report.Invoices", $"select d.Number as Numéro, d.Date as Date, coalesce(c.Name,'') as Client, d.TotalBeforeTax as HT, d.Tax as TVA, d.Total as TTC, case when d.Paid=1 then 'Oui' else 'Non' end as Payé\r\n" +
            $"            from Document d left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=3 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 3, 4, 5 }),
        new("Sales", "Report.ItemList", $"select d.Number as Numéro, d.Date as Date, p.Name as Produit, i.Quantity as Qté, i.Price as Prix, i.Total as Total\r\n" +
            $"            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=3 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 3, 4, 5 }),
        new("Sales", "Report.Tax", $"select t.Name as Taxe, it.Rate as Taux, sum(case when d.DocumentTypeId=4 then -i.TotalBeforeTax else i.TotalBeforeTax end) as Base, sum(case when d.DocumentTypeId=4 then -it.Amount else it.Amount end) as Montant\r\n" +
            $"            from DocumentItemTax it join DocumentItem i on i.Id=it.DocumentItemId join Document d on d.Id=i.DocumentId join Tax t on t.Id=it.TaxId where {NetDocs} and d.Date>=@f and d.Date<@t group by t.Id, it.Rate", new[] { 1, 2, 3 }),
        new("Sales", "Report.Refunds", "select d.Number as Numéro, d.Date as Date, d.Note as Ticket, p.Name as Produit, i.Quantity as Qté, i.Total as Total\r\n" +
            "            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=4 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 4, 5 }),
        new("Sales", "Report.Discounts", "select d.Number as Numéro, d.Date as Date, p.Name as Produit, i.Quantity*i.Price as Brut, i.Total as Net, i.Quantity*i.Price-i.Total as Remise\r\n" +
            "            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=3 and d.Date>=@f and d.Date<@t and (i.Discount>0 or d.Discount>0) order by d.Date", new[] { 3, 4, 5 }),
        new("Sales", "Report.Unpaid", "select d.Number as Numéro, d.Date as Date, d.DueDate as Echéance, coalesce(c.Name,'') as Client, d.Total as Total, ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)\n        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0)) as Payé,\r\n" +
            "            d.Total-((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)\n" +
            "        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0)) as Reste from Document d left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=3 and d.Paid=0 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 4, 5, 6 }),
        new("Sales", "Report.Profit", $"select p.Name as Produit, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.Quantity) as Qté, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.TotalBeforeTax) as VentesHT, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.Quantity*i.ProductCost) as Coût, sum((case when d.DocumentTypeId=4 then -1 else 1 end)*(i.TotalBeforeTax-i.Quantity*i.ProductCost)) as Marge,\r\n" +
            $"            round(case when sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.TotalBeforeTax)<>0 then sum((case when d.DocumentTypeId=4 then -1 else 1 end)*(i.TotalBeforeTax-i.Quantity*i.ProductCost))*100.0/sum((case when d.DocumentTypeId=4 then -1 else 1 end)*i.TotalBeforeTax) else 0 end,2) as MargePct\r\n" +
            $"            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where {NetDocs} and d.Date>=@f and d.Date<@t group by p.Id order by Marge desc", new[] { 1, 2, 3, 4, 5 }),
        new("Sales", "Report.Voided", "select v.Date as Date, p.Name as Produit, v.Quantity as Qté, v.Price as Prix, v.Quantity*v.Price as Total, v.Reason as Motif, v.OrderNumber as Commande, trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as Utilisateur\r\n" +
            "            from PosVoid v left join Product p on p.Id=v.ProductId left join User u on u.Id=v.UserId where v.Date>=@f and v.Date<@t order by v.Date", new[] { 2, 3, 4 }),
        new("Sales", "Report.StartingCash", "select s.Date as Date, trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as Utilisateur, case when s.Type=1 then 'Entrée' else 'Sortie' end as Type, s.Amount*s.Type as Montant, s.Description as Description\r\n" +
            "            from StartingCash s left join User u on u.Id=s.UserId where s.Date>=@f and s.Date<@t order by s.Date", new[] { 3 }),
        new("Sales", "Report.CreditPayments", "select p.Date as Date, d.Number as Document, coalesce(c.Name,'') as Client, pt.Name as Paiement, p.Amount as Montant\r\n" +
            "            from Payment p join Document d on d.Id=p.DocumentId join PaymentType pt on pt.Id=p.PaymentTypeId left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=3 and substr(p.Date,1,10)>substr(d.Date,1,10) and p.Date>=@f and p.Date<@t order by p.Date", new[] { 4 }),

        new("Purchase", "Report.PurchaseSuppliers", "select coalesce(c.Name,'—') as Fournisseur, count(*) as Documents, sum(d.TotalBeforeTax) as HT, sum(d.Tax) as TVA, sum(d.Total) as TTC\r\n" +
            "            from Document d left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=1 and d.Date>=@f and d.Date<@t group by d.CustomerId order by TTC desc", new[] { 1, 2, 3, 4 }),
        new("Purchase", "Report.PurchaseProducts", "select p.Code as Code, p.Name as Produit, sum(i.Quantity) as Qté, round(avg(i.Price),2) as PrixMoyen, sum(i.TotalBeforeTax) as HT, sum(i.Total) as TTC\r\n" +
            "            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=1 and d.Date>=@f and d.Date<@t group by p.Id order by TTC desc", new[] { 2, 3, 4, 5 }),
        new("Purchase", "Report.PurchaseInvoices", "select d.Number as Numéro, d.ExternalNumber as Réf, d.Date as Date, coalesce(c.Name,'') as Fournisseur, d.TotalBeforeTax as HT, d.Tax as TVA, d.Total as TTC, case when d.Paid=1 then 'Oui' else 'Non' end as Payé\r\n" +
            "            from Document d left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=1 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 4, 5, 6 }),
        new("Purchase", "Report.PurchaseUnpaid", "select d.Number as Numéro, d.Date as Date, d.DueDate as Echéance, coalesce(c.Name,'') as Fournisseur, d.Total as Total, d.Total-(select coalesce(sum(Amount),0.0) from Payment where DocumentId=d.Id) as Reste\r\n" +
            "            from Document d left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=1 and d.Paid=0 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 4, 5 }),
        new("Purchase", "Report.PurchaseTax", "select t.Name as Taxe, sum(i.TotalBeforeTax) as Base, sum(it.Amount) as Montant\r\n" +
            "            from DocumentItemTax it join DocumentItem i on i.Id=it.DocumentItemId join Document d on d.Id=i.DocumentId join Tax t on t.Id=it.TaxId where d.DocumentTypeId=1 and d.Date>=@f and d.Date<@t group by t.Id", new[] { 1, 2 }),
        new("Purchase", "Report.StockReturns", "select d.Number as Numéro, d.Date as Date, p.Name as Produit, i.Quantity as Qté, i.Total as Total\r\n" +
            "            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=2 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 3, 4 }),

        new("Stock", "Report.LossDamage", "select d.Number as Numéro, d.Date as Date, p.Name as Produit, i.Quantity as Qté, i.Quantity*i.ProductCost as Valeur, d.Note as Note\r\n" +
            "            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=7 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 3, 4 }),
        new("Stock", "Report.Inventory", "select d.Number as Numéro, d.Date as Date, p.Name as Produit, i.ExpectedQuantity as Attendu, i.Quantity as Compté, i.Quantity-i.ExpectedQuantity as Ecart, (i.Quantity-i.ExpectedQuantity)*i.ProductCost as Valeur\r\n" +
            "            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId where d.DocumentTypeId=6 and d.Date>=@f and d.Date<@t order by d.Date", new[] { 3, 4, 5, 6 }),
        new("Stock", "Report.StockValue", "select g.Name as Groupe, p.Name as Produit, coalesce(s.Quantity,0.0) as Stock, p.Cost as Coût, coalesce(s.Quantity,0.0)*p.Cost as Valeur, coalesce(s.Quantity,0.0)*p.Price as ValeurVente\r\n" +
            "            from Product p left join Stock s on s.ProductId=p.Id left join ProductGroup g on g.Id=p.GroupId where p.IsService=0 and coalesce(s.Quantity,0.0)<>0 order by g.Name, p.Name", new[] { 2, 3, 4, 5 }),
    };

    /// <summary>
    /// Both dates start on today, so the first run of any report covers only the current day until
    /// a preset or date is changed.
    /// </summary>
    private readonly DatePicker _from = new() { SelectedDate = DateTime.Today, Width = 130 };
    private readonly DatePicker _to = new() { SelectedDate = DateTime.Today, Width = 130 };
    /// <summary>
    /// Columns are generated from the SQL aliases, so an alias is both the grid header and the name
    /// that Footer tests and the footer text shows.
    /// </summary>
    private readonly DataGrid _grid = new() { AutoGenerateColumns = true };
    private readonly TextBlock _title = new() { Style = Ui.Style("Title"), FontSize = 17 };
    private readonly TextBlock _footer = new() { FontSize = 14, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Stays null until a report is picked from the list; Run returns early while it is null.
    /// </summary>
    private Report _current;
    /// <summary>
    /// Holds the last result; it is null before the first run, and Print and Export check for that.
    /// </summary>
    private DataTable _dt;
    public ReportsPage()
    {
        // Left: the report list, grouped by area.
        ListBox left = new() { Width = 270, Margin = new System.Windows.Thickness(0, 0, 14, 0) };
        // Tracks the group of the previous entry so a header row is added only when the group
        // changes.
        string lastGroup = null;
        foreach (Report report in Reports)
        {
            if (report.Group != lastGroup)
            {
                // Header rows are disabled and have no Tag, so the selection handler never treats
                // them as a report.
                left.Items.Add(new ListBoxItem { Content = L.T("ReportGroup." + report.Group).ToUpper(), IsEnabled = false, Foreground = Ui.Res("AccentBrush"), FontWeight = System.Windows.FontWeights.Bold, FontSize = 12 });
                lastGroup = report.Group;
            }
            // The Report is kept in Tag; the selection handler reads it back from there.
            left.Items.Add(new ListBoxItem { Content = L.T(report.Key), Tag = report });
        }
        left.SelectionChanged += (_, _) =>
        {
            // Selecting a report runs it at once with the dates currently shown.
            if (left.SelectedItem is ListBoxItem item && item.Tag is Report report) { _current = report; Run(); }
        };
        DockPanel.SetDock(left, Dock.Left);
        Children.Add(left);

        DockPanel right = new();
        // Period toolbar: presets fill the two dates (edit them if needed), then run / print / export.
        WrapPanel top = new() { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        top.Children.Add(new TextBlock { Text = L.T("Period.Preset") + " ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // The order of these labels must match the indexes in the switch below: 0 is today, and 7
        // is last year. SelectedIndex is set before the handler is attached, so it does not
        // trigger a run at start-up.
        ComboBox preset = new() { Width = 150, ItemsSource = new[] { L.T("Period.Today"), L.T("Period.Yesterday"), L.T("Period.ThisWeek"), L.T("Period.LastWeek"), L.T("Period.ThisMonth"), L.T("Period.LastMonth"), L.T("Period.ThisYear"), L.T("Period.LastYear") }, SelectedIndex = 0 };
        preset.SelectionChanged += (_, _) =>
        {
            DateTime t = DateTime.Today;
            // Moves back to Monday by treating DayOfWeek as Monday-based: on Wednesday (3),
            // (3+6)%7 = 2 days back; on Sunday (0), (0+6)%7 = 6 days back to the Monday before.
            DateTime monday = t.AddDays(-(((int)t.DayOfWeek + 6) % 7));
            // Each case gives inclusive start and end days. For example, LastMonth on 15 March
            // gives 1 February to 1 March minus one day, the last day of February. LastWeek runs
            // from the previous Monday to the Sunday before this Monday.
            var (from, to) = preset.SelectedIndex switch
            {
                1 => (t.AddDays(-1), t.AddDays(-1)),
                2 => (monday, t),
                3 => (monday.AddDays(-7), monday.AddDays(-1)),
                4 => (new DateTime(t.Year, t.Month, 1), t),
                5 => (new DateTime(t.Year, t.Month, 1).AddMonths(-1), new DateTime(t.Year, t.Month, 1).AddDays(-1)),
                6 => (new DateTime(t.Year, 1, 1), t),
                7 => (new DateTime(t.Year - 1, 1, 1), new DateTime(t.Year - 1, 12, 31)),
                _ => (t, t),
            };
            // Both pickers are set before Run, so the query reads the new pair and never a mix of
            // old and new dates.
            _from.SelectedDate = from;
            _to.SelectedDate = to;
            Run();
        };
        top.Children.Add(preset);
        top.Children.Add(new TextBlock { Text = "  " + L.T("Period.From") + " ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        top.Children.Add(_from);
        top.Children.Add(new TextBlock { Text = "  " + L.T("Period.To") + " ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        top.Children.Add(_to);
        // Local helper that builds a toolbar button with a left margin, adds it to the toolbar,
        // and calls the given action on click.
        System.Windows.Controls.Button AddTool(string t, System.Action a, string st = null) { System.Windows.Controls.Button btn = Ui.Btn(t, st, (_, _) => a(), 0); btn.Margin = new System.Windows.Thickness(8, 0, 0, 0); top.Children.Add(btn); return btn; }
        AddTool(L.T("Report.Run"), Run, "Accent");
        // Prints the last result with the report title, the chosen period (today when a picker is
        // empty, as in Run), the Right columns and the Footer totals. It passes true as the last
        // argument when the result has more than six columns.
        AddTool(L.T("Btn.Print"), () => { if (_dt != null) Printer.Preview(Printer.BuildTable(L.T(_current.Key), Fmt.Day(_from.SelectedDate ?? DateTime.Today) + " — " + Fmt.Day(_to.SelectedDate ?? DateTime.Today), _dt, _current.Right, Footer(), _dt.Columns.Count > 6), L.T(_current.Key)); });
        // Exports the rows as they were loaded, named after the report title.
        AddTool(L.T("Btn.Export"), () => { if (_dt != null) Csv.Export(_dt, L.T(_current.Key)); });
        DockPanel.SetDock(_title, Dock.Top);
        right.Children.Add(_title);
        DockPanel.SetDock(top, Dock.Top);
        right.Children.Add(top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        right.Children.Add(_footer);
        // The grid is added last so the DockPanel gives it all the space left after the list,
        // toolbar, title and footer.
        right.Children.Add(_grid);
        Children.Add(right);
        // Shows the generic page title until the first report runs and replaces it.
        _title.Text = L.T("Mgmt.Reports");
    }
    private void Run()
    {
        if (_current == null) return;
        _title.Text = L.T(_current.Key);
        // The end date is moved one day forward because the SQL uses Date<@t. With both dates on 5
        // May, f is 5 May and t is 6 May, so any time on 5 May matches and nothing from 6 May
        // does.
        _dt = Db.Table(_current.Sql, new { f = Fmt.D(_from.SelectedDate ?? DateTime.Today), t = Fmt.D((_to.SelectedDate ?? DateTime.Today).AddDays(1)) });
        _grid.ItemsSource = _dt.DefaultView;
        // Footer is computed again here, and the print button computes it once more, so the totals
        // always come from the current _dt.
        string[] foot = Footer();
        // Without totals the footer shows only the row count. Otherwise each Right column is
        // listed with its total, and columns that Footer skipped show an empty value.
        _footer.Text = foot == null ? L.T("Common.Count") + ": " + _dt.Rows.Count : L.T("Common.Count") + ": " + _dt.Rows.Count + "    " + string.Join("    ", _current.Right.Select(i => _dt.Columns[i].ColumnName + ": " + foot[i]));
    }
    /// <summary>Column totals for the report, or null when it has none.</summary>
    private string[] Footer()
    {
        // Returns null when nothing has run yet, when the report turns totals off, or when it has
        // no Right columns; Run then shows only the count.
        if (_dt == null || !_current.Totals || _current.Right.Length == 0) return null;
        // One slot per result column, so the printer can put each total under its own column;
        // columns that are not totalled stay null.
        string[] f = new string[_dt.Columns.Count];
        // The first cell holds the total label. No entry lists column 0 in Right, so a sum never
        // overwrites it.
        f[0] = L.T("Order.Total").ToUpper();
        foreach (int i in _current.Right)
            if (i < _dt.Columns.Count)
            {
                // Which Right columns get summed is decided by the alias, so renaming a column in
                // the SQL changes whether it is totalled.
                string n = _dt.Columns[i].ColumnName;
                // Unit prices, averages, rates, percentages and columns named Coût are left blank,
                // because adding them up across rows would give no meaningful figure.
                if (n.Contains("Pct") || n.Contains("Prix") || n.Contains("Moyen") || n == "Taux" || n == "Coût") continue;
                double s = 0;
                // Adds every numeric cell and skips DBNull, which a SQL sum over no rows returns,
                // so an empty column totals 0.
                foreach (DataRow row in _dt.Rows) if (row[i] is IConvertible && !(row[i] is DBNull)) s += ((IConvertible)row[i]).ToDouble(Fmt.Culture);
                // Formats the total with two decimals in the application culture, the same culture
                // used to read the cells.
                f[i] = s.ToString("N2", Fmt.Culture);
            }
        return f;
    }
    /// <summary>
    /// Right lists zero-based indexes into the result columns; they are used for the footer and
    /// passed to the printer. Totals is true by default, and no entry turns it off.
    /// </summary>
    private record Report(string Group, string Key, string Sql, int[] Right, bool Totals = true);
}
