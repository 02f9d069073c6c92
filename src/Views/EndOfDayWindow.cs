/*
 * Runs the end-of-day screen: buttons on the left trigger an open-period report, a single-user
 * cash-out, the day close or a history browse, and each one renders its lines into the scrolling
 * right panel through Show, which also adds a print button. Zr builds every report from the
 * database as a list of (label, value, bold) rows, and the label "---" marks a separator. The same
 * list is printed, stored as tab-separated text in UserCashOut or ZReport, and emailed on close.
 * Closing first builds the open-period report, then stamps all open rows with the new ZReport id
 * in one transaction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Printing;
using Dapper;
using ObdeTec.Core;
using static ObdeTec.Core.Db;

namespace ObdeTec.Views;

/// <summary>X-report, per-user cash-out, Z-report (closes the business day) and Z history, all printable.</summary>
public class EndOfDayWindow : Window
{
    /// <summary>
    /// Right-hand report area; Show clears and refills it each time, so only the latest report is
    /// ever visible.
    /// </summary>
    readonly StackPanel _report = new();

    public EndOfDayWindow()
    {
        // Local helper giving the four left-hand actions a uniform tall, spaced, larger-font look;
        // the handler ignores the click arguments.
        Button Big(string t, string? style, Action h)
        {
            var b = Ui.Btn(t, style, (_, _) => h());
            b.Height = 60; b.Margin = new Thickness(0, 0, 0, 8); b.FontSize = 16;
            return b;
        }
        Ui.Setup(this, L.T("Menu.EndOfDay"), 980, 700);
        var (card, body) = Ui.Fill(this, L.T("Menu.EndOfDay"));

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel();
        left.Children.Add(Big(L.T("EndOfDay.XReport"), null, () => Show(Zr.Build(null), L.T("EndOfDay.XReport"))));
        left.Children.Add(Big(L.T("EndOfDay.UserCashOut"), null, UserCashOut));
        left.Children.Add(Big(L.T("EndOfDay.CloseRegister"), "Danger", CloseRegister));
        left.Children.Add(Big(L.T("EndOfDay.History"), null, History));
        split.Children.Add(left);

        var scroller = new ScrollViewer { Content = _report, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Ui.Res("Panel"), Padding = new Thickness(16) };
        Grid.SetColumn(scroller, 2);
        split.Children.Add(scroller);

        card.Child = split;
        // Setting DialogResult closes the window when it was opened as a dialog.
        body.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (_, _) => { DialogResult = false; }, 110));
        // The open-period report is shown as soon as the window opens, so the right panel is never
        // empty.
        Show(Zr.Build(null), L.T("EndOfDay.XReport"));
    }

    void Show(List<(string label, string? value, bool bold)> lines, string title)
    {
        _report.Children.Clear();
        _report.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        foreach (var (label, value, bold) in lines)
        {
            // A "---" label becomes a one-pixel divider and its value is ignored; stored history
            // keeps this marker, so reloaded reports still draw their dividers.
            if (label == "---") { _report.Children.Add(new Border { Height = 1, Background = Ui.Res("BorderBrush"), Margin = new Thickness(0, 6, 0, 6) }); continue; }
            var row = new DockPanel();
            var v = new TextBlock { Text = value ?? "", FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = 14 };
            // The value is docked right before the label is added, so the label fills the
            // remaining width and values line up on the right edge.
            DockPanel.SetDock(v, Dock.Right);
            row.Children.Add(v);
            row.Children.Add(new TextBlock { Text = label, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = 14 });
            _report.Children.Add(row);
        }
        // The button captures this title and list, so printing reproduces exactly what is on
        // screen, even for a reloaded history entry.
        var print = Ui.Btn(L.T("Btn.Print"), "Accent", (_, _) => PrintLines(title, lines));
        print.Margin = new Thickness(0, 14, 0, 0);
        print.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _report.Children.Add(print);
    }

    static void PrintLines(string title, List<(string label, string? value, bool bold)> lines)
    {
        var doc = Printer.BuildTextReport(title, lines);
        var printer = Settings.Get("Print.ReceiptPrinter", "");
        // With no receipt printer configured (missing or empty setting), the report opens in a
        // preview instead of being printed.
        if (string.IsNullOrEmpty(printer)) { Printer.Preview(doc, title); return; }
        Printer.Print(doc, printer, title);
    }

    void UserCashOut()
    {
        var users = Query<User>("select * from User where IsEnabled=1 order by FirstName");
        // Users at or above the ClosingDay level pick any enabled user; everyone else can only
        // cash out themselves. Cancelling the pick gives null and stops below.
        var u = Session.User.AccessLevel >= Session.RequiredLevel("ClosingDay") ? Ui.Pick(L.T("Order.User"), users)! : Session.User!;
        if (u == null) { return; }
        // The report is shown before the confirmation, so the user sees the figures they are about
        // to close.
        var lines = Zr.Build(u.Id);
        Show(lines, L.T("EndOfDay.UserCashOut") + " — " + u.FullName);
        if (!Ui.Confirm(L.T("EndOfDay.CashOutConfirm", u.FullName))) { return; }
        // UserTotal applies the same per-user payment filter as Build, counting only unstamped
        // payments after the user's last cash-out, so the stored total matches the payment lines
        // shown.
        var total = Zr.UserTotal(u.Id);
        // The row's Date becomes the new "since" boundary, so the next cash-out or per-user report
        // for this user starts after this moment.
        Exec("insert into UserCashOut(UserId,ClosedBy,Date,Total,Content) values(@u,@c,@d,@t,@content)",
            new { u = u.Id, c = Session.User.Id, d = Fmt.Now, t = total, content = string.Join("\n", lines.Select(x => $"{x.label}\t{x.value}")) });
        PrintLines(L.T("EndOfDay.UserCashOut") + " — " + u.FullName, lines);
        Ui.Ok(L.T("EndOfDay.CashedOut", u.FullName));
    }

    void CloseRegister()
    {
        if (!Session.Authorize("ClosingDay", "EndOfDay.Auth")) { return; }
        // Any PosOrder that still has items blocks the close, so open tickets never fall outside a
        // Z report.
        if (Scalar<long>("select count(*) from PosOrder o where exists(select 1 from PosOrderItem i where i.OrderId=o.Id)") > 0)
        {
            Ui.Warn(L.T("EndOfDay.OpenOrders")); return;
        }
        if (!Ui.Confirm(L.T("EndOfDay.CloseConfirm"))) { return; }
        var (n, lines) = Zr.Close();
        // Close returns n == 0 with no lines when nothing is unstamped. Returning here keeps the
        // null list away from Show and the printer.
        if (n == 0) { Ui.Info(L.T("EndOfDay.Nothing")); return; }
        Show(lines, L.T("EndOfDay.ZReport"));
        PrintLines(L.T("EndOfDay.ZReport"), lines);
        // The email gets the same list that was shown and printed, including the "Z #" header row.
        Mailer.SendZReport(lines);
        Ui.Ok(L.T("EndOfDay.Closed"));
    }

    void History()
    {
        // Newest first, capped at 500 entries; older Z reports cannot be reached from this list.
        var zs = Query<(long Id, long Number, string DateTo, double Total)>(
            "select Id, Number, DateTo, Total from ZReport order by Id desc limit 500");
        var pick = Ui.Pick(L.T("EndOfDay.History"), zs.Select(z => new ZItem
            { Id = z.Id, Text = $"Z #{z.Number}   {z.DateTo}   {Fmt.Money(z.Total)}" }));
        if (pick == null) { return; }
        var content = Scalar<string>("select Content from ZReport where Id=@id", new { id = pick.Id }) ?? "";
        // Each stored line is split on the tab into label and value; a line with no tab gets a
        // null value. Bold is not stored, so every reloaded row, headings included, appears in
        // normal weight.
        var lines = content.Split('\n').Select(l => { var p = l.Split('\t'); return (p[0], p.Length > 1 ? p[1] : null, false); }).ToList();
        Show(lines, pick.Text);
    }

    /// <summary>
    /// The picker displays items through ToString, so Text is the visible entry and Id is used for
    /// the lookup.
    /// </summary>
    class ZItem { public long Id; public string Text = ""; public override string ToString() => Text; }
}

/// <summary>Shared, deterministic X/Z report builder (reused by email), plus Z close.</summary>
public static class Zr
{
    /// <summary>
    /// Sums one user's unstamped payments, on types flagged MarkAsPaid, for type 3 and 4 documents
    /// dated after their last cash-out. With no prior cash-out "0000" is used, so rows whose date
    /// text sorts after it pass.
    /// </summary>
    public static double UserTotal(long userId)
    {
        var since = Scalar<string>("select max(Date) from UserCashOut where UserId=@userId", new { userId }) ?? "0000";
        return Scalar<double?>(@"select sum(p.Amount) from Payment p join PaymentType t on t.Id=p.PaymentTypeId join Document d on d.Id=p.DocumentId
            where p.ZReportId is null and p.UserId=@userId and p.Date>@since and t.MarkAsPaid=1 and d.DocumentTypeId in (3,4)",
            new { userId, since }) ?? 0;
    }

    /// <summary>X-report when userId==null && zId==null (unclosed period); Z report when zId set; partial per-user when userId set.</summary>
    public static List<(string label, string? value, bool bold)> Build(long? userId, long? zId = null)
    {
        var lines = new List<(string, string?, bool)>();
        var since = userId != null ? Scalar<string>("select max(Date) from UserCashOut where UserId=@userId", new { userId }) ?? "0000" : "0000";
        // The document and payment filters switch between "not yet stamped" for the open period
        // and "stamped with this Z" for a given report, and the filter is spliced into every query
        // below.
        var open = zId == null ? "d.ZReportId is null" : "d.ZReportId=@zId";
        var openP = zId == null ? "p.ZReportId is null" : "p.ZReportId=@zId";
        // In per-user mode documents are filtered on DateCreated but payments on Date, each after
        // the user's last cash-out.
        if (userId != null) { open += " and d.UserId=@userId and d.DateCreated>@since"; openP += " and p.UserId=@userId and p.Date>@since"; }
        var p0 = new { userId, zId, since };

        var from = Scalar<string>("select min(d.Date) from Document d where d.DocumentTypeId in (3,4) and " + open, p0);
        lines.Add((L.T("Print.Date"), Fmt.DayTime(DateTime.Now), false));
        lines.Add((L.T("Period.From"), from ?? "-", false));
        lines.Add((L.T("Settings.CashRegister"), Settings.CashRegisterName, false));
        if (userId != null) { lines.Add((L.T("Order.User"), Scalar<string>("select FirstName||' '||coalesce(LastName,'') from User where Id=@userId", p0), false)); }
        lines.Add(("---", "", false));

        var sales = One<(long n, double total, double tax)>("select count(*), coalesce(sum(Total),0.0), coalesce(sum(Tax),0.0) from Document d where d.DocumentTypeId=3 and " + open, p0);
        var refunds = One<(long n, double total)>("select count(*), coalesce(sum(Total),0.0) from Document d where d.DocumentTypeId=4 and " + open, p0);
        lines.Add(($"{L.T("Z.Sales")} ({sales.n})", Fmt.Money(sales.total), false));
        lines.Add(($"{L.T("Z.Refunds")} ({refunds.n})", "-" + Fmt.Money(refunds.total), false));
        lines.Add((L.T("Z.Net"), Fmt.Money(sales.total - refunds.total), true));
        // The discount is list price minus line total, summed over type 3 items. For example, 2 ×
        // 10 with a total of 18 gives 2. Amounts up to 0.009 are hidden as rounding dust.
        var disc = Scalar<double?>("select sum(i.Quantity*i.Price - i.Total) from DocumentItem i join Document d on d.Id=i.DocumentId where d.DocumentTypeId=3 and " + open, p0) ?? 0;
        if (Settings.PricesIncludeTax && disc > 0.009) { lines.Add((L.T("Order.Discount"), Fmt.Money(disc), false)); }

        lines.Add(("---", "", false));
        lines.Add((L.T("Z.Taxes"), null, true));
        // Type 4 items are subtracted from both the taxable base and the tax. For example, a sale
        // with a base of 100 and tax of 20, plus a type 4 document with a base of 10 and tax of 2,
        // shows a base of 90 and tax of 18.
        foreach (var t in Query<(string name, double baseAmt, double amount)>(
            @"select t.Name, sum(case when d.DocumentTypeId=4 then -i.TotalBeforeTax else i.TotalBeforeTax end), sum(case when d.DocumentTypeId=4 then -it.Amount else it.Amount end)
                from DocumentItemTax it join DocumentItem i on i.Id=it.DocumentItemId join Document d on d.Id=i.DocumentId join Tax t on t.Id=it.TaxId
                where d.DocumentTypeId in (3,4) and " + open + " group by t.Id", p0))
        { lines.Add(($"  {t.name} ({Fmt.Money(t.baseAmt)})", Fmt.Money(t.amount), false)); }

        lines.Add(("---", "", false));
        lines.Add((L.T("Z.PaymentTypes"), null, true));
        double cash = 0;
        foreach (var r in Query<(string name, string code, double total, long n)>(
            @"select pt.Name, pt.Code, sum(p.Amount), count(*) from Payment p join PaymentType pt on pt.Id=p.PaymentTypeId join Document dd on dd.Id=p.DocumentId
                where " + openP + @" and dd.DocumentTypeId in (3,4) and pt.MarkAsPaid=1 group by pt.Id order by pt.Ordinal", p0))
        {
            lines.Add(($"  {r.name} ({r.n})", Fmt.Money(r.total), false));
            // Only the payment type with code "CASH" feeds the drawer figure; other types are
            // listed but not counted as cash.
            if (r.code == "CASH") { cash += r.total; }
        }
        // For each unpaid type 3 document, the paid amount is its MarkAsPaid payments plus the
        // negated sum of non-MarkAsPaid payments on type 4 documents that reference it. The
        // remainder is credit. For example, a total of 50, 20 paid and referencing payments
        // summing to -10 gives 50 - (20 + 10) = 20.
        var credit = Scalar<double?>(@"select sum(d.Total - ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)
        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0))) from Document d where d.DocumentTypeId=3 and d.Paid=0 and " + open, p0) ?? 0;
        if (credit > 0.009) { lines.Add(("  " + L.T("Z.Credit"), Fmt.Money(credit), false)); }

        lines.Add(("---", "", false));
        var cf = zId == null ? "ZReportId is null" : "ZReportId=@zId";
        if (userId != null) { cf += " and UserId=@userId and Date>@since"; }
        var starting = Scalar<double?>("select sum(Amount) from StartingCash where Type=1 and " + cf, p0) ?? 0;
        var outs = Scalar<double?>("select sum(Amount) from StartingCash where Type=-1 and " + cf, p0) ?? 0;
        lines.Add((L.T("Cash.In"), Fmt.Money(starting), false));
        lines.Add((L.T("Cash.Out"), "-" + Fmt.Money(outs), false));
        // Drawer = cash payments + Type 1 rows − Type -1 rows. For example, 500 + 100 − 30 = 570.
        lines.Add((L.T("Z.CashInDrawer"), Fmt.Money(cash + starting - outs), true));

        var vf = zId == null ? "ZReportId is null" : "ZReportId=@zId";
        if (userId != null) { vf += " and UserId=@userId and Date>@since"; }
        var voids = One<(long n, double total)>("select count(*), coalesce(sum(Quantity*Price),0.0) from PosVoid where " + vf, p0);
        if (voids.n > 0) { lines.Add(("---", "", false)); lines.Add(($"{L.T("Z.Voids")} ({voids.n})", Fmt.Money(voids.total), false)); }

        // The per-user breakdown appears only in the open-period report, so it is also frozen into
        // the stored Z content, because Close builds with Build(null).
        if (userId == null && zId == null)
        {
            lines.Add(("---", "", false));
            lines.Add((L.T("Z.ByUser"), null, true));
            foreach (var r in Query<(string name, double total)>(
                @"select trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')), sum(p.Amount) from Payment p join User u on u.Id=p.UserId join PaymentType pt on pt.Id=p.PaymentTypeId join Document dd on dd.Id=p.DocumentId
                where " + openP + @" and dd.DocumentTypeId in (3,4) and pt.MarkAsPaid=1 group by u.Id", p0))
            { lines.Add(("  " + r.name, Fmt.Money(r.total), false)); }
        }
        return lines;
    }

    /// <summary>Netts refunds into the day, stamps everything with a new Z number, prints-ready.</summary>
    public static (long n, List<(string label, string? value, bool bold)> lines) Close()
    {
        // With no unstamped type 3 or 4 documents and no unstamped StartingCash rows, nothing is
        // written and the caller gets n == 0.
        if (Scalar<long>("select count(*) from Document where ZReportId is null and DocumentTypeId in (3,4)") +
            Scalar<long>("select count(*) from StartingCash where ZReportId is null") == 0) { return (0, null!); }
        // Z numbers continue from the highest existing one; an empty table starts at 1, and a
        // highest number of 41 gives 42.
        var number = (Scalar<long?>("select max(Number) from ZReport") ?? 0) + 1;
        var from = Scalar<string>("select min(Date) from Document where ZReportId is null and DocumentTypeId in (3,4)");
        // The report is built before stamping, while the rows still have a null ZReportId, so it
        // covers exactly the open period being closed.
        var lines = Build(null);
        lines.Insert(0, ("Z #" + number, "", true));
        // The stored total uses the same payment filter as UserTotal, but across all users and
        // ignoring cash-out dates.
        var total = Scalar<double?>("select sum(p.Amount) from Payment p join PaymentType t on t.Id=p.PaymentTypeId join Document d on d.Id=p.DocumentId where p.ZReportId is null and t.MarkAsPaid=1 and d.DocumentTypeId in (3,4)") ?? 0;
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("insert into ZReport(Number,DateFrom,DateTo,UserId,Total,Content) values(@number,@from,@to,@u,@total,@content)",
            new { number, from, to = Fmt.Now, u = Session.User!.Id, total, content = string.Join("\n", lines.Select(x => $"{x.label}\t{x.value}")) }, tx);
        // last_insert_rowid is read on the same connection and transaction, so it returns the
        // ZReport row just inserted.
        var z = conn.ExecuteScalar<long>("select last_insert_rowid()", transaction: tx);
        // The insert and all four stamping updates commit together or not at all. The Payment
        // update stamps every open payment, with no document-type filter.
        conn.Execute("update Document set ZReportId=@id where ZReportId is null and DocumentTypeId in (3,4)", new { id = z }, tx);
        conn.Execute("update Payment set ZReportId=@id where ZReportId is null", new { id = z }, tx);
        conn.Execute("update StartingCash set ZReportId=@id where ZReportId is null", new { id = z }, tx);
        conn.Execute("update PosVoid set ZReportId=@id where ZReportId is null", new { id = z }, tx);
        tx.Commit();
        return (z, lines);
    }
}
