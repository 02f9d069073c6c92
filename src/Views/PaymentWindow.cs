/*
 * Runs the checkout dialog for one order. Picking a payment type calls Select, which recomputes
 * any cash rounding and prefills the amount field with what is still owed. AddLine moves the typed
 * amount into the list of split lines. Every edit to the amount field calls UpdateChange, which
 * compares the typed amount plus all split lines against Due. Complete adds a final line, checks
 * for underpayment, hands the lines and rounding to Pos.CompleteSale and exposes the results
 * through public properties that the caller reads once the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObdeTec.Core;
using static ObdeTec.Core.L;

namespace ObdeTec.Views;

/// <summary>Payment methods / split payment: payment types on the left, totals & numpad on the right,
/// the bill building as split lines.</summary>
public class PaymentWindow : Window
{
    private readonly Order _order;
    private readonly List<PaymentType> _types;
    /// <summary>
    /// Split lines the cashier has already added. Complete replaces this list with the full, final
    /// set of lines, so Payments reports every line of the sale after a successful close.
    /// </summary>
    private readonly List<PaymentLine> _lines = new();
    private readonly TextBox _paid;
    private readonly TextBlock _total, _change, _changeLabel, _rounding;
    private readonly StackPanel _linesPanel;
    private readonly TextBlock _customer;
    private PaymentType? _selected;
    /// <summary>
    /// Cash rounding applied to the amount due. Select recomputes it and sets it to zero for any
    /// payment type other than CASH.
    /// </summary>
    private double _roundingAdj;

    /// <summary>
    /// These results are set only by Complete, just before DialogResult becomes true, so the caller
    /// should read them only after ShowDialog returns true.
    /// </summary>
    public Document? Document { get; private set; }
    public List<PaymentLine> Payments => _lines;
    public double Change { get; private set; }
    public bool PrintReceipt { get; private set; }
    public bool PrintInvoice { get; private set; }
    public string? EmailTo { get; private set; }

    /// <summary>
    /// Due is the order total plus the rounding adjustment, and every amount on screen is measured
    /// against it.
    /// </summary>
    private double Due => Fmt.Round(_order.Total + _roundingAdj);

    public PaymentWindow(Order order, PaymentType? quick)
    {
        _order = order;
        // Only enabled types are loaded, in Ordinal order. The list order also sets the order of
        // the buttons and the fallback initial type.
        _types = Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 order by Ordinal, Id");
        // virtual loyalty payment type when enabled
        if (Settings.GetBool("Loyalty.Enabled") && !_types.Any(t => t.Code == "LOYALTY"))
            _types.Add(new PaymentType { Id = EnsureLoyaltyType(), Name = T("Loyalty.Points"), Code = "LOYALTY", IsCustomerRequired = true, MarkAsPaid = true });

        // Left-to-right flow keeps the numeric amount readable when the window's UI culture is
        // right-to-left.
        _paid = new TextBox { FontSize = 30, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right, MinHeight = 56, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        _total = new TextBlock { FontSize = 34, FontWeight = FontWeights.Bold };
        _change = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold };
        _changeLabel = new TextBlock { Style = Ui.Style("MutedText"), FontSize = 14 };
        _rounding = new TextBlock { Style = Ui.Style("MutedText"), FontSize = 13 };
        _linesPanel = new StackPanel();
        _customer = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };

        Ui.Setup(this, T("Payment.Title"), 980, 680);
        var (card, actions) = Ui.Fill(this, T("Payment.Title"));
        card.Padding = new Thickness(0);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });   // payment types
        grid.ColumnDefinitions.Add(new ColumnDefinition());                                   // details
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });   // numpad

        // ── payment types (left) ──
        var types = new StackPanel { Margin = new Thickness(14) };
        types.Children.Add(new TextBlock { Text = T("Payment.Type"), Style = Ui.Style("FieldLabel"), Margin = new Thickness(0, 0, 0, 6) });
        var typeButtons = new List<ToggleButton>();
        foreach (var t in _types)
        {
            var b = new ToggleButton { Content = t.Name + (string.IsNullOrEmpty(t.Shortcut) ? "" : "   " + t.Shortcut), Height = 58, Margin = new Thickness(0, 0, 0, 6), FontSize = 16, Tag = t };
            // The toggle buttons work as a radio group: a click unchecks every other button and
            // then selects that type.
            b.Click += (_, _) => { foreach (var x in typeButtons) x.IsChecked = x == b; Select(t); };
            typeButtons.Add(b);
            types.Children.Add(b);
        }
        var addSplit = Ui.Btn("+ " + T("Payment.AddSplit"), null, (_, _) => AddLine());
        addSplit.Margin = new Thickness(0, 8, 0, 0); addSplit.Height = 46;
        types.Children.Add(addSplit);
        grid.Children.Add(new ScrollViewer { Content = types, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // ── details (middle) ──
        var mid = new StackPanel { Margin = new Thickness(14) };
        Grid.SetColumn(mid, 1);
        mid.Children.Add(new TextBlock { Text = T("Payment.Total"), Style = Ui.Style("MutedText"), FontSize = 14 });
        mid.Children.Add(_total);
        mid.Children.Add(_rounding);
        mid.Children.Add(new TextBlock { Text = T("Payment.Paid"), Style = Ui.Style("MutedText"), FontSize = 14, Margin = new Thickness(0, 14, 0, 4) });
        mid.Children.Add(_paid);
        mid.Children.Add(_changeLabel);
        mid.Children.Add(_change);
        var quickBar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var amount in new[] { 20, 50, 100, 200, 500 })
        {
            // Quick buttons add to the amount already typed rather than replace it. With 15 typed,
            // pressing 50 gives 65.
            var b = Ui.Btn(amount.ToString(), null, (_, _) => _paid.Text = (Fmt.Parse(_paid.Text) + amount).ToString("0.##", Fmt.Culture), 70);
            b.Margin = new Thickness(0, 0, 6, 6);
            quickBar.Children.Add(b);
        }
        // Fills in exactly what is still owed after the split lines and any cash rounding.
        var exact = Ui.Btn(T("Payment.Exact"), null, (_, _) => _paid.Text = Remaining().ToString("0.##", Fmt.Culture), 80);
        exact.Margin = new Thickness(0, 0, 6, 6);
        quickBar.Children.Add(exact);
        mid.Children.Add(quickBar);
        mid.Children.Add(new TextBlock { Text = T("Payment.Split"), Style = Ui.Style("FieldLabel") });
        mid.Children.Add(_linesPanel);
        var customerRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var pick = Ui.Btn(T("Order.Customer"), null, (_, _) => PickCustomer(), 100);
        DockPanel.SetDock(pick, System.Windows.Controls.Dock.Right);
        customerRow.Children.Add(pick);
        customerRow.Children.Add(_customer);
        mid.Children.Add(customerRow);
        grid.Children.Add(mid);

        // ── numpad (right) ──
        var pad = new StackPanel { Margin = new Thickness(10, 14, 14, 14) };
        Grid.SetColumn(pad, 2);
        Numpad.SelectAllOnFocus(_paid);
        // The numpad edits _paid, and its confirm action completes the sale without printing.
        pad.Children.Add(Numpad.For(() => _paid, () => Complete(false), true, 66));
        grid.Children.Add(pad);

        card.Child = grid;

        // ── actions ──
        var pay = Ui.Btn(T("Payment.PayPrint"), "Success", (_, _) => Complete(true), 170); pay.Height = 52; pay.FontSize = 16;
        var payNoPrint = Ui.Btn(T("Payment.PayNoPrint"), "Accent", (_, _) => Complete(false), 150); payNoPrint.Height = 52;
        // The invoice flag is set by Complete only when the sale completes, so an attempt that
        // returns early does not carry it over to the next one.
        var invoice = Ui.Btn(T("Payment.Invoice"), null, (_, _) => Complete(false, invoice: true), 110); invoice.Height = 52;
        var email = Ui.Btn(T("Payment.Email"), null, (_, _) => Complete(false, true), 100); email.Height = 52;
        var cancel = Ui.Btn(T("Btn.Cancel"), null, (_, _) => DialogResult = false, 100); cancel.Height = 52;
        actions.Children.Add(cancel);
        actions.Children.Add(email);
        actions.Children.Add(invoice);
        actions.Children.Add(payNoPrint);
        actions.Children.Add(pay);

        _paid.TextChanged += (_, _) => UpdateChange();
        // Enter completes the sale, and the PrintByDefault setting (true when missing) decides
        // whether a receipt is printed.
        _paid.KeyDown += (_, e) => { if (e.Key == Key.Enter) Complete(Settings.GetBool("Payment.PrintByDefault", true)); };

        // F-key shortcuts select payment types
        PreviewKeyDown += (_, e) =>
        {
            // While Alt is held, WPF reports the key as Key.System and puts the real key in
            // SystemKey. The key's enum name, such as "F2", is then compared to each type's
            // Shortcut text.
            string key = (e.Key == Key.System ? e.SystemKey : e.Key).ToString();
            var t = _types.FirstOrDefault(x => x.Shortcut == key);
            if (t != null)
            {
                // First cannot fail here, because the constructor created a button for every entry
                // in _types.
                var cb = typeButtons.First(b => b.Tag == t);
                foreach (var x in typeButtons) x.IsChecked = x == cb;
                Select(t); e.Handled = true;
            }
        };

        // The type passed in by the caller wins, as this window's own instance of it (matched by
        // Id). Otherwise the first enabled type is selected, and with no types nothing is.
        var initial = _types.FirstOrDefault(t => t.Id == quick?.Id) ?? quick ?? _types.FirstOrDefault();
        if (initial != null)
        {
            var tb = typeButtons.FirstOrDefault(b => b.Tag == initial);
            if (tb != null) tb.IsChecked = true;
            Select(initial);
        }
        UpdateCustomer();

        Loaded += (_, _) =>
        {
            _paid.Focus(); _paid.SelectAll();
            // For a quick payment type with QuickConfirm on (true by default), the field starts
            // out holding the remaining amount, so pressing Enter pays it at once.
            if (quick != null && Settings.GetBool("Payment.QuickConfirm", true) && quick.IsQuickPayment)
                _paid.Text = Remaining().ToString("0.##", Fmt.Culture);
        };
    }

    /// <summary>
    /// Looks up the stored LOYALTY row, or inserts one if it is missing. The inserted row has
    /// IsEnabled=0, so the enabled-types query never returns it. The loyalty type is therefore
    /// always the in-memory entry added to _types, and this method only supplies its Id.
    /// </summary>
    private static long EnsureLoyaltyType()
    {
        var id = Db.Scalar<long?>("select Id from PaymentType where Code='LOYALTY'");
        return id ?? Db.Insert("insert into PaymentType(Name,Code,IsCustomerRequired,MarkAsPaid,IsEnabled,Ordinal,IsFiscal) values(@n,'LOYALTY',1,1,0,99,0)",
            new { n = T("Loyalty.Points") });
    }

    private void Select(PaymentType t)
    {
        _selected = t;
        // Rounding applies only to the part not yet covered by split lines. Because it is
        // recomputed on every Select, switching away from CASH removes it from Due.
        _roundingAdj = t.Code == "CASH" ? Pos.CashRounding(_order.Total - _lines.Sum(l => l.Amount)) : 0;
        _total.Text = Fmt.MoneyC(_order.Total);
        _rounding.Text = _roundingAdj != 0 ? $"{T("Payment.Rounding")}: {Fmt.Money(_roundingAdj)}  →  {Fmt.Money(Due)}" : "";
        if (t.Code == "LOYALTY" && _order.Customer != null)
        {
            // The points are converted to money and capped at the amount remaining. For example,
            // 250 points at a point value of 0.1 is worth 25, so with 40 remaining the field is
            // prefilled with 25.
            double val = _order.Customer.Points * Settings.GetDouble("Loyalty.PointValue", 1);
            _paid.Text = Math.Min(val, Remaining()).ToString("0.##", Fmt.Culture);
        }
        else _paid.Text = Remaining().ToString("0.##", Fmt.Culture);
        // Selecting the text means the next typed digit replaces the prefilled amount.
        _paid.SelectAll();
        UpdateChange();
    }

    /// <summary>
    /// This never goes below zero, so overpaying through split lines cannot produce a negative
    /// prefill.
    /// </summary>
    private double Remaining() => Math.Max(0, Fmt.Round(Due - _lines.Sum(l => l.Amount)));

    private void UpdateChange()
    {
        // The typed amount is counted together with the lines already added. For example, with Due
        // 100, lines of 30 and 80 typed, diff is 10 and the screen shows change of 10.
        double paid = Fmt.Parse(_paid.Text) + _lines.Sum(l => l.Amount);
        double diff = Fmt.Round(paid - Due);
        if (diff >= 0)
        {
            _changeLabel.Text = T("Payment.Change");
            _change.Text = Fmt.Money(diff);
            _change.Foreground = Ui.Res("SuccessBrush");
        }
        else
        {
            _changeLabel.Text = T("Payment.Balance");
            _change.Text = Fmt.Money(-diff);
            _change.Foreground = Ui.Res("Warning");
        }
    }

    private void AddLine()
    {
        if (_selected == null) return;
        double amount = Fmt.Parse(_paid.Text);
        if (amount <= 0) return;
        // A split line is capped at what is still owed, so split lines on their own never exceed
        // Due. A zero remainder stops the line from being added.
        amount = Math.Min(amount, Remaining());
        if (amount <= 0) return;
        if (!Validate(_selected, amount)) return;
        _lines.Add(new PaymentLine { Type = _selected, Amount = amount });
        RenderLines();
        // Calling Select again recomputes rounding on the new remainder and prefills the next
        // amount.
        Select(_selected);
    }

    private void RenderLines()
    {
        _linesPanel.Children.Clear();
        // Each delete button keeps a reference to its own line. Removing that line rebuilds the
        // panel and calls Select to recompute the remainder and rounding.
        foreach (var l in _lines.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var del = Ui.Btn("✕", "Ghost", (_, _) => { _lines.Remove(l); RenderLines(); Select(_selected!); }, 36);
            DockPanel.SetDock(del, System.Windows.Controls.Dock.Right);
            row.Children.Add(del);
            row.Children.Add(new TextBlock { Text = l.Type.Name + ":  " + Fmt.Money(l.Amount), FontSize = 15, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            _linesPanel.Children.Add(row);
        }
    }

    private bool Validate(PaymentType t, double amount, bool final = false)
    {
        if (t.IsCustomerRequired && _order.Customer == null)
        {
            Ui.Warn(T("Payment.CustomerRequired", t.Name)); return false;
        }
        if (t.Code == "LOYALTY" && _order.Customer != null)
        {
            double max = _order.Customer.Points * Settings.GetDouble("Loyalty.PointValue", 1);
            // The 0.001 tolerance absorbs floating-point error when the amount equals the full
            // value of the points.
            if (amount > max + 0.001) { Ui.Warn(T("Loyalty.NotEnough")); return false; }
        }
        return true;
    }

    private void PickCustomer()
    {
        var dlg = new CustomerPickerWindow(_order.Customer);
        if (dlg.ShowDialog() != true) return;
        _order.Customer = dlg.Result;
        // customer-specific pricing: re-price every line
        foreach (var item in _order.Items)
        {
            // Clearing each discount before ApplyPricing means the new customer's pricing starts
            // from scratch, so discounts from the old customer do not carry over.
            item.Discount = 0;
            Pos.ApplyPricing(_order, item);
        }
        _order.Recalculate();
        // The re-priced order is saved right away. It stays saved even if the dialog is then
        // cancelled.
        Pos.SaveOrder(_order);
        UpdateCustomer();
        // Calling Select refreshes the total, rounding and prefill from the recalculated order
        // total.
        Select(_selected!);
    }

    private void UpdateCustomer()
    {
        var c = _order.Customer;
        _customer.Text = c == null ? T("Order.NoCustomer")
            : "👤 " + c.Name + (Settings.GetBool("Loyalty.Enabled") ? "  ·  " + T("Loyalty.Points") + ": " + Fmt.Qty(c.Points) : "");
    }

    private void Complete(bool print, bool email = false, bool invoice = false)
    {
        if (_selected == null) { Ui.Warn(T("Payment.NoType")); return; }
        // The final line is added to a copy, so if the checks fail, the committed split lines stay
        // unchanged.
        var lines = _lines.ToList();
        double amount = Fmt.Parse(_paid.Text);
        double remaining = Remaining();
        // The typed amount becomes a final line when it is positive. It also becomes one when no
        // split lines exist, so every completed sale has at least one line, even a zero one.
        if (amount > 0 || lines.Count == 0)
        {
            if (!Validate(_selected, amount, true)) return;
            double lineAmount = amount;
            if (amount > remaining)
            {
                // Overpaying is allowed only with types that allow change. The recorded line is
                // then capped at the remaining amount, and the excess becomes change rather than
                // payment.
                if (!_selected.IsChangeAllowed && remaining > 0 && (amount - remaining) > 0.001)
                { Ui.Warn(T("Payment.NoChangeAllowed")); return; }
                lineAmount = remaining;
            }
            if (lineAmount > 0 || lines.Count == 0) lines.Add(new PaymentLine { Type = _selected, Amount = lineAmount });
        }
        double paidTotal = lines.Sum(l => l.Amount);
        // An underpaid total is recorded as customer credit. This requires a customer, a
        // successful Session.Authorize for CreditPayments, and confirmation of the amount still
        // owed.
        if (paidTotal < Due - 0.001)
        {
            // credit: partial payment allowed only with a customer and manager permission
            if (_order.Customer == null) { Ui.Warn(T("Payment.Insufficient")); return; }
            if (!Session.Authorize("CreditPayments")) return;
            if (!Ui.Confirm(T("Payment.CreditConfirm", Fmt.Money(Due - paidTotal), _order.Customer.Name))) return;
        }
        // Change is worked out from the typed amount and the committed lines. For example, with
        // Due 100, lines of 30 and 100 typed, the final line is capped at 70 and change is 30.
        Change = Math.Max(0, Fmt.Round(amount + _lines.Sum(l => l.Amount) - Due));
        if (email)
        {
            string? to = Ui.Ask(T("Payment.Email"), T("Payment.EmailTo"), _order.Customer?.Email, false);
            // Cancelling the address prompt, or leaving it blank, aborts the whole completion, so
            // nothing is committed.
            if (string.IsNullOrWhiteSpace(to)) return;
            EmailTo = to.Trim();
        }
        _lines.Clear(); _lines.AddRange(lines);
        // The rounding adjustment is passed along so the recorded sale matches the Due shown to
        // the cashier.
        Document = Pos.CompleteSale(_order, lines, _roundingAdj);
        PrintReceipt = print;
        PrintInvoice = invoice;
        DialogResult = true;
    }
}
