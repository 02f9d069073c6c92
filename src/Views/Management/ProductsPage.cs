/*
 * A product-catalogue management page with a tree of product groups on the left, a product grid in
 * the centre and a row of large action tiles across the top. Picking a tree node sets _all and
 * _groupId, and Load reads both whenever the grid reloads. Every group action writes straight to
 * the database and then rebuilds the tree with LoadTree. The tiles reach the grid's own toolbar
 * buttons by their position, so the order of the Crud and Add calls in the constructor is part of
 * the contract.
 */
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

public class ProductsPage : DockPanel
{
    private readonly ListPage _list;
    /// <summary>
    /// Holds the group hierarchy plus two fixed nodes: "all products" with a null Tag, and "no
    /// group" with a ProductGroup whose Id is -1.
    /// </summary>
    private readonly TreeView _tree = new() { Width = 200 };
    /// <summary>
    /// Null for "all products", -1 for "no group", otherwise the Id of a real group; it is only
    /// meaningful when _all is false.
    /// </summary>
    private long? _groupId;
    private bool _all = true;

    public ProductsPage()
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        var side = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
        var arr = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(arr, Dock.Bottom);
        arr.Children.Add(Ui.Btn("▲", null, (_, _) => MoveGroup(-1), 44));
        arr.Children.Add(Ui.Btn("▼", null, (_, _) => MoveGroup(1), 44));
        side.Children.Add(arr);
        var gt = new TextBlock { Text = L.T("Product.Groups"), Style = Ui.Style("Title"), FontSize = 16, Margin = new Thickness(0, 6, 0, 10) };
        DockPanel.SetDock(gt, Dock.Top);
        side.Children.Add(gt);
        side.Children.Add(_tree);
        DockPanel.SetDock(side, Dock.Left);
        Children.Add(side);
        // The null-conditional on _list covers a selection change that fires before _list is
        // assigned further down.
        _tree.SelectedItemChanged += (_, _) =>
        {
            var it = _tree.SelectedItem as TreeViewItem;
            _all = it?.Tag == null; _groupId = (it?.Tag as ProductGroup)?.Id; _list?.Reload();
        };
        _list = new ListPage(L.T("Mgmt.Products"), Load,
            Grids.Col(L.T("Product.Code"), "Code", 80), Grids.Col(L.T("Product.Name"), "Name", 2, null, false, true),
            Grids.Col(L.T("Product.Group"), "GroupName"), Grids.Col(L.T("Product.Barcode"), "Barcodes", 120),
            Grids.Col(L.T("Product.Unit"), "Unit", 55),
            Grids.Col(L.T("Product.Cost"), "Cost", 85, format: "{0:N2}", center: true), Grids.Col(L.T("Product.Price"), "Price", 85, format: "{0:N2}", center: true),
            Grids.Col(L.T("Stock.Quantity"), "Quantity", 75, format: "{0:0.###}", center: true),
            Grids.Col(L.T("Pack.InCartons"), "PackStock", 120), Grids.Check(L.T("Common.Enabled"), "IsEnabled", 55));
        // A new product goes into the selected group, but gets no group when "all products" or the
        // -1 "no group" node is selected.
        _list.Crud(
            () => ProductEditor.Edit(new Product { GroupId = _all || _groupId < 0 ? null : _groupId, Unit = "pcs" }),
            o => ProductEditor.Edit(Db.One<Product>("select * from Product where Id=@Id", o)),
            o =>
            {
                // Deletion is refused while DocumentService.ProductUsage reports any use of the
                // product.
                var p = (Product)o; var used = DocumentService.ProductUsage(p.Id);
                if (used > 0) { Ui.Warn(L.T("Product.InUseNoDelete", p.Name, used)); return; }
                Db.Exec("delete from Product where Id=@Id", p);
            });
        _list.Add(L.T("Product.Copy"), () =>
        {
            if (_list.Selected is not Product p) return;
            var draft = Db.One<Product>("select * from Product where Id=@Id", p);
            var taxes = Db.Query<long>("select TaxId from ProductTax where ProductId=@Id", draft);
            // The copy takes Id 0, which a freshly created Product also carries, and a new code
            // from NextCode; the tax ids read above are passed separately because they come from
            // ProductTax, not from the Product row.
            draft.Id = 0; draft.Code = NextCode(); draft.Name += " (2)";
            ProductEditor.Edit(draft, taxes);
            _list.Reload();
        });
        _list.Add(L.T("Product.MoveTo"), MoveToGroup);
        _list.Add(L.T("Btn.Import"), () => { ProductImport.Run(); LoadTree(); _list.Reload(); });
        // Barcodes and tax rates are flattened into comma-separated cells, and products with no
        // Stock row export a stock of 0.
        _list.Add(L.T("Btn.Export"), () => Csv.Export(Db.Table(@"select p.Code, p.Name, g.Name as GroupName, (select group_concat(Value, ',') from Barcode where ProductId=p.Id) as Barcode, p.Unit, p.Cost, p.Markup, p.Price,
              (select group_concat(t.Rate, ',') from ProductTax pt join Tax t on t.Id=pt.TaxId where pt.ProductId=p.Id) as Taxes, coalesce(s.Quantity,0.0) as Stock, p.IsService, p.IsEnabled, p.Description
              from Product p left join ProductGroup g on g.Id=p.GroupId left join Stock s on s.ProductId=p.Id order by p.Name"), "products"));
        _list.Add(L.T("Product.PriceTags"), PriceTags);
        _list.Add(L.T("Product.PrintList"), () =>
            Printer.Preview(Printer.BuildTable(L.T("Mgmt.Products"), null,
                Db.Table(@"select p.Code as Code, p.Name as Produit, g.Name as Groupe, p.Unit as Unité, p.Cost as Coût, p.Price as Prix, coalesce(s.Quantity,0.0) as Stock
              from Product p left join ProductGroup g on g.Id=p.GroupId left join Stock s on s.ProductId=p.Id where p.IsEnabled=1 order by g.Name, p.Name"),
                new[] { 4, 5, 6 }), L.T("Mgmt.Products")));
        _list.Add(L.T("Product.Sort"), () => { SortProducts(); _list.Reload(); });
        // Extended selection lets MoveToGroup and PriceTags act on several rows at once.
        _list.Grid.SelectionMode = DataGridSelectionMode.Extended;
        Children.Add(_list);
        LoadTree();
        // remplacer les boutons auto du toolbar par des tuiles plus grandes (texte explicite)
        var actions = _list.Toolbar.Children.OfType<Button>().ToList();
        _list.Toolbar.Visibility = Visibility.Collapsed;
        // Builds one tile; sep adds a wider left margin so that the tile starts a new visual
        // cluster.
        void AddTile(string glyph, string text, Action a, string color, bool sep = false)
        {
            var sp = new StackPanel();
            sp.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(10), Background = Ui.Brush(color), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 6), Child = new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
            var b = new Button { Content = sp, Width = 112, Height = 96, Padding = new Thickness(4), Margin = new Thickness(sep ? 14 : 0, 0, 4, 4), VerticalContentAlignment = VerticalAlignment.Top };
            b.Click += (_, _) => a();
            bar.Children.Add(b);
        }
        // The index is a button's position in the hidden toolbar, so RunAction(3) to RunAction(9)
        // follow the order of the Add calls above (Copy, MoveTo, Import, Export, PriceTags,
        // PrintList, Sort); inserting or reordering an Add shifts every tile after it.
        void RunAction(int i) => actions[i].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        AddTile("\uE72C", L.T("Btn.Refresh"), () => { LoadTree(); _list.Reload(); }, "#607D8B");
        // ── Groupes (côté gauche) ──
        AddTile("\uE8F4", L.T("Product.NewGroup"), () => { var g = new ProductGroup { ParentId = _all || _groupId < 0 ? null : _groupId }; EditGroup(g); }, "#7E57C2", true);
        AddTile("\uE70F", L.T("Product.EditGroup"), () => { if (SelectedGroup() is { } g) EditGroup(g); else Ui.Warn(L.T("Product.ChooseGroup")); }, "#7E57C2");
        AddTile("\uE74D", L.T("Product.DeleteGroup"), () => { if (SelectedGroup() is null) Ui.Warn(L.T("Product.ChooseGroup")); else DeleteGroup(); }, "#C62828");
        // ── Produits ──
        AddTile("\uE710", L.T("Product.NewProduct"), () => RunAction(0), "#F57C00", true);
        AddTile("\uE70F", L.T("Product.EditProduct"), () => RunAction(1), "#1E88E5");
        AddTile("\uE74D", L.T("Product.DeleteProduct"), () => RunAction(2), "#C62828");
        AddTile("\uE8C8", L.T("Product.Copy"), () => RunAction(3), "#00897B", true);
        AddTile("\uE8DE", L.T("Product.MoveTo"), () => RunAction(4), "#00897B");
        AddTile("\uE8CB", L.T("Product.Sort"), () => RunAction(9), "#00897B");
        AddTile("\uE8EC", L.T("Product.PriceTags"), () => RunAction(7), "#43A047", true);
        AddTile("\uE749", L.T("Product.PrintList"), () => RunAction(8), "#43A047");
        AddTile("\uE8B5", L.T("Btn.Import"), () => RunAction(5), "#43A047");
        AddTile("\uEDE1", L.T("Btn.Export"), () => RunAction(6), "#43A047");
    }

    /// <summary>
    /// Matches the search text anywhere in the name, the code or any barcode, and then applies the
    /// tree filter.
    /// </summary>
    private IEnumerable<Product> Load(string s)
    {
        var like = $"%{s}%";
        var ids = new List<long>();
        // A real group includes all its subgroups: if group 3 has children 5 and 7, and 7 has
        // child 8, ids becomes [3, 5, 7, 8].
        if (!_all && _groupId > 0) Descendants(_groupId.Value, ids);
        var sql = @"select p.*, g.Name as GroupName, coalesce(st.Quantity,0.0) as Quantity, (select group_concat(Value, ', ') from Barcode where ProductId=p.Id) as Barcodes
                    from Product p left join ProductGroup g on g.Id=p.GroupId left join Stock st on st.ProductId=p.Id
                    where (p.Name like @t or p.Code like @t or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value like @t))";
        // Only the filter is appended here; Dapper expands @ids into the list of values for the in
        // clause.
        if (!_all) sql += !_groupId.HasValue || _groupId < 0 ? " and p.GroupId is null" : " and p.GroupId in @ids";
        sql += " order by p.Rank, p.Name limit 5000";
        return Db.Query<Product>(sql, new { t = like, ids });
    }

    /// <summary>
    /// Walks the tree depth-first with one query per group, adding each group before its children.
    /// </summary>
    private static void Descendants(long id, List<long> acc)
    {
        acc.Add(id);
        foreach (var c in Db.Query<long>("select Id from ProductGroup where ParentId=@id", new { id })) Descendants(c, acc);
    }

    // Prochain code numérique libre (basé sur les codes existants).
    public static string NextCode() => ((Db.Query<string>("select Code from Product").Select(c => long.TryParse(c, out var v) ? v : 0).DefaultIfEmpty(0).Max()) + 1).ToString();

    /// <summary>
    /// Rebuilds every node, so the previous selection is lost and the "all products" node becomes
    /// selected again.
    /// </summary>
    private void LoadTree()
    {
        var groups = Db.Query<ProductGroup>("select * from ProductGroup order by Rank, Name");
        _tree.Items.Clear();
        var all = new TreeViewItem { Header = "★ " + L.T("Product.AllProducts"), Tag = null, IsSelected = true }; _tree.Items.Add(all);
        Add(_tree, groups, null);
        _tree.Items.Add(new TreeViewItem { Header = "∅ " + L.T("Product.NoGroup"), Tag = new ProductGroup { Id = -1 } });

        // Recursively attaches the groups whose ParentId equals pid, starting from the roots (pid
        // null).
        static void Add(ItemsControl parent, List<ProductGroup> groups, long? pid)
        {
            foreach (var g in groups.Where(x => x.ParentId == pid))
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = Ui.Brush(g.Color), Margin = new Thickness(0, 0, 8, 0) });
                sp.Children.Add(new TextBlock { Text = g.Name });
                var it = new TreeViewItem { Header = sp, Tag = g }; parent.Items.Add(it); Add(it, groups, g.Id);
            }
        }
    }

    /// <summary>
    /// Returns null for the two fixed nodes (Id null or -1) and otherwise fetches the row again, so
    /// the editor works on the values currently stored.
    /// </summary>
    private ProductGroup? SelectedGroup() => (_tree.SelectedItem as TreeViewItem)?.Tag as ProductGroup is { Id: > 0 } g ? Db.One<ProductGroup>("select * from ProductGroup where Id=@Id", g) : null;

    private void EditGroup(ProductGroup g)
    {
        // Turns the -1 "no group" value into null so it is never saved as a parent.
        if (g.ParentId == -1) g.ParentId = null;
        // The "—" entry maps to a null ParentId, making the group a root; the group itself and its
        // subgroups are left out of the parent choices, so no cycle can be saved.
        var parents = new List<object> { new { Id = (long?)null, Name = "—" } };
        var own = new List<long>(); if (g.Id > 0) Descendants(g.Id, own);
        parents.AddRange(Db.Query<ProductGroup>("select * from ProductGroup where Id<>@Id order by Name", new { g.Id }).Where(x => !own.Contains(x.Id)).Select(x => new { Id = (long?)x.Id, x.Name }));
        if (Editor.Edit(g, L.T("Product.Group"), new[] { new Field("Name", L.T("Common.Name"), FieldKind.Text) { Required = true }, new Field("ParentId", L.T("Product.ParentGroup"), FieldKind.Combo) { Items = parents },
            new Field("Color", L.T("Common.Color"), FieldKind.Color), new Field("Rank", L.T("Common.Order"), FieldKind.Int) }, () =>
            {
                // An Id of 0 means the group is new, and the Id returned here is what the image
                // update below uses.
                if (g.Id == 0) g.Id = Db.Insert("insert into ProductGroup(Name,ParentId,Color,Rank) values(@Name,@ParentId,@Color,@Rank)", g);
                else Db.Exec("update ProductGroup set Name=@Name, ParentId=@ParentId, Color=@Color, Rank=@Rank where Id=@Id", g);
                return true;
            }, 1))
        {
            // Asking for an image only happens after a successful save, so the group row exists by
            // then.
            if (Ui.Confirm(L.T("Product.GroupImageAsk")))
            {
                var d = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
                if (d.ShowDialog() == true) Db.Exec("update ProductGroup set Image=@img where Id=@Id", new { img = Ui.LoadImageFile(d.FileName, 300), g.Id });
            }
            LoadTree();
        }
    }

    private void DeleteGroup()
    {
        if (SelectedGroup() is not { } g || !Ui.Confirm(L.T("Product.DeleteGroupConfirm", g.Name))) return;
        // Child groups move up to the deleted group's own parent and its products become ungrouped
        // before the row is deleted, so nothing is left pointing at a missing group.
        Db.Exec("update ProductGroup set ParentId=@ParentId where ParentId=@Id; update Product set GroupId=null where GroupId=@Id; delete from ProductGroup where Id=@Id", g);
        LoadTree(); _list.Reload();
    }

    private void MoveGroup(int dir)
    {
        if (SelectedGroup() is not { } g) return;
        // ifnull maps a null ParentId to 0 so that root groups match each other; a plain null =
        // null comparison would never be true.
        var sibs = Db.Query<ProductGroup>("select * from ProductGroup where ifnull(ParentId,0.0)=ifnull(@ParentId,0.0) order by Rank, Name", g);
        int i = sibs.FindIndex(x => x.Id == g.Id), j = i + dir;
        if (j < 0 || j >= sibs.Count) return;
        (sibs[i], sibs[j]) = (sibs[j], sibs[i]);
        // Every sibling is renumbered 0..n-1, not just the two that were swapped, so equal ranks
        // become distinct: ranks [0, 0, 5] with the last group moved up are written as 0, 1, 2 in
        // the new order.
        for (int k = 0; k < sibs.Count; k++) Db.Exec("update ProductGroup set Rank=@k where Id=@Id", new { k, sibs[k].Id });
        LoadTree();
    }

    private void MoveToGroup()
    {
        var sel = _list.Grid.SelectedItems.Cast<Product>().ToList();
        if (sel.Count == 0) return;
        var groups = Db.Query<ProductGroup>("select * from ProductGroup order by Name");
        // This pseudo-entry with Id 0 stands for "no group" and is saved as a null GroupId.
        groups.Insert(0, new ProductGroup { Id = 0, Name = "— " + L.T("Product.NoGroup") });
        if (Ui.Pick(L.T("Product.MoveTo"), groups) is not { } g) return;
        foreach (var p in sel) Db.Exec("update Product set GroupId=@gid where Id=@Id", new { gid = g.Id == 0 ? (long?)null : g.Id, p.Id });
        _list.Reload();
    }

    private void SortProducts()
    {
        // Uses the current tree filter and search limit, so only the products shown can be
        // reordered; products outside the filter keep their old Rank.
        var items = Load("").OrderBy(p => p.Rank).ThenBy(p => p.Name).ToList();
        var (w, body, buttons) = Ui.Frame(L.T("Product.Sort"), 520, 640);
        var lb = new ListBox();
        foreach (var p in items) lb.Items.Add(p);
        var root = new DockPanel();
        var arr = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(arr, Dock.Right);
        arr.Children.Add(Ui.Btn("▲", null, (_, _) => Move(-1), 50));
        arr.Children.Add(Ui.Btn("▼", null, (_, _) => Move(1), 50));
        // Sorts only the dialog's list; nothing is written until Save is pressed.
        arr.Children.Add(Ui.Btn("A→Z", null, (_, _) =>
        {
            var srt = lb.Items.Cast<Product>().OrderBy(p => p.Name).ToList();
            lb.Items.Clear(); foreach (var p in srt) lb.Items.Add(p);
        }, 50));
        foreach (Button b in arr.Children) b.Margin = new Thickness(0, 0, 0, 6);
        root.Children.Add(arr); root.Children.Add(lb);
        body.Child = root;
        buttons.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));
        buttons.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            using var cn = Db.Open(); using var tx = cn.BeginTransaction();
            // Ranks are rewritten 0..n-1 in list order inside one transaction, so either all of
            // them change or none do.
            int k = 0; foreach (Product p in lb.Items) Dapper.SqlMapper.Execute(cn, "update Product set Rank=@k where Id=@Id", new { k = k++, p.Id }, tx);
            tx.Commit(); w.DialogResult = true;
        }, 110));
        w.ShowDialog();

        // Does nothing when no item is selected or the item is already at the edge, and reselects
        // the moved item so repeated clicks keep moving it.
        void Move(int d)
        {
            int i = lb.SelectedIndex, j = i + d;
            if (i < 0 || j < 0 || j >= lb.Items.Count) return;
            var o = lb.Items[i]; lb.Items.RemoveAt(i); lb.Items.Insert(j, o); lb.SelectedIndex = j;
        }
    }

    private void PriceTags()
    {
        var sel = _list.Grid.SelectedItems.Cast<Product>().ToList();
        // With no rows selected, tags are made for every row currently in the grid.
        if (sel.Count == 0) sel = _list.Grid.Items.Cast<Product>().ToList();
        // A null answer cancels; a count of 0 produces no tags.
        if (NumberDialog.Ask(L.T("Product.PriceTags"), L.T("Product.TagCopies"), 1) is not { } copies) return;
        var doc = new DocBuilder(794, 11) { Doc = { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), PagePadding = new Thickness(24) } };
        // Each tag takes 180 plus 2×2 margin, which is 184 units, so four tags (736) fit across
        // the 740-wide panel.
        var wrap = new WrapPanel { Width = 740 };
        foreach (var p in sel)
            for (int i = 0; i < copies; i++)
            {
                var barcode = Db.Scalar<string>("select Value from Barcode where ProductId=@Id limit 1", p);
                var tag = new Border
                {
                    Width = 180, Height = 110, BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new Thickness(1), Margin = new Thickness(2), Padding = new Thickness(6),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = p.Name, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, MaxHeight = 36, Foreground = System.Windows.Media.Brushes.Black },
                            new TextBlock { Text = Fmt.MoneyC(p.Price), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Black }
                        }
                    }
                };
                // The first barcode found is drawn, and a product with no barcode gets a tag
                // without one.
                if (!string.IsNullOrEmpty(barcode)) ((StackPanel)tag.Child).Children.Add(Barcode128.Render(barcode, 160, 26));
                wrap.Children.Add(tag);
            }
        doc.Doc.Blocks.Add(new BlockUIContainer(wrap));
        Printer.Preview(doc.Doc, L.T("Product.PriceTags"));
    }
}
