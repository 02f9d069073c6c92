/*
 * Builds a modal settings window: one tab per area, each filled by a builder method that creates
 * its controls from the current stored settings. While it creates a control, each builder also
 * adds a closure to the shared _save list. That closure later writes the control's value back.
 * Save runs every closure in the order they were added, reloads the settings and closes the
 * dialog. It offers a restart if any restart-flagged value changed. The test-print, test-mail and
 * drawer buttons run the same closures early, so they act on what is on screen. The network and
 * phone tabs also stop and start the local server directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdeTec.Core;
using ObdeTec.Server;

namespace ObdeTec.Views;

public class SettingsWindow : Window
{
    /// <summary>
    /// Set by save closures of restart-flagged fields when the new value differs from the stored
    /// one; read once after all closures have run.
    /// </summary>
    bool _restart;
    /// <summary>
    /// Write-back actions, one or more per control, added by the builders while the tabs are
    /// created and replayed by Save and by the test buttons.
    /// </summary>
    readonly List<Action> _save = new();

    public SettingsWindow()
    {
        Core.Ui.Setup(this, L.T("Menu.Settings"), 980, 720);
        var (root, stack) = Core.Ui.Fill(this, L.T("Menu.Settings"));
        var tabs = new TabControl { TabStripPlacement = Dock.Left };

        // Tabs are built eagerly here, so every builder runs and registers its save closures
        // before the window is shown, even for tabs the user never opens.
        tabs.Items.Add(Tab(L.T("Settings.General"), General));
        tabs.Items.Add(Tab(L.T("Settings.Sales"), Sales));
        tabs.Items.Add(Tab(L.T("Settings.Printing"), Printing));
        tabs.Items.Add(Tab(L.T("Settings.Kitchen"), Kitchen));
        tabs.Items.Add(Tab(L.T("Settings.Email"), Email));
        tabs.Items.Add(Tab(L.T("Settings.Display"), Display));
        tabs.Items.Add(Tab(L.T("Settings.Scale"), Scale));
        tabs.Items.Add(Tab(L.T("Settings.Buttons"), ButtonsTab));
        tabs.Items.Add(Tab(L.T("Settings.Network"), NetworkTab));
        tabs.Items.Add(Tab(L.T("Settings.Phone"), Phone));
        tabs.Items.Add(Tab(L.T("Settings.Backup"), Backup));

        root.Child = tabs;
        stack.Children.Add(Core.Ui.Btn(L.T("Btn.Cancel"), null, (s, e) => DialogResult = false, 110));
        stack.Children.Add(Core.Ui.Btn(L.T("Btn.Save"), "Accent", (s, e) =>
        {
            // Order matters: all values are written first, then Reload, so the restart check and
            // anything started after the window closes see the new settings.
            foreach (var a in _save) a();
            Settings.Reload();
            // Setting DialogResult closes a window shown with ShowDialog; the restart prompt still
            // runs afterwards because it is in the same handler.
            DialogResult = true;
            if (_restart && Core.Ui.Confirm(L.T("Settings.RestartRequired")))
                App.Restart();
        }, 110));
    }

    static TabItem Tab(string header, Action<StackPanel> build)
    {
        // The builder receives this panel and appends its rows to it; the header text is repeated
        // inside as a title, and the panel sits in a ScrollViewer so long tabs scroll vertically.
        var sp = new StackPanel { Margin = new Thickness(20, 0, 10, 10), MaxWidth = 620, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        sp.Children.Add(new TextBlock { Text = header, Style = Core.Ui.Style("Title"), Margin = new Thickness(0, 0, 0, 6) });
        build(sp);
        return new TabItem
        {
            Header = header,
            Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Padding = new Thickness(0)
        };
    }

    TextBox Text(StackPanel sp, string label, string key, string def = "", bool multiline = false, bool restart = false)
    {
        sp.Children.Add(new TextBlock { Text = label, Style = Core.Ui.Style("FieldLabel") });
        var tb = new TextBox { Text = Settings.Get(key, def), AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 70 : double.NaN, VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center };
        sp.Children.Add(tb);
        // The restart check compares against the stored value before Set overwrites it, e.g.
        // stored "POS 1", typed "POS 2" with restart=true sets _restart; swapping the two
        // statements would never flag a change.
        _save.Add(() => { if (restart && tb.Text != Settings.Get(key, def)) _restart = true; Settings.Set(key, tb.Text); });
        return tb;
    }

    void Number(StackPanel sp, string label, string key, double def)
    {
        sp.Children.Add(new TextBlock { Text = label, Style = Core.Ui.Style("FieldLabel") });
        // The value is shown with Fmt.Culture and read back with Fmt.Parse, with def passed along,
        // so the stored value is numeric rather than the raw text.
        var tb = new TextBox { Text = Settings.GetDouble(key, def).ToString(Fmt.Culture), FlowDirection = System.Windows.FlowDirection.LeftToRight };
        sp.Children.Add(tb);
        _save.Add(() => Settings.Set(key, Fmt.Parse(tb.Text, def)));
    }

    void Check(StackPanel sp, string label, string key, bool def, bool restart = false)
    {
        var cb = new CheckBox { Content = label, IsChecked = Settings.GetBool(key, def) };
        sp.Children.Add(cb);
        // IsChecked is nullable; only true counts as on, so an indeterminate box is saved as
        // false.
        _save.Add(() => { if (restart && (cb.IsChecked == true) != Settings.GetBool(key, def)) _restart = true; Settings.Set(key, cb.IsChecked == true); });
    }

    void Combo(StackPanel sp, string label, string key, string def, (string Id, string Name)[] options, bool restart = false)
    {
        sp.Children.Add(new TextBlock { Text = label, Style = Core.Ui.Style("FieldLabel") });
        // Options are projected to anonymous objects so SelectedValuePath "Id" and
        // DisplayMemberPath "Name" can bind; a stored value matching no Id leaves nothing
        // selected.
        var cb = new ComboBox { ItemsSource = options.Select(o => new { o.Id, o.Name }).ToList(),
            SelectedValuePath = "Id", DisplayMemberPath = "Name", SelectedValue = Settings.Get(key, def) };
        sp.Children.Add(cb);
        _save.Add(() =>
        {
            // With no selection the default is saved, e.g. Decimals with nothing picked stores
            // "2".
            var v = cb.SelectedValue?.ToString() ?? def;
            if (restart && v != Settings.Get(key, def)) _restart = true;
            Settings.Set(key, v);
        });
    }

    static void Section(StackPanel sp, string title) =>
        sp.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 0), Foreground = Core.Ui.Res("AccentBrush") });

    // ---------------- onglets ----------------

    void General(StackPanel sp)
    {
        // Language and Theme pass restart=true, so changing either one prompts a restart after
        // Save.
        Combo(sp, L.T("Settings.Language"), "Language", "fr", new[] { ("fr", "Français"), ("ar", "العربية") }, true);
        Combo(sp, L.T("Settings.Theme"), "Theme", "dark", new[] { ("dark", L.T("Settings.ThemeDark")), ("light", L.T("Settings.ThemeLight")) }, true);
        Text(sp, L.T("Settings.CashRegister"), "CashRegisterName", "POS 1");
        Text(sp, L.T("Settings.Currency"), "Currency", "DH");
        Combo(sp, L.T("Settings.Decimals"), "Decimals", "2", new[] { ("0", "0"), ("1", "1"), ("2", "2"), ("3", "3") });
        Check(sp, L.T("Settings.PricesIncludeTax"), "PricesIncludeTax", true);
        Number(sp, L.T("Settings.DefaultTax"), "Product.DefaultTaxRate", 0);
        Check(sp, L.T("Settings.MovingAverage"), "MovingAveragePrice", false);
        Check(sp, L.T("Settings.Expiration"), "ExpirationDate.Enabled", true);
        Text(sp, L.T("Settings.BarcodePrefix"), "Barcode.Prefix", "200");
        Section(sp, L.T("Settings.Screen"));
        Check(sp, L.T("Settings.FullScreen"), "FullScreen", true, true);
        Check(sp, L.T("Settings.CategoriesFirst"), "Order.CategoriesFirst", true);
        Check(sp, L.T("Settings.ShowAllProducts"), "Order.ShowAllProducts", true);
        Check(sp, L.T("Settings.ShowStock"), "Order.ShowStock", true);
        Number(sp, L.T("Settings.TileWidth"), "Order.TileWidth", 128);
    }

    void Sales(StackPanel sp)
    {
        Check(sp, L.T("Settings.TablesMode"), "Mode.Tables", false, true);
        Check(sp, L.T("Settings.Takeaway"), "Takeaway.Enabled", true, true);
        Check(sp, L.T("Settings.MergeItems"), "Order.MergeItems", true);
        Check(sp, L.T("Settings.AskPriceQty"), "Order.AskPriceQty", false);
        Check(sp, L.T("Settings.AskPriceIfZero"), "Order.AskPriceIfZero", true);
        Check(sp, L.T("Settings.BlockNoStock"), "Stock.Required", true);
        Check(sp, L.T("Settings.NegativeStock"), "Order.NegativeStockWarning", false);
        Check(sp, L.T("Settings.VoidReason"), "Order.VoidReasonAlways", false);
        Check(sp, L.T("Settings.ConfirmOnSave"), "Order.ConfirmOnSave", false);
        Check(sp, L.T("Settings.StartingCash"), "StartingCash.Prompt", true);
        Check(sp, L.T("Settings.QuickConfirm"), "Payment.QuickConfirm", true);
        Check(sp, L.T("Settings.PrintByDefault"), "Payment.PrintByDefault", true);
        Number(sp, L.T("Settings.MaxDiscount"), "Discount.MaxPercent", 100);
        Number(sp, L.T("Settings.CashRounding"), "CashRounding", 0);
    }

    void Printing(StackPanel sp)
    {
        // The first entry has an empty id and means no printer; the rest use each installed
        // printer name as both id and label.
        var printers = new List<(string, string)> { ("", "— " + L.T("Settings.NoPrinter") + " —") }
            .Concat(Printer.InstalledPrinters().Select(p => (p, p))).ToArray();
        Combo(sp, L.T("Settings.ReceiptPrinter"), "Print.ReceiptPrinter", "", printers);
        // This option is offered only when the database is remote; on the main till no closure is
        // added, so the key is left untouched.
        if (Db.IsRemote) Check(sp, L.T("Settings.UseMainPrinter"), "Print.UseMainPrinter", false);
        Combo(sp, L.T("Settings.PaperWidth"), "Print.PaperWidth", "80",
            new[] { ("58", "58 mm"), ("80", "80 mm") });
        Number(sp, L.T("Settings.FontSize"), "Print.FontSize", 11);
        Number(sp, L.T("Settings.Margin"), "Print.Margin", 4);
        Number(sp, L.T("Settings.Copies"), "Print.Copies", 1);
        Text(sp, L.T("Settings.Header"), "Print.Header", multiline: true);
        Text(sp, L.T("Settings.Footer"), "Print.Footer", L.T("Print.DefaultFooter"), multiline: true);
        Check(sp, L.T("Settings.PrintLogo"), "Print.Logo", false);
        Check(sp, L.T("Settings.TaxSummary"), "Print.TaxSummary", true);
        Check(sp, L.T("Settings.ItemSeparator"), "Print.ItemSeparator", true);
        Check(sp, L.T("Settings.CutPaper"), "Print.CutPaper", false);
        // Stored as plain text like any other field; this window does not interpret the
        // comma-separated value.
        Text(sp, L.T("Settings.DrawerCommand"), "Print.DrawerCommand", "27,112,0,25,250");
        Text(sp, L.T("Settings.A4Footer"), "Print.A4Footer", multiline: true);
        var tests = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        tests.Children.Add(Core.Ui.Btn(L.T("Settings.TestPrint"), null, (s, e) =>
        {
            // Runs every pending save so the test uses the on-screen printer and layout; the
            // values are already written through Settings.Set, and Cancel afterwards only sets
            // DialogResult.
            foreach (var a in _save) a();
            Settings.Reload();
            // The sample rows mix digits, Latin letters, accented letters and Arabic letters.
            var doc = Printer.BuildTextReport("TEST", new[]
            {
                ("OBDETEC", "OK", true), (L.T("Print.Date"), Fmt.DayTime(DateTime.Now), false),
                ("---", "", false), ("1234567890", "ABCDEFGHIJ", false), ("éàèçù", "ءابتث", false)
            });
            var printer = Settings.Get("Print.ReceiptPrinter", "");
            // An empty printer name means no printer was chosen, so the test goes to a preview
            // instead of a device.
            if (string.IsNullOrEmpty(printer)) Printer.Preview(doc, "Test");
            else Printer.Print(doc, printer, "Test");
        }, 0));
        tests.Children.Add(Core.Ui.Btn(L.T("Order.CashDrawer"), null, (s, e) =>
        {
            foreach (var a in _save) a();
            Settings.Reload();
            // Like the test print, saves and reloads first so the drawer is opened with the
            // settings just entered.
            RawPrinter.OpenDrawer();
        }, 0));
        foreach (Button b in tests.Children) b.Margin = new Thickness(0, 0, 8, 0);
        sp.Children.Add(tests);
    }

    void Kitchen(StackPanel sp)
    {
        var printers = new List<(string, string)> { ("", "— " + L.T("Settings.NoPrinter") + " —") }
            .Concat(Printer.InstalledPrinters().Select(p => (p, p))).ToArray();
        sp.Children.Add(new TextBlock { Text = L.T("Settings.KitchenInfo"), Style = Core.Ui.Style("MutedText"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap });
        Combo(sp, L.T("Settings.KitchenPrinter"), "Print.KitchenPrinter", "", printers);
        Section(sp, L.T("Settings.KitchenByGroup"));
        // GroupId must be unique for the upserts below to use on conflict(GroupId), so
        // ToDictionary meets no duplicate keys here.
        var existing = Db.Query<(long Id, string Printer)>("select GroupId, Printer from KitchenPrinterGroup")
            .ToDictionary(x => x.Id, x => x.Printer);
        // Only top-level groups, ordered by Rank then Name, get their own printer choice; their
        // direct subgroups follow them on save.
        foreach (var g in Db.Query<ProductGroup>("select * from ProductGroup where ParentId is null order by Rank, Name"))
        {
            sp.Children.Add(new TextBlock { Text = g.Name, Style = Core.Ui.Style("FieldLabel") });
            var cb = new ComboBox { ItemsSource = printers.Select(p => new { Id = p.Item1, Name = p.Item2 }).ToList(),
                SelectedValuePath = "Id", DisplayMemberPath = "Name",
                SelectedValue = existing.TryGetValue(g.Id, out var cur) ? cur : "" };
            sp.Children.Add(cb);
            // gid is copied out so the anonymous parameter object has a member named gid to bind
            // @gid.
            var gid = g.Id;
            _save.Add(() =>
            {
                // The empty no-printer id comes back as "", which leads to a delete, so an
                // unassigned group keeps no row.
                var v = cb.SelectedValue as string;
                if (string.IsNullOrEmpty(v)) Db.Exec("delete from KitchenPrinterGroup where GroupId=@gid", new { gid });
                else Db.Exec("insert into KitchenPrinterGroup(GroupId,Printer) values(@gid,@v) on conflict(GroupId) do update set Printer=@v", new { gid, v });
                // The choice is copied to direct children only. For example, group 4 with
                // subgroups 7 and 9 set to printer P gives rows 4, 7 and 9 all mapped to P.
                // Choosing none deletes all three rows. Grandchildren are not reached.
                foreach (var sub in Db.Query<long>("select Id from ProductGroup where ParentId=@gid", new { gid }))
                {
                    if (string.IsNullOrEmpty(v)) Db.Exec("delete from KitchenPrinterGroup where GroupId=@sub", new { sub });
                    else Db.Exec("insert into KitchenPrinterGroup(GroupId,Printer) values(@sub,@v) on conflict(GroupId) do update set Printer=@v", new { sub, v });
                }
            });
        }
    }

    void Email(StackPanel sp)
    {
        Text(sp, L.T("Email.Host"), "Email.Host", "smtp.gmail.com");
        Number(sp, L.T("Email.Port"), "Email.Port", 587);
        Check(sp, "SSL / TLS", "Email.Ssl", true);
        Text(sp, L.T("Email.User"), "Email.User");
        sp.Children.Add(new TextBlock { Text = L.T("Email.Password"), Style = Core.Ui.Style("FieldLabel") });
        // The password uses a PasswordBox, so it cannot go through Text(); it gets its own closure
        // that stores PasswordBox.Password as entered.
        var pb = new PasswordBox { Password = Settings.Get("Email.Password", "") };
        sp.Children.Add(pb);
        _save.Add(() => Settings.Set("Email.Password", pb.Password));
        Text(sp, L.T("Email.From"), "Email.From");
        Check(sp, L.T("Email.CopySelf"), "Email.CopySelf", false);
        Text(sp, L.T("Email.ZReportTo"), "Email.ZReportTo");
        var btn = Core.Ui.Btn(L.T("Email.Test"), null, (s, e) =>
        {
            foreach (var a in _save) a();
            Settings.Reload();
            // Settings were just saved and reloaded, so the prompt is prefilled with the From
            // address the user typed.
            var to = Core.Ui.Ask(L.T("Email.Test"), L.T("Payment.EmailTo"), Settings.Get("Email.From", ""));
            // A blank answer sends nothing; the recipient is trimmed, and the confirmation appears
            // only when Mailer.Send returns true.
            if (!string.IsNullOrWhiteSpace(to) && Mailer.Send(to.Trim(), "OBDETEC — test", "<p>OBDETEC: email OK ✓</p>"))
                Core.Ui.Ok(L.T("Email.Sent", to));
        }, 0);
        btn.Margin = new Thickness(0, 14, 0, 0);
        btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        sp.Children.Add(btn);
    }

    void Display(StackPanel sp)
    {
        Check(sp, L.T("Display.AutoStart"), "CustomerDisplay.Enabled", false);
        Text(sp, L.T("Display.WelcomeText"), "CustomerDisplay.Welcome", L.T("Display.Welcome"));
        Text(sp, L.T("Display.ThanksText"), "CustomerDisplay.Thanks", L.T("Display.Thanks"));
    }

    void Scale(StackPanel sp)
    {
        sp.Children.Add(new TextBlock { Text = L.T("Scale.Info"), Style = Core.Ui.Style("MutedText"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        Check(sp, L.T("Scale.Enabled"), "Scale.Enabled", false);
        Text(sp, L.T("Scale.Prefix"), "Scale.Prefix", "2");
        Number(sp, L.T("Scale.CodeLength"), "Scale.CodeLength", 5);
        Number(sp, L.T("Scale.Decimals"), "Scale.Decimals", 3);
        Combo(sp, L.T("Scale.Mode"), "Scale.Mode", "weight", new[] { ("weight", L.T("Scale.Weight")), ("price", L.T("Scale.Price")) });
    }

    void ButtonsTab(StackPanel sp)
    {
        sp.Children.Add(new TextBlock { Text = L.T("Settings.ButtonsInfo"), Style = Core.Ui.Style("MutedText"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap });
        // Each pair is a setting key suffix and its label; the key is stored as "Btn." plus this
        // suffix by Row below.
        var order = new List<(string Key, string Label)>
        {
            ("Search", L.T("Btn.Search")), ("Customer", L.T("Order.Customer")), ("Transfer", L.T("Order.Transfer")),
            ("Discount", L.T("Order.Discount")), ("Price", L.T("Order.Price")), ("New", L.T("Order.New")),
            ("Refund", L.T("Order.Refund")), ("Estimate", L.T("Order.EstimateShort")), ("CashDrawer", L.T("Order.CashDrawer")),
            ("Name", L.T("Order.Name")), ("Refresh", L.T("Btn.Refresh")), ("Takeaway", L.T("Service.Takeaway")),
            ("Tables", L.T("Order.Tables")), ("Save", "F9 — " + L.T("Order.Save"))
        };
        Row(L.T("Settings.ButtonsTop"), order.ToArray());
        // Enabled payment types other than LOYALTY each get a checkbox keyed "Pay." plus the Id. A
        // type with Shortcut "F5" and Name "Card" is labelled "F5 — Card"; without a shortcut it
        // is labelled just "Card".
        Row(L.T("Settings.ButtonsPayment"),
            Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 and Code<>'LOYALTY' order by Ordinal, Id")
              .Select(p => ("Pay." + p.Id, (string.IsNullOrEmpty(p.Shortcut) ? "" : p.Shortcut + " — ") + p.Name)).ToArray());
        Row(L.T("Settings.ButtonsOrder"), new (string, string)[]
        {
            ("Delete", L.T("Order.Delete")), ("Quantity", L.T("Order.Quantity")),
            ("Comment", L.T("Order.Comment")), ("Void", L.T("Order.Void")), ("Lock", L.T("Order.Lock")),
            ("OpenSales", L.T("Order.OpenSales"))
        });
        sp.Children.Add(new TextBlock { Text = L.T("Settings.ButtonsNote"), Style = Core.Ui.Style("MutedText"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });

        // A local function that captures sp and adds one save closure per checkbox, all writing
        // under the "Btn." prefix.
        void Row(string title, (string Key, string Label)[] items)
        {
            Section(sp, title);
            var panel = new WrapPanel();
            foreach (var (key, label) in items)
            {
                // The initial state comes from Settings.ButtonOn with the bare key, while the save
                // writes "Btn." plus the key.
                var cb = new CheckBox { Content = label, IsChecked = Settings.ButtonOn(key), Width = 280, Margin = new Thickness(0, 4, 0, 4) };
                panel.Children.Add(cb);
                _save.Add(() => Settings.Set("Btn." + key, cb.IsChecked == true));
            }
            sp.Children.Add(panel);
        }
    }

    void NetworkTab(StackPanel sp)
    {
        sp.Children.Add(new TextBlock { Text = L.T("Network.Info"), Style = Core.Ui.Style("MutedText"), FontSize = 13, TextWrapping = TextWrapping.Wrap });

        // On a client till the tab only names the server and offers to change it, then returns
        // before any save closure is added, so Network.Enabled is not written from here.
        if (Db.IsRemote)
        {
            sp.Children.Add(new TextBlock { Text = "● " + L.T("Network.IsClient", Network.Server), FontSize = 16,
                FontWeight = FontWeights.SemiBold, Foreground = Core.Ui.Res("SuccessBrush"),
                Margin = new Thickness(0, 14, 0, 8), TextWrapping = TextWrapping.Wrap });
            var change = Core.Ui.Btn(L.T("Network.Change"), "Accent", (s, e) => new NetworkWindow().ShowDialog(), 0);
            change.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            sp.Children.Add(change);
            return;
        }

        sp.Children.Add(new TextBlock { Text = L.T("Network.IsMain"), FontSize = 16, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 4) });
        // Declared before load so the closure can capture them; they are assigned below before
        // load is first called, hence the null-forgiving operators.
        CheckBox? share = null;
        TextBox? info = null;
        Action load = () =>
        {
            // Addresses are shown only when sharing is enabled and the server is running.
            // Otherwise the tab shows the stopped text, followed by LastError only when sharing is
            // enabled and an error is recorded.
            var on = Settings.GetBool("Network.Enabled") && MobileServer.Running;
            var urls = MobileServer.Addresses().Select(a => a.Replace("http://", "")).ToList();
            info!.Text = on
                ? L.T("Network.ServerAddress") + " : " + string.Join("  /  ", urls)
                  + "\n" + L.T("Network.Code") + " : " + MobileServer.NetworkKey
                : L.T("Phone.Stopped") + (Settings.GetBool("Network.Enabled") && !string.IsNullOrEmpty(MobileServer.LastError) ? "\n" + MobileServer.LastError : "");
        };

        share = new CheckBox { Content = L.T("Network.Share"), IsChecked = Settings.GetBool("Network.Enabled") };
        sp.Children.Add(share);
        info = new TextBox { IsReadOnly = true, FontSize = 18, FlowDirection = System.Windows.FlowDirection.LeftToRight,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        sp.Children.Add(info);

        var btns = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        btns.Children.Add(Core.Ui.Btn(L.T("Phone.Apply"), "Accent", (s, e) =>
        {
            // Apply writes the flag immediately, outside the Save path, before the stop and the
            // Enabled check.
            Settings.Set("Network.Enabled", share!.IsChecked == true);
            // Stopping first and starting only if Enabled means each Apply restarts a running
            // server and leaves a disabled one stopped.
            MobileServer.Stop();
            if (MobileServer.Enabled) MobileServer.Start();
            load();
        }, 0));
        btns.Children.Add(Core.Ui.Btn(L.T("Network.NewCode"), null, (s, e) =>
        {
            // Clears the stored key and then reads NetworkKey, discarding the value, before load
            // displays the current key.
            Settings.Set("Network.Key", "");
            _ = MobileServer.NetworkKey;
            load();
        }, 0));
        btns.Children.Add(Core.Ui.Btn(L.T("Network.ConnectToMain"), null, (s, e) => new NetworkWindow().ShowDialog(), 0));
        foreach (Button b in btns.Children) b.Margin = new Thickness(0, 0, 8, 8);
        sp.Children.Add(btns);
        sp.Children.Add(new TextBlock { Text = L.T("Network.Steps"), Style = Core.Ui.Style("MutedText"), FontSize = 13,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        // Save persists the checkbox too, without restarting the server; only Apply stops or
        // starts it.
        _save.Add(() => Settings.Set("Network.Enabled", share!.IsChecked == true));
        load();
    }

    void Phone(StackPanel sp)
    {
        // Phone access is configured only on the main till; a client shows a notice and adds no
        // save closure.
        if (Db.IsRemote)
        {
            sp.Children.Add(new TextBlock { Text = L.T("Network.PhoneOnMain"), TextWrapping = TextWrapping.Wrap, FontSize = 14 });
            return;
        }
        sp.Children.Add(new TextBlock { Text = L.T("Phone.Info"), Style = Core.Ui.Style("MutedText"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        CheckBox? en = null;
        TextBox? port = null;
        TextBlock? status = null;
        TextBox? urls = null;
        Image? qr = null;

        Action load = () =>
        {
            // Status, addresses and QR image are all driven by Running, so after a failed start
            // the tab shows the stopped text with LastError and hides the URLs and image.
            var on = MobileServer.Running;
            status!.Text = on ? "● " + L.T("Phone.Running")
                              : "○ " + L.T("Phone.Stopped") + (MobileServer.LastError != null ? "\n" + MobileServer.LastError : "");
            status.Foreground = on ? Core.Ui.Res("SuccessBrush") : Core.Ui.Res("Muted");
            var addresses = MobileServer.Addresses();
            urls!.Text = on ? string.Join("\n", addresses) : "";
            urls.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Only the first address is encoded; with no addresses or a failed encode the source
            // is null and the image collapses.
            qr!.Source = on && addresses.Count > 0 ? Qr(addresses[0]) : null;
            qr.Visibility = qr.Source != null ? Visibility.Visible : Visibility.Collapsed;
        };

        en = new CheckBox { Content = L.T("Phone.Enabled"), IsChecked = Settings.GetBool("Mobile.Enabled") };
        sp.Children.Add(en);
        sp.Children.Add(new TextBlock { Text = L.T("Phone.Port"), Style = Core.Ui.Style("FieldLabel") });
        port = new TextBox { Text = Settings.GetInt("Mobile.Port", 8080).ToString(),
            FlowDirection = System.Windows.FlowDirection.LeftToRight, Width = 140, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        sp.Children.Add(port);
        status = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6), TextWrapping = TextWrapping.Wrap };
        urls = new TextBox { IsReadOnly = true, FontSize = 18, FlowDirection = System.Windows.FlowDirection.LeftToRight,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        qr = new Image { Width = 220, Height = 220, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        sp.Children.Add(status);
        sp.Children.Add(urls);
        sp.Children.Add(qr);

        var btns = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        btns.Children.Add(Core.Ui.Btn(L.T("Phone.Apply"), "Accent", (s, e) =>
        {
            Settings.Set("Mobile.Enabled", en.IsChecked == true);
            // The parsed number is cast to int, which truncates toward zero, e.g. a parse result
            // of 8080.9 is stored as 8080.
            Settings.Set("Mobile.Port", (int)Fmt.Parse(port.Text, 8080));
            MobileServer.Stop();
            if (MobileServer.Enabled) MobileServer.Start();
            load();
        }, 0));
        // Adds two inbound allow rules for the private and domain profiles. The first is for the
        // phone port over TCP, and the second is a UDP rule named discovery.
        btns.Children.Add(Core.Ui.Btn(L.T("Phone.Firewall"), null, (s, e) =>
        {
            var p = (int)Fmt.Parse(port.Text, 8080);
            try
            {
                // The runas verb with UseShellExecute asks Windows for elevation; each command is
                // waited for before the next starts.
                var psi = new System.Diagnostics.ProcessStartInfo("netsh",
                    $"advfirewall firewall add rule name=\"OBDETEC {p}\" dir=in action=allow protocol=TCP localport={p} profile=private,domain")
                { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                // Process.Start can return null with shell execute, so the wait is skipped in that
                // case.
                System.Diagnostics.Process.Start(psi)?.WaitForExit();
                var psi2 = new System.Diagnostics.ProcessStartInfo("netsh",
                    "advfirewall firewall add rule name=\"OBDETEC discovery\" dir=in action=allow protocol=UDP localport=41236 profile=private,domain")
                { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                System.Diagnostics.Process.Start(psi2)?.WaitForExit();
                // The toast appears only when both starts return without throwing; any exception,
                // including a declined elevation prompt, ends the handler silently.
                Core.Ui.Toast(L.T("Common.Saved"));
            }
            catch { }
        }, 0));
        foreach (Button b in btns.Children) b.Margin = new Thickness(0, 0, 8, 0);
        sp.Children.Add(btns);
        sp.Children.Add(new TextBlock { Text = L.T("Phone.Steps"), Style = Core.Ui.Style("MutedText"), FontSize = 13,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) });
        // Save stores the same two values as Apply but does not restart the server.
        _save.Add(() =>
        {
            Settings.Set("Mobile.Enabled", en.IsChecked == true);
            Settings.Set("Mobile.Port", (int)Fmt.Parse(port.Text, 8080));
        });
        load();
    }

    /// <summary>
    /// Returns null on any failure, which load treats as no image and collapses the picture.
    /// </summary>
    static ImageSource? Qr(string text)
    {
        try
        {
            using var gen = new QRCoder.QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
            // Medium error correction, 10 pixels per module, with quiet zones drawn so the code
            // stays readable against the window background.
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(10, drawQuietZones: true);
            return Core.Ui.Image(png);
        }
        catch { return null; }
    }

    void Backup(StackPanel sp)
    {
        Check(sp, L.T("Backup.Auto"), "Backup.Auto", true);
        // The default folder is Backups under Db.DataFolder; the entered text is stored as typed.
        Text(sp, L.T("Backup.Folder"), "Backup.Folder", Path.Combine(Db.DataFolder, "Backups"));
        // Saved as a number like every Number field; this window does not check that it is
        // positive or whole.
        Number(sp, L.T("Backup.Keep"), "Backup.Keep", 14);
    }
}
