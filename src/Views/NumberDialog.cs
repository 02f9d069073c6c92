/*
 * Shows a modal window where a number is typed or tapped in on a keypad and hands it back. Ask
 * builds the dialog and returns Value only when the dialog closes with true. Ok is the one place
 * that checks the text and sets that result, and both Enter and the pad call it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeTec.Core;

namespace ObdeTec.Views;

/// <summary>Numeric input dialog with on-screen pad.</summary>
public class NumberDialog : Window
{
    private readonly TextBox _tb;
    private readonly bool _allowZero, _negative;
    public double Value { get; private set; }

    public NumberDialog(string title, string info, double? initial, bool allowDecimal, bool allowZero, bool negative = false)
    {
        _tb = new TextBox { FontSize = 26, HorizontalContentAlignment = HorizontalAlignment.Right, MinHeight = 52, FlowDirection = FlowDirection.LeftToRight };
        _allowZero = allowZero;
        _negative = negative;
        Ui.Setup(this, title, 400);
        var (body, btns) = Ui.Fill(this, title);
        var panel = new StackPanel();
        if (!string.IsNullOrEmpty(info)) panel.Children.Add(new TextBlock { Text = info, Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
        // The format 0.### drops trailing zeros, so 3 shows as 3 and 2.50 as 2.5. With no initial
        // value the field starts empty.
        _tb.Text = initial.HasValue ? initial.Value.ToString("0.###", Fmt.Culture) : "";
        panel.Children.Add(_tb);
        Numpad.SelectAllOnFocus(_tb);
        // The pad gets Ok as its callback, so confirming from the pad runs the same check as
        // pressing Enter.
        var pad = Numpad.For(() => _tb, () => Ok(), allowDecimal, 62);
        pad.Margin = new Thickness(-3, 10, -3, 0);
        panel.Children.Add(pad);
        body.Child = panel;
        btns.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (s, e) => { DialogResult = false; }, 110));
        _tb.KeyDown += (s, e) => { if (e.Key == Key.Enter) Ok(); };
        Loaded += (s, e) => { _tb.Focus(); _tb.SelectAll(); };
    }

    private void Ok()
    {
        // Negative values and zero pass only when negative is set, and zero alone when allowZero is
        // set. For example, 0 with both false shows the error and the dialog stays open.
        if (Fmt.TryParse(_tb.Text, out var v) && (_negative || v >= 0 && (_allowZero || v > 0)))
        {
            Value = v;
            DialogResult = true;
        }
        else Ui.Error(L.T("Common.InvalidNumber"));
    }

    /// <summary>
    /// Returns null on cancel or close, so callers can tell that apart from a valid zero.
    /// </summary>
    public static double? Ask(string title, string? info = null, double? initial = null, bool allowDecimal = true, bool allowZero = false, bool negative = false)
    {
        var dlg = new NumberDialog(title, info ?? string.Empty, initial, allowDecimal, allowZero, negative);
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }
}
