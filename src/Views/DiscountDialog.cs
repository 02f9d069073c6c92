/*
 * A dialog sets either the cart-level discount of an order or the discount of one item, as a
 * percentage (type index 0) or a fixed amount (type index 1). The local function load copies the
 * stored discount of the chosen target into the type box and text box. The local function apply
 * validates the entry, writes it back and closes with DialogResult true. The quick percentage
 * buttons, the numpad and the Enter key all feed the same text box. Clear zeroes every item
 * discount and the order discount.
 */
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views;

public class DiscountDialog : Window
{
    public DiscountDialog(Order order, OrderItem item)
    {
        Ui.Setup(this, L.T("Order.Discount"), 460);
        var (border, body) = Ui.Fill(this, L.T("Order.Discount"));
        var col = new StackPanel();
        // Index 0 is the cart and index 1 is the item; the item is preselected when one is given.
        var target = new ComboBox { ItemsSource = new[] { L.T("Discount.Cart"), L.T("Discount.Item") + (item != null ? ": " + item.Name : "") }, SelectedIndex = item != null ? 1 : 0 };
        var type = new ComboBox { ItemsSource = new[] { L.T("Discount.Percent"), L.T("Discount.Fixed") }, SelectedIndex = 0 };
        var tb = new TextBox { FontSize = 24, HorizontalContentAlignment = HorizontalAlignment.Right, FlowDirection = FlowDirection.LeftToRight };
        // Without an item, choosing the item target falls back to the cart, and then the fields
        // reload for the chosen target.
        target.SelectionChanged += (_, _) => { if (target.SelectedIndex == 1 && item == null) target.SelectedIndex = 0; load(); };
        void load()
        {
            // A discount of 0 shows as an empty box instead of "0".
            if (target.SelectedIndex == 1 && item != null) { type.SelectedIndex = item.DiscountType; tb.Text = item.Discount > 0 ? item.Discount.ToString("0.##", Fmt.Culture) : ""; }
            else { type.SelectedIndex = order.DiscountType; tb.Text = order.Discount > 0 ? order.Discount.ToString("0.##", Fmt.Culture) : ""; }
        }
        load();
        col.Children.Add(new TextBlock { Text = L.T("Discount.Target"), Style = Ui.Style("FieldLabel") });
        col.Children.Add(target);
        col.Children.Add(new TextBlock { Text = L.T("Discount.Type"), Style = Ui.Style("FieldLabel") });
        col.Children.Add(type);
        col.Children.Add(new TextBlock { Text = L.T("Discount.Value"), Style = Ui.Style("FieldLabel") });
        col.Children.Add(tb);
        // quick % buttons
        var quick = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var p in new[] { 5, 10, 15, 20, 25, 50 })
        {
            // Each quick button forces the percentage type and writes its value, for example 15
            // for "15%".
            var b = Ui.Btn(p + "%", null, (_, _) => { type.SelectedIndex = 0; tb.Text = p.ToString(); }, 60); b.Margin = new Thickness(0, 0, 6, 6); quick.Children.Add(b);
        }
        col.Children.Add(quick);
        Numpad.SelectAllOnFocus(tb);
        // The pad edits tb and is given apply as its action.
        var pad = Numpad.For(() => tb, apply, allowDecimal: true, keyHeight: 54);
        pad.Margin = new Thickness(-3, 6, -3, 0);
        col.Children.Add(pad);
        border.Child = col;
        body.Children.Add(Ui.Btn(L.T("Discount.Clear"), "Danger", (_, _) =>
        {
            foreach (var it in order.Items) it.Discount = 0;
            order.Discount = 0;
            DialogResult = true;
        }, 110));
        body.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => DialogResult = false, 110));
        body.Children.Add(Ui.Btn(L.T("Btn.Ok"), "Accent", (_, _) => apply(), 110));
        Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) apply(); };
        void apply()
        {
            var val = Fmt.Parse(tb.Text);
            // Negative values are always rejected, and percentages above 100 are rejected too.
            if (val < 0 || (type.SelectedIndex == 0 && val > 100)) { Ui.Error(L.T("Common.InvalidNumber")); return; }
            var max = Settings.GetDouble("Discount.MaxPercent", 100);
            // Percentages above the Discount.MaxPercent setting (default 100) need AccessLevel 9
            // or higher. For example, with a maximum of 30, a user at level 5 entering 40% gets an
            // error.
            if (type.SelectedIndex == 0 && val > max && Session.User.AccessLevel < 9) { Ui.Error(L.T("Discount.TooHigh", max)); return; }
            if (target.SelectedIndex == 1 && item != null)
            {
                // A fixed item discount may not exceed the item's Gross; for example, 12 on a
                // Gross of 10 is refused.
                if (type.SelectedIndex == 1 && val > item.Gross) { Ui.Error(L.T("Discount.GreaterThanTotal")); return; }
                item.Discount = val; item.DiscountType = type.SelectedIndex;
            }
            else
            {
                // Recalculating first makes Subtotal current before a fixed cart discount is
                // compared with it.
                order.Recalculate();
                if (type.SelectedIndex == 1 && val > order.Subtotal) { Ui.Error(L.T("Discount.GreaterThanTotal")); return; }
                order.Discount = val; order.DiscountType = type.SelectedIndex;
            }
            DialogResult = true;
        }
    }
}
