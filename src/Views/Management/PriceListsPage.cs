/*
 * Lists price lists by name and lets staff add, edit, delete or print one. Printing reads each
 * item with its product code, name, the product's current price and the list price, then shows a
 * print preview. The editor builds lines from products in memory. Save updates or inserts the
 * price-list row, then deletes and reinserts every item for the list inside one transaction.
 */
using System.Windows;
using System.Windows.Controls;
using Dapper;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

public class PriceListsPage : DockPanel
{
    /// <summary>
    /// Row type that Dapper fills from PriceList; ToString supplies its name wherever it is shown
    /// as text.
    /// </summary>
    public class PriceListRow
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool IsEnabled { get; set; }

        public override string ToString() => Name!;
    }

    /// <summary>
    /// One editable line. Normal is the product's current price, shown for comparison and never
    /// saved; only ProductId and Price are written.
    /// </summary>
    private class Line
    {
        public long ProductId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public double Normal { get; set; }
        public double Price { get; set; }
    }

    public PriceListsPage()
    {
        var page = new ListPage(L.T("Mgmt.PriceLists"),
            q => Db.Query<PriceListRow>("select * from PriceList where Name like @t order by Name", new { t = "%" + q + "%" }),
            Grids.Col(L.T("Common.Name"), "Name", 1, null, false, true),
            Grids.Col(L.T("Common.Description"), "Description", 2, null, false, true),
            Grids.Check(L.T("Common.Enabled"), "IsEnabled", 80));
        page.Crud(() => Edit(new PriceListRow { IsEnabled = true }), o => Edit((PriceListRow)o),
            o => Db.Exec("delete from PriceList where Id=@Id", o));
        page.Add(L.T("PriceList.Print"), () =>
        {
            if (page.Selected is not PriceListRow r) return;
            // Positions 2 and 3 passed to BuildTable are the two price columns, PrixNormal and
            // PrixListe.
            var rows = Db.Table("select p.Code as Code, p.Name as Produit, p.Price as PrixNormal, i.Price as PrixListe from PriceListItem i join Product p on p.Id=i.ProductId where i.PriceListId=@Id order by p.Name", r);
            Printer.Preview(Printer.BuildTable(L.T("Mgmt.PriceLists") + " — " + r.Name, null, rows, new[] { 2, 3 }), r.Name);
        });
        Children.Add(page);
    }

    private static void Edit(PriceListRow r)
    {
        var (w, border, footer) = Ui.Frame(L.T("Mgmt.PriceLists"), 900, 640);
        var root = new DockPanel();

        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var name = new TextBox { Text = r.Name, Width = 260 };
        var desc = new TextBox { Text = r.Description, Width = 320 };
        var en = new CheckBox { Content = L.T("Common.Enabled"), IsChecked = r.IsEnabled, Margin = new Thickness(12, 6, 0, 0) };
        top.Children.Add(new TextBlock { Text = L.T("Common.Name") + " ", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(name);
        top.Children.Add(new TextBlock { Text = "  " + L.T("Common.Description") + " ", VerticalAlignment = VerticalAlignment.Center });
        top.Children.Add(desc);
        top.Children.Add(en);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // A new list (Id 0) starts with no lines.
        var lines = r.Id == 0 ? new List<Line>()
            : Db.Query<Line>("select i.ProductId, p.Code, p.Name, p.Price as Normal, i.Price from PriceListItem i join Product p on p.Id=i.ProductId where i.PriceListId=@Id order by p.Name", r);
        var grid = Grids.New(Grids.Col(L.T("Product.Code"), "Code", 90, null, false, false), Grids.Col(L.T("Product.Name"), "Name", 1, null, false, true),
            Grids.Col(L.T("PriceList.Normal"), "Normal", 110, "{0:N2}", true, false), Grids.Col(L.T("PriceList.Price"), "Price", 110, "{0:N2}", true, false));
        grid.ItemsSource = lines;

        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        void AddTool(Button b) { b.Margin = new Thickness(0, 0, 6, 0); toolbar.Children.Add(b); }
        AddTool(Ui.Btn("+ " + L.T("Promo.AddProduct"), "Accent", (_, _) =>
        {
            var pr = Ui.Pick(L.T("Document.SelectProduct"), Db.Query<Product>("select * from Product where IsEnabled=1 order by Name"), x => $"{x.Name}  ({Fmt.Money(x.Price)})");
            if (pr == null) return;
            // The price prompt starts at the product's normal price.
            double? p = NumberDialog.Ask(L.T("PriceList.Price"), pr.Name, pr.Price);
            if (p == null) return;
            // Any existing line for this product is dropped first, so each product appears at most
            // once and re-adding it replaces its price.
            lines.RemoveAll(l => l.ProductId == pr.Id);
            lines.Add(new Line { ProductId = pr.Id, Code = pr.Code, Name = pr.Name, Normal = pr.Price, Price = p.Value });
            grid.Items.Refresh();
        }));
        AddTool(Ui.Btn(L.T("PriceList.AddAllPercent"), null, (_, _) =>
        {
            // The prompt defaults to 10.
            double? pct = NumberDialog.Ask(L.T("PriceList.AddAllPercent"), L.T("PriceList.PercentInfo"), 10);
            if (pct == null) return;
            // All current lines are discarded, including hand-set prices. Each enabled product
            // then gets its price times (1 - pct/100), rounded to 2 places. For example, 12.50 at
            // 10 gives 11.25, and a negative value raises prices: 10.00 at -5 gives 10.50.
            lines.Clear();
            foreach (var pr in Db.Query<Product>("select * from Product where IsEnabled=1 order by Name"))
                lines.Add(new Line { ProductId = pr.Id, Code = pr.Code, Name = pr.Name, Normal = pr.Price,
                    Price = Math.Round(pr.Price * (1 - pct.Value / 100.0), 2) });
            grid.Items.Refresh();
        }));
        AddTool(Ui.Btn(L.T("Btn.Edit"), null, (_, _) =>
        {
            if (grid.SelectedItem is Line l)
            {
                double? p = NumberDialog.Ask(L.T("PriceList.Price"), l.Name, l.Price);
                // A cancelled prompt (null) leaves the price unchanged.
                if (p != null) { l.Price = p.Value; grid.Items.Refresh(); }
            }
        }));
        AddTool(Ui.Btn(L.T("Btn.Delete"), "Danger", (_, _) =>
        {
            // Removes the line only from memory; Save rewrites the stored items.
            if (grid.SelectedItem is Line l) { lines.Remove(l); grid.Items.Refresh(); }
        }));
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        root.Children.Add(grid);
        border.Child = root;

        footer.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));
        footer.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) { Ui.Error(L.T("Common.Required", L.T("Common.Name"))); return; }
            r.Name = name.Text.Trim();
            r.Description = desc.Text;
            r.IsEnabled = en.IsChecked == true;
            // The price-list row is saved first and outside the transaction, because a new list
            // needs its returned Id before any item can reference it.
            if (r.Id == 0)
                r.Id = Db.Insert("insert into PriceList(Name,Description,IsEnabled) values(@Name,@Description,@IsEnabled)", r);
            else
                Db.Exec("update PriceList set Name=@Name, Description=@Description, IsEnabled=@IsEnabled where Id=@Id", r);
            // lines are replaced wholesale
            using var c = Db.Open();
            // The delete and all inserts share one transaction. If an insert throws, the using
            // disposes the transaction without commit, which rolls the items back to their earlier
            // state.
            using var tr = c.BeginTransaction();
            c.Execute("delete from PriceListItem where PriceListId=@Id", r, tr);
            foreach (var l in lines)
                c.Execute("insert into PriceListItem(PriceListId,ProductId,Price) values(@Id,@ProductId,@Price)", new { r.Id, l.ProductId, l.Price }, tr);
            tr.Commit();
            w.DialogResult = true;
        }, 110));

        w.ShowDialog();
    }
}
