/*
 * Lists promotions filtered by name, newest first, and opens a modal editor to add or change one.
 * The editor loads the promotion's items and keeps every item change in an in-memory list until
 * Save. Save writes the promotion row, using the returned id when it is new. It then deletes all
 * stored items for that promotion and reinserts the list, so item rows are always replaced as a
 * whole. Cancel runs no database call.
 */
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

public class PromotionsPage : DockPanel
{
    public PromotionsPage()
    {
        var page = new ListPage(L.T("Mgmt.Promotions"),
            q => Db.Query<Promotion>("select * from Promotion where Name like @t order by Id desc",
                new { t = "%" + q + "%" }),
            Grids.Col(L.T("Common.Name"), "Name", 1, null, false, true),
            Grids.Col(L.T("Promo.Start"), "StartDate", 110, "{0:dd/MM/yyyy}", false, false),
            Grids.Col(L.T("Promo.End"), "EndDate", 110, "{0:dd/MM/yyyy}", false, false),
            Grids.Col(L.T("Promo.From"), "StartTime", 80, null, false, false),
            Grids.Col(L.T("Promo.To"), "EndTime", 80, null, false, false),
            Grids.Check(L.T("Common.Enabled"), "IsEnabled", 80));
        // New promotions start on today's date; delete binds the selected row's Id.
        page.Crud(() => Edit(new Promotion { StartDate = DateTime.Today }), o => Edit((Promotion)o),
            o => Db.Exec("delete from Promotion where Id=@Id", o));
        Children.Add(page);
    }

    private static void Edit(Promotion p)
    {
        var (w, border, footer) = Ui.Frame(L.T("Mgmt.Promotions"), 900, 640);

        // A promotion with Id 0 has no stored items yet, so the query is skipped. For a product
        // item, the display name comes from the product; otherwise it is the group name in
        // brackets, which matches the label built when a group is added.
        var items = p.Id == 0
            ? new List<PromotionItem>()
            : Db.Query<PromotionItem>(
                  "select i.*, coalesce(pr.Name, '['||g.Name||']') as TargetName " +
                  "from PromotionItem i left join Product pr on pr.Id=i.ProductId left join ProductGroup g on g.Id=i.GroupId " +
                  "where i.PromotionId=@Id", p);

        // Three columns: a fixed 300-wide form, an 18-wide gap, and the rest for the item grid.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var left = new StackPanel();
        void Fld(string l, UIElement e) { left.Children.Add(new TextBlock { Text = l, Style = Ui.Style("FieldLabel") }); left.Children.Add(e); }
        var name = new TextBox { Text = p.Name };
        var start = new DatePicker { SelectedDate = p.StartDate };
        var end = new DatePicker { SelectedDate = p.EndDate };
        var st = new TextBox { Text = p.StartTime };
        var et = new TextBox { Text = p.EndTime };
        var enabled = new CheckBox { Content = L.T("Common.Enabled"), IsChecked = p.IsEnabled };
        Fld(L.T("Common.Name") + " *", name);
        Fld(L.T("Promo.Start"), start);
        Fld(L.T("Promo.End"), end);
        Fld(L.T("Promo.From") + " (HH:mm)", st);
        Fld(L.T("Promo.To") + " (HH:mm)", et);
        // Days of the week checkboxes (Mon..Sun)
        left.Children.Add(new TextBlock { Text = L.T("Promo.Days"), Style = Ui.Style("FieldLabel") });
        var daysPanel = new WrapPanel();
        // AbbreviatedDayNames starts at Sunday, so checkbox i stands for bit i of Days: bit 0 is
        // Sunday and bit 6 is Saturday. For example, Monday plus Friday gives 2 + 32 = 34.
        var names = Fmt.Culture.DateTimeFormat.AbbreviatedDayNames; // Sun..Sat
        var dayChecks = Enumerable.Range(0, 7).Select(i => new CheckBox
            { Content = names[i], IsChecked = (p.Days & (1 << i)) != 0, Margin = new Thickness(0, 2, 10, 2) }).ToList();
        // Only the display order starts at Monday, with Sunday placed last; dayChecks keeps
        // Sunday-first indexes, so the bit mapping is unchanged.
        foreach (int i in new[] { 1, 2, 3, 4, 5, 6, 0 })
            daysPanel.Children.Add(dayChecks[i]);
        left.Children.Add(daysPanel);
        left.Children.Add(enabled);
        root.Children.Add(left);

        var right = new DockPanel();
        Grid.SetColumn(right, 2);
        var grid = Grids.New(
            Grids.Col(L.T("Promo.Target"), "TargetName", 1, null, false, true),
            Grids.Col(L.T("Promo.Price"), "PromoPrice", 100, "{0:N2}", true, false),
            Grids.Col(L.T("Promo.Discount"), "DiscountPercent", 90, "{0:0.##}%", true, false),
            Grids.Col(L.T("Promo.MinQty"), "MinQuantity", 90, "{0:0.##}", true, false));
        grid.ItemsSource = items;
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        void AddTool(Button b) { b.Margin = new Thickness(0, 0, 6, 0); toolbar.Children.Add(b); }
        AddTool(Ui.Btn("+ " + L.T("Promo.AddProduct"), "Accent", (_, _) =>
        {
            // Only enabled products are offered, each shown with its formatted price.
            var pr = Ui.Pick(L.T("Document.SelectProduct"), Db.Query<Product>("select * from Product where IsEnabled=1 order by Name"), x => $"{x.Name}  ({Fmt.Money(x.Price)})");
            if (pr == null) return;
            // A product item sets ProductId only; a group item sets GroupId only.
            var it = new PromotionItem { ProductId = pr.Id, TargetName = pr.Name };
            // The item joins the list only when the editor confirms. Refresh is needed because a
            // plain List raises no change notifications for the grid.
            if (EditItem(it)) { items.Add(it); grid.Items.Refresh(); }
        }));
        AddTool(Ui.Btn("+ " + L.T("Promo.AddGroup"), null, (_, _) =>
        {
            var g = Ui.Pick(L.T("Product.Group"), Db.Query<ProductGroup>("select * from ProductGroup order by Name"));
            if (g == null) return;
            var it = new PromotionItem { GroupId = g.Id, TargetName = $"[{g.Name}]" };
            if (EditItem(it)) { items.Add(it); grid.Items.Refresh(); }
        }));
        AddTool(Ui.Btn(L.T("Btn.Edit"), null, (_, _) =>
        {
            // The item is changed in place, so only a redraw is needed.
            if (grid.SelectedItem is PromotionItem it && EditItem(it)) grid.Items.Refresh();
        }));
        AddTool(Ui.Btn(L.T("Btn.Delete"), "Danger", (_, _) =>
        {
            // This removes the item only from memory; its stored row disappears when Save rewrites
            // all items.
            if (grid.SelectedItem is PromotionItem it) { items.Remove(it); grid.Items.Refresh(); }
        }));
        DockPanel.SetDock(toolbar, Dock.Top);
        right.Children.Add(toolbar);
        right.Children.Add(grid);
        root.Children.Add(right);
        border.Child = root;

        footer.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));
        footer.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            // Name is the only required field. The time boxes are stored as trimmed text, exactly
            // as typed.
            if (string.IsNullOrWhiteSpace(name.Text)) { Ui.Error(L.T("Common.Required", L.T("Common.Name"))); return; }
            p.Name = name.Text.Trim();
            p.StartDate = start.SelectedDate;
            p.EndDate = end.SelectedDate;
            p.StartTime = st.Text.Trim();
            p.EndTime = et.Text.Trim();
            p.IsEnabled = enabled.IsChecked == true;
            // Days is rebuilt from zero so that days which were unchecked are cleared.
            p.Days = 0;
            for (int i = 0; i < 7; i++) if (dayChecks[i].IsChecked == true) p.Days |= 1 << i;
            // Dates are stored as yyyy-MM-dd text, or null when a picker is empty. The id returned
            // by the insert is kept because the item rows are saved under it.
            if (p.Id == 0)
                p.Id = Db.Insert(
                    "insert into Promotion(Name,StartDate,EndDate,Days,StartTime,EndTime,IsEnabled) " +
                    "values(@Name,@StartDate,@EndDate,@Days,@StartTime,@EndTime,@IsEnabled)",
                    new { p.Id, p.Name, StartDate = p.StartDate?.ToString("yyyy-MM-dd"), EndDate = p.EndDate?.ToString("yyyy-MM-dd"), p.Days, p.StartTime, p.EndTime, p.IsEnabled });
            else
                Db.Exec("update Promotion set Name=@Name,StartDate=@StartDate,EndDate=@EndDate,Days=@Days,StartTime=@StartTime,EndTime=@EndTime,IsEnabled=@IsEnabled where Id=@Id",
                    new { p.Id, p.Name, StartDate = p.StartDate?.ToString("yyyy-MM-dd"), EndDate = p.EndDate?.ToString("yyyy-MM-dd"), p.Days, p.StartTime, p.EndTime, p.IsEnabled });
            // Deleting before reinserting means that removed items vanish and edited items are
            // stored once, with their current values.
            Db.Exec("delete from PromotionItem where PromotionId=@Id", p);
            foreach (var it in items)
            {
                // Items added during this session still have no promotion id, so each item is
                // stamped with it before the insert.
                it.PromotionId = p.Id;
                Db.Exec("insert into PromotionItem(PromotionId,ProductId,GroupId,DiscountPercent,PromoPrice,MinQuantity) values(@PromotionId,@ProductId,@GroupId,@DiscountPercent,@PromoPrice,@MinQuantity)", it);
            }
            w.DialogResult = true;
        }, 110));

        w.ShowDialog();
    }

    /// <summary>
    /// Edits the price, discount percent and minimum quantity in place. The price label says that 0
    /// means the discount applies instead. The validation callback always accepts, and the method
    /// returns whether the user confirmed.
    /// </summary>
    private static bool EditItem(PromotionItem it)
    {
        return Editor.Edit(it, it.TargetName, new[]
            {
                new Field(nameof(PromotionItem.PromoPrice), L.T("Promo.Price") + " (0 = " + L.T("Promo.UseDiscount") + ")", FieldKind.Number),
                new Field(nameof(PromotionItem.DiscountPercent), L.T("Promo.Discount") + " (%)", FieldKind.Number),
                new Field(nameof(PromotionItem.MinQuantity), L.T("Promo.MinQty"), FieldKind.Number)
            },
            () => true, 1);
    }
}
