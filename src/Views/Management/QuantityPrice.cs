/*
 * Shows a modal dialog that asks for a quantity and, when a price label is given, a price. It
 * returns both per piece, or null when the dialog is not confirmed. When the pack size is above 1,
 * piece and carton toggles convert the typed values in place. The exact converted quantity is kept
 * in qExact beside the text it produced (qShown), so round trips do not pile up rounding. Accept
 * validates the input, converts carton entries back to pieces, stores the pair in the window's Tag
 * and closes with a true result. Ask then unpacks that result after ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>نافذة كمية (+سعر). الناتج: (الكمية <b>بالحبّة</b>، السعر لكل حبّة) — أيًّا كان ما أدخله المستخدم
/// (حبّة أو كرتونة)، لأنّ الخصم من المخزون دائمًا بالحبّة. السعر الأصلي يُمرَّر لكل حبّة أيضًا.
/// مع <paramref name="packSize"/> &gt; 1 تظهر مفاتيح «حبّة / كرتونة»: اختيار «كرتونة» يضرب الكمية في تعبئتها
/// ويقسم السعر عليها (مثال: 1 كرتونة × 20 = 20 حبّة بنفس سعر 1 كرتونة).</summary>
public static class QuantityPrice
{
    public static (double qty, double price)? Ask(string product, string qtyLabel, double qty,
                                                  string priceLabel, double price,
                                                  string info = null, double packSize = 0)
    {
        var (w, border, stack) = Ui.Frame(product, 460);
        var numbers = new StackPanel();

        var tq = new TextBox { FontSize = 26, FlowDirection = FlowDirection.LeftToRight,
                               HorizontalContentAlignment = HorizontalAlignment.Center };
        // The price box exists only when a price label is given, so every later use of tp checks
        // it for null.
        var tp = priceLabel == null ? null : new TextBox { FontSize = 22, FlowDirection = FlowDirection.LeftToRight,
                                                            HorizontalContentAlignment = HorizontalAlignment.Center };
        if (info != null) numbers.Children.Add(new TextBlock { Text = info, Foreground = Ui.Res("Warning"),
                Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });

        // مفاتيح حبّة/كرتونة (تبعئة > 1)
        bool byPack = false;
        // الكمية الدقيقة وراء النص الذي كتبه set، تُستعمل ما دام النص لم يتغيّر (النص مقرّب لثلاثة أرقام عشرية).
        double qExact = 0; string qShown = null;
        TextBlock packInfo = null;
        // With the default pack size of 0, or a pack size of 1, no toggles are built and byPack
        // stays false, so no conversion happens anywhere.
        if (packSize > 1)
        {
            var row = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 8) };
            var bPiece = new ToggleButton
            {
                Content = L.T("Pack.Piece"), Height = 46, FontSize = 16, FontWeight = FontWeights.Bold, IsChecked = true,
                Margin = new Thickness(0, 0, 4, 0)
            };
            var bPack = new ToggleButton
            {
                Content = "📦 " + L.T("Pack.Carton") + " (" + Fmt.Qty(packSize) + ")", Height = 46, FontSize = 16,
                FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 0, 0)
            };
            row.Children.Add(bPiece); row.Children.Add(bPack);
            numbers.Children.Add(row);
            packInfo = new TextBlock { Style = Ui.Style("MutedText"), Margin = new Thickness(0, 0, 0, 4) };
            numbers.Children.Add(packInfo);

            void set(bool pack)
            {
                // A ToggleButton flips its own IsChecked on click, so clicking the mode that is
                // already active re-asserts both states and returns without converting again.
                if (pack == byPack) { bPiece.IsChecked = !pack; bPack.IsChecked = pack; return; }
                byPack = pack;
                bPiece.IsChecked = !pack; bPack.IsChecked = pack;
                if (Fmt.TryParse(tq.Text, out double q))
                {
                    // If the text is unchanged since the last conversion, the unrounded value is
                    // used. For example, with a pack size of 3, 1 carton becomes 3 pieces, and 1
                    // piece shows "0.333" with qExact holding 0.3333…, which converts back to
                    // exactly 1.
                    if (tq.Text == qShown) q = qExact;
                    qExact = pack ? q / packSize : q * packSize;
                    tq.Text = qShown = qExact.ToString("0.###", Fmt.Culture);
                }
                // The price moves the opposite way to the quantity. A per-piece price of 2 with a
                // pack size of 20 becomes a carton price of 40.
                if (tp != null && Fmt.TryParse(tp.Text, out double pr))
                    tp.Text = (pack ? pr * packSize : pr / packSize).ToString("0.00##", Fmt.Culture);
                packInfo.Text = pack ? L.T("Pack.CountCartons", Fmt.Qty(packSize)) : "";
            }
            bPiece.Click += (_, _) => set(false);
            bPack.Click += (_, _) => set(true);
        }

        numbers.Children.Add(new TextBlock { Text = qtyLabel, Style = Ui.Style("FieldLabel") });
        // The dialog starts in piece mode, so the incoming quantity and price are shown as given.
        tq.Text = qty.ToString("0.###", Fmt.Culture);
        numbers.Children.Add(tq);
        if (priceLabel != null)
        {
            numbers.Children.Add(new TextBlock { Text = priceLabel, Style = Ui.Style("FieldLabel") });
            tp.Text = price.ToString("0.00##", Fmt.Culture);
            numbers.Children.Add(tp);
        }

        // Tracks the box that last had focus, so the numpad edits that box. It starts on the
        // quantity box.
        TextBox current = tq;
        tq.GotFocus += (_, _) => current = tq;
        if (tp != null) tp.GotFocus += (_, _) => current = tp;
        Numpad.SelectAllOnFocus(tq);
        if (tp != null) Numpad.SelectAllOnFocus(tp);
        var pad = Numpad.For(() => current, () => Accept(), allowDecimal: true, keyHeight: 54);
        pad.Margin = new Thickness(-3, 10, -3, 0);
        numbers.Children.Add(pad);
        border.Child = numbers;

        // نأخذ القيمة الأصلية ولا نضربها بالتعبئة إلّا عند الموافقة
        bool Accept()
        {
            if (!Fmt.TryParse(tq.Text, out double q) || q < 0) { Ui.Error(L.T("Common.InvalidNumber")); tq.Focus(); return false; }
            // In carton mode, an untouched quantity text is replaced by the exact carton count
            // kept by set.
            if (byPack && tq.Text == qShown) q = qExact;
            // Without a price box, the original per-piece price is scaled to a carton price first,
            // so the division below returns it unchanged. With a pack size of 20 and a price of 2,
            // p becomes 40, and 40 / 20 gives 2 again.
            double p = byPack ? price * packSize : price;
            // When the price box exists, TryParse overwrites the default p with the typed price.
            if (tp != null && (!Fmt.TryParse(tp.Text, out p) || p < 0)) { Ui.Error(L.T("Common.InvalidNumber")); tp.Focus(); return false; }
            // For example, 1 carton at 40 with a pack size of 20 returns (20, 2).
            if (byPack) { q *= packSize; p /= packSize; } // تصبح بالحبّة قبل الإعادة
            // The tuple leaves the dialog through Tag and is cast back to a nullable tuple after
            // ShowDialog returns true.
            w.Tag = (q, p);
            w.DialogResult = true;
            return true;
        }

        stack.Children.Add(Ui.Btn(L.T("Btn.Cancel"), click: (_, _) => w.DialogResult = false, minWidth: 110));
        stack.Children.Add(Ui.Btn(L.T("Btn.Ok"), "Accent", (_, _) => Accept(), minWidth: 110));

        // Enter in the quantity box moves to the price box when there is one, otherwise it
        // accepts. Marking the key handled stops further handling of that Enter.
        tq.KeyDown += (_, e) => { if (e.Key == Key.Return) { if (tp != null) { tp.Focus(); tp.SelectAll(); } else Accept(); e.Handled = true; } };
        if (tp != null) tp.KeyDown += (_, e) => { if (e.Key == Key.Return) { Accept(); e.Handled = true; } };
        // Focus is set on Loaded because the box must already be in the loaded window to take
        // focus.
        w.Loaded += (_, _) => { tq.Focus(); tq.SelectAll(); };
        return w.ShowDialog() == true ? ((double qty, double price)?)w.Tag : null;
    }
}
