/*
 * Lists unpaid credit invoices (document type 3, not yet paid) for one customer or for all, and
 * for a single customer builds a dated account statement with a running balance. Load refreshes
 * the invoice grid, the outstanding total and the statement. It runs when the window opens, when
 * the customer changes and after every collection. Collect spreads one entered amount over
 * invoices: the selected one first, then the rest from oldest to newest. It writes all payments in
 * one transaction and may print a receipt. StatementLines turns Statement into printable rows for
 * PrintStatement.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using ObdeTec.Core;

namespace ObdeTec.Views;

/// Διευθέτηση Πωλήσεων επί Πιστώσει: απλήρωτα τιμολόγια του επιλεγμένου πελάτη.
public class CreditPaymentsWindow : Window
{
    /// <summary>Απλήρωτο τιμολόγιο + υπόλοιπο.</summary>
    public class Unpaid : Document { public double Balance => Fmt.Round(Total - PaidAmount); }
    /// <summary>
    /// Both grids get a new ItemsSource on every Load, so any edit in the database only shows after
    /// Load runs again.
    /// </summary>
    private readonly DataGrid _grid, _statement;
    private readonly ComboBox _customer;
    /// <summary>
    /// _hint is visible only while the "all" entry is selected, because a statement needs a single
    /// customer.
    /// </summary>
    private readonly TextBlock _sum, _hint;

    public CreditPaymentsWindow()
    {
        _customer = new ComboBox { Width = 300, IsTextSearchEnabled = true };
        _sum = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
        _hint = new TextBlock { Style = Ui.Style("MutedText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var work = SystemParameters.WorkArea;
        // The window is capped at 1400×800 and at the work area minus 20 pixels, so on a 1366×728
        // work area it opens at 1346×708.
        Ui.Setup(this, L.T("Menu.CreditPayments"), Math.Min(1400, work.Width - 20), Math.Min(800, work.Height - 20));
        var (body, foot) = Ui.Fill(this, L.T("Menu.CreditPayments"));

        // Πελάτης επάνω· τιμολόγια και ιστορικό λογαριασμού δίπλα δίπλα
        var root = new DockPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        bar.Children.Add(new TextBlock { Text = L.T("Order.Customer") + "  ", VerticalAlignment = VerticalAlignment.Center });
        // The entry with Id 0 means "all customers": CustomerId returns 0 for it, and the queries
        // read @cid=0 as no filter.
        var all = new List<Customer> { new() { Id = 0, Name = "— " + L.T("Common.All") + " —" } };
        all.AddRange(Db.Query<Customer>("select * from Customer where IsCustomer=1 order by Name"));
        _customer.ItemsSource = all;
        // The index is set before the SelectionChanged handler is attached, so no Load runs while
        // the grids are still unassigned.
        _customer.SelectedIndex = 0;
        _customer.SelectionChanged += (_, _) => Load();
        bar.Children.Add(_customer);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var split = new Grid();
        // Δύο ίσες στήλες με διάκενο ανάμεσα
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        // The fixed 12-pixel middle column is the gap between the panes: invoices stay in column 0
        // by default and the statement pane goes to column 2.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });

        _grid = Grids.New(
            Grids.Col(L.T("Document.Number"), nameof(Document.Number), 120),
            Grids.Col(L.T("Document.Date"), nameof(Document.Date), 140, "{0:dd/MM/yyyy HH:mm}"),
            Grids.Col(L.T("Order.Customer"), nameof(Document.CustomerName), 1, star: true),
            Grids.Col(L.T("Order.Total"), nameof(Document.Total), 90, "{0:N2}", center: true),
            Grids.Col(L.T("Document.PaidAmount"), nameof(Document.PaidAmount), 90, "{0:N2}", center: true),
            Grids.Col(L.T("Credit.Balance"), nameof(Unpaid.Balance), 90, "{0:N2}", center: true));
        // Column 2 is the customer-name fill column, and this minimum keeps it readable when the
        // window is narrow.
        _grid.Columns[2].MinWidth = 100;
        // A double-click starts a collection, and the clicked row becomes the selected invoice
        // that is paid first.
        _grid.MouseDoubleClick += (_, _) => Collect();
        split.Children.Add(TopBottom(L.T("Credit.Invoices"), _grid));

        _statement = Grids.New(
            Grids.Col(L.T("Document.Date"), nameof(StatementLine.Date), 140, "{0:dd/MM/yyyy HH:mm}"),
            Grids.Col(L.T("Credit.Operation"), nameof(StatementLine.Text), 1, star: true),
            Grids.Col(L.T("Credit.Debit"), nameof(StatementLine.Debit), 90, "{0:N2}", center: true),
            Grids.Col(L.T("Credit.Paid"), nameof(StatementLine.Credit), 90, "{0:N2}", center: true),
            Grids.Col(L.T("Credit.Balance"), nameof(StatementLine.Balance), 95, "{0:N2}", center: true));
        _statement.Columns[1].MinWidth = 120;
        var statementPane = TopBottom(L.T("Credit.Statement"), _statement, below: _hint);
        Grid.SetColumn(statementPane, 2);
        split.Children.Add(statementPane);
        root.Children.Add(split);
        body.Child = root;

        foot.Children.Add(_sum);
        foot.Children.Add(Ui.Btn(L.T("Btn.Close"), null, delegate { DialogResult = false; }, 110));
        foot.Children.Add(Ui.Btn(L.T("Credit.PrintStatement"), null, delegate { PrintStatement(); }, 170));
        foot.Children.Add(Ui.Btn(L.T("Credit.Collect"), "Success", delegate { Collect(); }, 160));
        // The first Load runs only after every control exists.
        Load();
    }

    /// <summary>
    /// Returns 0 both for the "all" entry and when nothing is selected.
    /// </summary>
    private long CustomerId => (_customer.SelectedItem as Customer)?.Id ?? 0;

    /// <summary>
    /// PaidAmount adds the invoice's own payments whose type is MarkAsPaid to the negated sum of
    /// non-MarkAsPaid payments on type 4 documents that refer to the invoice. For example, 30 paid
    /// plus a return with payments summing to -20 gives 50. The order by date then Id is the
    /// oldest-first order that Collect relies on. The left join keeps invoices without a customer,
    /// and their CustomerName is null.
    /// </summary>
    public static List<Unpaid> UnpaidInvoices(long cid)
        => Db.Query<Unpaid>(@"select d.*, c.Name as CustomerName,
            ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)
        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0)) as PaidAmount
            from Document d left join Customer c on c.Id=d.CustomerId where d.DocumentTypeId=3 and d.Paid=0 and (@cid=0 or d.CustomerId=@cid) order by d.Date, d.Id",
            new { cid });

    /// <summary>Γραμμή κίνησης του λογαριασμού: χρέωση (τιμολόγιο) ή πληρωμή, με το τρέχον υπόλοιπο.</summary>
    public class StatementLine
    {
        public System.DateTime Date { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// On each line only one of Debit or Credit is set; Balance is filled in only after all
        /// lines are sorted.
        /// </summary>
        public double? Debit { get; set; }
        public double? Credit { get; set; }
        public double Balance { get; set; }
    }

    /// <summary>Πληρωμή τιμολογίου μαζί με τον τύπο πληρωμής της.</summary>
    public class PayRow
    {
        public long DocumentId { get; set; }
        public double Amount { get; set; }
        public System.DateTime Date { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Only MarkAsPaid rows are treated as money received; Statement ignores the others on
        /// invoices.
        /// </summary>
        public bool MarkAsPaid { get; set; }
    }

    public static List<StatementLine> Statement(long cid)
    {
        // Takes every credit invoice of the customer, paid or not, so settled history also
        // appears.
        var docs = Db.Query<Document>("select * from Document where DocumentTypeId=3 and CustomerId=@cid", new { cid });
        // Οι πληρωμές που έγιναν μαζί με την πώληση μειώνουν τη χρέωση του τιμολογίου
        var rows = Db.Query<PayRow>(@"select p.DocumentId, p.Amount, p.Date, t.Name, t.MarkAsPaid
            from Payment p join PaymentType t on t.Id=p.PaymentTypeId join Document d on d.Id=p.DocumentId where d.DocumentTypeId=3 and d.CustomerId=@cid", new { cid });
        var lines = new List<StatementLine>();
        foreach (var doc in docs)
        {
            var pays = rows.Where(p => p.DocumentId == doc.Id && p.MarkAsPaid).ToList();
            // Ό,τι δεν είναι καταβολή δεν παίρνει μέρος
            double debit = Fmt.Round(doc.Total - pays.Where(p => p.Date <= doc.Date.AddSeconds(60)).Sum(p => p.Amount));
            var others = pays.Where(p => p.Date > doc.Date.AddSeconds(60)).ToList();
            // An invoice fully paid at the sale with no later payments adds no line at all.
            if (debit <= 0.005 && others.Count == 0) continue;
            if (debit > 0.005) lines.Add(new StatementLine { Date = doc.Date, Text = L.T("Credit.Sale", doc.Number), Debit = debit });
            foreach (var p in others) lines.Add(new StatementLine { Date = p.Date, Text = L.T("Credit.Payment", p.Name) + " — " + doc.Number, Credit = p.Amount });
        }
        // επιστροφές προς τα τιμολόγια του πελάτη
        foreach (var r in Db.Query<PayRow>(@"select o.Id as DocumentId, -sum(p.Amount) as Amount, r.Date, r.Number as Name from Payment p join PaymentType t on t.Id=p.PaymentTypeId
                join Document r on r.Id=p.DocumentId join Document o on o.Id=r.ReferenceDocumentId
                where r.DocumentTypeId=4 and t.MarkAsPaid=0 and o.CustomerId=@cid group by r.Id", new { cid }))
            lines.Add(new StatementLine { Date = r.Date, Text = L.T("Credit.Return", r.Name, docs.FirstOrDefault(x => x.Id == r.DocumentId)?.Number ?? ""), Credit = r.Amount });
        // Lines are sorted by date, and at equal times debits come before credits because false
        // sorts first. The lines sorted here also include returns, one per return document, whose
        // credit is the negated sum of its non-MarkAsPaid payments.
        lines = lines.OrderBy(l => l.Date).ThenBy(l => !l.Debit.HasValue).ToList();
        double balance = 0;
        // The balance is rounded at every step. For example, a debit of 60 followed by a credit of
        // 10 gives balances of 60 and then 50.
        foreach (var l in lines) { balance = Fmt.Round(balance + (l.Debit ?? 0) - (l.Credit ?? 0)); l.Balance = balance; }
        return lines;
    }

    private void Load()
    {
        var cid = CustomerId;
        var u = UnpaidInvoices(cid);
        _grid.ItemsSource = u;
        // The outstanding total is the sum of Balance over the invoices listed, so with "all"
        // selected it covers every customer.
        _sum.Text = L.T("Credit.Outstanding") + ": " + Fmt.MoneyC(u.Sum(d => d.Balance));
        // With "all" selected the statement grid is emptied, not filled.
        _statement.ItemsSource = cid > 0 ? Statement(cid) : null;
        _hint.Text = cid > 0 ? "" : L.T("Credit.ChooseCustomer");
        _hint.Visibility = cid > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Collect()
    {
        var sel = _grid.SelectedItem as Unpaid;
        // Όταν το φίλτρο είναι "Όλοι", η είσπραξη πάει στον πελάτη του επιλεγμένου παραστατικού
        long cid = CustomerId > 0 ? CustomerId : sel?.CustomerId ?? 0;
        // With no customer and no selection the list is empty, and the warning below stops the
        // collection.
        var list = cid > 0 ? UnpaidInvoices(cid) : sel is null ? new() : new List<Unpaid> { sel };
        // The selected invoice is moved to the front so it is paid first; the others keep the
        // oldest-first order from the query.
        if (sel != null) { list.RemoveAll(t => t.Id == sel.Id); list.Insert(0, sel); }
        // Εκτός όσων δεν έχουν υπόλοιπο — πλην του επιλεγμένου
        list.RemoveAll(t => t.Balance <= 0.005 && t.Id != sel?.Id);
        if (list.Count == 0) { Ui.Warn(L.T("Credit.ChooseCustomer"), null); return; }
        string who = list[0].CustomerName ?? "";
        // remaining is the total due over the list, and it caps what can be collected.
        double remaining = Fmt.Round(list.Sum(t => t.Balance));
        // Only enabled types that mark invoices as paid are offered, and the LOYALTY code is
        // excluded.
        var types = Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 and MarkAsPaid=1 and Code<>'LOYALTY' order by Ordinal");
        var type = Ui.Pick(L.T("Payment.Type"), types, null); if (type is null) return;
        // The suggested amount is the selected invoice's balance, or the whole total when nothing
        // is selected.
        var given = NumberDialog.Ask(L.T("Credit.Collect"), who + "\n" + L.T("Credit.Remaining") + ": " + Fmt.Money(remaining), sel?.Balance ?? remaining, true, false); if (given is null) return;
        // For example, balances of 30 and 50 with 100 entered give 80 to spread.
        double amount = Math.Min(given.Value, remaining);   // όχι πάνω από το συνολικό υπόλοιπο
        // amount is reduced inside the loop, so the collected total is kept here for the receipt.
        double collected = amount;   // ποσό είσπραξης για την απόδειξη
        // All payment rows written by this collection share this one timestamp.
        string now = Fmt.Now;
        var done = new List<(string Number, string Amount, bool Bold)>();
        using (var con = Db.Open()) using (var tx = con.BeginTransaction())
        {
            foreach (var t in list)
            {
                if (amount <= 0.005) break;
                // With 40 to spread over balances of 30 and 50, the first invoice gets 30 and is
                // marked paid, and the second gets 10 and stays unpaid.
                double pay = Fmt.Round(Math.Min(amount, t.Balance));
                if (pay <= 0) continue;
                con.Execute("insert into Payment(DocumentId,PaymentTypeId,Amount,Date,UserId) values(@id,@pt,@a,@d,@u)",
                    new { id = t.Id, pt = type.Id, a = pay, d = now, u = Session.User.Id }, tx);
                // The 0.005 tolerance absorbs rounding, so a payment within half a cent of the
                // balance closes the invoice.
                if (pay >= t.Balance - 0.005) con.Execute("update Document set Paid=1 where Id=@id", new { id = t.Id }, tx);
                done.Add((t.Number, Fmt.Money(pay), false));
                amount = Fmt.Round(amount - pay);
            }
            // Without this commit, disposing the transaction rolls back every payment and Paid
            // flag from this loop.
            tx.Commit();
        }
        if (type.OpenCashDrawer) RawPrinter.OpenDrawer();
        string receipt = Settings.Get("Print.ReceiptPrinter", "");   // καμία απόδειξη χωρίς ορισμένο εκτυπωτή
        if (!string.IsNullOrEmpty(receipt)) {
            var lines = new List<(string, string, bool)> { (L.T("Order.Customer"), who, false), (L.T("Print.Date"), Fmt.DayTime(DateTime.Now), false), ("---", "", false) };
            lines.AddRange(done);
            lines.Add(("---", "", false));
            lines.Add((type.Name, Fmt.Money(collected), true));
            // The remaining figure on the receipt is the total due before the collection minus
            // what was collected.
            lines.Add((L.T("Credit.Remaining"), Fmt.Money(remaining - collected), true));
            Printer.Print(Printer.BuildTextReport(L.T("Credit.Receipt"), lines), receipt, "Credit");
        }
        Ui.Toast(L.T("Credit.Collected"));
        // Reloads so paid invoices disappear and the statement shows the new payment lines.
        Load();
    }

    /// <summary>Γραμμές βεβαίωσης ενός πελάτη (ιστορικό + συνολικό υπόλοιπο).</summary>
    public static List<(string Text, string Value, bool Bold)> StatementLines(long cid)
    {
        // A missing customer gives an empty name, not null.
        string custName = Db.Scalar<string>("select Name from Customer where Id=@cid", new { cid }) ?? "";
        var lines = new List<(string, string, bool)> { (L.T("Order.Customer"), custName, true), (L.T("Print.Date"), Fmt.DayTime(DateTime.Now), false), ("---", "", false) };
        foreach (var l in Statement(cid))
        {
            // The text row carries a null value; the amount and balance follow on their own rows.
            lines.Add((l.Date.ToString("dd/MM/yyyy HH:mm") + "  " + l.Text, null, false));
            // Debits print with a plus sign and payments or returns bold with a minus sign.
            lines.Add(l.Debit.HasValue
                ? (L.T("Credit.Debit"), "+" + Fmt.Money(l.Debit.Value), false)
                : (L.T("Credit.Paid"), "-" + Fmt.Money(l.Credit ?? 0), true));
            lines.Add((L.T("Credit.Balance"), Fmt.Money(l.Balance), false));
            lines.Add(("---", "", false));
        }
        // The closing figure is summed from the unpaid invoices' balances, not taken from the last
        // running balance above.
        lines.Add((L.T("Credit.Remaining"), Fmt.MoneyC(UnpaidInvoices(cid).Sum(d => d.Balance)), true));
        return lines;
    }

    /// <summary>Εκτύπωση του ιστορικού λογαριασμού του τρέχοντος πελάτη (ή του πελάτη του επιλεγμένου παραστατικού).</summary>
    private void PrintStatement()
    {
        // Uses the same customer fallback as Collect: the chosen customer, or else the customer of
        // the selected invoice.
        long cid = CustomerId > 0 ? CustomerId : (_grid.SelectedItem as Unpaid)?.CustomerId ?? 0;
        if (cid == 0) { Ui.Warn(L.T("Credit.ChooseCustomer"), null); return; }
        var lines = StatementLines(cid);
        var doc = Printer.BuildTextReport(L.T("Credit.Statement"), lines);
        string printer = Settings.Get("Print.ReceiptPrinter", "");
        // εκτύπωση μόνο εάν υπάρχει εκτυπωτής· αλλιώς παράθυρο προεπισκόπησης
        if (string.IsNullOrEmpty(printer)) Printer.Preview(doc, L.T("Credit.Statement"));
        else Printer.Print(doc, printer, L.T("Credit.Statement"));
    }

    /// <summary>Τίτλος πάνω από περιεχόμενο (πίνακας + προαιρετικά κάτω στοιχείο).</summary>
    internal static DockPanel TopBottom(string title, UIElement content, UIElement below = null)
    {
        // below is added before content, so content is the last child and takes the space left by
        // the DockPanel.
        var pane = new DockPanel();
        var head = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(head, Dock.Top);
        pane.Children.Add(head);
        if (below != null) { DockPanel.SetDock(below, Dock.Bottom); pane.Children.Add(below); }
        pane.Children.Add(content);
        return pane;
    }
}
