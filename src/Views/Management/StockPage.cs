/*
 * Builds the stock screen as a title docked above five tabs: quantities with adjustment, movement
 * history, low stock, reorder and expiry. Every tab is built and queried once, in the constructor.
 * The low-stock, expiry and reorder tabs all go through Simple, which runs one fixed query into a
 * grid and prints or exports the last table it loaded. Stock adjustments save an inventory
 * document through DocumentService, and the reorder tab opens a prefilled purchase document in
 * DocumentEditor. Every query left-joins Stock, so a product with no Stock row counts as zero.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>État du stock (quantités, valeurs, mouvements, stock bas, péremptions).</summary>
public class StockPage : DockPanel
{
    public StockPage()
    {
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = L.T("Stock.Quantities"), Content = Quantities() });
        tabs.Items.Add(new TabItem { Header = L.T("Stock.Movement"), Content = Movement() });
        // Lists only enabled, non-service products that have the warning flag set. A quantity
        // equal to the threshold counts as low, so stock 5 with threshold 5 is listed.
        tabs.Items.Add(new TabItem { Header = L.T("Stock.LowStock"), Content = Simple("""
            select p.Code as Code, p.Name as Produit, coalesce(s.Quantity,0.0) as Stock, p.LowStockWarningQuantity as Seuil
            from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and p.IsEnabled=1 and p.LowStockWarning=1 and coalesce(s.Quantity,0.0)<=p.LowStockWarningQuantity order by p.Name
            """, L.T("Stock.LowStock")) });
        tabs.Items.Add(new TabItem { Header = L.T("Stock.Reorder"), Content = Reorder() });
        // Lists one row per purchase line (type 1) that has an expiration date, as long as the
        // product's total stock is above zero. Quantité is the purchased quantity of that line,
        // not what remains of it. Jours is the day difference, truncated toward zero by the
        // integer cast.
        tabs.Items.Add(new TabItem { Header = L.T("Stock.Expiration"), Content = Simple("""
            select p.Code as Code, p.Name as Produit, i.ExpirationDate as Expiration, i.Quantity as Quantité, d.Number as Document, coalesce(s.Quantity,0.0) as Stock,
            cast(julianday(i.ExpirationDate)-julianday('now') as integer) as Jours
            from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId left join Stock s on s.ProductId=p.Id
            where i.ExpirationDate is not null and d.DocumentTypeId=1 and coalesce(s.Quantity,0.0)>0 order by i.ExpirationDate
            """, L.T("Stock.Expiration")) });

        // The header is docked to the top before the tabs are added, because the last child of a
        // DockPanel fills the remaining space.
        var head = new TextBlock { Text = L.T("Mgmt.Stock"), Style = Ui.Style("Title"), Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);
        Children.Add(tabs);
    }

    static UIElement Quantities()
    {
        // The search text is matched anywhere in the name or the code. Unlike the print query,
        // this list also includes disabled products.
        var page = new ListPage("", s => Db.Query<Product>("""
                select p.*, g.Name as GroupName, coalesce(st.Quantity,0.0) as Quantity from Product p left join ProductGroup g on g.Id=p.GroupId left join Stock st on st.ProductId=p.Id
                where p.IsService=0 and (p.Name like @t or p.Code like @t) order by p.Name
                """, new { t = "%" + s + "%" }),
            Grids.Col(L.T("Product.Code"), "Code", 90, null, false, false),
            Grids.Col(L.T("Product.Name"), "Name", 2.0, null, false, true),
            Grids.Col(L.T("Product.Group"), "GroupName", 140, null, false, false),
            Grids.Col(L.T("Product.Unit"), "Unit", 70, null, false, false),
            Grids.Col(L.T("Stock.Quantity"), "Quantity", 100, "{0:0.###}", true, false),
            Grids.Col(L.T("Pack.InCartons"), "PackStock", 150, null, false, false),
            Grids.Col(L.T("Product.Cost"), "Cost", 100, "{0:N2}", true, false),
            Grids.Col(L.T("Product.Price"), "Price", 100, "{0:N2}", true, false));

        page.Add(L.T("Stock.Adjust"), () =>
        {
            // Does nothing without a selected Product. The dialog starts at the current quantity,
            // and a null answer ends without saving.
            if (page.Selected is not Product p) return;
            var q = NumberDialog.Ask(L.T("Stock.Adjust"), p.Name + "\n" + L.T("Stock.AdjustInfo"), p.Quantity, true, negative: true);
            if (q == null) return;
            // The new count is saved as Quantity and the old stock as ExpectedQuantity, and the
            // movement tab shows their difference. For example, stock 12 counted as 9 appears
            // there as -3. The page is reloaded afterwards so the grid shows the new quantity.
            var doc = new Document { DocumentTypeId = DocTypes.InventoryCount, UserId = Session.User!.Id, Paid = true, Note = L.T("Stock.Adjust") };
            DocumentService.Save(doc, new List<DocumentItem> { new() { ProductId = p.Id, Quantity = q.Value, ExpectedQuantity = p.Quantity, ProductCost = p.Cost } });
            page.Reload();
        }, "Accent");
        // The print covers enabled products only, with each row's value rounded to two decimals.
        // Indexes 3, 4 and 5 are the zero-based positions of Stock, Coût and Valeur.
        page.Add(L.T("Btn.Print"), () => Printer.Preview(Printer.BuildTable(L.T("Stock.Quantities"), Fmt.DayTime(DateTime.Now), Db.Table("""
                select p.Code as Code, p.Name as Produit, p.Unit as Unité, coalesce(s.Quantity,0.0) as Stock, p.Cost as Coût, round(coalesce(s.Quantity,0.0)*p.Cost,2) as Valeur
                      from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and p.IsEnabled=1 order by p.Name
                """), new[] { 3, 4, 5 }), L.T("Stock.Quantities")));
        // The export includes disabled products and has no value column.
        page.Add(L.T("Btn.Export"), () => Csv.Export(Db.Table("select p.Code, p.Name, p.Unit, coalesce(s.Quantity,0.0) as Stock, p.Cost, p.Price from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 order by p.Name"), "stock"));

        // Both totals count only positive stock, so negative quantities never lower them. A sum
        // over no rows is null, which gives 0. They are computed once here and are not refreshed
        // by an adjustment or by Reload.
        var val = Db.Scalar<double?>("select sum(coalesce(s.Quantity,0.0)*p.Cost) from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and coalesce(s.Quantity,0.0)>0") ?? 0;
        var valr = Db.Scalar<double?>("select sum(coalesce(s.Quantity,0.0)*p.Price) from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and coalesce(s.Quantity,0.0)>0") ?? 0;
        var sum = new TextBlock { Text = $"{L.T("Stock.ValueCost")}: {Fmt.MoneyC(val)}     {L.T("Stock.ValueRetail")}: {Fmt.MoneyC(valr)}", FontSize = 14, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(sum, Dock.Bottom);
        // DockPanel lays out its children in order, so the summary is inserted at a fixed position
        // instead of being appended after the filling child.
        page.Children.Insert(2, sum);
        return page;
    }

    static UIElement Movement()
    {
        var dock = new DockPanel();
        // The product list is loaded once, when the tab is built.
        var prod = new ComboBox { ItemsSource = Db.Query<Product>("select * from Product where IsService=0 order by Name"), DisplayMemberPath = "Name", Width = 320, IsEditable = true, IsTextSearchEnabled = true };
        var from = new DatePicker { SelectedDate = DateTime.Today.AddMonths(-1), Width = 130 };
        var to = new DatePicker { SelectedDate = DateTime.Today, Width = 130 };
        var grid = new DataGrid { AutoGenerateColumns = true };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(new TextBlock { Text = L.T("Product.Name") + "  ", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(prod);
        bar.Children.Add(new TextBlock { Text = "  " + L.T("Period.From") + " ", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(from);
        bar.Children.Add(new TextBlock { Text = "  " + L.T("Period.To") + " ", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(to);
        DataTable? dt = null;
        bar.Children.Add(Ui.Btn(L.T("Btn.Refresh"), "Accent", (_, _) =>
        {
            // With no product selected, pid is 0, and the query treats 0 as all products.
            long pid = (prod.SelectedItem as Product)?.Id ?? 0;
            // Purchases and customer returns add stock, while supplier returns, sales and losses
            // subtract it. An inventory line gives counted minus expected, and type 5 is excluded.
            // The end bound is the day after the chosen date, used with a strict comparison, so 1
            // to 31 March means Date >= 1 March and Date < 1 April.
            dt = Db.Table("""
                select d.Date as Date, d.Number as Document, case d.DocumentTypeId when 1 then 'Achat' when 2 then 'Retour fournisseur' when 3 then 'Vente' when 4 then 'Retour client' when 6 then 'Inventaire' when 7 then 'Perte' else '' end as Type,
                p.Name as Produit, case when d.DocumentTypeId=6 then i.Quantity-i.ExpectedQuantity when d.DocumentTypeId in (1,4) then i.Quantity when d.DocumentTypeId in (2,3,7) then -i.Quantity else 0 end as Mouvement, c.Name as Partenaire
                from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId left join Customer c on c.Id=d.CustomerId
                where (@pid=0 or i.ProductId=@pid) and d.DocumentTypeId<>5 and d.Date>=@f and d.Date<@t order by d.Date
                """, new { pid, f = Fmt.D(from.SelectedDate ?? DateTime.Today), t = Fmt.D((to.SelectedDate ?? DateTime.Today).AddDays(1)) });
            // The table is kept in dt so the print button reuses exactly what was shown.
            grid.ItemsSource = dt.DefaultView;
        }, 100));
        // Printing does nothing before the first refresh. Column 4 is Mouvement.
        bar.Children.Add(Ui.Btn(L.T("Btn.Print"), null, (_, _) => { if (dt != null) Printer.Preview(Printer.BuildTable(L.T("Stock.Movement"), (prod.SelectedItem as Product)?.Name, dt, new[] { 4 }), L.T("Stock.Movement")); }, 90));
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(grid);
        return dock;
    }

    static UIElement Reorder()
    {
        // The tab reuses the grid from Simple. Its display column ACommander floors at 0.
        var page = (DockPanel)Simple("""
            select p.Code as Code, p.Name as Produit, coalesce(s.Quantity,0.0) as Stock, p.ReorderPoint as PointCommande, p.PreferredQuantity as QtéSouhaitée,
            max(p.PreferredQuantity - coalesce(s.Quantity,0.0), 0) as ACommander, p.LastPurchasePrice as DernierPrix
            from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and p.IsEnabled=1 and p.ReorderPoint>0 and coalesce(s.Quantity,0.0)<=p.ReorderPoint order by p.Name
            """, L.T("Stock.Reorder"));
        // Simple adds its button bar as the first child, so the purchase button joins refresh,
        // print and export.
        var bar = (Panel)page.Children[0];
        bar.Children.Add(Ui.Btn(L.T("Stock.CreatePurchase"), "Accent", (_, _) =>
        {
            // Runs the reorder query again instead of reading the grid, and floors the quantity at
            // 1 instead of 0. Preferred 10 with stock 4 gives 6, while preferred 3 with stock 5
            // still orders 1.
            var rows = Db.Query<(long Id, double Qty, double Cost)>("""
                select p.Id, max(p.PreferredQuantity - coalesce(s.Quantity,0.0), 1), p.LastPurchasePrice from Product p left join Stock s on s.ProductId=p.Id
                where p.IsService=0 and p.IsEnabled=1 and p.ReorderPoint>0 and coalesce(s.Quantity,0.0)<=p.ReorderPoint
                """);
            if (rows.Count == 0) return;
            var items = rows.Select(r =>
            {
                // Each product is reloaded by Id. The price is the last purchase price when it is
                // positive, otherwise the cost, and the taxes come from ProductTax.
                var p = Db.One<Product>("select * from Product where Id=@Id", new { r.Id })!;
                return new DocumentItem
                {
                    ProductId = p.Id, ProductCode = p.Code, ProductName = p.Name, Unit = p.Unit, Quantity = r.Qty,
                    Price = r.Cost > 0 ? r.Cost : p.Cost, ProductCost = p.Cost,
                    Taxes = Db.Query<Tax>("select t.* from Tax t join ProductTax pt on pt.TaxId=t.Id where pt.ProductId=@Id", p)
                };
            }).ToList();
            // The purchase document is only opened in the editor; nothing is saved here.
            DocumentEditor.Open(new Document { DocumentTypeId = DocTypes.Purchase, UserId = Session.User!.Id }, items);
        }));
        return page;
    }

    /// <summary>
    /// Builds a grid over a fixed query that takes no parameters. Print and export work on the last
    /// table loaded, and refresh replaces that table.
    /// </summary>
    public static UIElement Simple(string sql, string title)
    {
        var dock = new DockPanel();
        var grid = new DataGrid { AutoGenerateColumns = true };
        DataTable? dt = null;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(Ui.Btn(L.T("Btn.Refresh"), null, (_, _) => { dt = Db.Table(sql); grid.ItemsSource = dt.DefaultView; }));
        bar.Children.Add(Ui.Btn(L.T("Btn.Print"), null, (_, _) => { if (dt != null) Printer.Preview(Printer.BuildTable(title, null, dt), title); }));
        bar.Children.Add(Ui.Btn(L.T("Btn.Export"), null, (_, _) => { if (dt != null) Csv.Export(dt, title); }));
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(grid);
        // The lambdas capture dt itself, so they see this first load and every later refresh.
        dt = Db.Table(sql);
        grid.ItemsSource = dt.DefaultView;
        return dock;
    }
}
