/*
 * Finds a past receipt by number or through the sales-history picker and loads its items as rows
 * with sold and already-refunded quantities. The cashier then chooses how much of each item to
 * return. _doc and _lines hold the loaded receipt and are replaced on every successful Find; until
 * then, confirm and UpdateTotal do nothing. Each selection change recomputes the total on an
 * unsaved Document. Confirm sends the chosen item-quantity pairs and the payment type to
 * DocumentService.CreateRefund, then opens the drawer, prints and reloads products.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeTec.Core;

namespace ObdeTec.Views;

public class RefundWindow : Window
{
    private class RefundLine
    {
        public DocumentItem Item { get; set; }
        public bool Selected { get; set; }
        public string Name { get; set; }
        public double Sold { get; set; }
        public double Refunded { get; set; }
        public double Quantity { get; set; }
        public double Price { get; set; }
    }

    /// <summary>
    /// Null until Find loads a receipt; a failed search keeps the previous receipt and rows.
    /// </summary>
    private Document _doc;
    private readonly DataGrid _grid;
    private List<RefundLine> _lines = [];
    private readonly TextBlock _total = new() { FontSize = 24, FontWeight = FontWeights.Bold };
    private readonly TextBlock _info = new() { Style = Ui.Style("MutedText"), FontSize = 13 };

    public RefundWindow()
    {
        Ui.Setup(this, L.T("Refund.Title"), 860, 640);
        var (b, body) = Ui.Fill(this, L.T("Refund.Title"));
        var panel = new DockPanel();

        var search = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var number = new TextBox { FontSize = 16 };
        var find = Ui.Btn(L.T("Btn.Search"), "Accent", (_, _) => Find(number.Text), 100);
        var pick = Ui.Btn(L.T("Menu.SalesHistory"), null, (_, _) =>
        {
            var win = new SalesHistoryWindow(true);
            if (win.ShowDialog() == true && win.Picked != null)
            {
                number.Text = win.Picked.Number;
                Find(win.Picked.Number);
            }
        }, 120);
        DockPanel.SetDock(pick, Dock.Right);
        DockPanel.SetDock(find, Dock.Right);
        search.Children.Add(pick);
        search.Children.Add(find);
        search.Children.Add(new TextBlock { Text = L.T("Refund.ReceiptNumber") + "  ", VerticalAlignment = VerticalAlignment.Center });
        search.Children.Add(number);
        DockPanel.SetDock(search, Dock.Top);
        panel.Children.Add(search);
        DockPanel.SetDock(_info, Dock.Top);
        panel.Children.Add(_info);

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Enabled payment types in Ordinal order, excluding the one with code LOYALTY; the first
        // one is preselected.
        var pt = new ComboBox
        {
            ItemsSource = Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 and Code<>'LOYALTY' order by Ordinal"),
            Width = 220,
            SelectedIndex = 0
        };
        var leftPane = new StackPanel { Orientation = Orientation.Horizontal };
        leftPane.Children.Add(new TextBlock { Text = L.T("Refund.PaymentType") + "  ", VerticalAlignment = VerticalAlignment.Center });
        leftPane.Children.Add(pt);
        bottom.Children.Add(leftPane);
        _total.HorizontalAlignment = HorizontalAlignment.Right;
        bottom.Children.Add(_total);
        panel.Children.Add(bottom);

        _grid = Grids.New(
            Grids.Check("✓", nameof(RefundLine.Selected), 50),
            Grids.Col(L.T("Product.Name"), nameof(RefundLine.Name), 1, null, star: true),
            Grids.Col(L.T("Order.Quantity"), nameof(RefundLine.Sold), 80, "{0:0.###}"),
            Grids.Col(L.T("Refund.Refunded"), nameof(RefundLine.Refunded), 90, "{0:0.###}"),
            Grids.Col(L.T("Refund.Quantity"), nameof(RefundLine.Quantity), 90, "{0:0.###}"),
            Grids.Col(L.T("Order.Price"), nameof(RefundLine.Price), 100, "{0:N2}"));
        // Cells are never edited in place. Quantities change only through the double-click prompt,
        // a click on the tick column and the select-all button.
        _grid.IsReadOnly = true;
        _grid.MouseDoubleClick += (_, _) =>
        {
            if (_grid.SelectedItem is not RefundLine l)
            {
                return;
            }
            var v = NumberDialog.Ask(L.T("Refund.Quantity"), l.Name, l.Quantity, allowDecimal: false, allowZero: true);
            if (v != null)
            {
                // Capped at what is still refundable: with 5 sold and 2 already refunded, entering
                // 4 gives 3. Selection follows the result, so entering 0 unticks the row.
                l.Quantity = System.Math.Min(v.Value, l.Sold - l.Refunded);
                l.Selected = l.Quantity > 0;
                _grid.Items.Refresh();
                UpdateTotal();
            }
        };
        _grid.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // Only a click whose current column is the first (tick) column toggles the row; clicks
            // in other columns just select it.
            if (_grid.CurrentColumn?.DisplayIndex != 0)
            {
                return;
            }
            if (_grid.SelectedItem is RefundLine l)
            {
                l.Selected = !l.Selected;
                // Ticking sets the quantity to everything still refundable, and unticking sets it
                // to 0. A fully refunded row ticks with quantity 0 and is ignored by the total and
                // by confirm.
                l.Quantity = l.Selected ? l.Sold - l.Refunded : 0;
                _grid.Items.Refresh();
                UpdateTotal();
            }
        };
        panel.Children.Add(_grid);
        b.Child = panel;

        body.Children.Add(Ui.Btn(L.T("Refund.SelectAll"), null, (_, _) =>
        {
            // Works as a toggle. If every row with something left is ticked, all are cleared;
            // otherwise every row with something left is ticked with its full remainder.
            var all = !_lines.All(l => l.Selected || l.Sold - l.Refunded <= 0);
            foreach (var l in _lines)
            {
                l.Selected = all && l.Sold - l.Refunded > 0;
                l.Quantity = l.Selected ? l.Sold - l.Refunded : 0;
            }
            _grid.Items.Refresh();
            UpdateTotal();
        }, 110));
        body.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => DialogResult = false, 110));
        body.Children.Add(Ui.Btn(L.T("Refund.Confirm"), "Danger", (_, _) =>
        {
            if (_doc == null)
            {
                return;
            }
            // A row counts only when it is ticked and has a positive quantity.
            var selected = _lines.Where(l => l.Selected && l.Quantity > 0).ToList();
            if (selected.Count == 0)
            {
                Ui.Warn(L.T("Refund.NoItems"));
                return;
            }
            if (pt.SelectedItem is not PaymentType pay)
            {
                return;
            }
            // The prompt shows the total last written by UpdateTotal.
            if (!Ui.Confirm(L.T("Refund.ConfirmInfo", _total.Text)))
            {
                return;
            }
            // Each original item is paired with its return quantity. The returned refund's Id,
            // Number and CreditReduced drive printing and the final message.
            var refund = DocumentService.CreateRefund(_doc,
                selected.Select(l => (l.Item, l.Quantity)).ToList(), pay);
            if (pay.OpenCashDrawer)
            {
                RawPrinter.OpenDrawer();
            }
            // Printing runs when a receipt printer is configured or Printer.ViaMain is set.
            if (!string.IsNullOrEmpty(Settings.Get("Print.ReceiptPrinter")) || Printer.ViaMain)
            {
                Printer.PrintReceipt(refund.Id);
            }
            // Vraćene zalihe
            Pos.LoadProducts();
            // The reduced-credit line is appended only when CreditReduced is positive.
            Ui.Ok(L.T("Refund.Done", refund.Number) + (refund.CreditReduced > 0 ? "\n" + L.T("Refund.CreditReduced", Fmt.MoneyC(refund.CreditReduced)) : ""));
            DialogResult = true;
        }, 150));

        number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Find(number.Text);
            }
        };
        Loaded += (_, _) => number.Focus();
    }

    private void Find(string number)
    {
        number = number.Trim();
        // An exact number matches directly. Otherwise the input is zero-padded to six digits after
        // a dash, so "42" also matches a number ending in "-000042". Input of six or more
        // characters is not padded, and the highest Id wins among all matches.
        var id = Db.Scalar<long?>("select Id from Document where DocumentTypeId=3 and (Number=@number or Number like @like) order by Id desc limit 1",
            new { number, like = "%-" + number.PadLeft(6, '0') });
        if (id == null)
        {
            Ui.Warn(L.T("Refund.NotFound", number));
            return;
        }
        _doc = DocumentService.Load(id.Value);
        _info.Text = $"{_doc.Number}  ·  {Fmt.DayTime(_doc.Date)}  ·  {_doc.UserName}  ·  {_doc.CustomerName}  ·  {Fmt.MoneyC(_doc.Total)}";
        // Rows start unticked with quantity 0, and Refunded is looked up per product on this
        // receipt.
        _lines = DocumentService.LoadItems(_doc.Id).Select(i => new RefundLine
        {
            Item = i, Name = i.ProductName, Sold = i.Quantity, Price = i.Price,
            Refunded = DocumentService.RefundedQuantity(_doc.Id, i.ProductId)
        }).ToList();
        _grid.ItemsSource = _lines;
        // Resets the total for the new, empty selection.
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        if (_doc == null)
        {
            return;
        }
        // A throwaway Document that is never saved; it exists only so Compute can price the
        // selection. The receipt's discount is carried only when its DiscountType is 0.
        var probe = new Document { DocumentTypeId = DocTypes.Refund, Discount = _doc.DiscountType == 0 ? _doc.Discount : 0 };
        // Each ticked row is priced from the original item's price, discount, discount type and
        // taxes at the chosen return quantity.
        var items = _lines.Where(l => l.Selected && l.Quantity > 0).Select(l => new DocumentItem
        {
            ProductId = l.Item.ProductId, Quantity = l.Quantity, Price = l.Item.Price,
            Discount = l.Item.Discount, DiscountType = l.Item.DiscountType, Taxes = l.Item.Taxes
        }).ToList();
        DocumentService.Compute(probe, items, DocumentService.IsTaxExempt(_doc));
        _total.Text = L.T("Refund.Total") + ": " + Fmt.MoneyC(probe.Total);
    }
}
