/*
 * Builds and runs a modal product editor with tabs for general details, stock, appearance and, for
 * saved products only, comments. The general tab keeps cost, markup and price linked through
 * TextChanged handlers. A second pair of handlers mirrors the price into the carton panel, and a
 * price summary is rebuilt as the user types. All controls are local variables captured by
 * lambdas. Save reads them back into the Product, validates code and pack barcode, and then writes
 * the product row, its stock row (new products only), tax links and barcodes in one SQLite
 * transaction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dapper;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>نافذة تحرير المنتج بتبويبات (كما في Loyverse) بدل النافذة المزدحمة.</summary>
public static class ProductEditor
{
    /// <summary>
    /// Wraps a tab's content so it scrolls vertically only; with horizontal scrolling disabled,
    /// content is laid out to the tab's width, and the right padding keeps fields clear of the
    /// scrollbar.
    /// </summary>
    static ScrollViewer Scroll(UIElement e)
    {
        return new ScrollViewer { Content = e, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 10, 0) };
    }

    /// <summary>
    /// Edits p in place and returns true only when Save closes the dialog; Cancel or closing the
    /// window returns false. After a successful save of a new product, p.Id holds the new row id.
    /// </summary>
    public static bool Edit(Product p, List<long>? presetTaxes = null)
    {
        bool isNew = p.Id == 0;
        var area = SystemParameters.WorkArea;
        // The dialog height is 820 or the work area height minus 20, whichever is smaller, so it
        // fits on short screens.
        var (w, panel, actions) = Ui.Frame(isNew ? L.T("Product.New") : L.T("Product.Edit"), 900, Math.Min(820, area.Height - 20));
        var tabs = new TabControl();

        // ---- تبويب عام ----
        var taxes = Db.Query<Tax>("select * from Tax where IsEnabled=1 order by Rate desc");
        // Preset taxes win. An existing product loads its own links. A new product preselects at
        // most one tax, the first enabled one whose rate equals a positive default-rate setting;
        // with a setting of 15 and two taxes at 15, only the first in descending-rate order is
        // checked.
        var taxIds = presetTaxes ?? (p.Id != 0
            ? Db.Query<long>("select TaxId from ProductTax where ProductId=@Id", p)
            : taxes.Where(t => Settings.GetDouble("Product.DefaultTaxRate", 0) > 0 && t.Rate == Settings.GetDouble("Product.DefaultTaxRate", 0)).Select(t => t.Id).Take(1).ToList());
        // New products start with no barcodes; the list is edited in memory and written only on
        // save.
        var barcodes = p.Id == 0 ? new List<string>() : Db.Query<string>("select Value from Barcode where ProductId=@Id", p);
        // A new product gets the next code only when none was passed in, so a caller-supplied code
        // is kept.
        if (p.Id == 0 && string.IsNullOrEmpty(p.Code)) p.Code = ProductsPage.NextCode();

        // عمودان: يمين = المعلومات الأساسية، يسار = السعر والخيارات.
        var general = new Grid();
        general.ColumnDefinitions.Add(new ColumnDefinition());
        general.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        general.ColumnDefinitions.Add(new ColumnDefinition());
        var right = new StackPanel();
        var left = new StackPanel(); Grid.SetColumn(left, 2);
        general.Children.Add(right);
        general.Children.Add(left);

        var name = Field(right, L.T("Product.Name") + " *", p.Name);
        var code = Field(right, L.T("Product.Code"), p.Code);
        right.Children.Add(new TextBlock { Text = L.T("Product.Group"), Style = Ui.Style("FieldLabel") });
        // The "—" entry with Id 0 stands for no group; Save turns 0 back into a null GroupId.
        var groups = new List<ProductGroup> { new() { Id = 0, Name = "—" } };
        groups.AddRange(Db.Query<ProductGroup>("select * from ProductGroup order by Name"));
        var group = new ComboBox { ItemsSource = groups, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = p.GroupId ?? 0 };
        right.Children.Add(group);
        var unit = Field(right, L.T("Product.Unit"), p.Unit);

        right.Children.Add(new TextBlock { Text = L.T("Product.Barcodes"), Style = Ui.Style("FieldLabel") });
        // ItemsSource stays null so the Items collection can be added to and removed from
        // directly, which WPF does not allow while ItemsSource is set.
        var bcList = new ListBox { Height = 90, ItemsSource = null! };
        foreach (var b in barcodes) bcList.Items.Add(b);
        right.Children.Add(bcList);
        var sp = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var bcInput = new TextBox();
        // Adds the typed barcode unless it is blank or already in the list. It also refuses a
        // barcode that another product owns, warning with that product's name. The current
        // product's own barcodes are excluded because Save replaces them anyway.
        void AddBc() {
            var v = bcInput.Text.Trim();
            if (v.Length == 0 || bcList.Items.Contains(v)) return;
            var owner = Db.Scalar<string>("select p.Name from Barcode b join Product p on p.Id=b.ProductId where b.Value=@v and p.Id<>@Id", new { v, p.Id });
            if (owner != null) { Ui.Warn(L.T("Product.BarcodeExists", v, owner)); return; }
            bcList.Items.Add(v); bcInput.Clear();
        }
        var add = Ui.Btn("+", "Accent", (_, _) => AddBc(), 40);
        // The generated EAN-13 goes through the same checks as a typed one.
        var gen = Ui.Btn(L.T("Product.Generate"), null, (_, _) => { bcInput.Text = Ean13.Generate(); AddBc(); }, 90);
        var del = Ui.Btn("✕", "Danger", (_, _) => { if (bcList.SelectedItem != null) bcList.Items.Remove(bcList.SelectedItem); }, 40);
        DockPanel.SetDock(del, Dock.Right); DockPanel.SetDock(gen, Dock.Right); DockPanel.SetDock(add, Dock.Right);
        sp.Children.Add(del); sp.Children.Add(gen); sp.Children.Add(add); sp.Children.Add(bcInput);
        right.Children.Add(sp);
        // Enter adds the barcode and is marked handled so it does not trigger anything else in the
        // dialog.
        bcInput.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { AddBc(); e.Handled = true; } };
        var desc = Field(right, L.T("Product.Description"), p.Description);

        var cost = Field(left, L.T("Product.Cost") + " (" + L.T("Product.BeforeTax") + ")", Num(p.Cost), true);
        var markup = Field(left, L.T("Product.Markup") + " (%)", Num(p.Markup), true);
        var price = Field(left, L.T("Product.Price") + (Settings.PricesIncludeTax ? " (" + L.T("Product.TaxIncluded") + ")" : ""), Num(p.Price), true);
        left.Children.Add(new TextBlock { Text = L.T("Product.Taxes"), Style = Ui.Style("FieldLabel") });
        var taxWrap = new WrapPanel();
        var taxChecks = taxes.Select(t =>
            new CheckBox { Content = t.Name, IsChecked = taxIds.Contains(t.Id), Tag = t, Margin = new Thickness(0, 2, 14, 2) }).ToList();
        foreach (var c in taxChecks) taxWrap.Children.Add(c);
        left.Children.Add(taxWrap);
        // نهج Loyverse: أيهما تغيّر يحسب الآخر (التكلفة ↔ الهامش ↔ السعر)
        bool sync = false;
        // Sums the rates of all checked taxes; with 5% and 10% checked, the rate used is 15.
        double TaxRate() => taxChecks.Where(x => x.IsChecked == true).Sum(x => ((Tax)x.Tag).Rate);
        // Price = cost × (1 + markup/100), with tax added on top when prices include tax. Cost 10
        // and markup 50 give 15; with a checked 15% tax that becomes 17.25. The sync flag stops
        // the price change from running SyncMarkup back into the markup box.
        void SyncPrice()
        {
            if (sync) return; sync = true;
            var c = Fmt.Parse(cost.Text);
            var m = Fmt.Parse(markup.Text);
            var v = c * (1 + m / 100);
            if (Settings.PricesIncludeTax) v *= 1 + TaxRate() / 100;
            price.Text = Num(Math.Round(v, 2)); sync = false;
        }
        // Works back from the price: tax is stripped first when prices include tax, then markup =
        // (price − cost)/cost × 100. A price of 17.25 with 15% tax gives 15, and cost 10 then
        // gives 50. A cost of zero yields "0" to avoid dividing by zero.
        void SyncMarkup()
        {
            if (sync) return; sync = true;
            var c = Fmt.Parse(cost.Text);
            var pr = Fmt.Parse(price.Text);
            if (Settings.PricesIncludeTax) pr /= 1 + TaxRate() / 100;
            markup.Text = c > 0 ? Num(Math.Round((pr - c) / c * 100, 2)) : "0"; sync = false;
        }
        cost.TextChanged += (_, _) => SyncPrice();
        markup.TextChanged += (_, _) => SyncPrice();
        price.TextChanged += (_, _) => SyncMarkup();
        // Toggling a tax keeps the entered price fixed and recomputes the markup instead.
        foreach (var c in taxChecks) c.Click += (_, _) => SyncMarkup();

        var isService = new CheckBox { Content = L.T("Product.IsService"), IsChecked = p.IsService };
        var priceChange = new CheckBox { Content = L.T("Product.PriceChangeAllowed"), IsChecked = p.IsPriceChangeAllowed };
        var defQty = new CheckBox { Content = L.T("Product.UseDefaultQuantity"), IsChecked = p.IsUsingDefaultQuantity };
        var enabled = new CheckBox { Content = L.T("Common.Enabled"), IsChecked = p.IsEnabled };
        var allowNoStock = new CheckBox { Content = L.T("Product.AllowNoStock"), IsChecked = p.AllowNoStock };
        left.Children.Add(isService);
        left.Children.Add(allowNoStock);
        left.Children.Add(priceChange);
        left.Children.Add(defQty);
        left.Children.Add(enabled);
        var defQtyValue = Field(left, L.T("Product.DefaultQuantity"), Num(p.DefaultQuantity), true);

        // --- خيار الطرد/العلبة: تعريف المنتج بحجمين ---
        var packOn = new CheckBox { Content = "📦 " + L.T("Pack.Enable"), IsChecked = p.HasPack, FontWeight = System.Windows.FontWeights.Bold, Margin = new Thickness(0, 14, 0, 0) };
        left.Children.Add(packOn);
        var packPanel = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
        left.Children.Add(packPanel);
        // A pack size of 1 or less is shown blank, as is a pack price of 0 or less, so an unset
        // pack starts with empty boxes.
        var packSize = Field(packPanel, L.T("Pack.Size"), p.PackSize > 1 ? Num(p.PackSize) : "", true);
        var packPrice = Field(packPanel, L.T("Pack.Price"), p.PackPrice > 0 ? Num(p.PackPrice) : "", true);
        // Piece price is the same value as the product price; SyncPieces below keeps the two boxes
        // equal.
        var piecePrice = Field(packPanel, L.T("Pack.PiecePrice"), Num(p.Price), true);
        var packBarcode = Field(packPanel, L.T("Pack.Barcode"), p.PackBarcode ?? "");
        // ملخص الأسعار يُحدَّث فور الكتابة.
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22 };
        packPanel.Children.Add(new Border { Child = summary, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 8, 12, 8),
            BorderBrush = Ui.Res("AccentBrush"), BorderThickness = new Thickness(4, 0, 0, 0), Background = Ui.Res("Panel2") });
        packPanel.Children.Add(new TextBlock { Text = L.T("Pack.Help"), Style = Ui.Style("MutedText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        // Edits to the piece price reach the summary through the mirrored price box.
        foreach (var tb in new[] { packSize, packPrice, price, cost }) tb.TextChanged += (_, _) => UpdatePackSummary();
        // Fills the summary once at start; C# local functions may be called before their
        // declaration.
        UpdatePackSummary();
        // Builds the carton summary: size, carton price, piece price and, when cost is positive,
        // carton cost and profit. With size 12, price 2.5, cost 2 and no pack price, the carton
        // shows 30 as "(12 × 2.5)", the cost is 24 and the profit is 6. An explicit pack price
        // replaces the computed carton total.
        void UpdatePackSummary()
        {
            double size = Fmt.Parse(packSize.Text), retail = Fmt.Parse(price.Text), boxPrice = Fmt.Parse(packPrice.Text), cst = Fmt.Parse(cost.Text);
            summary.Inlines.Clear();
            // Without a size above 1 there is no carton to describe, so only the prompt is shown.
            if (size <= 1) { summary.Inlines.Add(new System.Windows.Documents.Run(L.T("Pack.EnterSize"))); return; }
            double box = boxPrice > 0 ? boxPrice : Fmt.Round(retail * size);
            AddLine("📦 1 " + L.T("Pack.Carton"), Fmt.Qty(size) + " " + L.T("Pack.Pieces"), bold: true);
            AddLine(L.T("Pack.SumCarton"), Fmt.MoneyC(box) + (boxPrice > 0 ? "" : "  (" + Fmt.Qty(size) + " × " + Fmt.Money(retail) + ")"), bold: true);
            AddLine(L.T("Pack.SumPiece"), Fmt.MoneyC(retail), bold: true);
            if (cst > 0)
            {
                // الربح يُحسب دائماً من تكلفة المنتج (القطعة) — تكلفة الطرد = التكلفة × عدد القطع.
                AddLine(L.T("Pack.SumCost"), Fmt.MoneyC(Fmt.Round(cst * size)) + "  (" + Fmt.Qty(size) + " × " + Fmt.Money(cst) + ")");
                AddLine(L.T("Pack.SumProfit"), Fmt.MoneyC(Fmt.Round(box - cst * size)));
            }
        }
        // Appends "label : value" as runs, with a line break before every line except the first.
        void AddLine(string label, string value, bool bold = false)
        {
            if (summary.Inlines.Count > 0) summary.Inlines.Add(new System.Windows.Documents.LineBreak());
            summary.Inlines.Add(new System.Windows.Documents.Run(label + " : "));
            summary.Inlines.Add(new System.Windows.Documents.Run(value) { FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold });
        }
        // سعر القطعة ↔ سعر المنتج (نفس الحقل، مزامنة تلقائية)
        bool syncing = false;
        // The syncing flag stops the echo: writing price raises price's TextChanged, which calls
        // SyncPieces(price, piecePrice), and that returns at once. It is a separate flag from
        // sync, so the price change still reaches SyncMarkup.
        void SyncPieces(TextBox from, TextBox to) { if (syncing) return; syncing = true; to.Text = from.Text; syncing = false; }
        piecePrice.TextChanged += (_, _) => SyncPieces(piecePrice, price);
        price.TextChanged += (_, _) => SyncPieces(price, piecePrice);
        // Suggests a piece price from the carton only when the price is empty or zero, so an
        // entered price is never overwritten. A carton at 30 with size 12 gives 2.5. It runs on
        // LostFocus, so partly typed numbers are not used.
        void FillBoxPrice()
        {
            double size = Fmt.Parse(packSize.Text), box = Fmt.Parse(packPrice.Text);
            if (size > 1 && box > 0 && Fmt.Parse(price.Text) <= 0) price.Text = Num(Math.Round(box / size, 2));
        }
        packSize.LostFocus += (_, _) => FillBoxPrice();
        packPrice.LostFocus += (_, _) => FillBoxPrice();
        // Collapses the pack fields when the checkbox is off; the call at startup applies the
        // saved state.
        void TogglePack() { packPanel.Visibility = packOn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; }
        packOn.Click += (_, _) => { TogglePack(); if (packOn.IsChecked == true) packSize.Focus(); };
        TogglePack();

        tabs.Items.Add(new TabItem { Header = L.T("Product.TabGeneral"), Content = Scroll(general) });

        // ---- تبويب المخزون ----
        var stockP = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
        // Shows the current stock for display only, as 0 when the product has no Stock row; this
        // tab never changes it.
        double qty = Db.Scalar<double?>("select Quantity from Stock where ProductId=@Id", p) ?? 0;
        stockP.Children.Add(new TextBlock
        {
            Text = L.T("Stock.Quantity") + ": " + Fmt.Qty(qty) + (p.HasPack ? "   (" + Pos.PackText(qty, p.PackSize) + ")" : ""),
            FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 6), TextWrapping = TextWrapping.Wrap
        });
        TextBox? initStock = null;
        // Opening stock can be entered only for a new product; Save inserts it as the product's
        // Stock row.
        if (p.Id == 0) initStock = Field(stockP, L.T("Product.InitialStock"), "0", true);
        var lowWarn = new CheckBox { Content = L.T("Product.LowStockWarning"), IsChecked = p.LowStockWarning };
        stockP.Children.Add(lowWarn);
        var lowQty = Field(stockP, L.T("Product.LowStockQuantity"), Num(p.LowStockWarningQuantity), true);
        var reorder = Field(stockP, L.T("Product.ReorderPoint"), Num(p.ReorderPoint), true);
        var prefQty = Field(stockP, L.T("Product.PreferredQuantity"), Num(p.PreferredQuantity), true);
        var hasExp = new CheckBox { Content = L.T("Product.HasExpiration"), IsChecked = p.HasExpiration };
        stockP.Children.Add(hasExp);
        var age = Field(stockP, L.T("Product.AgeRestriction"), p.AgeRestriction.ToString(), true);
        stockP.Children.Add(new TextBlock { Text = L.T("Product.LastPurchasePrice") + ": " + Fmt.Money(p.LastPurchasePrice), Style = Ui.Style("MutedText"), Margin = new Thickness(0, 10, 0, 0) });
        tabs.Items.Add(new TabItem { Header = L.T("Product.TabStock"), Content = Scroll(stockP) });

        // ---- تبويب المظهر ----
        var appP = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
        // The chosen colour lives in this captured local until Save copies it into p; a cancelled
        // picker (null) leaves it unchanged.
        var color = p.Color;
        appP.Children.Add(new TextBlock { Text = L.T("Common.Color"), Style = Ui.Style("FieldLabel") });
        var colorBtn = new Button { Height = 40, Background = Ui.Brush(color, "#38404A"), Content = color ?? L.T("Common.Default") };
        colorBtn.Click += (_, _) => { var c = Ui.PickColor(color); if (c != null) { color = c; colorBtn.Background = Ui.Brush(c, "#38404A"); colorBtn.Content = c; } };
        appP.Children.Add(colorBtn);
        // The image is held here and replaced or cleared by the buttons; p.Image changes only on
        // Save.
        byte[]? image = p.Image;
        appP.Children.Add(new TextBlock { Text = L.T("Common.Image"), Style = Ui.Style("FieldLabel") });
        var imgCtl = new System.Windows.Controls.Image { Height = 140, Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Source = Ui.Image(image), Stretch = System.Windows.Media.Stretch.Uniform };
        appP.Children.Add(imgCtl);
        var imgRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        imgRow.Children.Add(Ui.Btn(L.T("Image.Select"), null, (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dlg.ShowDialog() == true) { image = Ui.LoadImageFile(dlg.FileName, 300); imgCtl.Source = Ui.Image(image); }
        }, 110));
        imgRow.Children.Add(Ui.Btn(L.T("Image.Clear"), null, (_, _) => { image = null; imgCtl.Source = null; }, 110));
        appP.Children.Add(imgRow);
        tabs.Items.Add(new TabItem { Header = L.T("Product.TabAppearance"), Content = Scroll(appP) });

        // ---- تبويب التعليقات ----
        if (p.Id > 0)
        {
            var lb = new ListBox { Height = 260 };
            void RefreshComments()
            {
                lb.Items.Clear();
                // Text is aliased as Name so the rows fit NameRow, and the list shows the comment
                // text.
                foreach (var c in Db.Query<ManagementWindow.NameRow>("select Id, Text as Name from ProductComment where ProductId=@Id", p)) lb.Items.Add(c);
            }
            RefreshComments();
            var dp = new DockPanel();
            var tbtn = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(tbtn, Dock.Bottom);
            tbtn.Children.Add(Ui.Btn("+", "Accent", (_, _) => { var t = Ui.Ask(L.T("Order.Comment"), L.T("Common.Name"), ""); if (!string.IsNullOrWhiteSpace(t)) { Db.Exec("insert into ProductComment(ProductId,Text) values(@Id,@t)", new { p.Id, t }); RefreshComments(); } }, 50));
            // Deletes by the comment's own Id, taken from the selected row, then reloads the list.
            tbtn.Children.Add(Ui.Btn("✕", "Danger", (_, _) => { if (lb.SelectedItem is ManagementWindow.NameRow r) { Db.Exec("delete from ProductComment where Id=@Id", r); RefreshComments(); } }, 50));
            dp.Children.Add(tbtn);
            dp.Children.Add(lb);
            tabs.Items.Add(new TabItem { Header = L.T("Product.TabComments"), Content = Scroll(dp) });
        }

        panel.Child = tabs;
        actions.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));
        actions.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            // The name is the only required field; an empty one stops the save and leaves the
            // dialog open.
            if (string.IsNullOrWhiteSpace(name.Text)) { Ui.Error(L.T("Common.Required", L.T("Product.Name"))); return; }
            var codeVal = code.Text.Trim();
            // An empty code skips the check; otherwise no other product may already use it.
            if (codeVal.Length > 0 && Db.Scalar<long>("select count(*) from Product where Code=@codeVal and Id<>@Id", new { codeVal, p.Id }) > 0)
            { Ui.Error(L.T("Product.CodeExists", codeVal)); return; }
            // Text still in the barcode box is run through AddBc. If AddBc rejects it, the save
            // still goes on without it.
            if (bcInput.Text.Trim().Length > 0) AddBc();
            // الطرد/العلبة — إن تم تفعيله يجب أن يوجد حجم صحيح أكبر من 1، وباركود العلبة لا يتكرر.
            bool hasPack = packOn.IsChecked == true && Fmt.Parse(packSize.Text) > 1;
            if (packOn.IsChecked == true && !hasPack) { Ui.Warn(L.T("Pack.SizeRequired")); packSize.Focus(); return; }
            string pb = packBarcode.Text.Trim();
            if (hasPack && pb.Length > 0)
            {
                // The pack barcode must not match a barcode in the list, any row in Barcode,
                // including this product's current ones, nor another product's pack barcode.
                if (bcList.Items.Contains(pb) || Db.Scalar<long>("select count(*) from Barcode where Value=@pb", new { pb }) > 0
                    || Db.Scalar<long>("select count(*) from Product where PackBarcode=@pb and Id<>@Id", new { pb, p.Id }) > 0)
                { Ui.Error(L.T("Pack.BarcodeUsed", pb)); packBarcode.Focus(); return; }
            }
            p.Name = name.Text.Trim(); p.Code = codeVal; p.Unit = unit.Text.Trim();
            p.Description = desc.Text;
            // The "—" entry (0) and a missing selection both store a null group.
            p.GroupId = group.SelectedValue is long g && g > 0 ? g : null;
            p.Cost = Fmt.Parse(cost.Text);
            p.Markup = Fmt.Parse(markup.Text);
            p.Price = Fmt.Parse(price.Text);
            p.IsService = isService.IsChecked == true;
            p.AllowNoStock = allowNoStock.IsChecked == true;
            // When the pack is off, size, price and barcode are reset to 0 and null, so stale pack
            // data is not saved; a negative pack price is stored as 0.
            p.PackSize = hasPack ? Fmt.Parse(packSize.Text) : 0;
            p.PackPrice = hasPack ? Math.Max(0, Fmt.Parse(packPrice.Text)) : 0;
            p.PackBarcode = hasPack && !string.IsNullOrWhiteSpace(packBarcode.Text) ? packBarcode.Text.Trim() : null;
            p.IsPriceChangeAllowed = priceChange.IsChecked == true;
            p.IsUsingDefaultQuantity = defQty.IsChecked == true;
            p.IsEnabled = enabled.IsChecked == true;
            p.DefaultQuantity = Fmt.Parse(defQtyValue.Text, 1);
            p.LowStockWarning = lowWarn.IsChecked == true;
            p.LowStockWarningQuantity = Fmt.Parse(lowQty.Text);
            p.ReorderPoint = Fmt.Parse(reorder.Text);
            p.PreferredQuantity = Fmt.Parse(prefQty.Text);
            p.HasExpiration = hasExp.IsChecked == true;
            // The cast truncates the parsed value, so 18.7 becomes 18.
            p.AgeRestriction = (int)Fmt.Parse(age.Text);
            p.Color = color;
            p.Image = image;

            // The product row, stock row, tax links and barcodes are written together. If any
            // statement throws before Commit, disposing the uncommitted transaction rolls it all
            // back.
            using var conn = Db.Open();
            using var tx = conn.BeginTransaction();
            // One parameter object serves both statements. The update sets neither IsTaxInclusive
            // nor Rank, so those columns keep their stored values for existing products.
            var args = new { p.Id, p.GroupId, p.Code, p.Name, p.Unit, p.Cost, p.Markup, p.Price, p.IsTaxInclusive,
                p.IsPriceChangeAllowed, p.IsService, p.IsEnabled, p.IsUsingDefaultQuantity, p.DefaultQuantity,
                p.Description, p.Color, p.Image, p.AgeRestriction, p.Rank, p.ReorderPoint, p.PreferredQuantity, p.LowStockWarning,
                p.LowStockWarningQuantity, p.HasExpiration, p.AllowNoStock, p.PackSize, p.PackPrice, p.PackBarcode, now = Fmt.Now };
            if (p.Id == 0)
            {
                conn.Execute(@"insert into Product(GroupId,Code,Name,Unit,Cost,Markup,Price,IsTaxInclusive,IsPriceChangeAllowed,IsService,IsEnabled,IsUsingDefaultQuantity,DefaultQuantity,Description,Color,Image,AgeRestriction,Rank,ReorderPoint,PreferredQuantity,LowStockWarning,LowStockWarningQuantity,HasExpiration,AllowNoStock,PackSize,PackPrice,PackBarcode,DateCreated,DateUpdated)
                            values(@GroupId,@Code,@Name,@Unit,@Cost,@Markup,@Price,@IsTaxInclusive,@IsPriceChangeAllowed,@IsService,@IsEnabled,@IsUsingDefaultQuantity,@DefaultQuantity,@Description,@Color,@Image,@AgeRestriction,@Rank,@ReorderPoint,@PreferredQuantity,@LowStockWarning,@LowStockWarningQuantity,@HasExpiration,@AllowNoStock,@PackSize,@PackPrice,@PackBarcode,@now,@now)", args, tx);
                // last_insert_rowid is read on the same connection and transaction to get the new
                // id. The tax and barcode inserts below, and the caller, rely on p.Id being set
                // here.
                p.Id = conn.ExecuteScalar<long>("select last_insert_rowid()", null, tx);
                double init = Fmt.Parse(initStock?.Text);
                // Only new products get a Stock row, holding the opening quantity.
                conn.Execute("insert into Stock(ProductId,Quantity) values(@Id,@init)", new { p.Id, init }, tx);
            }
            else
            {
                conn.Execute(@"update Product set GroupId=@GroupId,Code=@Code,Name=@Name,Unit=@Unit,Cost=@Cost,Markup=@Markup,Price=@Price,IsPriceChangeAllowed=@IsPriceChangeAllowed,IsService=@IsService,IsEnabled=@IsEnabled,
                            IsUsingDefaultQuantity=@IsUsingDefaultQuantity,DefaultQuantity=@DefaultQuantity,Description=@Description,Color=@Color,Image=@Image,AgeRestriction=@AgeRestriction,ReorderPoint=@ReorderPoint,
                            PreferredQuantity=@PreferredQuantity,LowStockWarning=@LowStockWarning,LowStockWarningQuantity=@LowStockWarningQuantity,HasExpiration=@HasExpiration,AllowNoStock=@AllowNoStock,PackSize=@PackSize,PackPrice=@PackPrice,PackBarcode=@PackBarcode,DateUpdated=@now where Id=@Id", args, tx);
            }
            // Tax links are replaced as a whole, delete then insert, so unticked taxes disappear.
            conn.Execute("delete from ProductTax where ProductId=@Id", p, tx);
            foreach (var c in taxChecks.Where(x => x.IsChecked == true))
                conn.Execute("insert into ProductTax(ProductId,TaxId) values(@Id,@t)", new { p.Id, t = ((Tax)c.Tag!).Id }, tx);
            // Barcodes are replaced the same way, so removals made in the list take effect.
            conn.Execute("delete from Barcode where ProductId=@Id", p, tx);
            foreach (string b in bcList.Items)
                conn.Execute("insert into Barcode(ProductId,Value) values(@Id,@v)", new { p.Id, v = b }, tx);
            tx.Commit();
            // Setting DialogResult closes the window and makes ShowDialog, and so Edit, return
            // true.
            w.DialogResult = true;
        }, 110));

        // Focus moves to the name box once the window has loaded, since focusing before load has
        // no effect.
        w.Loaded += (_, _) => name.Focus();
        return w.ShowDialog() == true;
    }

    /// <summary>
    /// Adds a label and a TextBox to the panel and returns the box; a null value shows as empty.
    /// Numeric fields are laid out left to right.
    /// </summary>
    internal static TextBox Field(StackPanel sp, string label, string val, bool num = false)
    {
        sp.Children.Add(new TextBlock { Text = label, Style = Ui.Style("FieldLabel") });
        var tb = new TextBox { Text = val ?? "" };
        if (num) tb.FlowDirection = FlowDirection.LeftToRight; // الأرقام تُكتب من اليسار للتحرير
        sp.Children.Add(tb);
        return tb;
    }

    /// <summary>
    /// Formats with up to four decimals and drops trailing zeros: 3 gives "3", 2.50 gives "2.5",
    /// and 1.23456 gives "1.2346".
    /// </summary>
    internal static string Num(double d) => d.ToString("0.####", Fmt.Culture);
}
