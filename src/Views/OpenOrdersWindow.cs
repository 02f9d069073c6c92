/*
 * A window shows open orders as tile buttons, with the number, name, user, customer, time, item
 * count and total on each. Clicking a tile returns its order through Result with DialogResult
 * true. Close returns false. The footer shows the sum of the listed totals.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views;

public class OpenOrdersWindow : Window
{
    public Order Result { get; private set; }

    public OpenOrdersWindow(long? userId)
    {
        Ui.Setup(this, L.T("Order.OpenSales"), 900, 620);
        var (border, body) = Ui.Fill(this, L.T("Order.OpenSales"));
        // Orders with no items are listed only when they are assigned to a table.
        var orders = Pos.LoadOrders(userId).Where(o => o.Items.Count > 0 || o.TableId.HasValue).ToList();
        // All users are loaded once so each tile can look up its user's name. An unknown UserId
        // shows an empty line.
        var users = Db.Query<User>("select * from User").ToDictionary(u => u.Id);
        var scroll = new WrapPanel();
        foreach (var o in orders)
        {
            // Locked orders get a distinct background brush; other orders use the Panel2 resource.
            var b = new Button { Width = 200, Height = 120, Margin = new Thickness(5),
                Background = o.IsLocked ? Ui.Brush("#7B2E2E", "#38404A") : Ui.Res("Panel2"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Padding = new Thickness(10) };
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = "#" + o.Number + (string.IsNullOrEmpty(o.Name) ? "" : "  " + o.Name), FontSize = 17, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            col.Children.Add(new TextBlock { Text = users.TryGetValue(o.UserId, out var u) ? u.FullName : "", Style = Ui.Style("MutedText") });
            if (o.Customer != null) col.Children.Add(new TextBlock { Text = o.Customer.Name, Style = Ui.Style("MutedText") });
            col.Children.Add(new TextBlock { Text = o.DateCreated.ToString("HH:mm") + "  ·  " + o.Items.Count + " art.", Style = Ui.Style("MutedText") });
            col.Children.Add(new TextBlock { Text = Fmt.MoneyC(o.Total), FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            b.Content = col;
            // The lambda captures the loop's own o, so each tile returns its own order.
            b.Click += (_, _) => { Result = o; DialogResult = true; };
            scroll.Children.Add(b);
        }
        // With nothing to list, a single message takes the place of the tiles.
        if (orders.Count == 0) scroll.Children.Add(new TextBlock { Text = L.T("Order.NoOpenSales"), Style = Ui.Style("MutedText"), FontSize = 16, Margin = new Thickness(20) });
        border.Child = new ScrollViewer { Content = scroll, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The total covers only the orders left after filtering.
        body.Children.Add(new TextBlock { Text = L.T("Order.OpenTotal") + ": " + Fmt.MoneyC(orders.Sum(o => o.Total)), FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) });
        body.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (_, _) => DialogResult = false, 110));
    }
}
