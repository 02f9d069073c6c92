/*
 * Builds the back-office window as a top bar, a left menu and one content area that shows one page
 * at a time. Each menu entry, made by Nav, holds a factory that builds a fresh page on every
 * click. List pages are ListPage instances wired to SQL through Db and to editor dialogs that
 * insert or update rows. Every page reads and writes the database directly on each action. The
 * window itself keeps only the highlighted button and the page on show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>
/// A shell window: the top bar shows the page name, the side column lists the entries, and _content
/// holds whichever page was picked last.
/// </summary>
public class ManagementWindow : Window
{
    /// <summary>
    /// Holds the single visible page; Nav replaces its Child on every click, so the previous page
    /// and its controls are dropped.
    /// </summary>
    private readonly Border _content = new() { Padding = new Thickness(16, 12, 16, 12) };
    private readonly StackPanel _nav = new();
    /// <summary>
    /// The currently highlighted menu button, or null before the first click; Nav uses it to reset
    /// the old button's colours.
    /// </summary>
    private Button? _active;
    /// <summary>
    /// Header text showing the chosen page name followed by the section title, rewritten on each
    /// menu click.
    /// </summary>
    private readonly TextBlock _crumb = new() { FontSize = 20, FontWeight = FontWeights.Light, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Font family name for the glyph icons used by the bar buttons and most menu entries.
    /// </summary>
    private const string Icons = "Segoe MDL2 Assets";

    public ManagementWindow()
    {
        Style = Ui.Style("WindowBase");
        Title = "OBDETEC — " + L.T("Menu.Management");
        WindowState = WindowState.Maximized;
        FlowDirection = L.Flow;
        Icon = Brand.Icon;
        // Ownership is taken only when another window is the main one and it is showing, so this
        // window never becomes its own owner or the child of a hidden window.
        if (Application.Current.MainWindow != this && Application.Current.MainWindow?.IsVisible == true)
            Owner = Application.Current.MainWindow;

        var root = new DockPanel();
        // Barre supérieure
        var top = new DockPanel { Height = 58, Background = Ui.Res("Panel") };
        // The glyph is picked from L.IsRtl so the back button matches the layout direction taken
        // from L.Flow.
        var back = new Button { Style = Ui.Style("Ghost"), Content = L.IsRtl ? "\uE72A" : "\uE72B", FontFamily = new FontFamily(Icons), FontSize = 22, Width = 60 };
        // Back and close both simply close this window; there is no page history to step through.
        back.Click += (_, _) => Close();
        DockPanel.SetDock(back, Dock.Left);
        top.Children.Add(back);
        var close = new Button { Style = Ui.Style("Ghost"), Content = "\uE711", FontFamily = new FontFamily(Icons), FontSize = 20, Width = 60 };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        // Added last and without a dock, so it fills the space left between the two docked
        // buttons.
        top.Children.Add(_crumb);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // Menu latéral
        var side = new Border { Width = 230, Background = Ui.Res("Panel"), BorderBrush = Ui.Res("BorderBrush"), BorderThickness = new Thickness(0, 0, 1, 0) };
        side.Child = new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);
        // As the last, undocked child of the DockPanel, the content area takes all space left by
        // the top bar and side menu.
        root.Children.Add(_content);
        Content = root;

        // The order of these calls is the menu order. After they run, the constructor raises Click
        // on the first button, which runs the normal handler and loads that page, so the window
        // never opens empty.
        Nav("\uE80A", L.T("Mgmt.Dashboard"), () => new DashboardPage());
        Nav("\uE8A5", L.T("Mgmt.Documents"), () => new DocumentsPage());
        Nav("\uE8EC", L.T("Mgmt.Products"), () => new ProductsPage());
        Nav("\uE7B8", L.T("Mgmt.Stock"), () => new StockPage());
        Nav("\uE9D2", L.T("Mgmt.Reports"), () => new ReportsPage());
        // Entries given a method group build their page in this window; the others create a page
        // class directly.
        Nav("\uE716", L.T("Mgmt.Customers"), CustomersPage);
        Nav("\uEB51", L.T("Mgmt.Promotions"), () => new PromotionsPage());
        Nav("\uE8C7", L.T("Mgmt.PriceLists"), () => new PriceListsPage());
        Nav("\uE734", L.T("Mgmt.Loyalty"), LoyaltyPage);
        Nav("\uE77B", L.T("Mgmt.Users"), UsersPage);
        Nav("\uE8D7", L.T("Mgmt.Security"), SecurityPage);
        Nav("\uE8C7", L.T("Mgmt.PaymentTypes"), PaymentTypesPage);
        // The percent sign is plain text, so textIcon switches this entry to a bold regular font
        // instead of the glyph font.
        Nav("%", L.T("Mgmt.Taxes"), TaxesPage, textIcon: true);
        Nav("\uE774", L.T("Mgmt.Countries"), CountriesPage);
        Nav("\uE711", L.T("Mgmt.VoidReasons"), VoidReasonsPage);
        Nav("\uE90A", L.T("Mgmt.Comments"), CommentsPage);
        Nav("\uE825", L.T("Mgmt.Company"), CompanyPage);
        Nav("\uE74E", L.T("Mgmt.Database"), DatabasePage);
        ((Button)_nav.Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Builds one menu button and appends it to _nav. The page factory is called on every click, so
    /// each visit rebuilds the page and reloads its data.
    /// </summary>
    private void Nav(string icon, string text, Func<UIElement> page, bool textIcon = false)
    {
        var b = new Button { Style = Ui.Style("Nav"), MinHeight = 54, Padding = new Thickness(18, 10, 12, 10) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = icon, Width = 40, FontSize = 22, FontWeight = textIcon ? FontWeights.Bold : FontWeights.Normal,
            FontFamily = textIcon ? new FontFamily("Segoe UI") : new FontFamily(Icons), VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(new TextBlock { Text = text, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        b.Content = row;
        b.Click += (_, _) =>
        {
            // Only the previous button is reset, so exactly one button carries the accent colours
            // at any time.
            if (_active != null) { _active.Background = Brushes.Transparent; _active.Foreground = Ui.Res("Text"); }
            _active = b;
            b.Background = Ui.Res("AccentBrush"); b.Foreground = Brushes.White;
            _crumb.Text = text + "  •  " + L.T("Menu.Management");
            // If building the page throws, the message is shown and _content keeps its previous
            // child.
            try { _content.Child = page(); }
            catch (Exception ex) { Ui.Error(ex.Message); }
        };
        _nav.Children.Add(b);
    }

    // ---------- Clients ----------
    private UIElement CustomersPage()
    {
        ListPage? page = null;
        // The index of this box goes to the query as @f: 0 lists every row, 1 only rows with
        // IsCustomer set, 2 only rows with IsSupplier set.
        var filter = new ComboBox { ItemsSource = new[] { L.T("Common.All"), L.T("Customer.Customers"), L.T("Customer.Suppliers") }, SelectedIndex = 0, Width = 160, Margin = new Thickness(0, 0, 6, 0) };
        // The search lambda reads filter.SelectedIndex each time it runs, so a reload uses the
        // current filter. The text is wrapped in % signs, so it matches anywhere in name, code,
        // tax number, phone or email.
        page = new ListPage(L.T("Mgmt.Customers"),
            search => Db.Query<Customer>(
                "select * from Customer where (Name like @t or Code like @t or TaxNumber like @t or Phone like @t or Email like @t)" +
                " and (@f=0 or (@f=1 and IsCustomer=1) or (@f=2 and IsSupplier=1)) order by Name",
                new { t = "%" + search + "%", f = filter.SelectedIndex }),
            Grids.Col(L.T("Customer.Code"), "Code", 90), Grids.Col(L.T("Customer.Name"), "Name", 2, star: true),
            Grids.Col(L.T("Customer.TaxNumber"), "TaxNumber", 120), Grids.Col("ICE", "ICE", 140),
            Grids.Col(L.T("Customer.City"), "City", 110), Grids.Col(L.T("Customer.Phone"), "Phone", 120),
            Grids.Col(L.T("Customer.Email"), "Email", 1, star: true),
            Grids.Col(L.T("Customer.Discount"), "Discount", 80, "{0:0.##}%", true),
            Grids.Check(L.T("Customer.IsCustomer"), "IsCustomer", 70), Grids.Check(L.T("Customer.IsSupplier"), "IsSupplier", 80),
            Grids.Check(L.T("Common.Enabled"), "IsEnabled", 70));
        // Add and edit go through CustomerEditor; delete removes the customer row by its Id.
        page.Crud(() => CustomerEditor.Edit(new Customer()), o => CustomerEditor.Edit((Customer)o), o => Db.Exec("delete from Customer where Id=@Id", o));
        // Inserted at index 0 so the filter sits before the toolbar's other controls.
        page.Toolbar.Children.Insert(0, filter);
        filter.SelectionChanged += (_, _) => page.Reload();
        // The list is reloaded after the import so new rows show at once.
        page.Add(L.T("Btn.Import"), () => { ImportCustomers(); page.Reload(); });
        // The exported column names match the lowercased headers ImportCustomers looks for, except
        // PostalCode, DueDays, LoyaltyCard and Points, which the import does not read.
        page.Add(L.T("Btn.Export"), () => Csv.Export(Db.Table("select Code, Name, TaxNumber, ICE, Address, City, PostalCode, Phone, Email, Discount, IsCustomer, IsSupplier, DueDays, LoyaltyCard, Points from Customer order by Name"), "customers"));
        page.Add(L.T("Customer.Statement"), () =>
        {
            // Does nothing when no customer row is selected.
            if (page.Selected is not Customer c) return;
            // Lists the customer's documents of types 1 to 4 by date. For types 2 and 4, Total is
            // negated, Paid equals that negated Total and Balance is 0. For types 1 and 3, Paid
            // adds two sums: payments on the document whose type has MarkAsPaid set, and the
            // negated sum of payments without MarkAsPaid on type 4 documents that reference it.
            // Balance is Total minus Paid. Example: a sale of 100 with 60 paid, and a linked
            // return whose payments sum to -20, gives Paid 80 and Balance 20.
            var t = Db.Table("select d.Number as N, d.Date as Date, case d.DocumentTypeId when 3 then 'Vente' when 4 then 'Retour' when 1 then 'Achat' when 2 then 'Retour stock' else '' end as Type,\r\n                case when d.DocumentTypeId in (2,4) then -d.Total else d.Total end as Total,\n                case when d.DocumentTypeId in (1,3) then ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)\n        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0)) else -d.Total end as Paid,\n                case when d.DocumentTypeId in (1,3) then d.Total-((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)\n        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0)) else 0.0 end as Balance\r\n                from Document d where d.CustomerId=@id and d.DocumentTypeId in (1,2,3,4) order by d.Date", new { id = c.Id });
            // Indexes 3, 4 and 5 are the Total, Paid and Balance columns of the query result,
            // counting from zero.
            Printer.Preview(Printer.BuildTable(L.T("Customer.Statement") + " — " + c.Name, null, t, new[] { 3, 4, 5 }), c.Name);
        });
        return page;
    }

    /// <summary>
    /// Reads a CSV file whose first row holds headers, matches columns by English or French header
    /// names, and inserts one customer per data row. It ends by reporting how many rows were added.
    /// </summary>
    private static void ImportCustomers()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV|*.csv" };
        if (dlg.ShowDialog() != true) return;
        // The file needs a header row plus at least one data row; otherwise nothing is imported
        // and no message is shown.
        var rows = Csv.Read(dlg.FileName); if (rows.Count < 2) return;
        // Headers are trimmed and lowercased once, so matching ignores case and surrounding
        // spaces.
        var headers = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Returns the index of the first header equal to any of the given names, or -1 when none
        // matches.
        int Idx(string[] names) => headers.FindIndex(x => names.Contains(x));
        int n = 0;
        foreach (var r in rows.Skip(1))
        {
            // Yields null for a missing column (-1) or for a row shorter than the header, so short
            // rows insert nulls instead of failing.
            string? V(int i) => i >= 0 && i < r.Length ? r[i].Trim() : null;
            // Rows with an empty or missing name are skipped and not counted.
            var name = V(Idx(new[] { "name", "nom" })); if (string.IsNullOrEmpty(name)) continue;
            // IsCustomer is true unless the cell is exactly "0", so a file without that column
            // imports every row as a customer. IsSupplier is true only for "1". Fmt.Parse gets 0
            // as its fallback for the discount.
            Db.Exec("insert into Customer(Code,Name,TaxNumber,ICE,Address,City,Phone,Email,Discount,IsCustomer,IsSupplier) values(@c,@n,@t,@ice,@a,@city,@p,@e,@d,@ic,@is)",
                new { c = V(Idx(new[] { "code" })), n = name, t = V(Idx(new[] { "taxnumber", "if" })), ice = V(Idx(new[] { "ice" })), a = V(Idx(new[] { "address", "adresse" })),
                    city = V(Idx(new[] { "city", "ville" })), p = V(Idx(new[] { "phone", "telephone", "téléphone" })), e = V(Idx(new[] { "email" })),
                    d = Fmt.Parse(V(Idx(new[] { "discount", "remise" })), 0), ic = V(Idx(new[] { "iscustomer" })) != "0", @is = V(Idx(new[] { "issupplier" })) == "1" });
            n++;
        }
        // n counts only the rows actually inserted.
        Ui.Ok(L.T("Common.Imported", n));
    }

    // ---------- Utilisateurs & sécurité ----------
    private UIElement UsersPage()
    {
        // Search matches the text anywhere in the first or last name.
        var page = new ListPage(L.T("Mgmt.Users"),
            search => Db.Query<User>("select * from User where FirstName like @t or LastName like @t order by FirstName", new { t = "%" + search + "%" }),
            Grids.Col(L.T("User.FirstName"), "FirstName", 1, star: true), Grids.Col(L.T("User.LastName"), "LastName", 1, star: true),
            Grids.Col(L.T("User.Email"), "Email", 1, star: true), Grids.Col(L.T("User.AccessLevel"), "AccessLevel", 110, center: true),
            Grids.Check(L.T("Common.Enabled"), "IsEnabled", 80));
        // New users start at access level 1.
        page.Crud(() => EditUser(new User { AccessLevel = 1 }), o => EditUser((User)o), o =>
        {
            var u = (User)o;
            // The account that is signed in cannot be deleted.
            if (u.Id == Session.User.Id) { Ui.Warn(L.T("User.CannotDeleteSelf")); return; }
            // Levels of 9 and above count as admin. Deleting one is refused when no other user at
            // 9 or more would remain, so a delete through this page never removes the last admin.
            if (u.AccessLevel >= 9 && Db.Scalar<long>("select count(*) from User where AccessLevel>=9 and Id<>@Id", u) == 0) { Ui.Warn(L.T("User.LastAdmin")); return; }
            Db.Exec("delete from User where Id=@Id", u);
        });
        return page;
    }

    /// <summary>
    /// Opens the user editor. Its callback shows an error and returns false to refuse a save, or
    /// writes the row and returns true.
    /// </summary>
    private static void EditUser(User u)
    {
        // Builds levels 1 to 9; only 9 and 1 get a label suffix, for example "9 — " followed by
        // the admin label.
        var levels = System.Linq.Enumerable.Range(1, 9).Select(i => new { Id = i, Name = i + (i == 9 ? " — " + L.T("User.Admin") : i == 1 ? " — " + L.T("User.Cashier") : "") }).ToList();
        Editor.Edit(u, L.T("Mgmt.Users"), new[]
        {
            new Field("FirstName", L.T("User.FirstName"), FieldKind.Text) { Required = true },
            new Field("LastName", L.T("User.LastName"), FieldKind.Text),
            new Field("Email", L.T("User.Email"), FieldKind.Text),
            new Field("AccessLevel", L.T("User.AccessLevel"), FieldKind.Combo) { Items = levels },
            new Field("Password", u.Id == 0 ? L.T("User.Password") : L.T("User.NewPassword"), FieldKind.Password),
            new Field("IsEnabled", L.T("Common.Enabled"), FieldKind.Bool)
        }, () =>
        {
            // A value with the PLAIN: prefix is taken as a newly typed password, and the
            // six-character prefix is cut off: "PLAIN:abcd" gives "abcd".
            if (u.Password?.StartsWith("PLAIN:") == true)
            {
                var pin = u.Password[6..];
                // Session.FindByPassword finds a user from the password alone. A password already
                // held by another user is refused, and the typed value is cleared.
                var other = Session.FindByPassword(pin);
                if (other != null && other.Id != u.Id) { Ui.Error(L.T("User.PasswordInUse")); u.Password = null; return false; }
                // Only the result of Pwd.Hash is stored, never the typed text.
                u.Password = Pwd.Hash(pin);
            }
            else if (u.Id == 0) { Ui.Error(L.T("User.PasswordRequired")); return false; }
            // Stops the signed-in user from dropping their own level below 9 when no other admin
            // exists.
            if (u.Id == Session.User.Id && u.AccessLevel < 9 && Db.Scalar<long>("select count(*) from User where AccessLevel>=9 and Id<>@Id", u) == 0)
            { Ui.Error(L.T("User.LastAdmin")); return false; }
            // On insert, Username is filled from FirstName, and this editor never changes it
            // afterwards.
            if (u.Id == 0) Db.Exec("insert into User(FirstName,LastName,Username,Password,AccessLevel,Email,IsEnabled) values(@FirstName,@LastName,@FirstName,@Password,@AccessLevel,@Email,@IsEnabled)", u);
            else Db.Exec("update User set FirstName=@FirstName, LastName=@LastName, Password=coalesce(@Password,Password), AccessLevel=@AccessLevel, Email=@Email, IsEnabled=@IsEnabled where Id=@Id", u);
            return true;
        });
    }

    /// <summary>
    /// Shows one row per key in SecurityKeys.Defaults, each with a level box. A change is written
    /// straight to SecurityKey; there is no separate save step.
    /// </summary>
    private UIElement SecurityPage()
    {
        var root = new DockPanel();
        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = L.T("Mgmt.Security"), Style = Ui.Style("Title") });
        head.Children.Add(new TextBlock { Text = L.T("Security.Info"), Style = Ui.Style("MutedText"), FontSize = 13, Margin = new Thickness(0, 4, 0, 12), TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var list = new StackPanel();
        foreach (var key in SecurityKeys.Defaults.Keys)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), MaxWidth = 700, HorizontalAlignment = HorizontalAlignment.Left };
            // Each box starts at the key's current required level from Session.RequiredLevel.
            var cb = new ComboBox { ItemsSource = System.Linq.Enumerable.Range(1, 9).ToList(), SelectedItem = Session.RequiredLevel(key), Width = 90 };
            cb.SelectionChanged += (_, _) =>
            {
                var lv = (int)cb.SelectedItem!;
                // Putting the old value back below fires this handler again with the stored level,
                // which is no change, so it returns before a second warning.
                if (lv == Session.RequiredLevel(key)) return;
                // The user's own level must reach both the new level and the current one. A
                // level-5 user may move a key from 4 to 2 or 5, but not to 6, and cannot change a
                // key set at 7. A refused change puts the old value back.
                if (Session.User.AccessLevel < Math.Max(lv, Session.RequiredLevel(key))) { Ui.Warn(L.T("Security.Denied")); cb.SelectedItem = Session.RequiredLevel(key); return; }
                // Updates only an existing SecurityKey row matched by Name.
                Db.Exec("update SecurityKey set Level=@lvl where Name=@key", new { lvl = lv, key });
            };
            DockPanel.SetDock(cb, Dock.Right);
            row.Children.Add(cb);
            row.Children.Add(new TextBlock { Text = L.T("Key." + key), VerticalAlignment = VerticalAlignment.Center, Width = 560, FontSize = 14 });
            list.Children.Add(row);
        }
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return root;
    }

    // ---------- Paiements ----------
    private UIElement PaymentTypesPage()
    {
        // The type with code LOYALTY is left out of this list; the rest are ordered by Ordinal,
        // with Id breaking ties.
        var page = new ListPage(L.T("Mgmt.PaymentTypes"),
            search => Db.Query<PaymentType>("select * from PaymentType where Name like @t and Code<>'LOYALTY' order by Ordinal, Id", new { t = "%" + search + "%" }),
            Grids.Col(L.T("Common.Name"), "Name", 1, star: true), Grids.Col(L.T("Common.Code"), "Code", 90),
            Grids.Col(L.T("PaymentType.Shortcut"), "Shortcut", 80),
            Grids.Check(L.T("PaymentType.QuickPayment"), "IsQuickPayment", 90), Grids.Check(L.T("PaymentType.CustomerRequired"), "IsCustomerRequired", 110),
            Grids.Check(L.T("PaymentType.ChangeAllowed"), "IsChangeAllowed", 100), Grids.Check(L.T("PaymentType.MarkAsPaid"), "MarkAsPaid", 90),
            Grids.Check(L.T("PaymentType.OpenDrawer"), "OpenCashDrawer", 100), Grids.Check(L.T("Common.Enabled"), "IsEnabled", 70));
        // Shortcut starts as "" so a new record matches the empty first choice of the shortcut
        // box.
        page.Crud(() => EditPayment(new PaymentType { Shortcut = "" }), o => EditPayment((PaymentType)o), o =>
        {
            // A payment type referenced by any payment is not deleted; a warning is shown instead.
            if (Db.Scalar<long>("select count(*) from Payment where PaymentTypeId=@Id", o) > 0) { Ui.Warn(L.T("Common.InUse")); return; }
            Db.Exec("delete from PaymentType where Id=@Id", o);
        });
        return page;
    }

    /// <summary>
    /// Opens the editor for a new (Id 0) or existing payment type and writes it on save. The
    /// shortcut choices are an empty entry, shown as a dash, followed by F1 to F12, with Id holding
    /// the stored text.
    /// </summary>
    internal static void EditPayment(PaymentType p)
        => Editor.Edit(p, L.T("Mgmt.PaymentTypes"), new[]
        {
            new Field("Name", L.T("Common.Name"), FieldKind.Text) { Required = true },
            new Field("Code", L.T("PaymentType.CodeInfo"), FieldKind.Text),
            new Field("Ordinal", L.T("Common.Order"), FieldKind.Int),
            new Field("Shortcut", L.T("PaymentType.Shortcut"), FieldKind.Combo) { Items = new[] { "" }.Concat(Enumerable.Range(1, 12).Select(i => "F" + i)).Select(x => new { Id = x, Name = x == "" ? "—" : x }).ToList() },
            new Field("IsQuickPayment", L.T("PaymentType.QuickPayment"), FieldKind.Bool),
            new Field("IsCustomerRequired", L.T("PaymentType.CustomerRequired"), FieldKind.Bool),
            new Field("IsChangeAllowed", L.T("PaymentType.ChangeAllowed"), FieldKind.Bool),
            new Field("MarkAsPaid", L.T("PaymentType.MarkAsPaid"), FieldKind.Bool),
            new Field("OpenCashDrawer", L.T("PaymentType.OpenDrawer"), FieldKind.Bool),
            new Field("IsFiscal", L.T("PaymentType.Fiscal"), FieldKind.Bool),
            new Field("IsEnabled", L.T("Common.Enabled"), FieldKind.Bool)
        }, () =>
        {
            // Id 0 marks a record not yet stored, so it is inserted; any other Id updates that
            // row. The same rule holds in every editor below. A blank code is stored as "", since
            // the list's Code<>'LOYALTY' drops a NULL one.
            p.Code ??= "";
            if (p.Id == 0) Db.Exec("insert into PaymentType(Name,Code,IsCustomerRequired,IsFiscal,IsChangeAllowed,MarkAsPaid,OpenCashDrawer,IsQuickPayment,IsEnabled,Shortcut,Ordinal) values(@Name,@Code,@IsCustomerRequired,@IsFiscal,@IsChangeAllowed,@MarkAsPaid,@OpenCashDrawer,@IsQuickPayment,@IsEnabled,@Shortcut,@Ordinal)", p);
            else Db.Exec("update PaymentType set Name=@Name,Code=@Code,IsCustomerRequired=@IsCustomerRequired,IsFiscal=@IsFiscal,IsChangeAllowed=@IsChangeAllowed,MarkAsPaid=@MarkAsPaid,OpenCashDrawer=@OpenCashDrawer,IsQuickPayment=@IsQuickPayment,IsEnabled=@IsEnabled,Shortcut=@Shortcut,Ordinal=@Ordinal where Id=@Id", p);
            return true;
        });

    // ---------- Taxes ----------
    private UIElement TaxesPage()
    {
        // Taxes are listed highest rate first, and search matches the name anywhere.
        var page = new ListPage(L.T("Mgmt.Taxes"),
            search => Db.Query<Tax>("select * from Tax where Name like @t order by Rate desc", new { t = "%" + search + "%" }),
            Grids.Col(L.T("Common.Name"), "Name", 1, star: true), Grids.Col(L.T("Tax.Rate"), "Rate", 100, "{0:0.##}%", true),
            Grids.Col(L.T("Common.Code"), "Code", 90), Grids.Check(L.T("Common.Enabled"), "IsEnabled", 80));
        // Delete removes the tax row by its Id.
        page.Crud(() => EditTax(new Tax()), o => EditTax((Tax)o), o => Db.Exec("delete from Tax where Id=@Id", o));
        page.Add(L.T("Tax.AssignAll"), () =>
        {
            // Needs a selected tax and a confirmation that names it.
            if (page.Selected is not Tax t || !Ui.Confirm(L.T("Tax.AssignAllConfirm", t.Name))) return;
            // Clears every product's tax links, then gives each product exactly one link, to the
            // chosen tax. Three products with mixed taxes end with three rows all pointing to it.
            // Both statements run in one Exec call.
            Db.Exec("delete from ProductTax; insert into ProductTax(ProductId,TaxId) select Id, @Id from Product", t);
            Ui.Toast(L.T("Common.Saved"));
        });
        return page;
    }

    internal static void EditTax(Tax t)
        => Editor.Edit(t, L.T("Mgmt.Taxes"), new[]
        {
            new Field("Name", L.T("Common.Name"), FieldKind.Text) { Required = true },
            new Field("Rate", L.T("Tax.Rate") + " (%)", FieldKind.Number),
            new Field("Code", L.T("Common.Code"), FieldKind.Text),
            new Field("IsEnabled", L.T("Common.Enabled"), FieldKind.Bool)
        }, () =>
        {
            // New taxes are stored with IsFixed 0, and the update below leaves IsFixed as it is.
            if (t.Id == 0) Db.Exec("insert into Tax(Name,Rate,Code,IsFixed,IsEnabled) values(@Name,@Rate,@Code,0,@IsEnabled)", t);
            else Db.Exec("update Tax set Name=@Name, Rate=@Rate, Code=@Code, IsEnabled=@IsEnabled where Id=@Id", t);
            return true;
        });

    // ---------- Pays ----------
    private UIElement CountriesPage()
    {
        // Countries are searched by name and listed alphabetically.
        var page = new ListPage(L.T("Mgmt.Countries"),
            search => Db.Query<Country>("select * from Country where Name like @t order by Name", new { t = "%" + search + "%" }),
            Grids.Col(L.T("Common.Name"), "Name", 1, star: true), Grids.Col(L.T("Common.Code"), "Code", 120));
        page.Crud(() => EditCountry(new Country()), o => EditCountry((Country)o), o => Db.Exec("delete from Country where Id=@Id", o));
        return page;
    }

    internal static void EditCountry(Country c)
        => Editor.Edit(c, L.T("Mgmt.Countries"), new[] { new Field("Name", L.T("Common.Name"), FieldKind.Text) { Required = true }, new Field("Code", L.T("Common.Code"), FieldKind.Text) }, () =>
        {
            if (c.Id == 0) Db.Exec("insert into Country(Name,Code) values(@Name,@Code)", c);
            else Db.Exec("update Country set Name=@Name, Code=@Code where Id=@Id", c);
            return true;
        });

    // ---------- Motifs d'annulation & commentaires ----------
    private UIElement VoidReasonsPage() => SimpleNames(L.T("Mgmt.VoidReasons"), "VoidReason", "Name");
    /// <summary>
    /// Item notes and order notes share one page as two tabs, each a generic list over a table
    /// whose text column is Text.
    /// </summary>
    private UIElement CommentsPage()
    {
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = L.T("Comments.Items"), Content = SimpleNames(L.T("Comments.Items"), "ProductComment", "Text") });
        tabs.Items.Add(new TabItem { Header = L.T("Comments.Orders"), Content = SimpleNames(L.T("Comments.Orders"), "OrderNote", "Text") });
        return tabs;
    }

    /// <summary>
    /// Generic list for a table with an Id and one text column. The column is read back as Name so
    /// every such table fits NameRow; for example, ProductComment.Text shows as Name. The table and
    /// column names become part of the SQL text, while search text and values stay parameters.
    /// </summary>
    private static UIElement SimpleNames(string title, string table, string col)
    {
        var page = new ListPage(title,
            search => Db.Query<NameRow>($"select Id, {col} as Name from {table} where {col} like @t order by {col}", new { t = "%" + search + "%" }),
            Grids.Col(L.T("Common.Name"), "Name", 1, star: true));
        page.Crud(() =>
        {
            // Add and edit ask for one line of text. A null or blank answer changes nothing, and
            // the value is trimmed before saving.
            var v = Ui.Ask(title, L.T("Common.Name"));
            if (!string.IsNullOrWhiteSpace(v)) Db.Exec($"insert into {table}({col}) values(@n)", new { n = v.Trim() });
        }, o =>
        {
            var row = (NameRow)o;
            // The prompt is pre-filled with the current name.
            var v = Ui.Ask(title, L.T("Common.Name"), row.Name);
            if (!string.IsNullOrWhiteSpace(v)) Db.Exec($"update {table} set {col}=@n where Id=@Id", new { n = v.Trim(), row.Id });
        }, o => Db.Exec("delete from " + table + " where Id=@Id", o));
        return page;
    }
    /// <summary>
    /// ToString returns Name, so a row shows its name wherever it is turned into text.
    /// </summary>
    public class NameRow { public long Id { get; set; } public string? Name { get; set; } public override string? ToString() => Name; }
    /// <summary>
    /// Row type for the countries page, with the same ToString rule as NameRow.
    /// </summary>
    public class Country { public long Id { get; set; } public string? Name { get; set; } public string? Code { get; set; } public override string? ToString() => Name; }

    // ---------- Fidélité ----------
    private UIElement LoyaltyPage()
    {
        // Loyalty settings form with a read-only list of customers below it.
        var p = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        p.Children.Add(new TextBlock { Text = L.T("Mgmt.Loyalty"), Style = Ui.Style("Title") });
        p.Children.Add(new TextBlock { Text = L.T("Loyalty.Info"), Style = Ui.Style("MutedText"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) });
        // When a setting is unset, the defaults are: disabled, 10 per point, and a point value of
        // 1.
        var en = new CheckBox { Content = L.T("Loyalty.Enabled"), IsChecked = Settings.GetBool("Loyalty.Enabled", false) };
        // Numbers are shown with Fmt.Culture so the text reads back through Fmt.Parse.
        var per = new TextBox { Text = Settings.GetDouble("Loyalty.AmountPerPoint", 10).ToString(Fmt.Culture) };
        var val = new TextBox { Text = Settings.GetDouble("Loyalty.PointValue", 1).ToString(Fmt.Culture) };
        p.Children.Add(en);
        p.Children.Add(new TextBlock { Text = L.T("Loyalty.AmountPerPoint"), Style = Ui.Style("FieldLabel") });
        p.Children.Add(per);
        p.Children.Add(new TextBlock { Text = L.T("Loyalty.PointValue"), Style = Ui.Style("FieldLabel") });
        p.Children.Add(val);
        // All three settings are saved together; Fmt.Parse gets 10 and 1 as fallbacks for the two
        // amounts.
        var save = Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) => { Settings.Set("Loyalty.Enabled", en.IsChecked == true); Settings.Set("Loyalty.AmountPerPoint", Fmt.Parse(per.Text, 10)); Settings.Set("Loyalty.PointValue", Fmt.Parse(val.Text, 1)); Ui.Toast(L.T("Common.Saved")); });
        save.Margin = new Thickness(0, 14, 0, 14); save.HorizontalAlignment = HorizontalAlignment.Left;
        p.Children.Add(save);
        var grid = Grids.New(
            Grids.Col(L.T("Customer.Name"), "Name", 1, star: true), Grids.Col(L.T("Customer.LoyaltyCard"), "LoyaltyCard", 160),
            Grids.Col(L.T("Loyalty.Points"), "Points", 110, "{0:N0}", true));
        // Loaded once when the page is built, so saving settings does not refresh it. It shows
        // customers with points or a card, most points first.
        grid.ItemsSource = Db.Query<Customer>("select * from Customer where Points<>0 or LoyaltyCard is not null order by Points desc");
        grid.Height = 360;
        p.Children.Add(grid);
        return new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ---------- Sociétés ----------
    private UIElement CompanyPage()
    {
        // The shop's details are a single row with Id 1; when that row is missing, a blank record
        // with Id 1 is used.
        var c = Db.One<CompanyRow>("select * from Company where Id=1") ?? new CompanyRow { Id = 1 };
        var p = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var root = new StackPanel { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new TextBlock { Text = L.T("Mgmt.Company"), Style = Ui.Style("Title") });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel(); var right = new StackPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left); grid.Children.Add(right);
        // Maps each property name to its text box; Add fills it and Save reads it back.
        var boxes = new Dictionary<string, TextBox>();
        void Add(StackPanel p2, string prop, string label)
        {
            p2.Children.Add(new TextBlock { Text = label, Style = Ui.Style("FieldLabel") });
            // The property is found by name through reflection, so every prop passed to Add must
            // be a string property of CompanyRow; nameof keeps the names in step.
            var t = new TextBox { Text = (string?)typeof(CompanyRow).GetProperty(prop)!.GetValue(c) };
            boxes[prop] = t; p2.Children.Add(t);
        }
        Add(left, nameof(CompanyRow.Name), L.T("Company.Name"));
        Add(left, nameof(CompanyRow.Address), L.T("Company.Address"));
        Add(left, nameof(CompanyRow.City), L.T("Company.City"));
        Add(left, nameof(CompanyRow.PostalCode), L.T("Company.PostalCode"));
        Add(left, nameof(CompanyRow.Phone), L.T("Company.Phone"));
        Add(left, nameof(CompanyRow.Email), L.T("Company.Email"));
        Add(left, nameof(CompanyRow.Website), L.T("Company.Website"));
        Add(right, nameof(CompanyRow.TaxNumber), L.T("Company.TaxNumber"));
        Add(right, nameof(CompanyRow.ICE), "ICE");
        Add(right, nameof(CompanyRow.CommercialRegister), L.T("Company.RC"));
        Add(right, nameof(CompanyRow.IdentifiantFiscal), L.T("Company.Patente"));
        Add(right, nameof(CompanyRow.BankName), L.T("Company.Bank"));
        Add(right, nameof(CompanyRow.BankAccount), L.T("Company.BankAccount"));
        right.Children.Add(new TextBlock { Text = L.T("Company.Logo"), Style = Ui.Style("FieldLabel") });
        // Ui.Image builds the preview from the stored logo bytes.
        var img = new Image { Height = 90, HorizontalAlignment = HorizontalAlignment.Left, Source = Ui.Image(c.Logo) };
        right.Children.Add(img);
        var logoBtns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        logoBtns.Children.Add(Ui.Btn(L.T("Image.Select"), null, (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            // The new logo lives only in c until Save is pressed, and leaving the page drops it.
            if (dlg.ShowDialog() == true) { c.Logo = Ui.LoadImageFile(dlg.FileName, 400); img.Source = Ui.Image(c.Logo); }
        }, 110));
        // Clearing sets Logo to null, and Save then writes it as null.
        logoBtns.Children.Add(Ui.Btn(L.T("Image.Clear"), null, (_, _) => { c.Logo = null; img.Source = null; }, 110));
        right.Children.Add(logoBtns);
        root.Children.Add(grid);
        var save = Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            // Every box is trimmed and copied back into c, so empty boxes are saved as empty
            // strings, not null.
            foreach (var kv in boxes) typeof(CompanyRow).GetProperty(kv.Key)!.SetValue(c, kv.Value.Text.Trim());
            // Only row 1 is updated; CountryId is not part of this form and stays as stored.
            Db.Exec("update Company set Name=@Name,Address=@Address,City=@City,PostalCode=@PostalCode,Phone=@Phone,Email=@Email,Website=@Website,TaxNumber=@TaxNumber,ICE=@ICE,CommercialRegister=@CommercialRegister,IdentifiantFiscal=@IdentifiantFiscal,BankName=@BankName,BankAccount=@BankAccount,Logo=@Logo where Id=1", c);
            Ui.Toast(L.T("Common.Saved"));
        }, 140);
        save.Margin = new Thickness(0, 18, 0, 0); save.HorizontalAlignment = HorizontalAlignment.Left;
        root.Children.Add(save);
        p.Content = root;
        return p;
    }
    public class CompanyRow
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? TaxNumber { get; set; }
        public string? CommercialRegister { get; set; }
        public string? IdentifiantFiscal { get; set; }
        public string? ICE { get; set; }
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? PostalCode { get; set; }
        public long? CountryId { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Website { get; set; }
        public string? BankAccount { get; set; }
        public string? BankName { get; set; }
        public byte[]? Logo { get; set; }
    }

    // ---------- Base de données ----------
    private UIElement DatabasePage()
    {
        // Database page: shows the file location and offers backup, restore, opening the folder
        // and two levels of reset.
        var p = new StackPanel { MaxWidth = 700, HorizontalAlignment = HorizontalAlignment.Left };
        p.Children.Add(new TextBlock { Text = L.T("Mgmt.Database"), Style = Ui.Style("Title") });
        p.Children.Add(new TextBlock { Text = L.T("Database.Location") + ": " + Db.DbPath, Style = Ui.Style("MutedText"), FontSize = 13, Margin = new Thickness(0, 6, 0, 14), TextWrapping = TextWrapping.Wrap });
        // Makes a left-aligned action button with a shared minimum width that runs f when clicked.
        Button ActionButton(string t, string? style, Action f)
        {
            var b = Ui.Btn(t, style, (_, _) => f(), 0);
            b.HorizontalAlignment = HorizontalAlignment.Left; b.MinWidth = 260; b.Margin = new Thickness(0, 0, 0, 8);
            return b;
        }
        p.Children.Add(ActionButton(L.T("Database.Backup"), "Accent", () =>
        {
            // The suggested file name carries the current date and time down to the minute.
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"todos-backup-{DateTime.Now:yyyyMMdd-HHmm}.db", Filter = "OBDETEC backup|*.db" };
            if (dlg.ShowDialog() == true) { Db.Backup(dlg.FileName); Ui.Ok(L.T("Database.BackupDone")); }
        }));
        p.Children.Add(ActionButton(L.T("Database.Restore"), "Warn", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "OBDETEC backup|*.db" };
            // Stops unless a file was chosen and the user confirmed.
            if (!(dlg.ShowDialog() == true) || !Ui.Confirm(L.T("Database.RestoreConfirm"))) return;
            // The current data is first backed up into the data folder under a name with a
            // seconds-precision timestamp.
            Db.Backup(System.IO.Path.Combine(Db.DataFolder, $"before-restore-{DateTime.Now:yyyyMMddHHmmss}.db"));
            Db.Restore(dlg.FileName);
            Ui.Ok(L.T("Database.RestoreDone"));
            // After the restore, the program is restarted.
            App.Restart();
        }));
        // Opens the data folder in Explorer.
        p.Children.Add(ActionButton(L.T("Database.OpenFolder"), null, () => System.Diagnostics.Process.Start("explorer.exe", Db.DataFolder)));
        p.Children.Add(new TextBlock { Text = L.T("Database.Reset"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 6) });
        p.Children.Add(new TextBlock { Text = L.T("Database.ResetInfo"), Style = Ui.Style("MutedText"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        p.Children.Add(ActionButton(L.T("Database.ResetDocuments"), "Danger", () => Reset(false)));
        p.Children.Add(ActionButton(L.T("Database.ResetAll"), "Danger", () => Reset(true)));
        return p;
    }

    /// <summary>
    /// Wipes data after two confirmations and a backup. With all false it clears documents and
    /// history; with all true it also clears the catalogue and customers.
    /// </summary>
    private static void Reset(bool all)
    {
        // The first prompt's text depends on which reset was chosen.
        if (!Ui.Confirm(L.T(all ? "Database.ResetAllConfirm" : "Database.ResetDocumentsConfirm"))) return;
        // The typed answer must be exactly "RESET", in capitals, or nothing happens.
        if (Ui.Ask(L.T("Database.Reset"), L.T("Database.TypeConfirm")) != "RESET") return;
        // A timestamped backup is written to the data folder before anything is deleted.
        Db.Backup(System.IO.Path.Combine(Db.DataFolder, $"before-reset-{DateTime.Now:yyyyMMddHHmmss}.db"));
        // The documents-only part removes documents, payments, POS orders, voids, starting cash, Z
        // reports, cash-outs and loyalty history. It keeps products and customers, and sets every
        // stock quantity and customer point count to 0.
        var sql = "delete from Payment; delete from DocumentItemTax; delete from DocumentItem; delete from Document; delete from PosOrderItem; delete from PosOrder; delete from PosVoid; delete from StartingCash; delete from ZReport; delete from UserCashOut; delete from LoyaltyTransaction; update Stock set Quantity=0; update Customer set Points=0;";
        // The full reset appends deletes of stock, barcodes, product taxes, promotions, price
        // lists, products, product groups and customers to the same batch.
        if (all) sql += "delete from Stock; delete from Barcode; delete from ProductTax; delete from PromotionItem; delete from Promotion; delete from PriceListItem; delete from PriceList; delete from Product; delete from ProductGroup; delete from Customer;";
        // The whole batch runs as a single Exec call, in the listed order.
        Db.Exec(sql);
        Ui.Ok(L.T("Database.ResetDone"));
    }
}
