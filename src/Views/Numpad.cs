/*
 * Builds a touch keypad as a 4x4 grid of buttons that reads and writes its target only through a
 * get/set pair of callbacks, so one grid can drive a TextBox or a PasswordBox. For adapts it to a
 * TextBox chosen at each click, and treats text that is wholly selected as empty so the next key
 * replaces it. SelectAllOnFocus supplies that selection. PasswordDialog wires the pad straight to
 * its PasswordBox with no decimal key. PriceQtyDialog shares one pad between two boxes, retargets
 * it whenever either box gains focus, and checks both values before closing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ObdeTec.Core;

namespace ObdeTec.Views;

/// <summary>
/// Big touch-friendly numeric keypad: 0-9, decimal point, backspace, clear.
/// </summary>
public static class Numpad
{
    /// <summary>
    /// box is called on every click, not once, so the pad follows whichever box the caller returns
    /// at that moment. Example: "12,50" fully selected and key 7 pressed gives get() = "" and
    /// set("7"), and the caret moves to the end.
    /// </summary>
    public static Grid For(Func<TextBox> box, Action enter = null, bool allowDecimal = true, double keyHeight = 62)
        => Build(() => { var tb = box(); return tb.Text.Length > 0 && tb.SelectionLength == tb.Text.Length ? "" : tb.Text; },
                 v => { var tb = box(); tb.Text = v; tb.CaretIndex = v.Length; }, enter, allowDecimal, keyHeight);

    /// <summary>
    /// Make the box always editable by keyboard. WPF sets the caret on the first
    /// click, so clicking the already-focused field only placed a caret in the middle
    /// of the text and backspace had to remove it one character at a time. Now a fresh
    /// focus selects everything (so typing replaces it), and a second click puts the
    /// caret exactly where it was put.
    /// </summary>
    public static void SelectAllOnFocus(TextBox tb)
    {
        // The select-all is queued on the dispatcher so it runs after the focusing input has been
        // handled, rather than being undone by the caret placement that follows.
        tb.GotKeyboardFocus += (_, _) =>
            tb.Dispatcher.BeginInvoke((Action)tb.SelectAll);
        tb.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Swallowing only the first mouse-down keeps the click from placing a caret inside the
            // new selection; once the box has focus, later clicks pass through and place the caret
            // normally.
            if (!tb.IsKeyboardFocusWithin) { tb.Focus(); e.Handled = true; }
        };
    }

    public static Grid Build(Func<string> get, Action<string> set, Action enter = null,
                             bool allowDecimal = true, double keyHeight = 62)
    {
        // Forced left-to-right so the keys keep this layout even inside a right-to-left window.
        var grid = new Grid { FlowDirection = FlowDirection.LeftToRight };
        for (int i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 4; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(keyHeight) });

        // Keys are listed row by row; index i lands at row i / 4, column i % 4, so "↵" at index 11
        // sits in row 2, column 3. Empty strings leave gaps: always the last cell, and the decimal
        // cell when allowDecimal is false.
        string[] keys = { "7", "8", "9", "⌫",
                          "4", "5", "6", "C",
                          "1", "2", "3", "↵",
                          "0", "00", allowDecimal ? "," : "", "" };
        for (int i = 0; i < keys.Length; i++)
        {
            var k = keys[i];
            if (k == "") continue;

            var b = new Button { Content = k, Style = Ui.Style("Num") };
            // The enter key spans two rows, filling the empty cell at index 15 below it.
            if (k == "↵") { b.Style = Ui.Style("Success"); b.Margin = new Thickness(3); b.FontSize = 22; Grid.SetRowSpan(b, 2); }
            if (k == "C") b.Foreground = Ui.Res("Warning");

            Grid.SetRow(b, i / 4);
            Grid.SetColumn(b, i % 4);
            b.Click += (_, _) =>
            {
                // The value is read at click time, so text typed on a keyboard between clicks is
                // kept; a null from get counts as empty.
                var cur = get() ?? "";
                switch (k)
                {
                    case "⌫":
                        // Backspace on empty text does nothing.
                        if (cur.Length > 0) set(cur[..^1]);
                        break;
                    case "C":
                        set("");
                        break;
                    case "↵":
                        enter?.Invoke();
                        break;
                    case ",":
                        // Only one separator is accepted, and a dot typed by keyboard also counts,
                        // so "12.5" or "12,5" stay unchanged.
                        if (!cur.Contains(',') && !cur.Contains('.')) set(cur + ",");
                        break;
                    default:
                        set(cur + k);
                        break;
                }
            };
            grid.Children.Add(b);
        }
        return grid;
    }
}

/// <summary>Numeric PIN dialog with the Numpad.</summary>
public class PasswordDialog : Window
{
    private readonly PasswordBox _pb;
    public string Password => _pb.Password;

    public PasswordDialog(string title)
    {
        Ui.Setup(this, title, 380);
        var (host, body) = Ui.Fill(this, title);

        _pb = new PasswordBox { FontSize = 22, HorizontalContentAlignment = HorizontalAlignment.Center, MinHeight = 48 };

        var pad = new StackPanel();
        pad.Children.Add(_pb);
        // The pad's enter key accepts the dialog; the caller reads Password after ShowDialog
        // returns.
        var keyboard = Numpad.Build(() => _pb.Password, v => _pb.Password = v, () => DialogResult = true, allowDecimal: false);
        keyboard.Margin = new Thickness(-3, 10, -3, 0);
        pad.Children.Add(keyboard);
        host.Child = pad;

        body.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => DialogResult = false, minWidth: 110));
        // Enter on a desktop keyboard confirms as well
        _pb.KeyDown += (_, e) => { if (e.Key == Key.Enter) DialogResult = true; };

        Loaded += (_, _) => _pb.Focus();
    }
}

/// <summary>Inline Order dialog: Price first, Quantity second, then Add.</summary>
public class PriceQtyDialog : Window
{
    private readonly TextBox _price;
    private readonly TextBox _qty;
    public double Price { get; private set; }
    public double Quantity { get; private set; }

    public PriceQtyDialog(string product, double price, double qty)
    {
        _price = new TextBox { FontSize = 26, HorizontalContentAlignment = HorizontalAlignment.Right, MinHeight = 52, FlowDirection = FlowDirection.LeftToRight };
        _qty = new TextBox { FontSize = 26, HorizontalContentAlignment = HorizontalAlignment.Right, MinHeight = 52, FlowDirection = FlowDirection.LeftToRight };

        Ui.Setup(this, product, 420);
        var (host, body) = Ui.Fill(this, product);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "1.  " + L.T("Order.Price"), Style = Ui.Style("FieldLabel"), FontSize = 14 });
        // Price shows two to four decimals and quantity up to three, both in Fmt.Culture, so a
        // quantity of 1 appears as "1".
        _price.Text = price.ToString("0.00##", Fmt.Culture);
        stack.Children.Add(_price);

        stack.Children.Add(new TextBlock { Text = "2.  " + L.T("Order.Quantity"), Style = Ui.Style("FieldLabel"), FontSize = 14 });
        _qty.Text = qty.ToString("0.###", Fmt.Culture);
        stack.Children.Add(_qty);

        // The keypad drives whichever box has focus. enter(): first press moves
        // to Quantity, second press confirms.
        TextBox current = _price;
        // current keeps the last text box that gained focus; pressing a pad button does not change
        // it, so digits keep going to that box.
        _price.GotFocus += (_, _) => current = _price;
        _qty.GotFocus += (_, _) => current = _qty;

        void enter()
        {
            if (current == _price) { _qty.Focus(); _qty.SelectAll(); }
            else Submit();
        }
        Numpad.SelectAllOnFocus(_price);
        Numpad.SelectAllOnFocus(_qty);
        var keyboard = Numpad.For(() => current, enter, keyHeight: 58);
        keyboard.Margin = new Thickness(-3, 10, -3, 0);
        stack.Children.Add(keyboard);
        host.Child = stack;

        // [Cancel] ..... [✓ Add]
        body.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => DialogResult = false, minWidth: 110));
        body.Children.Add(Ui.Btn(L.T("Document.AddItem"), "Accent", (_, _) => Submit(), minWidth: 110));

        // Enter in the price box moves to quantity exactly like the pad's enter key; Handled keeps
        // the key from going further.
        _price.KeyDown += (_, e) => { if (e.Key == Key.Enter) { enter(); e.Handled = true; } };
        _qty.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Submit(); e.Handled = true; } };
        Loaded += (_, _) => { _price.Focus(); _price.SelectAll(); };
    }

    private void Submit()
    {
        // Price may be zero but not negative, while quantity must be above zero. On failure the
        // faulty box is focused again and the dialog stays open; Price and Quantity are set only
        // after both values parse.
        if (!Fmt.TryParse(_price.Text, out var p) || p < 0) { Ui.Error(L.T("Common.InvalidNumber")); _price.Focus(); return; }
        if (!Fmt.TryParse(_qty.Text, out var q) || q <= 0) { Ui.Error(L.T("Common.InvalidNumber")); _qty.Focus(); return; }
        Price = p;
        Quantity = q;
        DialogResult = true;
    }
}
