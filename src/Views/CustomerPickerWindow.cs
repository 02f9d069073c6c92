/*
 * A modal picker lists enabled customers that match the search box and hands the chosen one back
 * through Result, with DialogResult set to true. Each change to the search text reloads the grid,
 * and the first match is selected. Enter, a double click or the OK button accepts the selected
 * row. The Down key moves focus into the grid. The Clear button appears only when a current
 * customer was passed in, and it closes with true but a null Result. "New" opens the editor
 * prefilled with the search text and returns the saved customer, reloaded by its Id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeTec.Core;
using ObdeTec.Views.Management;
namespace ObdeTec.Views;

public class CustomerPickerWindow : Window
{
    /// <summary>
    /// Null together with DialogResult true means the caller should remove its current customer;
    /// this only comes from the Clear button.
    /// </summary>
    public Customer Result { get; private set; }
    private readonly DataGrid _grid;
    private readonly TextBox _search;

    public CustomerPickerWindow(Customer current)
    {
        Ui.Setup(this, L.T("Customer.Select"), 820, 600);
        var (border, body) = Ui.Fill(this, L.T("Customer.Select"));
        var root = new DockPanel();
        _search = new TextBox { FontSize = 16 };
        DockPanel.SetDock(_search, Dock.Top);
        root.Children.Add(_search);

        _grid = Grids.New(
            Grids.Col(L.T("Customer.Code"), "Code", 90),
            Grids.Col(L.T("Customer.Name"), "Name", 1, star: true),
            Grids.Col(L.T("Customer.TaxNumber"), "TaxNumber", 120),
            Grids.Col(L.T("Customer.Phone"), "Phone", 130),
            Grids.Col(L.T("Customer.LoyaltyCard"), "LoyaltyCard", 120),
            Grids.Col(L.T("Customer.Discount"), "Discount", 80, "{0:0.##}%", center: true));
        _grid.Margin = new Thickness(0, 10, 0, 0);
        _grid.MouseDoubleClick += (_, _) => Ok();
        root.Children.Add(_grid);
        border.Child = root;

        if (current != null) body.Children.Add(Ui.Btn(L.T("Customer.Clear"), "Danger", (_, _) => { Result = null; DialogResult = true; }, 110));
        body.Children.Add(Ui.Btn("+ " + L.T("Customer.New"), null, (_, _) => NewCustomer(), 110));
        body.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => DialogResult = false, 110));
        body.Children.Add(Ui.Btn(L.T("Btn.Ok"), "Accent", (_, _) => Ok(), 110));

        // Every keystroke runs a fresh database query through Load.
        _search.TextChanged += (_, _) => Load();
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Ok();
            // Selecting index 0 after focusing lets arrow keys continue from the first row.
            if (e.Key == Key.Down) { _grid.Focus(); _grid.SelectedIndex = 0; }
        };
        Load();
        Loaded += (_, _) => { _search.Focus(); };
    }

    private void Load()
    {
        // The trimmed text is wrapped in % so it matches anywhere in any listed column. An empty
        // box gives "%%", which matches any non-null value, so the first 300 customers by name are
        // shown.
        var t = "%" + _search.Text.Trim() + "%";
        _grid.ItemsSource = Db.Query<Customer>("select * from Customer where IsEnabled=1 and IsCustomer=1 and (Name like @t or Code like @t or TaxNumber like @t or Phone like @t or Email like @t or LoyaltyCard like @t) order by Name limit 300", new { t });
        // Preselecting the first match lets Enter in the search box accept it without touching the
        // grid.
        if (_grid.Items.Count > 0) _grid.SelectedIndex = 0;
    }

    private void Ok()
    {
        // With no selected row, Ok does nothing and the window stays open.
        if (_grid.SelectedItem is Customer c)
        {
            Result = c;
            DialogResult = true;
        }
    }

    private void NewCustomer()
    {
        var c = new Customer { Name = _search.Text.Trim() };
        if (CustomerEditor.Edit(c))
        {
            // The customer is re-read by the Id left on the object after editing, so Result holds
            // the stored row.
            Result = Db.One<Customer>("select * from Customer where Id=@Id", new { c.Id });
            DialogResult = true;
        }
    }
}
