/*
 * Lists sales and return documents in a chosen date range, colors each row by whether it is paid,
 * an open credit or a return, shows the selected document's items beside it, and sums the period
 * in a footer. The constructor builds the layout. It sends Refresh, Enter in the search box and
 * the initial call to Load, and sends selection changes to ShowItems. Load fills Row objects whose
 * computed Kind and Balance drive both the row triggers and the footer. In pick mode the window
 * hands back a document through Picked and DialogResult; otherwise its buttons reprint, preview,
 * email, change the customer or edit. Editing runs EditSale, which checks its preconditions, opens
 * the editor and then calls SettleEdit to bring the payments into line with the new total.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObdeTec.Core;
using ObdeTec.Views.Management;

namespace ObdeTec.Views;

/// <summary>
/// History widget: select a period and view sales / refunds / credits.
/// </summary>
public class SalesHistoryWindow : Window
{
    /// <summary>
    /// A query row, extended with properties computed from Total and PaidAmount. For example, Total
    /// 100 and PaidAmount 60 give Kind 1 and Balance 40, while a fully paid sale gives Kind 0 and
    /// Balance 0.
    /// </summary>
    public class Row : Document
    {
        // Kind: 0 = paid, 1 = open credit, 2 = return (DocumentTypeId==4).
        public double Balance => Kind == 1 ? Fmt.Round(Total - PaidAmount) : 0;
        /// <summary>
        /// Refund is tested first, so a return is always Kind 2 and never a credit, whatever it has
        /// been paid. The 0.005 margin keeps rounding leftovers below a cent from turning a paid
        /// sale into a credit.
        /// </summary>
        public int Kind => DocumentTypeId == DocTypes.Refund ? 2
                          : Fmt.Round(Total - PaidAmount) > 0.005 ? 1 : 0;
        public string Status => L.T(Kind switch { 1 => "History.StatusCredit", 2 => "History.StatusReturn", _ => "History.StatusPaid" });
    }
    private readonly DataGrid _grid, _items;
    private readonly DatePicker _from, _to;
    private readonly TextBox _search;
    private readonly TextBlock _summary;

    /// <summary>
    /// Set only in pick mode, by the double click or the pick button, and always together with
    /// DialogResult = true.
    /// </summary>
    public Document? Picked { get; private set; }

    public SalesHistoryWindow(bool pickMode = false)
    {
        // Both dates start at today, so the first Load shows only today's documents.
        _from = new DatePicker { SelectedDate = DateTime.Today, Width = 140 };
        _to = new DatePicker { SelectedDate = DateTime.Today, Width = 140 };
        _search = new TextBox { Width = 200 };
        _summary = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };

        // Window size, limited to the work area.
        var wa = SystemParameters.WorkArea;
        // A 1366 x 728 work area, for example, gives a window of 1346 x 708 instead of 1500 x 860.
        Ui.Setup(this, L.T("Menu.SalesHistory"), Math.Min(1500, wa.Width - 20), Math.Min(860, wa.Height - 20));

        var (outer, main) = Ui.Fill(this, L.T("Menu.SalesHistory"));

        // Period, search and refresh bar
        var top = new DockPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        bar.Children.Add(new TextBlock { Text = L.T("Period.From") + " ", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_from);
        bar.Children.Add(new TextBlock { Text = "  " + L.T("Period.To") + " ", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_to);
        bar.Children.Add(new TextBlock { Text = "   " + L.T("Btn.Search") + " ", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(_search);
        bar.Children.Add(Ui.Btn(L.T("Btn.Refresh"), "Accent", (_, _) => Load(), 100));
        DockPanel.SetDock(bar, Dock.Top);
        top.Children.Add(bar);

        // Keeps the color's RGB and replaces only its alpha, so the same hue serves as a faint row
        // background.
        SolidColorBrush Tint(Color bg, byte by) => new(Color.FromArgb(by, bg.R, bg.G, bg.B));

        var cols = new Grid();
        // Documents table first, then the items of the selected document.
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });
        // A 10-pixel gutter column; _grid stays in column 0 by default and _items is placed in
        // column 2.
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 260 });
        var colStatus = Grids.Col(L.T("History.Status"), "Status", 95, resizable: false);
        // Remaining balance; empty when nothing remains.
        var colBalance = Grids.Col(L.T("Credit.Balance"), "Balance", 85, "{0:#,##0.00;-#,##0.00;''}", center: true, resizable: false);
        // The binding paths must match Row members or aliases from the Load query (CustomerName,
        // UserName, PaymentTypes, PaidAmount). Balance is 0 on every row that is not a credit, so
        // the zero section of its format leaves those cells blank.
        _grid = Grids.New(
            Grids.Col(L.T("Document.Number"), "Number", 115, resizable: false),
            Grids.Col(L.T("Document.Date"), "Date", 128, "{0:dd/MM/yyyy HH:mm}", resizable: false),
            Grids.Col(L.T("Order.Customer"), "CustomerName", 1, star: true),
            Grids.Col(L.T("Order.User"), "UserName", 80, resizable: false),
            Grids.Col(L.T("Payment.Type"), "PaymentTypes", 100, resizable: false),
            Grids.Col(L.T("Order.Total"), "Total", 85, "{0:N2}", center: true, resizable: false),
            Grids.Col(L.T("Document.PaidAmount"), "PaidAmount", 85, "{0:N2}", center: true, resizable: false),
            colBalance,
            colStatus);
        // Index 2 is the star-sized customer column, kept readable when the window narrows.
        _grid.Columns[2].MinWidth = 90;
        _grid.RowHeight = 38;
        // Line color per kind: paid is green, credit is red, return is orange.
        Color cGreen = Color.FromRgb(46, 125, 50), cRed = Color.FromRgb(211, 47, 47), cOrange = Color.FromRgb(239, 108, 0);
        // Based on the theme's DataGridRow style, so the triggers below extend the theme instead
        // of replacing it.
        var rowStyle = new Style(typeof(DataGridRow), (Style)FindResource(typeof(DataGridRow)));
        var stStatus = new Style(typeof(TextBlock));
        stStatus.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        stStatus.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        var stBal = new Style(typeof(TextBlock));
        stBal.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
        stBal.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        stBal.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(cRed)));
        // For each kind, one trigger tints the row background and another gives the status text
        // the full color; both read the Kind property of the bound Row.
        foreach (var (k, c) in new[] { (0, cGreen), (1, cRed), (2, cOrange) })
        {
            var rowTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Kind"), Value = k };
            rowTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Tint(c, 0x2E)));
            rowStyle.Triggers.Add(rowTrigger);
            var statusTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Kind"), Value = k };
            statusTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(c)));
            stStatus.Triggers.Add(statusTrigger);
        }
        // Selected line: theme selection color (highlighted) instead of the default blue.
        var sel = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Control.BackgroundProperty, Ui.Res("Selection")));
        // Added after the Kind triggers; in WPF a later trigger wins when several apply, so a
        // selected row shows the selection color over its tint.
        rowStyle.Triggers.Add(sel);
        _grid.RowStyle = rowStyle;
        colStatus.ElementStyle = stStatus;
        colBalance.ElementStyle = stBal;
        // Clearing the selection, as happens when Load replaces the ItemsSource, makes ShowItems
        // empty the items table.
        _grid.SelectionChanged += (_, _) => ShowItems();
        // Outside pick mode a double click does nothing.
        _grid.MouseDoubleClick += (_, _) =>
        {
            // In pick mode a double click returns the selected document and closes.
            if (pickMode && _grid.SelectedItem is Document dd) { Picked = dd; DialogResult = true; }
        };
        cols.Children.Add(_grid);
        _items = Grids.New(
            Grids.Col(L.T("Product.Name"), "ProductName", 1, star: true),
            Grids.Col(L.T("Order.Quantity"), "Quantity", 55, "{0:0.###}", center: true, resizable: false),
            Grids.Col(L.T("Order.Price"), "Price", 70, "{0:N2}", center: true, resizable: false),
            Grids.Col(L.T("Order.Total"), "Total", 75, "{0:N2}", center: true, resizable: false));
        _items.Columns[0].MinWidth = 90;
        Grid.SetColumn(_items, 2);
        cols.Children.Add(_items);
        _summary.FontSize = 16;

        var summaryBorder = new Border { Child = _summary, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0), Background = Ui.Res("Panel2") };
        DockPanel.SetDock(summaryBorder, Dock.Bottom);

        // Docked children must come before the filling child: the bar sits on top, the summary at
        // the bottom, and cols takes the remaining space.
        top.Children.Add(summaryBorder);
        top.Children.Add(cols);
        outer.Child = top;

        // The buttons sit in a bar below the content, aligned to the right.
        main.HorizontalAlignment = HorizontalAlignment.Stretch;
        var actionsBar = new DockPanel { LastChildFill = true };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        if (pickMode)
        {
            // Pick mode: the document picked here comes back through DialogResult.
            actions.Children.Add(Ui.Btn(L.T("Refund.Title"), "Accent", (_, _) =>
            {
                // Setting DialogResult closes a window shown with ShowDialog and returns true to
                // the caller.
                if (_grid.SelectedItem is Document d) { Picked = d; DialogResult = true; }
            }, 110));
        }
        else
        {
            actions.Children.Add(Ui.Btn(L.T("History.Reprint"), null, (_, _) =>
            {
                // Permission is asked only once a document is selected.
                if (_grid.SelectedItem is Document d && Session.Authorize("ReprintReceipt"))
                    Printer.PrintReceipt(d.Id, true);
            }, 110));
            actions.Children.Add(Ui.Btn(L.T("History.Preview"), null, (_, _) =>
            {
                // No automatic print: the document opens for review first.
                if (_grid.SelectedItem is Document d) Printer.ShowDocument(d.Id, d.Number, Printer.Paper.Ticket);
            }, 110));
            // The same document as an A4 invoice, to preview or print on a regular printer.
            actions.Children.Add(Ui.Btn(L.T("History.Invoice"), null, (_, _) =>
            {
                if (_grid.SelectedItem is Document d) Printer.ShowDocument(d.Id, d.Number, Printer.Paper.A4);
            }, 110));
            actions.Children.Add(Ui.Btn(L.T("History.Edit"), "Accent", (_, _) =>
            {
                // After a successful edit the list and items are reloaded, because the total, the
                // payments and the paid state may have changed.
                if (_grid.SelectedItem is Document d && EditSale(d)) { Load(); ShowItems(); }
            }, 150));
            actions.Children.Add(Ui.Btn(L.T("History.Email"), null, (_, _) =>
            {
                if (_grid.SelectedItem is not Document d) return;
                // Prefill with the customer's address.
                var initial = d.CustomerId is { } cid ? Db.Scalar<string>("select Email from Customer where Id=@id", new { id = cid }) : "";
                var to = Ui.Ask(L.T("Payment.Email"), L.T("Payment.EmailTo"), initial);
                // A blank or cancelled answer sends nothing; the address is trimmed before
                // sending.
                if (!string.IsNullOrWhiteSpace(to)) Mailer.SendReceipt(d.Id, to.Trim());
            }, 110));
            actions.Children.Add(Ui.Btn(L.T("History.ChangeCustomer"), null, (_, _) =>
            {
                if (_grid.SelectedItem is not Document d) return;
                // The picker opens with the document's current customer preselected, or none.
                var dlg = new CustomerPickerWindow(d.CustomerId is { } ccid ? Db.One<Customer>("select * from Customer where Id=@id", new { id = ccid }) : null);
                if (dlg.ShowDialog() != true) return;
                // When the picker returns no customer, Result?.Id writes null and removes the
                // customer from the document.
                Db.Exec("update Document set CustomerId=@c where Id=@id", new { c = dlg.Result?.Id, id = d.Id });
                Load();
            }, 110));
        }
        actions.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (_, _) => DialogResult = false, 110));
        actionsBar.Children.Add(actions);
        // The empty Border is the last child and fills the bar, pushing the right-docked buttons
        // to the right edge.
        actionsBar.Children.Add(new Border());
        main.Children.Add(actionsBar);

        // The button bar spans the window width.
        actionsBar.Width = Width - 44;
        // Enter in the search box reloads just as the Refresh button does.
        _search.KeyDown += (_, e) => { if (e.Key == Key.Enter) Load(); };
        Load();
    }

    /// <summary>
    /// Reloads the grid for the current period and search text and rebuilds the footer totals.
    /// </summary>
    private void Load()
    {
        string from = Fmt.D(_from.SelectedDate ?? DateTime.Today);
        // The upper bound is the day after the To date and is exclusive, so the whole last day is
        // included: From 1 March and To 3 March selects dates from 1 March up to, but not
        // including, 4 March.
        string to = Fmt.D((_to.SelectedDate ?? DateTime.Today).AddDays(1));
        // An empty search gives "%%", which matches every row; any % or _ typed by the user also
        // acts as a LIKE wildcard.
        var s = "%" + _search.Text.Trim() + "%";
        // For type 3 rows, PaidAmount is the sum of this document's payments whose type has
        // MarkAsPaid=1, plus the negated sum of MarkAsPaid=0 payments on type 4 documents that
        // reference it. Every other row takes its Total as PaidAmount, which gives Balance 0.
        // Payment type names are joined with commas, and rows come newest first.
        var rows = Db.Query<Row>(@"select d.*, c.Name as CustomerName, trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as UserName,
            (select group_concat(pt.Name, ', ') from Payment p join PaymentType pt on pt.Id=p.PaymentTypeId where p.DocumentId=d.Id) as PaymentTypes,
            case when d.DocumentTypeId=3 then ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)
        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0)) else d.Total end as PaidAmount
            from Document d left join Customer c on c.Id=d.CustomerId left join User u on u.Id=d.UserId
            where d.DocumentTypeId in (3,4) and d.Date>=@from and d.Date<@to and (d.Number like @t or ifnull(c.Name,'') like @t or ifnull(d.OrderNumber,'') like @t)
            order by d.Date desc", new { from, to, t = s });
        _grid.ItemsSource = rows;
        // Sales and returns are summed separately from Total, and the footer total is their
        // difference: sales 500 and returns 50 give 450. The credit sum counts only open balances.
        double sales = rows.Where(d => d.DocumentTypeId == DocTypes.Sales).Sum(d => d.Total);
        double returns = rows.Where(d => d.DocumentTypeId == DocTypes.Refund).Sum(d => d.Total);
        double credit = rows.Where(d => d.Kind == 1).Sum(d => d.Balance);
        // Cleared first, because Sum appends runs.
        _summary.Inlines.Clear();
        Sum($"{L.T("History.Count")}: {rows.Count}");
        Sum($"{L.T("Doc.Sales")}: {Fmt.Money(sales)}", Ui.Res("SuccessBrush"));
        // Returns are shown with a leading minus and only when there are any; credit also appears
        // only above the rounding margin.
        if (returns > 0) Sum($"{L.T("Doc.Refund")}: -{Fmt.Money(returns)}", Ui.Res("Warning"));
        if (credit > 0.005) Sum($"{L.T("History.CreditTotal")}: {Fmt.Money(credit)}", Ui.Res("DangerBrush"));
        Sum($"{L.T("Order.Total")}: {Fmt.MoneyC(sales - returns)}");
    }

    /// <summary>
    /// With no document selected the items table is emptied.
    /// </summary>
    private void ShowItems() => _items.ItemsSource = _grid.SelectedItem is Document d ? DocumentService.LoadItems(d.Id) : null;

    /// <summary>
    /// Copies the RGB channels of c and sets the alpha to a.
    /// </summary>
    internal static SolidColorBrush Tint(Color c, byte a) => new(Color.FromArgb(a, c.R, c.G, c.B));

    /// <summary>
    /// Edits a closed sale with the regular document editor; afterwards the payments are reconciled with
    /// the new total (see <see cref="SettleEdit"/>).
    /// </summary>
    public static bool EditSale(Document sel)
    {
        // The checks run in this order: sales only, the EditSale permission, no return referencing
        // the sale, and a confirmation if the sale is already in a Z report. Any refusal returns
        // false and changes nothing.
        if (sel.DocumentTypeId != DocTypes.Sales) { Ui.Warn(L.T("History.EditOnlySales")); return false; }
        if (!Session.Authorize("EditSale")) return false;
        if (Db.Scalar<long>("select count(*) from Document where ReferenceDocumentId=@id and DocumentTypeId=4", new { id = sel.Id }) > 0)
        { Ui.Warn(L.T("History.EditRefunded")); return false; }
        if (sel.ZReportId.HasValue && !Ui.Confirm(L.T("History.EditClosed"))) return false;
        // The full document is reloaded from storage, and its total is captured before the editor
        // changes it.
        var doc = DocumentService.Load(sel.Id)!;
        double oldTotal = doc.Total;
        // Cancelling the editor leaves the payments untouched.
        if (!DocumentEditor.Open(doc)) return false;
        double adj = SettleEdit(doc.Id, oldTotal);
        // The message names the amount booked as a new payment, or just confirms the edit when the
        // remainder is under the rounding margin.
        string msg = (Math.Abs(adj) > 0.005 ? L.T(adj > 0 ? "History.EditMore" : "History.EditLess", Fmt.MoneyC(Math.Abs(adj))) : L.T("History.Edited"))
            + "\n\n" + L.T("History.PrintNew");
        if (Ui.Confirm(msg)) Printer.PrintReceipt(doc.Id, true);
        return true;
    }

    /// <summary>
    /// One payment joined with its type; TypeId and MarkAsPaid come from the aliases in
    /// SettleEdit's query.
    /// </summary>
    public class EditPay
    {
        public long Id { get; set; }
        public long TypeId { get; set; }
        public double Amount { get; set; }
        public bool MarkAsPaid { get; set; }
    }

    /// <summary>
    /// Keeps the payments of an edited document consistent with its new total: the difference against the
    /// old total is applied to the payments not marked as paid (from the last backwards, never below zero) and,
    /// when that is not enough, the rest is booked as a new payment of the last paid payment type (or cash).
    /// Returns that remaining difference (positive when the total grew, negative when it shrank).
    /// </summary>
    public static double SettleEdit(long docId, double oldTotal)
    {
        // Loaded again to read the total the editor saved.
        var doc = DocumentService.Load(docId)!;
        double adj = Fmt.Round(doc.Total - oldTotal);
        var pays = Db.Query<EditPay>(
            "select p.Id, p.PaymentTypeId as TypeId, p.Amount, t.MarkAsPaid from Payment p join PaymentType t on t.Id=p.PaymentTypeId where p.DocumentId=@docId order by p.Id",
            new { docId });
        // Payments of types not marked as paid are adjusted from the highest Id down. With adj -80
        // and such payments of 20 and 50: 50 becomes 0 (adj -30), then 20 becomes 0 (adj -10), and
        // -10 remains. An increase is absorbed entirely by the last such payment, since only the
        // floor at zero can clip it.
        foreach (var p in pays.Where(p => !p.MarkAsPaid).Reverse())
        {
            if (Math.Abs(adj) < 0.005) break;
            double na = Math.Max(0, Fmt.Round(p.Amount + adj));
            Db.Exec("update Payment set Amount=@na where Id=@Id", new { na, p.Id });
            adj = Fmt.Round(adj - (na - p.Amount));
        }
        double remaining = 0;
        if (Math.Abs(adj) >= 0.005)
        {
            // The new payment's type falls back in turn: the type of the last paid-marked payment,
            // then the type with Code 'CASH', then the lowest-Id type marked as paid.
            long typeId = pays.Where(p => p.MarkAsPaid).Select(p => (long?)p.TypeId).LastOrDefault()
                ?? (Db.Scalar<long?>("select Id from PaymentType where Code='CASH'") ?? Db.Scalar<long>("select min(Id) from PaymentType where MarkAsPaid=1"));
            // The inserted amount keeps the sign of the remainder, so a shrunken total adds a
            // negative payment.
            Db.Exec("insert into Payment(DocumentId,PaymentTypeId,Amount,Date,UserId) values(@docId,@type,@remaining,@now,@u)",
                new { docId, type = typeId, remaining = adj, now = Fmt.Now, u = Session.User?.Id });
            remaining = adj;
        }
        // The Paid flag is recomputed from payments of paid-marked types only; with none the sum
        // is 0. A 0.005 tolerance counts totals short by less than a cent as paid.
        double paid = Db.Scalar<double?>("select sum(p.Amount) from Payment p join PaymentType t on t.Id=p.PaymentTypeId where p.DocumentId=@docId and t.MarkAsPaid=1", new { docId }) ?? 0;
        Db.Exec("update Document set Paid=@paid where Id=@docId", new { paid = paid >= doc.Total - 0.005, docId });
        return remaining;
    }

    /// <summary>
    /// Adds one bold footer part, in color b when given, followed by spaces that separate it from
    /// the next part.
    /// </summary>
    private void Sum(string text, Brush? b = null)
    {
        var r = new Run(text) { FontWeight = FontWeights.Bold };
        if (b != null) r.Foreground = b;
        _summary.Inlines.Add(r);
        _summary.Inlines.Add(new Run("     "));
    }
}
