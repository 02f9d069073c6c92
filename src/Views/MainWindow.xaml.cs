/*
 * Drives the till screen in code: it builds the top, payment, item and order buttons from settings
 * and the PaymentType table, fills the right-hand product area with paged tiles, and turns taps,
 * scans and searches into lines on the current sale held in _order. Every action that changes the
 * sale takes the same path: check the lock, change the lines, call Persist to store or delete the
 * order, then call Refresh to recalculate totals, redraw the header and update the customer
 * display. Product tiles are kept as factories in _tiles, and only the visible page is built, so
 * the page size follows the size of ProductsHost. A ten-second timer updates the clock, rechecks
 * the licence every fifteen minutes and compares a database fingerprint to pick up product changes
 * made by other terminals. Keys are read in PreviewKeyDown, before the focused search box sees
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObdeTec.Core;

namespace ObdeTec.Views;

public partial class MainWindow
{
    /// <summary>
    /// The sale being edited. It stays null until EnsureOrder, SetOrder or OpenTables supplies one,
    /// and every action that needs lines either checks it or creates it first.
    /// </summary>
    private Order? _order;
    /// <summary>
    /// The group whose tiles are shown, or null at the top level. Searches leave it unchanged, so
    /// clearing the search box returns to the same group.
    /// </summary>
    private ProductGroup? _group;
    /// <summary>
    /// Last fingerprint read by AutoRefresh. It is null until the first tick, which only records a
    /// baseline.
    /// </summary>
    private string? _dataSign;
    /// <summary>
    /// The open customer display, or null. Its Closed handler clears this field, so a display
    /// closed from its own window is not updated afterwards.
    /// </summary>
    private CustomerDisplayWindow? _display;
    /// <summary>
    /// The takeaway toggle, created only when that tile is enabled. SetOrder keeps its checked
    /// state in step with the order's ServiceType.
    /// </summary>
    private ToggleButton? _serviceBtn;

    private const string IconFont = "Segoe MDL2 Assets";
    /// <summary>
    /// Index of the chosen mode in BuildSearchModes: 0 all, 1 barcode, 2 code, 3 name.
    /// SearchByMode, Search_TextChanged and Search_KeyDown all switch on it.
    /// </summary>
    private int _searchMode;
    /// <summary>
    /// Zero-based page within _tiles. RenderPage clamps it when the page count shrinks.
    /// </summary>
    private int _page;
    /// <summary>
    /// Set by SignOut so the Closed handler does not shut the application down while the login
    /// screen takes over.
    /// </summary>
    private bool _signingOut;

    /// <summary>
    /// The setting is read on every use, so a change applies without restarting the till.
    /// </summary>
    private bool TablesMode => Settings.GetBool("Mode.Tables");

    /// <summary>
    /// All periodic work rides on this one timer: the clock text, the licence recheck and
    /// AutoRefresh, each at most once every ten seconds.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Starts at construction, so the first licence recheck comes about fifteen minutes after the
    /// window opens.
    /// </summary>
    private DateTime _licenceChecked = DateTime.Now;
    /// <summary>
    /// Holds factories rather than buttons. A catalogue of thousands keeps only delegates here, and
    /// RenderPage calls just the ones on the visible page.
    /// </summary>
    private readonly List<Func<Button>> _tiles = [];

    public MainWindow()
    {
        // The constructor builds the parts that do not depend on the sale. The first sale is
        // chosen in Loaded, because that step may open dialogs and needs the window to exist.
        InitializeComponent();
        Style = Ui.Style("WindowBase");
        FlowDirection = L.Flow;
        TxtSubL.Text = L.T("Order.Subtotal"); TxtDiscL.Text = L.T("Order.Discount"); TxtTaxL.Text = L.T("Order.Tax");
        TxtTotalL.Text = L.T("Order.Total"); EmptyHint.Text = L.T("Order.Empty"); TxtNoProducts.Text = L.T("Order.NoProducts");
        SearchHint.Text = L.T("Order.SearchHint");
        Icon = Brand.Icon;
        // Full screen is the default when the setting is absent. It removes the title bar, while
        // WindowState in the markup keeps the window maximised.
        if (Settings.GetBool("FullScreen", true))
            WindowStyle = WindowStyle.None;
        TxtUser.Text = Session.User.FullName;

        _clock.Tick += (_, _) =>
        {
            // The tick runs on the UI thread, so the clock can lag real time by up to ten seconds.
            TxtClock.Text = DateTime.Now.ToString("HH:mm");
            // Every 15 minutes the licence is checked again against internet time;
            // an unusable licence signs the till out.
            if (DateTime.Now - _licenceChecked > TimeSpan.FromMinutes(15))
            {
                // The check time is stored before checking, so whatever the outcome, the next
                // check waits another fifteen minutes.
                _licenceChecked = DateTime.Now;
                License.RefreshInternetTime();
                // Both calls must fail for the till to sign out: when Check reports the licence
                // unusable, EnsureLicense still gets a non-silent chance to recover it.
                if (!License.IsUsable(License.Check()) && !App.EnsureLicense(blocking: false))
                {
                    // The timer stops before signing out, so no further tick runs against a window
                    // that is closing.
                    _clock.Stop();
                    SignOut();
                }
            }
            // AutoRefresh runs on every tick but skips its work while the window is inactive or a
            // search is typed.
            AutoRefresh();
        };
        _clock.Start();
        // Set once here so the clock is not blank during the first ten seconds.
        TxtClock.Text = DateTime.Now.ToString("HH:mm");

        // Buttons, the group bar and the top-level view are built in this order. RenderPage draws
        // nothing until ProductsHost has a width, so the first SizeChanged puts the tiles on
        // screen.
        BuildButtons();
        LoadGroups();
        ShowProducts(null);

        PreviewKeyDown += OnKey;
        Loaded += (_, _) =>
        {
            // Loads this user's open orders. Outside tables mode the last one becomes current, so
            // a sale parked by a sign-out reappears; with none, LastOrDefault gives null and the
            // first action creates an order.
            var open = Pos.LoadOrders(Session.User.Id);
            if (TablesMode)
            {
                // In tables mode no parked sale is reused; the cashier picks a table first.
                SetOrder(null);
                OpenTables();
            }
            else
                SetOrder(open.LastOrDefault());
            // ToggleCustomerDisplay opens the display here because _display is still null at this
            // point.
            if (Settings.GetBool("CustomerDisplay.Enabled"))
                ToggleCustomerDisplay();
            // The cash dialog appears only when all of these hold: the prompt setting is on (the
            // default), the user has the StartingCash permission, and this user has neither a
            // StartingCash row nor a Document that lacks a ZReportId.
            if (Settings.GetBool("StartingCash.Prompt", true)
                && Session.Authorize("StartingCash")
                && Db.Scalar<long>("select count(*) from StartingCash where ZReportId is null and UserId=@id",
                                   new { id = Session.User.Id }) == 0
                && Db.Scalar<long>("select count(*) from Document where ZReportId is null and UserId=@id",
                                   new { id = Session.User.Id }) == 0)
            {
                new CashInOutWindow(starting: true).ShowDialog();   // first login of the day
            }
            // Focus goes to the search box so a scanner types straight into it.
            Search.Focus();
        };
        Closed += (_, _) =>
        {
            // The timer is stopped and the customer display closed; the display is a separate
            // window and would otherwise stay open.
            _clock.Stop();
            _display?.Close();
            if (!_signingOut && Application.Current is App)
                Application.Current.Shutdown();    // closing on its own — lock/switch to go back safely
        };
    }

    /// <summary>
    /// Builds an 80-pixel tile with a glyph over a label. The label is capped at width minus 8 so
    /// long captions end in an ellipsis. iconIsText draws the glyph in Segoe UI, for a plain
    /// character such as the discount's %, and shifts its margins.
    /// </summary>
    private Button Tile(string glyph, string text, Action a, double width = 100, bool iconIsText = false)
    {
        var b = new Button { Width = width, Height = 80, Margin = new Thickness(0, 0, 5, 5), Padding = new Thickness(2) };
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily(iconIsText ? "Segoe UI" : IconFont),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.Res("AccentBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, iconIsText ? -3 : 2, 0, iconIsText ? 1 : 5),
        });
        sp.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = width - 8 });
        b.Content = sp;
        // Focus returns to Search after the action; an action that opened a modal dialog has
        // already finished by then, so a scanner keeps working after any tile.
        b.Click += (_, _) => { a(); Search.Focus(); };
        return b;
    }

    /// <summary>Key + label tile, e.g. F10 / Pay</summary>
    private Button KeyTile(string key, string text, Action a, Brush? bg = null)
    {
        // The fixed width of 136 puts key tiles at or above AddTop's 130 threshold, so they get
        // the wider column. A background brush turns the text white and drops the border.
        var b = new Button { Width = 136, Height = 80, Margin = new Thickness(0, 0, 5, 5) };
        if (bg != null) { b.Background = bg; b.BorderThickness = new Thickness(0); b.Foreground = Brushes.White; }
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = key, FontSize = 30, FontWeight = FontWeights.Bold,
            Foreground = bg == null ? Ui.Res("AccentBrush") : Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 128 });
        b.Content = sp;
        b.Click += (_, _) => { a(); Search.Focus(); };
        return b;
    }

    private Button Small(string? glyph, string text, Action a, Brush? bg = null)
    {
        // Compact button for the rows under the order list. The glyph is optional, as for Quantity
        // and Comment, and the label wraps instead of trimming because UniformGrid cells can be
        // narrow.
        var b = new Button { Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(4) };
        if (bg != null) { b.Background = bg; b.BorderThickness = new Thickness(0); b.Foreground = Brushes.White; }
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        if (glyph != null)
            sp.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 21,
                FontWeight = FontWeights.Bold, Foreground = bg == null ? Ui.Res("AccentBrush") : Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3) });
        sp.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        b.Content = sp;
        b.Click += (_, _) => { a(); Search.Focus(); };
        return b;
    }

    private void AddTop(FrameworkElement el)
    {
        // Each call appends one column, so the order of AddTop calls is the order on screen.
        // Buttons stretch into a star column capped at 120, or 1.35 stars capped at 170 when built
        // 130 or wider; the Border separator keeps its width in an Auto column. For example, two
        // plain tiles and one key tile share the space 1 : 1 : 1.35.
        var isPanel = el is Border;
        // Width must be read here, before the next line clears it; moving this test below that
        // line would make every button count as narrow.
        var wide = el is Button btn && btn.Width >= 130;
        if (!isPanel) { el.Width = double.NaN; el.MinWidth = 0; }   // every tile fills its equal column
        TopButtons.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = isPanel ? GridLength.Auto : new GridLength(wide ? 1.35 : 1.0, GridUnitType.Star),
            MaxWidth = isPanel ? double.PositiveInfinity : (wide ? 170 : 120),
        });
        Grid.SetColumn(el, TopButtons.ColumnDefinitions.Count - 1);
        TopButtons.Children.Add(el);
    }

    /// <summary>
    /// Per-button visibility from settings. Payment buttons use keys of the form Pay. followed by
    /// their Id.
    /// </summary>
    private static bool Show(string key) => Settings.ButtonOn(key);

    // ---------------------------------------------------------------- top buttons

    private void BuildButtons()
    {
        // Both the children and the column definitions are cleared, so a rebuild from
        // AfterManagement starts from an empty grid.
        TopButtons.Children.Clear();
        TopButtons.ColumnDefinitions.Clear();

        // The search tile only focuses the box and selects its text, so the next scan replaces
        // what is there.
        if (Show("Search")) AddTop(Tile("\uE721", L.T("Btn.Search"), () => { Search.Focus(); Search.SelectAll(); }));

        if (Show("Customer"))    AddTop(Tile("\uE77B", L.T("Order.Customer"), SelectCustomer));
        if (Show("Transfer"))    AddTop(Tile("\uE8AB", L.T("Order.Transfer"), Transfer));
        if (Show("Discount"))    AddTop(Tile("%", L.T("Order.Discount"), Discount, iconIsText: true));
        if (Show("Price"))       AddTop(Tile("\uE8EC", L.T("Order.Price"), ChangePrice));
        if (Show("New"))         AddTop(Tile("\uE710", L.T("Order.New"), NewSale));
        if (Show("Refund"))      AddTop(Tile("\uE7A7", L.T("Order.Refund"), Refund));
        if (Show("Estimate"))    AddTop(Tile("\uE749", L.T("Order.EstimateShort"), PrintEstimate));
        if (Show("CashDrawer"))  AddTop(Tile("\uE719", L.T("Order.CashDrawer"), () =>
        {
            // Opening the drawer by hand needs the StartingCash permission.
            if (!Session.Authorize("StartingCash")) return;
            RawPrinter.OpenDrawer();
        }));
        if (Show("Name"))        AddTop(Tile("\uE70F", L.T("Order.Name"), NameOrder));
        if (Show("Refresh"))     AddTop(Tile("\uE72C", L.T("Btn.Refresh"), RefreshAll));
        // The Tables tile appears only in tables mode, even when its button setting is on.
        if (TablesMode && Show("Tables")) AddTop(Tile("\uE80A", L.T("Order.Tables"), OpenTables));

        // Service type
        if (Settings.GetBool("Takeaway.Enabled", true) && Show("Takeaway"))
        {
            // Built by hand as a ToggleButton so its checked state can show whether the sale is
            // takeaway; Tile only makes plain buttons.
            _serviceBtn = new ToggleButton { Width = 100, Height = 80, Margin = new Thickness(0, 0, 5, 5), Padding = new Thickness(2) };
            var ssp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            ssp.Children.Add(new TextBlock { Text = "\uE7BF", FontFamily = new FontFamily(IconFont),
                FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Ui.Res("AccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 5) });
            ssp.Children.Add(new TextBlock { Text = L.T("Service.Takeaway"), FontSize = 14,
                FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            _serviceBtn.Content = ssp;
            _serviceBtn.Click += (_, _) =>
            {
                // Pressing it with no sale creates one, so takeaway can be chosen before the first
                // item.
                if (_order == null) EnsureOrder();
                // On a locked sale the toggle the click already made is reversed, so the button
                // still matches the unchanged order.
                if (_order!.IsLocked) { _serviceBtn.IsChecked = !_serviceBtn.IsChecked; return; }
                // Unchecking stores 0 rather than any other service type.
                _order.ServiceType = _serviceBtn.IsChecked == true ? (int)ServiceType.Takeaway : 0;
                // Persist deletes rather than saves an order that has no lines, customer, table or
                // name, so the service type alone does not keep a sale.
                Persist();
                UpdateHeader();
            };
            AddTop(_serviceBtn);
        }

        // A 1-pixel separator; AddTop gives Borders an Auto column, so it keeps this width.
        AddTop(new Border { Width = 1, Height = 80, Background = Ui.Res("BorderBrush"), Margin = new Thickness(3, 0, 8, 5) });

        if (Show("Save")) AddTop(KeyTile("F9", L.T("Order.Save"), SaveSale));
        // The Payment key tile is always shown, unlike Save.
        AddTop(KeyTile("F10", L.T("Order.Payment"), () => Pay(), Ui.Res("AccentBrush")));

        // Payment types — everything goes through the payment window; shortcuts wire to it too

        PayButtons.Children.Clear();
        // LOYALTY is left out of the buttons. Enabled types come in Ordinal then Id order, which
        // fixes their order on screen.
        foreach (var pt in Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 and Code<>'LOYALTY' order by Ordinal, Id"))
        {
            if (!Show("Pay." + pt.Id)) continue;  // hidden — still reachable through its shortcut key
            if (!string.IsNullOrEmpty(pt.Shortcut))
            {
                // Keyboard hints belong in the key slots, not on the payment row
                // (the F10 Payment tile already sits next to them).
                AddTop(KeyTile(pt.Shortcut, pt.Name, () => Pay(pt), pt.Code == "CASH" ? Ui.Res("SuccessBrush") : null));
                continue;
            }
            // Types without a shortcut go on the payment row as 138-wide tiles, with a glyph
            // chosen by their Code.
            PayButtons.Children.Add(Tile(pt.Code == "CARD" ? "\uE8C7" : pt.Code == "CHEQUE" ? "\uE70F" : "\uE8C7",
                                         pt.Name, () => Pay(pt), 138));
        }

        // Per-item buttons

        ItemButtons.Children.Clear();
        if (Show("Delete"))   ItemButtons.Children.Add(Small("\uE711", L.T("Order.Delete"), DeleteItem));
        if (Show("Quantity")) ItemButtons.Children.Add(Small(null, L.T("Order.Quantity"), ChangeQuantity));
        if (Show("Comment"))  ItemButtons.Children.Add(Small(null, L.T("Order.Comment"), Comment));
        // The last button loses its right margin so the row ends flush. The cast holds because
        // Small always returns a Button.
        if (ItemButtons.Children.Count > 0)
            ((Button)ItemButtons.Children[^1]).Margin = new Thickness(0);
        // An empty row is collapsed so it takes no space above the totals.
        ItemButtons.Visibility = ItemButtons.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        OrderButtons.Children.Clear();
        if (Show("Void"))      OrderButtons.Children.Add(Small("\uE74D", L.T("Order.Void"), VoidOrder, Ui.Res("DangerBrush")));
        if (Show("Lock"))      OrderButtons.Children.Add(Small("\uE72E", L.T("Order.Lock"), ToggleLock));
        if (Show("OpenSales")) OrderButtons.Children.Add(Small("\uE8F1", L.T("Order.OpenSales"), OpenSales));
        if (OrderButtons.Children.Count > 0)
            ((Button)OrderButtons.Children[^1]).Margin = new Thickness(0);
        OrderButtons.Visibility = OrderButtons.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Search modes are rebuilt as well, and the current _searchMode stays checked.
        BuildSearchModes();
    }

    private void BuildSearchModes()
    {
        // Each mode is a glyph, a font and a tooltip. The font value barcode is a marker that
        // makes the button draw BarcodeIcon instead of text.
        SearchModes.Children.Clear();
        var modes = new[]
        {
            ("✱", "Segoe UI", L.T("Search.All")),
            ("\uE8B3", "barcode", L.T("Search.Barcode")),
            ("#", "Segoe UI", L.T("Search.Code")),
            ("\uE8EC", IconFont, L.T("Search.Name")),
        };
        for (var i = 0; i < modes.Length; i++)
        {
            // idx copies the loop counter for the click handler. A for loop shares one counter
            // across iterations, so without the copy every handler would see the final value.
            var idx = i;
            var (glyph, font, tip) = modes[i];
            var b = new ToggleButton { Width = 72, IsChecked = i == _searchMode, ToolTip = tip,
                Margin = new Thickness(0, 0, 1, 0) };
            b.Content = font == "barcode"
                ? BarcodeIcon()
                : new TextBlock { Text = glyph, FontFamily = new FontFamily(font), FontSize = 24,
                    HorizontalAlignment = HorizontalAlignment.Center };
            b.Click += (_, _) =>
            {
                _searchMode = idx;
                // Makes the toggles act as a radio group: the pressed one ends up checked even
                // when the click itself had just unchecked it.
                foreach (ToggleButton m in SearchModes.Children) m.IsChecked = m == b;
                // The hint shows the mode's tooltip, or the general hint for mode 0.
                SearchHint.Text = idx == 0 ? L.T("Order.SearchHint") : tip;
                Search.Focus();
            };
            SearchModes.Children.Add(b);
        }
    }

    /// <summary>Thin "barcode" stripes used as an icon</summary>
    private static FrameworkElement BarcodeIcon()
    {
        // Ten rectangles 1 to 3 pixels wide with 1.5-pixel gaps. Their fill is a resource
        // reference to Text, so the bars follow a theme change.
        var wrap = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Height = 22, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var w in new[] { 2, 1, 3, 1, 2, 1, 1, 3, 1, 2 })
        {
            var bar = new System.Windows.Shapes.Rectangle { Width = w, Margin = new Thickness(0, 0, 1.5, 0) };
            bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Text");
            wrap.Children.Add(bar);
        }
        return wrap;
    }

    /// <summary>
    /// Reuses the Enter path by passing a null event, which Search_KeyDown treats as Return.
    /// </summary>
    private void SearchBtn_Click(object sender, RoutedEventArgs e) => Search_KeyDown(Search, null!);

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        // Starts the Windows on-screen keyboard; any failure to start it is ignored.
        try { Process.Start(new ProcessStartInfo("osk.exe") { UseShellExecute = true }); } catch { }
        Search.Focus();
    }

    // ---------------------------------------------------------------- groups & products

    private void LoadGroups()
    {
        // Builds the shortcut bar from top-level groups only. Each button's Tag holds its group,
        // so ShowProducts can outline the active root.
        GroupsPanel.Children.Clear();
        foreach (var g in Pos.Groups.Where(g => g.ParentId == null))
        {
            var b = new Button
            {
                Content = g.Name,
                Margin = new Thickness(0, 0, 6, 6),
                MinWidth = 120,
                Height = 52,
                Background = Ui.Brush(g.Color, "#38404A"),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                BorderThickness = new Thickness(0),
                Tag = g,
            };
            b.Click += (_, _) => { ShowProducts(g); Search.Focus(); };
            GroupsPanel.Children.Add(b);
        }
        // The bar is hidden when categories are shown as tiles at the top level, where the same
        // groups would otherwise appear twice.
        GroupsPanel.Visibility = GroupsPanel.Children.Count > 0 && !CategoriesFirst
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// True only when the setting is on (the default) and at least one group exists; with no
    /// groups, the top level falls back to the product list.
    /// </summary>
    private static bool CategoriesFirst =>
        Settings.GetBool("Order.CategoriesFirst", true) && Pos.Groups.Count > 0;

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        // Clearing a non-empty box raises TextChanged, which shows _group; ShowProducts(null) then
        // moves on to the top level.
        Search.Clear();
        ShowProducts(null);
    }

    private void FirstPage_Click(object sender, RoutedEventArgs e) { _page = 0; RenderPage(); }
    private void PrevPage_Click(object sender, RoutedEventArgs e) { if (_page > 0) { _page--; RenderPage(); } }
    private void NextPage_Click(object sender, RoutedEventArgs e) { if (_page < PageCount - 1) { _page++; RenderPage(); } }
    /// <summary>
    /// With no tiles PageCount is still 1, so this sets page 0, never -1.
    /// </summary>
    private void LastPage_Click(object sender, RoutedEventArgs e) { _page = PageCount - 1; RenderPage(); }

    /// <summary>
    /// Page size depends on the host's size, so any resize redraws the page, and _page may then be
    /// clamped.
    /// </summary>
    private void ProductsHost_SizeChanged(object sender, SizeChangedEventArgs e) => RenderPage();

    /// <summary>
    /// The default width is 128, and the height is 0.82 of the width, e.g. 128 gives 104.96.
    /// </summary>
    private double TileW => Settings.GetDouble("Order.TileWidth", 128);
    private double TileH => TileW * 0.82;

    private int PageSize
    {
        get
        {
            // Each tile takes its size plus the 6-pixel right and bottom margins set in ProdTile.
            // E.g. an 800 × 500 host with 128-wide tiles fits 800 / 134 = 5 per row and 500 /
            // 110.96 = 4 rows, so 20 per page. Both counts are at least 1, so the page size is
            // never zero.
            var perRow = Math.Max(1, (int)(ProductsHost.ActualWidth / (TileW + 6)));
            var rows = Math.Max(1, (int)(ProductsHost.ActualHeight / (TileH + 6)));
            return perRow * rows;
        }
    }

    /// <summary>
    /// Rounds up and never returns 0: 41 tiles at 20 per page give 3 pages, and no tiles still give
    /// 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_tiles.Count / (double)PageSize));

    private void SetTiles(IEnumerable<Func<Button>> tiles, string path)
    {
        // Replaces the list and resets to the first page, so every new view starts at its top.
        _tiles.Clear();
        _tiles.AddRange(tiles);
        _page = 0;
        TxtPath.Text = path;
        RenderPage();
    }

    /// <summary>Renders tiles only for the current page (creates the UI controls), so even a huge catalogue opens instantly.</summary>
    private void RenderPage()
    {
        // Before layout the host has no width, and PageSize would fall back to a single tile, so
        // nothing is drawn; the first SizeChanged draws the page.
        if (ProductsHost.ActualWidth <= 0) return;
        ProductsPanel.Children.Clear();
        // Clamps the page after a shrink, e.g. page index 2 when a resize leaves only 2 pages
        // becomes index 1.
        if (_page >= PageCount) _page = PageCount - 1;
        // Only these factories run, so buttons exist just for the visible page and are created
        // again on every render.
        foreach (var f in _tiles.Skip(_page * PageSize).Take(PageSize))
            ProductsPanel.Children.Add(f());
        // An empty list shows page 0 of 1.
        TxtPage.Text = $"{L.T("Order.Page")} {(_tiles.Count == 0 ? 0 : _page + 1)} / {PageCount}";
        // The empty-catalogue notice depends on the whole product list, not on the tiles, so an
        // empty search or group shows a blank page instead.
        NoProducts.Visibility = Pos.Products.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowProducts(ProductGroup? g)
    {
        // The group is stored first; Pay, RefreshAll and AutoRefresh read it to come back to the
        // same view.
        _group = g;
        foreach (Button b in GroupsPanel.Children)
        {
            b.BorderBrush = Brushes.White;
            // Matches by reference against the Tag, so the root is outlined only when it is the
            // same object LoadGroups put in the bar; at the top level no button is outlined.
            b.BorderThickness = new Thickness(g != null && (ProductGroup?)b.Tag == RootOf(g) ? 3 : 0);
        }

        // Breadcrumb
        var path = new List<string>();
        // Walks from g up through its parents, inserting each name at the front, e.g. Drinks ›
        // Soft › Cola. A ParentId that matches no loaded group ends the walk there.
        for (ProductGroup? x = g; x != null; x = Pos.Groups.FirstOrDefault(p => p.Id == x.ParentId))
            path.Insert(0, x.Name);

        var tiles = new List<Func<Button>>();

        var atRoot = g == null;
        var showCategories = CategoriesFirst;
        // The top level returns early, so the Back tile and the product query below never apply to
        // it.
        if (atRoot && showCategories)
        {
            // Top level: categories, with the ungrouped products alongside
            foreach (var s in Pos.Groups.Where(x => x.ParentId == null))
                tiles.Add(() => GroupTile(s));
            tiles.AddRange(Pos.Products.Where(p => p.GroupId == null).Select(p => (Func<Button>)(() => ProductTile(p))));
            SetTiles(tiles, L.T("Order.Categories"));
            return;
        }

        if (g != null)
        {
            // A Back tile appears in any subgroup, and also in a top-level group when categories
            // are the top level. parent is null for a top-level group, so Back goes to the top
            // level.
            if (g.ParentId != null || showCategories)
            {
                var parent = Pos.Groups.FirstOrDefault(p => p.Id == g.ParentId);
                // The Back tile reuses ProdTile with no price, image or colour and its own action.
                tiles.Add(() => ProdTile("⤺  " + L.T("Common.Back"), null, null, null, () => ShowProducts(parent)));
            }
            foreach (var s in Pos.Groups.Where(x => x.ParentId == g.Id))
                tiles.Add(() => GroupTile(s));
        }

        // Inside a group only its direct products are listed. At the top level without categories,
        // Order.ShowAllProducts chooses every product (the default) or only those with no group.
        var r = g != null
            ? Pos.Products.Where(p => p.GroupId == g.Id)
            : Settings.GetBool("Order.ShowAllProducts", true)
                ? Pos.Products
                : Pos.Products.Where(p => p.GroupId == null);
        tiles.AddRange(r.Select(p => (Func<Button>)(() => ProductTile(p))));
        // Search and group views label the path; the top level without categories shows the
        // all-products title.
        SetTiles(tiles, g == null ? L.T("Order.AllProducts") : string.Join("  ›  ", path));
    }

    /// <summary>"2📦 + 4" — cartons and loose pieces</summary>
    private static string ShortPack(double pieces, double pack)
    {
        // ProdTile calls this only with a pack size above 1, so the division is never by zero. The
        // 1e-9 stops a quotient that lands just below a whole number through rounding error from
        // losing a carton. E.g. 28 pieces in packs of 12 give 2 cartons and 4 pieces, shown as 2📦
        // + 4, while 10 pieces show just 10.
        var cartons = Math.Floor(pieces / pack + 1e-9);
        // The remainder is rounded to three places to hide floating-point noise from fractional
        // stock.
        var loose = Math.Round(pieces - cartons * pack, 3);
        return cartons <= 0 ? Fmt.Qty(loose)
            : Fmt.Qty(cartons) + "📦" + (loose > 0 ? " + " + Fmt.Qty(loose) : "");
    }

    private Button GroupTile(ProductGroup s)
    {
        // The count is direct products plus direct subgroups, not the whole subtree. A group with
        // no colour gets a fixed default, and isGroup makes ProdTile draw the stripe along its
        // top.
        var count = Pos.Products.Count(p => p.GroupId == s.Id) + Pos.Groups.Count(x => x.ParentId == s.Id);
        return ProdTile("▸ " + s.Name, L.T("Order.ArticleCount", count), s.Image, s.Color ?? "#E06F00", () => ShowProducts(s), isGroup: true);
    }

    /// <summary>Follows the chain of parents up to the root group (so the shortcut bar stays highlighted inside subcategories).</summary>
    private ProductGroup? RootOf(ProductGroup? g)
    {
        // Stops at a group whose ParentId is null, or returns null when a parent id points to no
        // loaded group.
        while (g?.ParentId != null)
            g = Pos.Groups.FirstOrDefault(x => x.Id == g.ParentId);
        return g;
    }

    private Button ProductTile(Product p)
    {
        string name = p.Name;
        string? price = Fmt.Money(p.Price);
        byte[]? image = p.Image;
        // A product without its own colour takes its group's colour; with neither, ProdTile uses
        // the plain panel background.
        string? color = p.Color ?? Pos.Groups.FirstOrDefault(g => g.Id == p.GroupId)?.Color;
        Action click = () => AddProduct(p);
        // No stock badge for services or when Order.ShowStock is off. block carries
        // Pos.MustHaveStock, which ProdTile uses only to dim tiles that have no stock.
        return ProdTile(name, price, image, color, click, false,
            stock: p.IsService || !Settings.GetBool("Order.ShowStock", true) ? null : p.Quantity,
            block: Pos.MustHaveStock(p), pack: p.PackSize);
    }

    /// <param name="stock">null = no stock badge (service or hidden in settings)</param>
    private Button ProdTile(string name, string? price, byte[]? image, string? color, Action click,
        bool isGroup = false, double? stock = null, bool block = false, double pack = 0)
    {
        // The tile is a layered Grid: an optional image filling the tile, a caption panel, an
        // optional group stripe and an optional stock badge. Later children draw on top of earlier
        // ones.
        var b = new Button
        {
            Width = TileW,
            Height = TileH,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = color != null ? Ui.Brush(color, "#38404A") : Ui.Res("Panel3"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };

        var content = new Grid();
        var bg = Ui.Image(image);
        if (bg != null)
            content.Children.Add(new Image { Source = bg, Stretch = Stretch.UniformToFill });

        // With an image, the caption sits at the bottom on a dark translucent band so white text
        // stays readable. Without one, the band is transparent and stretched, and the caption is
        // centred.
        var panel = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = bg != null ? new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)) : Brushes.Transparent,
            Padding = new Thickness(6, 4, 6, 5),
        };
        // White text on any coloured or image tile, and the theme's Text colour on the plain
        // panel.
        var fg = color != null || bg != null ? Brushes.White : Ui.Res("Text");
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = name, Foreground = fg, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 58, TextTrimming = TextTrimming.CharacterEllipsis });
        if (price != null) sp.Children.Add(new TextBlock { Text = price, Foreground = fg, Opacity = 0.85, FontSize = 13 });
        panel.Child = sp;
        if (bg == null)
        {
            panel.VerticalAlignment = VerticalAlignment.Stretch;
            sp.VerticalAlignment = VerticalAlignment.Center;
        }
        content.Children.Add(panel);

        if (isGroup) content.Children.Add(new Border
        {
            Height = 4, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
        });

        if (stock != null)
        {
            // Zero counts as out of stock, so the badge turns red at 0 as well as below it.
            var negative = stock.Value <= 0;
            content.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 3, 0),
                Padding = new Thickness(6, 1, 6, 1),
                CornerRadius = new CornerRadius(3),
                Background = negative
                    ? new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28))
                    : new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                Child = new TextBlock
                {
                    Text = (pack > 1 && stock.Value > 0) ? ShortPack(stock.Value, pack) : Fmt.Qty(stock.Value),
                    Foreground = Brushes.White,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    FlowDirection = FlowDirection.LeftToRight,
                },
            });
            // Blocked products are only dimmed, not disabled; the click still reaches AddProduct,
            // where CheckStock decides whether the line can be added.
            if (negative && block) b.Opacity = 0.55;
        }
        b.Content = content;

        b.Click += (_, _) => { click(); Search.Focus(); };
        return b;
    }

    /// <summary>How the scanner line is read, depending on the chosen search mode.</summary>
    private List<Product> SearchByMode(string t) => _searchMode switch
    {
        1 => Pos.Products.Where(p => Pos.ByBarcode(t) == p).ToList(),               // BARCODE — exact from Barcode table
        2 => Pos.Products.Where(p => (p.Code ?? "").StartsWith(t, StringComparison.OrdinalIgnoreCase)).ToList(),
        3 => Pos.Products.Where(p => (p.Name ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)).ToList(),
        _ => Pos.Search(t),
    };

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty.
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var t = Search.Text.Trim();
        // Live results need at least two characters and either name mode, or all mode with text
        // that is not all digits and has no quantity star. Digit-only text, which a scanned
        // barcode is, waits for Enter, as do barcode and code modes. E.g. co in mode 0 searches,
        // while 12 or 3*cola do not.
        if (t.Length >= 2 && (_searchMode == 3 || _searchMode == 0 && !t.All(char.IsDigit) && !t.Contains('*')))
        {
            var list = SearchByMode(t);
            SetTiles(list.Select(p => (Func<Button>)(() => ProductTile(p))),
                     L.T("Order.SearchResults", t));
        }
        else if (t.Length == 0)
            ShowProducts(_group);
    }

    /// <summary>
    /// Handles Enter in the search box and the search button. It tries, in order: a pack barcode,
    /// an exact barcode or code, a weight barcode, and finally the mode's list search.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs? e)
    {
        // A null event means the search button called in; any real key other than Return is
        // ignored.
        if (e != null && e.Key != Key.Return) return;
        // Return is marked handled so it goes no further.
        if (e != null) e.Handled = true;
        var text = Search.Text.Trim();
        if (text.Length == 0) return;

        double qty = 0;
        // A quantity before a star, e.g. 3*1234, sets qty to 3 and leaves 1234 to look up. A star
        // at position 0 or an unparsable prefix leaves the text whole, and qty stays 0, meaning
        // none given.
        var star = text.IndexOf('*');
        if (star > 0 && Fmt.TryParse(text[..star], out var q))
        {
            qty = q;
            text = text[(star + 1)..].Trim();
        }

        // A pack's own barcode — adds the pack without asking.
        var packHit = _searchMode <= 1
            ? Pos.Products.FirstOrDefault(x => x.HasPack && !string.IsNullOrEmpty(x.PackBarcode) && x.PackBarcode == text)
            : null;
        // Only all and barcode modes try pack barcodes. A hit passes pack: true, so AddProduct
        // skips the piece-or-carton question.
        if (packHit != null)
        {
            AddProduct(packHit, qty > 0 ? qty : null, pack: true);
            Search.Clear();
            return;
        }

        // Exact lookups for each mode. Mode 0 tries barcode before code, so a value that is both
        // finds the barcode's product.
        var found = _searchMode switch
        {
            1 => Pos.ByBarcode(text),
            2 => Pos.ByCode(text),
            3 => null,                            // name only — Enter opens the matching list below
            _ => Pos.ByBarcode(text) ?? Pos.ByCode(text),
        };
        if (found != null)
        {
            // pack is false when the product has a pack barcode and the text matched its piece
            // barcode, so such a scan adds pieces without asking. Otherwise it stays null and
            // AddProduct may ask, as it does for a code match on the same product.
            AddProduct(found, qty > 0 ? qty : null, pack: found.HasPack && !string.IsNullOrEmpty(found.PackBarcode) && Pos.ByBarcode(text) == found ? false : null);
            Search.Clear();
            return;
        }

        // Weight barcodes are tried only after the exact lookups fail, and only in all or barcode
        // modes. The parsed quantity replaces any star quantity.
        if (_searchMode <= 1 && Pos.ParseWeightBarcode(text) is { } weighed)
        {
            AddProduct(weighed.Product, weighed.Quantity);
            Search.Clear();
            return;
        }

        // Falls back to the mode's list search. One match is added, none shows a message and
        // selects the text so the next scan overwrites it, and several are shown as tiles.
        var list = SearchByMode(text);
        if (list.Count == 1)
        {
            AddProduct(list[0], qty > 0 ? qty : null);
            Search.Clear();
        }
        else if (list.Count == 0)
        {
            Ui.Toast(L.T("Order.NotFound", text));
            Search.SelectAll();
        }
        else
        {
            // A single exact barcode/code hit is handled above; here we simply display all matches so the cashier can pick the right product
            SetTiles(list.Select(r => (Func<Button>)(() => ProductTile(r))), L.T("Order.SearchResults", text));
        }
    }

    // ---------------------------------------------------------------- order actions

    private void EnsureOrder()
    {
        // Creates an order only when none exists and binds the list to its lines. Nothing is
        // stored here; the first Persist with content saves it.
        if (_order != null) return;
        _order = new Order { Number = Pos.NextOrderNumber(), UserId = Session.User.Id };
        Items.ItemsSource = _order.Items;
    }

    private void SetOrder(Order? o)
    {
        // The one place where the current sale changes: it binds the list, syncs the takeaway
        // toggle and redraws totals, header and customer display. Passing null shows a new-sale
        // header without creating an order.
        _order = o;
        Items.ItemsSource = o?.Items;
        if (_serviceBtn != null) _serviceBtn.IsChecked = o?.ServiceType == (int)ServiceType.Takeaway;
        Refresh();
    }

    private void Persist()
    {
        // An order with no lines, customer, table or name is deleted instead of saved, and its Id
        // is reset to 0 so it no longer refers to the deleted row.
        if (_order == null) return;
        if (_order.Items.Count == 0 && _order.Customer == null && _order.TableId == null
            && string.IsNullOrEmpty(_order.Name))
        {
            Pos.DeleteOrder(_order);   // empty order
            _order.Id = 0;
        }
        else Pos.SaveOrder(_order);
    }

    private bool CheckLocked()
    {
        // Warns and returns true only for a locked sale; a null order counts as unlocked.
        if (_order?.IsLocked != true) return false;
        Ui.Warn(L.T("Order.LockedInfo"));
        return true;
    }

    private void Refresh()
    {
        // Recalculates first, so every figure below comes from the same state; with no order, all
        // amounts show zero.
        _order?.Recalculate();
        var empty = _order == null || _order.Items.Count == 0;
        EmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        TxtTotal.Text = Fmt.Money(_order?.Total ?? 0);
        TxtSubV.Text = Fmt.Money(_order?.Subtotal ?? 0);
        TxtDiscV.Text = "-" + Fmt.Money(_order?.TotalDiscount ?? 0);
        // The discount row appears only when the total discount is positive.
        DiscRow.Visibility = (_order?.TotalDiscount ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtTaxV.Text = Fmt.Money(_order?.Tax ?? 0);
        UpdateHeader();
        // The customer display is updated last, with null when there is no order.
        _display?.Update(_order);
    }

    private void UpdateHeader()
    {
        if (_order == null)
        {
            TxtOrder.Text = L.T("Order.NewSale");
            TxtCustomer.Text = "";
            LockBadge.Visibility = Visibility.Collapsed;
            return;
        }
        // The table name is read from FloorTable on every header update rather than kept on the
        // order.
        var tableName = _order.TableId == null ? null
            : Db.Scalar<string>("select Name from FloorTable where Id=@id", new { id = _order.TableId });
        // The header is built from the table label and name, the number label and number, the
        // sale's name and the service type, separated by middle dots. Every part except the number
        // is left out when unset.
        TxtOrder.Text = (tableName != null ? L.T("Order.Table") + " " + tableName + "  ·  " : "")
                        + L.T("Order.Number") + " " + _order.Number
                        + (string.IsNullOrEmpty(_order.Name) ? "" : "  ·  " + _order.Name)
                        + (_order.ServiceType > 0 ? "  ·  " + L.T("Service." + (ServiceType)_order.ServiceType) : "");
        // A customer discount is appended as a percentage with up to two decimals, e.g. (-12.5%).
        TxtCustomer.Text = _order.Customer != null
            ? "👤 " + _order.Customer.Name + (_order.Customer.Discount > 0 ? $"  (-{_order.Customer.Discount:0.##}%)" : "")
            : L.T("Order.NoCustomer");
        LockBadge.Visibility = _order.IsLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The selected line, or the last line when nothing is selected, so quantity, price and comment
    /// actions work on the newest item by default. It is null with no order or no lines.
    /// </summary>
    private OrderItem? Selected => Items.SelectedItem as OrderItem ?? _order?.Items.LastOrDefault();

    private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

    // ---------------------------------------------------------------- adding items

    public void AddProduct(Product p, double? qty = null, bool? pack = null)
    {
        // EnsureOrder runs before the lock check, so adding to an empty screen creates an order
        // even if the add is later cancelled.
        EnsureOrder();
        if (CheckLocked()) return;

        // Age-restricted products need the cashier's confirmation before anything else is asked.
        if (p.AgeRestriction > 0 && !AgeCheck(p)) return;

        double? manualPrice = null;
        if (p.HasPack && pack == null)                       // piece or carton?
        {
            // Cancelling the pack question aborts the add. The returned price is a manual piece or
            // carton price, or null for the default.
            var mode = AskPack(p);
            if (mode == null) return;
            pack = mode.Value.pack;
            manualPrice = mode.Value.price;
        }
        // Pieces per line unit: the pack size for a carton line, else 1.
        var packSize = pack == true && p.HasPack ? p.PackSize : 1;

        // optional price & quantity dialog (Settings: "Order.AskPriceQty") — also by barcode scan
        if (qty == null && Settings.GetBool("Order.AskPriceQty"))
        {
            // The dialog starts from any price entered in the pack question, else the carton price
            // for a carton line, else the customer's price for one piece.
            var defaultPrice = manualPrice ?? (packSize > 1 ? p.PackSalePrice : Pos.PriceFor(p, _order!.Customer));
            var dlg = new PriceQtyDialog(p.Name + (packSize > 1 ? "  📦 " + L.T("Pack.Carton") : ""),
                                         defaultPrice,
                                         p.DefaultQuantity > 0 ? p.DefaultQuantity : 1);
            if (dlg.ShowDialog() != true) return;
            // Only a change of more than 0.0001 counts as a new price. A product that forbids
            // price changes then needs authorisation, unless its list price is 0.
            if (Math.Abs(dlg.Price - defaultPrice) > 0.0001)
            {
                if (!p.IsPriceChangeAllowed && p.Price != 0 && !Session.Authorize("ChangePrice", "Order.ChangePriceAuth"))
                    return;
                manualPrice = dlg.Price;
            }
            // The dialog's quantity makes qty non-null, so the quantity question below is skipped.
            qty = dlg.Quantity;
        }

        // ask the quantity when the product doesn't use its default quantity

        if (qty == null && !p.IsUsingDefaultQuantity)
        {
            // A product that does not use its default quantity asks for one; cancelling aborts the
            // add.
            qty = NumberDialog.Ask(L.T("Order.Quantity"), p.Name, null);
            if (qty == null) return;
        }

        // Without an entered quantity, DefaultQuantity is used when positive, else 1. q counts
        // line units, which are cartons on a carton line.
        var q = qty ?? (p.DefaultQuantity > 0 ? p.DefaultQuantity : 1);

        // a zero-priced product asks for its price
        if (manualPrice == null && p.Price == 0 && !Settings.GetBool("Order.AskPriceQty")
            && Settings.GetBool("Order.AskPriceIfZero", true))
        {
            // A zero list price asks for a price only when none was given yet and the combined
            // price-and-quantity dialog is off; cancelling aborts the add.
            manualPrice = NumberDialog.Ask(L.T("Order.Price"), p.Name, null);
            if (manualPrice == null) return;
        }

        // Stock is checked in pieces, e.g. 2 cartons of 12 check 24 pieces.
        if (!CheckStock(p, q * packSize, packSize)) return;

        // merge into the last item if it's the same product, pack, unconfirmed and same round
        var existing = Settings.GetBool("Order.MergeItems", true) && manualPrice == null
            ? _order!.Items.LastOrDefault(i => i.ProductId == p.Id && i.Pack == packSize && !i.PriceManual && !i.IsPrinted && !i.HasComment
                                              && i.Round == _order.CurrentRound)
            : null;
        // A merge adds to that line's quantity and prices it again. Any price entered for this add
        // turns merging off, and lines with a manual price or a comment are never merged into.
        if (existing != null)
        {
            existing.Quantity += q;
            Pos.ApplyPricing(_order!, existing);
            Items.SelectedItem = existing;
        }
        else
        {
            var item = new OrderItem { ProductId = p.Id, Product = p, Quantity = q,
                                       Round = _order!.CurrentRound, Pack = packSize };
            Pos.ApplyPricing(_order, item);
            // Pricing runs first and a manual price then overrides it. PriceManual keeps later
            // adds from merging into this line.
            if (manualPrice != null) { item.Price = manualPrice.Value; item.PriceManual = true; }
            _order.Items.Add(item);
            Items.SelectedItem = item;
        }
        // Scrolls to the new or merged line, then stores the order and redraws it.
        Items.ScrollIntoView(Items.SelectedItem);
        Persist();
        Refresh();
    }

    /// <summary>The carton-or-piece dialog; a null price is the button's default. Returns null when cancelled.</summary>
    private (bool pack, double? price)? AskPack(Product p)
    {
        // Shows two large buttons, piece at the customer's price and carton at PackSalePrice, plus
        // a toggle that lets the cashier enter a different price before choosing.
        var piecePrice = Pos.PriceFor(p, _order!.Customer);
        var (w, body, panel) = Ui.Frame(p.Name, 540);
        var sp = new StackPanel();

        (bool pack, double? price)? result = null;
        var edit = new ToggleButton
        {
            Content = "✎  " + L.T("Pack.ChangePrice"), Height = 44, FontSize = 15,
            Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        foreach (var (pack, label) in new[]
        {
            (false, L.T("Pack.Piece") + "   —   " + Fmt.MoneyC(piecePrice)),
            (true, "📦 " + L.T("Pack.Carton") + " (" + Fmt.Qty(p.PackSize) + " " + L.T("Pack.Pieces") + ")   —   " + Fmt.MoneyC(p.PackSalePrice)),
        })
        {
            var b = Ui.Btn(label, pack ? "Accent" : null, (_, _) =>
                {
                    double? newPrice = null;
                    // With the toggle on, a product that forbids price changes needs
                    // authorisation. Declining that, or cancelling the price dialog, returns
                    // without a result, so the window stays open to choose again.
                    if (edit.IsChecked == true)
                    {
                        if (!p.IsPriceChangeAllowed && !Session.Authorize("ChangePrice", "Order.ChangePriceAuth"))
                            return;
                        newPrice = NumberDialog.Ask(L.T("Order.Price"),
                                                    p.Name + (pack ? "  📦 " + L.T("Pack.Carton") : "  " + L.T("Pack.Piece")),
                                                    pack ? p.PackSalePrice : piecePrice, true, true);
                        if (newPrice == null) return;
                    }
                    // Setting DialogResult closes the window; result is read once ShowDialog
                    // returns.
                    result = (pack, newPrice);
                    w.DialogResult = true;
                });
            b.Height = 76; b.FontSize = 20; b.FontWeight = FontWeights.Bold;
            b.Margin = new Thickness(0, 0, 0, 10);
            sp.Children.Add(b);
        }
        sp.Children.Add(edit);
        body.Child = sp;
        panel.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));

        // Any close without a choice, including Cancel, returns null, and AddProduct then aborts.
        return w.ShowDialog() != true ? null : result;
    }

    private bool AgeCheck(Product p)
    {
        // The latest allowed birth date is today minus the restriction in years, e.g. 18 gives the
        // same day 18 years back; it goes into the confirmation text.
        var minDate = DateTime.Today.AddYears(-p.AgeRestriction);
        return Ui.Confirm(L.T("Order.AgeRestriction", p.AgeRestriction, Fmt.Day(minDate)));
    }

    private void DeleteItem()
    {
        // The explicit selection, else the last line through Selected.
        var item = Items.SelectedItem as OrderItem ?? Selected;
        if (item == null || CheckLocked()) return;
        // Printed lines, or every line when Order.VoidReasonAlways is set, need authorisation and
        // a reason, and the whole quantity is logged as voided. Other lines need authorisation
        // only.
        if (item.IsPrinted || Settings.GetBool("Order.VoidReasonAlways"))
        {
            if (!Session.Authorize("VoidItem", "Order.VoidItemAuth")) return;
            var reason = VoidReasonDialog.Ask();
            if (reason == null) return;
            Pos.LogVoid(item, item.Quantity, reason, _order!.Number);
        }
        else if (!Session.Authorize("VoidItem", "Order.VoidItemAuth"))
            return;
        // Persist then deletes the order if this was its last line and nothing else keeps it.
        _order!.Items.Remove(item);
        Persist();
        Refresh();
    }

    /// <summary>Stock check — returns false when the action should be blocked.</summary>
    private bool CheckStock(Product? p, double extra, double pack = 1)
    {
        // Nothing is checked for a missing product, a service, or a change that adds no pieces, so
        // lowering a quantity always passes.
        if (p == null || p.IsService || extra <= 0) return true;

        // a carton only fits whole.
        // e.g. piece stock 4 | item qty 1 pack 12        -> 4 - 0 - 12 = -8
        if (pack > 1)
        {
            // Counts pieces already on the order across all of this product's lines, whether
            // pieces or cartons.
            var stock = Pos.StockOf(p.Id);
            var inOrder = _order?.Items.Where(i => i.ProductId == p.Id).Sum(i => i.Pieces) ?? 0;
            var left = stock - inOrder;
            // A carton that does not fit whole is always refused, whatever the product's own stock
            // rule. The message gives the remainder in pack form when at least one piece is left.
            if (left - extra < -0.0001)
            {
                Ui.Warn(left >= 1
                        ? L.T("Pack.OnlyPieces", p.Name, Pos.PackText(left, pack))
                        : L.T("Order.NoStockBlocked", p.Name, Fmt.Qty(Math.Max(0, left))));
                return false;
            }
        }

        // Next comes the general rule. Products that must have stock are refused; others are only
        // warned about when Order.NegativeStockWarning is on, and with neither, any amount passes.
        var block = Pos.MustHaveStock(p);
        if (!block && !Settings.GetBool("Order.NegativeStockWarning")) return true;
        var stockL = Pos.StockOf(p.Id);
        var inOrderL = _order?.Items.Where(i => i.ProductId == p.Id).Sum(i => i.Pieces) ?? 0;
        // The 0.0001 tolerance lets fractional amounts that land on zero pass. E.g. with stock 5
        // and 3 already on the order, adding 2 leaves 0 and passes, while adding 3 leaves -1 and
        // is refused or asked.
        if (stockL - inOrderL - extra >= -0.0001) return true;
        if (block)
        {
            Ui.Warn(L.T("Order.NoStockBlocked", p.Name, Fmt.Qty(Math.Max(0, stockL - inOrderL))));
            return false;
        }
        // The warning quotes the total stock, not what is left after the order.
        return Ui.Confirm(L.T("Order.NoStock", p.Name, Fmt.Qty(stockL)));
    }

    private void ChangeQuantity()
    {
        var ln = Selected;
        if (ln == null || CheckLocked()) return;
        // The dialog starts at the current quantity; cancelling changes nothing.
        var q = NumberDialog.Ask(L.T("Order.Quantity"), ln.Name, ln.Quantity);
        if (q == null) return;
        // Only the difference is checked, in pieces. E.g. going from 2 to 5 cartons of 6 checks 18
        // more pieces, and lowering always passes.
        if (!CheckStock(ln.Product ?? Pos.ById(ln.ProductId), (q.Value - ln.Quantity) * ln.Pack, ln.Pack)) return;
        // Lowering a printed line needs authorisation and a reason, and the reduction is logged;
        // raising it needs neither.
        if (ln.IsPrinted && q < ln.Quantity)
        {
            if (!Session.Authorize("VoidItem", "Order.VoidItemAuth")) return;
            var reason = VoidReasonDialog.Ask();
            if (reason == null) return;
            Pos.LogVoid(ln, ln.Quantity - q.Value, reason, _order!.Number);
        }
        ln.Quantity = q.Value;
        // The line is priced again for its new quantity before it is stored.
        Pos.ApplyPricing(_order!, ln);
        Persist();
        Refresh();
    }

    private void ChangePrice()
    {
        var ln = Selected;
        if (ln == null || CheckLocked()) return;
        // Products that forbid price changes need authorisation first.
        if (!ln.Product.IsPriceChangeAllowed && !Session.Authorize("ChangePrice", "Order.ChangePriceAuth")) return;
        var price = NumberDialog.Ask(L.T("Order.Price"), ln.Name, ln.Price, true, true);
        if (price == null) return;
        ln.Price = price.Value;
        // PriceManual keeps later adds from merging into this line.
        ln.PriceManual = true;
        Persist();
        Refresh();
    }

    private void Discount()
    {
        if (_order == null || _order.Items.Count == 0 || CheckLocked()) return;
        if (!Session.Authorize("Discount", "Order.DiscountAuth")) return;
        // Passes the selected line, or null when nothing is selected. Changes are stored and
        // redrawn only when the dialog returns true.
        var w = new DiscountDialog(_order, Items.SelectedItem as OrderItem);
        if (w.ShowDialog() == true) { Persist(); Refresh(); }
    }

    private void Comment()
    {
        var ln = Selected;
        if (ln == null || CheckLocked()) return;
        // Printed lines refuse comments.
        if (ln.IsPrinted) { Ui.Warn(L.T("Order.ItemConfirmed")); return; }
        // Presets are the general ones, with no ProductId, plus this product's own, sorted by
        // text.
        var presets = Db.Query<string>("select Text from ProductComment where ProductId is null or ProductId=@id order by Text",
                                       new { id = ln.ProductId });
        string? text;
        if (presets.Count > 0)
        {
            // The write-your-own entry comes first, marked by its leading pencil; picking it opens
            // free text that starts from the current comment.
            var pick = Ui.Pick(L.T("Order.Comment"), ["✎ " + L.T("Order.CommentWrite"), ..presets]);
            if (pick == null) return;
            text = pick.StartsWith("✎ ") ? Ui.Ask(L.T("Order.Comment"), ln.Name, ln.Comment) : pick;
        }
        else text = Ui.Ask(L.T("Order.Comment"), ln.Name, ln.Comment);
        // Cancelling keeps the old comment, while an empty entry clears it after trimming.
        if (text == null) return;
        ln.Comment = text.Trim();
        Persist();
        Refresh();
    }

    private void SelectCustomer()
    {
        EnsureOrder();
        if (CheckLocked()) return;
        var w = new CustomerPickerWindow(_order!.Customer);
        if (w.ShowDialog() != true) return;
        _order.Customer = w.Result;
        // Line discounts are reset before pricing again, so changing the customer drops any
        // discount set on lines.
        foreach (var x in _order.Items) { x.Discount = 0; Pos.ApplyPricing(_order, x); }   // per-customer prices
        Persist();
        Refresh();
    }

    private void NewSale()
    {
        // A sale with lines is stored and stays available under open sales; an empty one is simply
        // dropped.
        if (_order?.Items.Count > 0) Persist();
        // In tables mode the screen clears and the floor plan opens instead of a new numbered
        // sale.
        if (TablesMode) { SetOrder(null); OpenTables(); }
        else { _order = null; EnsureOrder(); SetOrder(_order); }
    }

    private void VoidOrder()
    {
        if (_order == null || _order.Items.Count == 0) { Ui.Toast(L.T("Order.NoItems")); return; }
        // Authorisation comes before confirmation, so an unauthorised user is never asked to
        // confirm.
        if (!Session.Authorize("VoidOrder", "Order.VoidAuth")) return;
        if (!Ui.Confirm(L.T("Order.VoidConfirm"))) return;

        // items already sent to the kitchen (or the setting) require a reason for the void log
        var reason = "";
        if (_order.Items.Any(i => i.IsPrinted) || Settings.GetBool("Order.VoidReasonAlways"))
        {
            reason = VoidReasonDialog.Ask();
            if (reason == null) return;
        }
        // Every line is logged, with an empty reason when none was required, before the order is
        // deleted.
        foreach (var i in _order.Items)
            Pos.LogVoid(i, i.Quantity, reason, _order.Number);

        Pos.DeleteOrder(_order);
        SetOrder(null);
        Ui.Toast(L.T("Order.Voided"));
        // In tables mode the floor plan opens so the next table can be picked.
        if (TablesMode) OpenTables();
    }

    private void Refund()
    {
        if (!Session.Authorize("Refund", "Order.RefundAuth")) return;
        new RefundWindow().ShowDialog();
    }

    private void PrintEstimate()
    {
        if (_order == null || _order.Items.Count == 0) { Ui.Toast(L.T("Order.NoItems")); return; }
        // With no receipt printer set, the estimate is previewed instead of printed.
        var printer = Settings.Get("Print.ReceiptPrinter", "");
        if (string.IsNullOrEmpty(printer))
            Printer.Preview(Printer.BuildEstimate(_order), L.T("Order.Estimate"));
        else
            Printer.Print(Printer.BuildEstimate(_order), printer, "Estimate");
    }

    private void SaveSale_Click(object sender, RoutedEventArgs e) => SaveSale();

    private void SaveSale()
    {
        if (_order == null || _order.Items.Count == 0) { Ui.Toast(L.T("Order.NoItems")); return; }
        // Prints kitchen tickets, then marks every line printed only when Order.ConfirmOnSave is
        // on; lines already printed stay printed.
        Printer.PrintKitchen(_order);
        foreach (var i in _order.Items) i.IsPrinted = Settings.GetBool("Order.ConfirmOnSave") || i.IsPrinted;
        Persist();
        Ui.Toast(L.T("Order.Saved", _order.Number));
        // The saved sale is released and a fresh one started, or the floor plan shown in tables
        // mode.
        SetOrder(null);
        if (TablesMode) OpenTables();
        else { EnsureOrder(); SetOrder(_order); }
    }

    private void Pay_Click(object sender, RoutedEventArgs e) => Pay();

    private void Pay(PaymentType? quick = null)
    {
        if (_order == null || _order.Items.Count == 0) { Ui.Toast(L.T("Order.NoItems")); return; }
        // A negative total is refused before the payment window opens.
        if (_order.Total < 0) { Ui.Warn(L.T("Order.NegativeTotal")); return; }

        var w = new PaymentWindow(_order, quick);
        // Cancelling stores and redraws the sale and keeps it current.
        if (w.ShowDialog() != true) { Persist(); Refresh(); return; }

        var doc = w.Document!;
        if (w.Payments.Any(p => p.Type.OpenCashDrawer))         // bank transfer etc. don't open the drawer
            RawPrinter.OpenDrawer();
        // Receipt, invoice and e-mail follow the choices made in the payment window; the change
        // amount is printed and shown on the customer display.
        if (w.PrintReceipt)
            Printer.PrintReceipt(doc.Id, change: w.Change);
        if (w.PrintInvoice) Printer.ShowDocument(doc.Id, doc.Number);
        if (w.EmailTo != null) Mailer.SendReceipt(doc.Id, w.EmailTo);
        // Products are reloaded so stock on the tiles reflects the sale. The group is looked up
        // again by Id so it matches the reloaded list, and the view is left alone while search
        // results are shown.
        Pos.LoadProducts();
        if (Search.Text.Length == 0) ShowProducts(_group == null ? null : Pos.Groups.FirstOrDefault(x => x.Id == _group.Id));
        // The paid sale is released and a new one started, or the floor plan shown in tables mode;
        // the thanks go on the customer display after the reset, which redraws it.
        SetOrder(null);
        if (!TablesMode) { EnsureOrder(); SetOrder(_order); }
        _display?.ShowThanks(w.Change);
        if (TablesMode) OpenTables();
    }

    /// <summary>Opens an unfinished sale — park the current one and continue from any of them</summary>
    public void OpenSales()
    {
        // A sale with lines is stored before switching, so it can be taken up again.
        if (_order?.Items.Count > 0) Persist();
        // Users below the OpenOrders level see only their own sales; null lists everyone's.
        var w = new OpenOrdersWindow(Session.User.AccessLevel < Session.RequiredLevel("OpenOrders")
                                     ? Session.User.Id : null);
        if (w.ShowDialog() != true || w.Result == null) return;
        var open = w.Result;
        // Taking over another user's sale needs confirmation and reassigns it to this user before
        // it opens.
        if (open.UserId != Session.User.Id)
        {
            if (!Ui.Confirm(L.T("Order.TakeOver", open.Number))) return;
            open.UserId = Session.User.Id;
            Pos.SaveOrder(open);
        }
        // An empty current sale is deleted before switching; with no current order this test is
        // false.
        if (_order?.Items.Count == 0) Pos.DeleteOrder(_order);     // don't keep an empty new sale
        SetOrder(open);
    }

    /// <summary>Tables mode — pick a table, then continue or start its sale</summary>
    private void OpenTables()
    {
        // Cancelling with no current sale creates a plain one, so the screen always has an order
        // afterwards.
        var w = new FloorPlanWindow(false);
        if (w.ShowDialog() != true || w.Table == null)
        {
            if (_order == null) { EnsureOrder(); SetOrder(_order); }
            return;
        }
        var t = w.Table;
        // Searches every user's open orders for one on this table and uses the first match.
        var open = Pos.LoadOrders(null).FirstOrDefault(o => o.TableId == t.Id);
        if (open != null)
        {
            if (open.UserId != Session.User.Id)
            {
                // A user below the OpenOrders level cannot take another user's table. The floor
                // plan reopens, calling itself, until a free or own table is chosen or it is
                // cancelled.
                if (Session.User.AccessLevel < Session.RequiredLevel("OpenOrders"))
                { Ui.Warn(L.T("Order.TableBusy")); OpenTables(); return; }
                open.UserId = Session.User.Id;
                Pos.SaveOrder(open);
            }
            SetOrder(open);
        }
        else
            SetOrder(new Order { Number = t.Name, UserId = Session.User.Id, TableId = t.Id, ServiceType = (int)ServiceType.DineIn });
    }

    /// <summary>Moves the current sale to another table or sale</summary>
    private void Transfer()
    {
        if (!Session.Authorize("SplitOrder", "Order.TransferAuth")) return;
        if (_order == null || _order.Items.Count == 0) { Ui.Toast(L.T("Order.NoItems")); return; }
        // The sale is stored first so the transfer window works from the saved order.
        Persist();
        var w = new TransferWindow(_order);
        if (w.ShowDialog() != true) return;
        // reload the order from the database, to see what was really moved
        var refreshed = Pos.LoadOrders(Session.User.Id).FirstOrDefault(o => o.Id == _order.Id);
        SetOrder(refreshed);
        // When nothing is left, tables mode returns to the floor plan.
        if (refreshed == null && TablesMode) OpenTables();
    }

    /// <summary>Locks the sale (and sends it to the kitchen) or unlocks it again.</summary>
    private void ToggleLock()
    {
        if (_order == null || _order.Items.Count == 0) { Ui.Toast(L.T("Order.NoItems")); return; }
        if (_order.IsLocked)
        {
            if (!Session.Authorize("UnlockSale", "Order.UnlockAuth")) return;
            // Unlocking and locking each need their own permission.
            _order.IsLocked = false;
        }
        else
        {
            if (!Session.Authorize("LockSale", "Order.LockAuth")) return;
            _order.IsLocked = true;
            // Locking prints kitchen tickets; unlocking prints nothing.
            Printer.PrintKitchen(_order);
        }
        Persist();
        Refresh();
    }

    /// <summary>Names the sale and optionally adds a preset note.</summary>
    private void NameOrder()
    {
        EnsureOrder();
        // Notes are read before the name is asked; cancelling the name leaves both name and note
        // unchanged.
        var notes = Db.Query<string>("select Text from OrderNote order by Text");
        var name = Ui.Ask(L.T("Order.Name"), L.T("Order.NameInfo"), _order!.Name);
        if (name == null) return;
        _order.Name = name.Trim();
        if (notes.Count > 0 && Ui.Confirm(L.T("Order.AddNote")))
        {
            var note = Ui.Pick(L.T("Order.Note"), notes);
            if (note != null)
                _order.Note = string.IsNullOrEmpty(_order.Note) ? note : _order.Note + "; " + note;
        }
        Persist();
        Refresh();
    }

    private void OpenSalesHistory()
    {
        if (!Session.Authorize("SalesHistory", "Menu.SalesHistoryAuth")) return;
        new SalesHistoryWindow(false).ShowDialog();
    }

    /// <summary>Opens or closes the customer display, which then follows the current order</summary>
    public void ToggleCustomerDisplay()
    {
        // A second call closes the display instead of opening another.
        if (_display != null) { _display.Close(); _display = null; return; }
        _display = new CustomerDisplayWindow();
        // Clears the field however the display is closed.
        _display.Closed += (_, _) => _display = null;
        _display.Show();
        // The new display shows the current sale at once, and Activate returns focus to the till.
        _display.Update(_order);
        Activate();
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        var w = new MenuWindow(this);
        w.ShowDialog();
        // The chosen action runs only after the menu has closed, so it can open its own dialogs or
        // close this window.
        w.Action?.Invoke();
    }

    // ---------------------------------------------------------------- refresh

    /// <summary>
    /// Every so often, pick up changes other terminals made — cheaply.
    /// Reading the whole Product table to spot a change would be ruinous on
    /// many terminals, so a fingerprint built from indexed aggregates is
    /// compared first and the till is only redrawn when it has changed.
    /// </summary>
    private void AutoRefresh()
    {
        if (!IsActive || Search.Text.Length > 0) return;   // a search in view already refreshes as the user types

        string sign;
        try
        {
            // The fingerprint joins product count, the newest update or creation stamp, group
            // count with totals of name lengths and ranks, total stock and barcode count,
            // separated by |. A change that alters none of these goes unseen.
            sign = Db.Scalar<string>(
                "select (select count(*) from Product) || '|' || (select max(coalesce(DateUpdated, DateCreated, '')) from Product) || '|'\n                || (select count(*) || '-' || total(length(Name)) || '-' || total(Rank) from ProductGroup) || '|' || (select total(Quantity) from Stock) || '|' || (select count(*) from Barcode)")!;
        }
        catch { return; }

        // The first reading only sets the baseline, and any query failure skips the tick with the
        // old fingerprint kept.
        if (_dataSign == null) { _dataSign = sign; return; }
        if (sign == _dataSign) return;
        _dataSign = sign;

        // Group and page are saved because ShowProducts resets to the first page.
        var group = _group;
        var page = _page;
        Pos.LoadProducts();
        LoadGroups();
        ShowProducts(group == null ? null : Pos.Groups.FirstOrDefault(x => x.Id == group.Id));
        // The page is restored only if it still exists after the reload.
        if (page < PageCount) { _page = page; RenderPage(); }

        if (_order != null)   // refresh prices/VAT of the open sale
        {
            // Lines point at the reloaded products, keeping the old object when its Id is no
            // longer loaded, before the totals are recalculated.
            foreach (var i in _order.Items)
                i.Product = Pos.ById(i.ProductId) ?? i.Product;
            Refresh();
        }
    }

    private void RefreshAll()
    {
        // Settings are reloaded first so the rebuilt buttons and tiles use current values; with a
        // remote database, Network.TakeLook runs as well.
        Settings.Reload();
        if (Db.IsRemote) Network.TakeLook();
        // AfterManagement returns to the top level, so the group is saved and reopened afterwards
        // if it still exists.
        var group = _group;
        AfterManagement();
        if (group != null)
        {
            var g = Pos.Groups.FirstOrDefault(x => x.Id == group.Id);
            if (g != null) ShowProducts(g);
        }
        Ui.Toast(L.T("Order.Refreshed"));
    }

    /// <summary>After preferences / product / customer saves</summary>
    public void AfterManagement()
    {
        // Reloads products, then rebuilds the group bar, the top-level view and all buttons in
        // that order. The open sale's lines are then pointed at the reloaded products.
        Pos.LoadProducts();
        LoadGroups();
        ShowProducts(null);
        BuildButtons();
        if (_order != null)
        {
            foreach (var i in _order.Items)
                i.Product = Pos.ById(i.ProductId) ?? i.Product;   // fresh prices/VAT
            Refresh();
        }
    }

    private void Lock_Click(object sender, RoutedEventArgs e) => SignOut();

    /// <summary>Locks the till and takes over again on the login screen.</summary>
    public void SignOut()
    {
        // Set before Close so the Closed handler does not shut the application down.
        _signingOut = true;
        // The login screen is shown before this window closes.
        if (_order != null) Persist();   // the unfinished order goes into "Open sales"
        _display?.Close();
        App.ShowLogin();
        Close();
    }

    // ---------------------------------------------------------------- keyboard

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Runs as PreviewKeyDown, so these keys act even while Search has focus; handled stays
        // true for listed keys so they do not also reach the box.
        var handled = true;
        // Alt combinations and F10 arrive as Key.System with the real key in SystemKey, so F10
        // still reaches Pay.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (key)
        {
            case Key.F2: Discount(); break;
            case Key.F3: Search.Focus(); Search.SelectAll(); break;
            case Key.F4: ChangeQuantity(); break;
            case Key.F6: ChangePrice(); break;
            case Key.F7: Comment(); break;
            case Key.F8: SelectCustomer(); break;
            case Key.F9: SaveSale(); break;
            case Key.F10: Pay(); break;
            case Key.F12: NewSale(); break;
            // Delete, plus and minus act on the sale only while the search box is empty; otherwise
            // they edit the typed text.
            case Key.Delete when Search.Text.Length == 0: DeleteItem(); break;
            case Key.Add when Search.Text.Length == 0:
            case Key.OemPlus when Search.Text.Length == 0:   // plus +: +1
                // Plus adds one line unit, which is checked as Pack pieces of stock.
                if (Selected != null && !CheckLocked() && CheckStock(Selected.Product ?? Pos.ById(Selected.ProductId), Selected.Pack, Selected.Pack))
                {
                    Selected.Quantity += 1;
                    Pos.ApplyPricing(_order!, Selected);
                    Persist();
                    Refresh();
                }
                break;
            case Key.Subtract when Search.Text.Length == 0:
            case Key.OemMinus when Search.Text.Length == 0:  // minus -: -1
                // Minus never goes below 1 and never touches printed lines; those need Delete or
                // the quantity dialog.
                if (Selected is { Quantity: > 1 } sel && !sel.IsPrinted && !CheckLocked())
                {
                    sel.Quantity -= 1;
                    Pos.ApplyPricing(_order!, sel);
                    Persist();
                    Refresh();
                }
                break;
            // From no selection, Up and Down both select the first line, because the index -1 is
            // clamped to 0.
            case Key.Up when Items.Items.Count > 0:
                Items.SelectedIndex = Math.Max(0, Items.SelectedIndex - 1);
                break;
            case Key.Down when Items.Items.Count > 0:
                Items.SelectedIndex = Math.Min(Items.Items.Count - 1, Items.SelectedIndex + 1);
                break;
            default:
                {
                    // Any other key is matched by name against PaymentType.Shortcut, e.g. a
                    // shortcut of F5 fires on F5. This also reaches types hidden from the screen,
                    // and LOYALTY. The lookup runs for every unlisted key, including ordinary
                    // typing in the search box.
                    handled = false;
                    var payKey = key.ToString();
                    var pt = Db.One<PaymentType>("select * from PaymentType where IsEnabled=1 and Shortcut=@name",
                                                 new { name = payKey });
                    if (pt != null) { Pay(pt); handled = true; }
                    break;
                }
        }
        if (handled) e.Handled = true;
    }
}
