/*
 * Builds a dialog for recording money put into or taken out of the till. The left column holds an
 * in/out toggle pair, amount and description boxes and a keypad; the right column lists entries
 * whose ZReportId is still null. Saving checks for a positive amount, inserts a StartingCash row
 * whose sign is carried by Type, and opens the drawer. It then either ends the dialog in starting
 * mode or clears the form and refreshes the list through the shared Reload function.
 */
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views;

public class CashInOutWindow : Window
{
    public CashInOutWindow(bool starting)
    {
        // `starting` changes the title, the default description, the close button label, and
        // whether a save ends the dialog.
        string title = starting ? L.T("Cash.Starting") : L.T("Menu.CashInOut");
        Ui.Setup(this, title, 760, 560);
        var card = Ui.Fill(this, title);
        StackPanel root = card.Item2;

        Grid g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel form = new StackPanel();

        System.Windows.Controls.Primitives.ToggleButton cashIn, cashOut;
        form.Children.Add(new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 2, Children =
            {
                (cashIn = new System.Windows.Controls.Primitives.ToggleButton { Content = L.T("Cash.In"), IsChecked = true, Height = 44, Margin = new Thickness(0, 0, 4, 0) }),
                (cashOut = new System.Windows.Controls.Primitives.ToggleButton { Content = L.T("Cash.Out"), Height = 44, Margin = new Thickness(4, 0, 0, 0) })
            }
        });
        // Both handlers force the states, so exactly one side stays checked and clicking the
        // already-checked button does not uncheck it.
        cashIn.Click += (s, e) => { cashIn.IsChecked = true; cashOut.IsChecked = false; };
        cashOut.Click += (s, e) => { cashOut.IsChecked = true; cashIn.IsChecked = false; };

        form.Children.Add(new TextBlock { Text = L.T("Cash.Amount"), Style = Ui.Style("FieldLabel") });
        // Left-to-right flow keeps digit order intact even if the window itself runs
        // right-to-left.
        TextBox amount = new TextBox { FontSize = 24, HorizontalContentAlignment = HorizontalAlignment.Right, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        form.Children.Add(amount);
        form.Children.Add(new TextBlock { Text = L.T("Cash.Description"), Style = Ui.Style("FieldLabel") });
        TextBox desc = new TextBox { Text = starting ? L.T("Cash.Starting") : "" };
        form.Children.Add(desc);
        Numpad.SelectAllOnFocus(amount);
        Grid pad = Numpad.For(() => amount, null, true);
        pad.Margin = new Thickness(-3, 8, -3, 0);
        form.Children.Add(pad);

        Grid.SetColumn(form, 0);
        g.Children.Add(form);

        DataGrid list = Grids.New(
            Grids.Col(L.T("Common.Time"), "Time", 70), Grids.Col(L.T("Order.User"), "UserName", 110),
            Grids.Col(L.T("Cash.Description"), "Description", 1, null, false, true),
            Grids.Col(L.T("Cash.Amount"), "Amount", 100, "{0:N2}", true));
        Grid.SetColumn(list, 2);
        Reload();
        g.Children.Add(list);
        // substr(Date,12,5) takes five characters from position 12, which is HH:mm when Date is
        // stored as yyyy-MM-dd HH:mm:ss. Amount*Type gives a signed value, so 50 with Type -1
        // shows as -50.00.
        void Reload() => list.ItemsSource = Db.Query<CashRow>(
            @"select substr(s.Date,12,5) as Time, trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as UserName, s.Description, s.Amount*s.Type as Amount
            from StartingCash s left join User u on u.Id=s.UserId where s.ZReportId is null order by s.Id desc");

        ((Decorator)card.Item1).Child = g;
        // Setting DialogResult to false closes a window shown as a dialog without saving.
        root.Children.Add(Ui.Btn(starting ? L.T("Common.Skip") : L.T("Btn.Close"), null, (s, e) => { DialogResult = false; }, 110));
        root.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", (s, e) =>
        {
            double val = Fmt.Parse(amount.Text);
            // Zero and negative amounts are refused because the toggle, stored as Type 1 or -1,
            // supplies the sign.
            if (val <= 0) { Ui.Error(L.T("Common.InvalidNumber")); return; }
            Db.Exec("insert into StartingCash(UserId,Amount,Type,Description,Date) values(@u,@a,@t,@d,@dt)", new
            {
                u = Session.User!.Id, a = val,
                t = cashIn.IsChecked.GetValueOrDefault() ? 1 : -1, d = desc.Text, dt = Fmt.Now
            });
            RawPrinter.OpenDrawer();
            // In starting mode the first save closes the dialog with true; otherwise the window
            // stays open for more entries.
            if (starting) { DialogResult = true; return; }
            amount.Text = ""; desc.Text = ""; Reload();
            Ui.Toast(L.T("Cash.Saved"));
        }, 110));
        Loaded += (s, e) => amount.Focus();
    }

    /// <summary>
    /// Property names match the SQL column aliases that the grid columns bind to.
    /// </summary>
    private class CashRow
    {
        public string Time { get; set; }
        public string UserName { get; set; }
        public string? Description { get; set; }
        public double Amount { get; set; }
    }
}
