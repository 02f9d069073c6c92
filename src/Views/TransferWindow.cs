/*
 * Moves chosen quantities of an open order's items into another order, found by number or created
 * new, and can reassign the waiter. Each item is wrapped in a TransferLine whose Transfer amount
 * is set by double-click or the transfer-all button. On confirm, positive amounts become new items
 * on the destination and are subtracted from the source. The destination is saved first, then the
 * source is saved, or deleted if it is left empty.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views;

public class TransferWindow : Window
{
    /// <summary>
    /// Grid row for one source item; its plain auto-properties raise no change notifications, so
    /// every edit is followed by grid.Items.Refresh().
    /// </summary>
    private class TransferLine
    {
        public OrderItem Item { get; set; }
        public string Name { get; set; }
        public double Quantity { get; set; }
        public double Transfer { get; set; }
    }

    public TransferWindow(Order order)
    {
        Ui.Setup(this, L.T("Order.Transfer"), 760, 600);
        var (b, body) = Ui.Fill(this, L.T("Order.Transfer"));

        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });

        // Quantity is copied when the window opens and Transfer starts at 0, so rows left
        // untouched are skipped on confirm.
        var lines = order.Items.Select(i => new TransferLine { Item = i, Name = i.Name, Quantity = i.Quantity, Transfer = 0 }).ToList();
        var grid = Grids.New(
            Grids.Col(L.T("Product.Name"), nameof(TransferLine.Name), 1, null, star: true),
            Grids.Col(L.T("Order.Quantity"), nameof(TransferLine.Quantity), 80, "{0:0.###}"),
            Grids.Col(L.T("Order.ToTransfer"), nameof(TransferLine.Transfer), 100, "{0:0.###}"));
        grid.ItemsSource = lines;
        grid.MouseDoubleClick += (_, _) =>
        {
            if (grid.SelectedItem is not TransferLine l)
            {
                return;
            }
            // The prompt is preset with the item's full quantity; a null result leaves the row
            // unchanged.
            var v = NumberDialog.Ask(L.T("Order.ToTransfer"), l.Name, l.Quantity, allowDecimal: false, allowZero: true);
            if (v != null)
            {
                // Capped at the available quantity, so entering 5 for an item of 3 sets Transfer
                // to 3.
                l.Transfer = System.Math.Min(v.Value, l.Quantity);
                grid.Items.Refresh();
            }
        };
        var leftPanel = new DockPanel();
        var transferAll = Ui.Btn(L.T("Order.TransferAll"), null, (_, _) =>
        {
            foreach (var l in lines)
            {
                l.Transfer = l.Quantity;
            }
            grid.Items.Refresh();
        }, 0);
        DockPanel.SetDock(transferAll, Dock.Bottom);
        transferAll.Margin = new Thickness(0, 8, 0, 0);
        leftPanel.Children.Add(transferAll);
        leftPanel.Children.Add(grid);
        g.Children.Add(leftPanel);

        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        right.Children.Add(new TextBlock { Text = L.T("Order.TransferTarget"), Style = Ui.Style("FieldLabel") });
        var target = new TextBox();
        right.Children.Add(target);
        right.Children.Add(new TextBlock { Text = L.T("Order.TransferInfo"), Style = Ui.Style("MutedText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        right.Children.Add(new TextBlock { Text = L.T("Order.User"), Style = Ui.Style("FieldLabel") });
        var users = Db.Query<User>("select * from User where IsEnabled=1 order by FirstName");
        // Preselects the logged-in user when they are among the enabled users; otherwise nothing
        // is selected and confirm falls back to Session.User.
        var userCb = new ComboBox { ItemsSource = users, SelectedItem = users.FirstOrDefault(u => u.Id == Session.User.Id) };
        right.Children.Add(userCb);
        if (Settings.GetBool("Mode.Tables"))
        {
            var pick = Ui.Btn(L.T("Order.Tables"), null, (_, _) =>
            {
                var win = new FloorPlanWindow(false);
                // The picked table's name goes into the target box, where confirm matches it both
                // as an order number and as a FloorTable name.
                if (win.ShowDialog() == true && win.Table != null)
                {
                    target.Text = win.Table.Name;
                }
            }, 0);
            pick.Margin = new Thickness(0, 10, 0, 0);
            right.Children.Add(pick);
        }
        g.Children.Add(right);
        b.Child = g;

        body.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => DialogResult = false, 110));
        body.Children.Add(Ui.Btn(L.T("Order.Transfer"), "Accent", (_, _) =>
        {
            var moved = lines.Where(l => l.Transfer > 0).ToList();
            if (moved.Count == 0)
            {
                Ui.Warn(L.T("Order.TransferNoItems"));
                return;
            }
            // An empty target gets a fresh number from Pos.NextOrderNumber, so the items then go
            // to a new order.
            var number = target.Text.Trim();
            if (number.Length == 0)
            {
                number = Pos.NextOrderNumber();
            }
            var u = userCb.SelectedItem as User ?? Session.User;
            // The source is excluded by Id, so typing its own number never matches it. An existing
            // match keeps its items but takes the chosen waiter.
            var dest = Pos.LoadOrders().FirstOrDefault(o => o.Number == number && o.Id != order.Id);
            if (dest == null)
            {
                // A new order is linked to the FloorTable whose Name equals the number, or to no
                // table, and keeps the source's service type.
                var table = Db.One<FloorTable>("select * from FloorTable where Name=@num", new { num = number });
                dest = new Order { Number = number, UserId = u.Id, TableId = table?.Id, ServiceType = order.ServiceType };
            }
            else
            {
                dest.UserId = u.Id;
            }
            // A new destination carrying the source's own number, with every moved row taking its
            // full quantity, is treated as a waiter change only.
            if (dest.Id == 0 && number == order.Number && moved.All(l => l.Transfer >= l.Quantity))
            {
                // Ista narudžba, samo promijeni sifranta
                order.UserId = u.Id;
                Pos.SaveOrder(order);
                DialogResult = true;
                return;
            }

            foreach (var l in moved)
            {
                // Copies keep price, comment and printed flag and join the destination's current
                // round. An item discount is carried only when its DiscountType is 0, and the copy
                // always gets DiscountType 0.
                dest.Items.Add(new OrderItem
                {
                    ProductId = l.Item.ProductId, Product = l.Item.Product, Quantity = l.Transfer, Price = l.Item.Price,
                    Discount = l.Item.DiscountType == 0 ? l.Item.Discount : 0,
                    DiscountType = 0, Comment = l.Item.Comment, IsPrinted = l.Item.IsPrinted, Round = dest.CurrentRound
                });
                l.Item.Quantity -= l.Transfer;
                // The tolerance absorbs floating-point leftovers from fractional quantities; an
                // item at or near zero is removed from the source.
                if (l.Item.Quantity <= 0.0001)
                {
                    order.Items.Remove(l.Item);
                }
            }
            // The source's order-level discount is cleared when its DiscountType is 1.
            if (order.DiscountType == 1)
            {
                order.Discount = 0;
            }
            Pos.SaveOrder(dest);
            if (order.Items.Count == 0)
            {
                Pos.DeleteOrder(order);
            }
            else
            {
                Pos.SaveOrder(order);
            }
            Ui.Toast(L.T("Order.TransferDone"));
            DialogResult = true;
        }, 110));
    }
}
