/*
 * Provides two windows: a passive customer-facing display, and a dialog that collects a
 * main-station address and code, pings it, and then switches the terminal's network mode and
 * restarts. The display builds its layout once in the constructor and keeps references to the item
 * list, total and message blocks, so Update and ShowThanks only replace their contents. In the
 * network dialog, the local Address helper normalises or discovers the address, Test pings that
 * address, and Connect saves the settings only after Test succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using ObdeTec.Core;

namespace ObdeTec.Views;

/// <summary>Extended-monitor customer display — shows an active order locally.</summary>
public class CustomerDisplayWindow : Window
{
    /// <summary>
    /// Holds one row per order item; Update rebuilds it from scratch each time and ShowThanks
    /// empties it.
    /// </summary>
    private readonly StackPanel _items = new();
    private readonly TextBlock _total = new() { FontSize = 64, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _msg = new() { FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly ScrollViewer _scroll;

    public CustomerDisplayWindow()
    {
        Style = Ui.Style("WindowBase");
        Title = "OBDETEC — " + L.T("Menu.CustomerDisplay");
        FlowDirection = L.Flow;
        // The display opens without taking focus away from the till window that creates it.
        ShowActivated = false;
        Icon = Brand.Icon;

        // ── Positioning: if a second monitor exists (virtual screen is wider
        // than the primary), go full-size and borderless on that monitor.
        // Otherwise open a sensible window on the primary screen.
        double vLeft = SystemParameters.VirtualScreenLeft;
        double vWidth = SystemParameters.VirtualScreenWidth;
        double primaryW = SystemParameters.PrimaryScreenWidth;
        // A second monitor is assumed only when the virtual screen is more than 10 units wider
        // than the primary; for example, a primary of 1920 and a virtual width of 3840 gives a
        // 1920-wide window.
        if (vWidth > primaryW + 10)
        {
            WindowStyle = WindowStyle.None;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // A negative virtual left means the extra monitor lies left of the primary, so the
            // window starts there; otherwise it starts at the primary's right edge.
            Left = vLeft < 0 ? vLeft : primaryW;   // assume it sits to the right/left of the main one
            Top = SystemParameters.VirtualScreenTop;
            Width = vWidth - primaryW;
            Height = SystemParameters.VirtualScreenHeight;
            // Maximizing after load makes the borderless window fill whichever monitor it was
            // placed on.
            Loaded += (s, e) => WindowState = WindowState.Maximized;
        }
        else
        {
            Width = 800;
            Height = 600;
        }

        var g = new Grid();
        // The 6:4 star split gives the item list 60% of the width and the logo and total 40%.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

        _scroll = new ScrollViewer { Content = _items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(30), Background = Ui.Res("Panel") };
        g.Children.Add(_scroll);

        var dock = new DockPanel { Margin = new Thickness(30) };
        Grid.SetColumn(dock, 1);
        var rightHeader = Brand.Logo(60);
        // The company name is read only once, at construction, so it stays fixed while the window
        // is open.
        var compName = Db.Scalar<string>("select Name from Company where Id=1");
        var right = new StackPanel();
        right.Children.Add(rightHeader);
        right.Children.Add(new TextBlock { Text = compName, FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) });
        DockPanel.SetDock(right, Dock.Top);
        dock.Children.Add(right);
        var totalPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        totalPanel.Children.Add(_msg);
        totalPanel.Children.Add(new TextBlock { Text = L.T("Order.Total"), FontSize = 26, Foreground = Ui.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0) });
        totalPanel.Children.Add(_total);
        dock.Children.Add(totalPanel);
        g.Children.Add(dock);

        Content = g;
        // This uses the same setting and fallback as Update's empty-order case, so a fresh window
        // and an empty order look alike.
        _msg.Text = Settings.Get("CustomerDisplay.Welcome", L.T("Display.Welcome"));
    }

    /// <summary>
    /// A null order shows no rows and a zero total, and so does an empty one; both also bring back
    /// the welcome message. Any item clears the message so only the items and total show.
    /// </summary>
    public void Update(Order? o)
    {
        _items.Children.Clear();
        if (o != null)
            foreach (var it in o.Items)
            {
                var row = new DockPanel { Margin = new Thickness(16, 8, 16, 8) };
                var t = new TextBlock { Text = Fmt.Money(it.Total), FontSize = 26, FontWeight = FontWeights.SemiBold };
                DockPanel.SetDock(t, Dock.Right);
                row.Children.Add(t);
                var n = new StackPanel();
                n.Children.Add(new TextBlock { Text = it.Name, FontSize = 26 });
                n.Children.Add(new TextBlock { Text = $"{Fmt.Qty(it.Quantity)} × {Fmt.Money(it.Price)} {it.DiscountText}", FontSize = 18, Foreground = Ui.Res("Muted") });
                row.Children.Add(n);
                _items.Children.Add(row);
            }
        // Scrolling to the end keeps the most recently added item visible on long orders.
        _scroll.ScrollToEnd();
        _total.Text = Fmt.MoneyC(o?.Total ?? 0);
        _msg.Text = o == null || o.Items.Count == 0 ? Settings.Get("CustomerDisplay.Welcome", L.T("Display.Welcome")) : "";
    }

    public void ShowThanks(double change)
    {
        _items.Children.Clear();
        // The change line appears only when change is positive; for example, a change of 5 gives
        // the change label and amount, a blank line, then the thanks text. Zero or negative change
        // shows just the thanks.
        _msg.Text = (change > 0 ? L.T("Payment.Change") + ": " + Fmt.MoneyC(change) + "\n\n" : "")
            + Settings.Get("CustomerDisplay.Thanks", L.T("Display.Thanks"));
        _total.Text = "";
    }
}

/// <summary>Enter/verify the hub address + code for client mode.</summary>
public class NetworkWindow : Window
{
    public NetworkWindow(string? error = null)
    {
        Ui.Setup(this, L.T("Network.Title"), 560, double.NaN);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        Icon = Brand.Icon;
        var (border, buttons) = Ui.Fill(this, L.T("Network.Title"));
        var panel = new StackPanel();

        if (error != null) panel.Children.Add(new TextBlock { Text = error, Foreground = Ui.Res("DangerBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { Text = L.T("Network.ClientInfo"), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("Muted"), FontSize = 13 });
        panel.Children.Add(new TextBlock { Text = L.T("Network.ServerAddress"), Style = Ui.Style("FieldLabel") });
        // The left-to-right direction keeps addresses and codes readable when the interface itself
        // runs right-to-left.
        var server = new TextBox { Text = Network.Server, FontSize = 20, FlowDirection = FlowDirection.LeftToRight };
        panel.Children.Add(server);
        panel.Children.Add(new TextBlock { Text = L.T("Network.Code"), Style = Ui.Style("FieldLabel") });
        var key = new TextBox { Text = Network.Key, FontSize = 20, FlowDirection = FlowDirection.LeftToRight };
        panel.Children.Add(key);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 14 };
        panel.Children.Add(status);
        border.Child = panel;

        string Address()
        {
            var addr = server.Text.Trim().Replace("http://", "").TrimEnd('/');
            if (addr.Length == 0)
            {
                // discover automatically
                var found = Discovery.Find(key.Text.Trim(), 4000);
                if (found != null) { addr = found; server.Text = found; }
            }
            if (addr.Length > 0 && !addr.Contains(':')) addr += ":8080";
            return addr;
        }

        bool Test()
        {
            try
            {
                var addr = Address();
                // A failed discovery leaves the address empty, which is reported through the same
                // catch block as any other failure.
                if (addr.Length == 0) throw new Exception(L.T("Network.CannotReach"));
                var remote = new RemoteDb(addr, key.Text.Trim());
                var resp = remote.Call("db/ping", new { });
                // The ping reply must carry a "company" property, and its value is shown in the
                // success message.
                status.Text = "✔ " + L.T("Network.Connected", resp.GetProperty("company").GetString());
                status.Foreground = Ui.Res("SuccessBrush");
                return true;
            }
            catch (Exception e)
            {
                // Only the first line of the error is shown, to keep the status short.
                status.Text = "✖ " + e.Message.Split('\n')[0];
                status.Foreground = Ui.Res("DangerBrush");
                return false;
            }
        }

        // Offered only in client mode; after confirmation it switches this terminal to main and
        // restarts.
        if (Network.IsClient) buttons.Children.Add(Ui.Btn(L.T("Network.UseLocal"), null, (s, e) => { if (!Ui.Confirm(L.T("Network.UseLocalConfirm"))) return; Network.BecomeMain(); App.Restart(); }));
        buttons.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (s, e) => DialogResult = false, 110));
        buttons.Children.Add(Ui.Btn(L.T("Network.Test"), null, (s, e) => Test(), 110));
        buttons.Children.Add(Ui.Btn(L.T("Network.Connect"), "Accent", (s, e) =>
        {
            // Test has already written any discovered address into the box, so the Address call
            // below reuses it instead of searching again.
            if (!Test()) return;
            Network.BecomeClient(Address(), key.Text.Trim());
            Ui.Ok(L.T("Network.Restart"));
            App.Restart();
        }, 150));

        // The address box gets focus on load because it is usually the first field to change.
        Loaded += (s, e) => server.Focus();
    }
}
