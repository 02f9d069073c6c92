/*
 * Builds and runs a modal editor for one business document, then saves it. Open loads the lines
 * and payments, or takes preset lines, and builds the header fields, the item grid, a product
 * search box with a results popup, and a summary panel. It wires every edit back to recalc, which
 * writes the discount controls into the document, calls DocumentService.Compute and redraws the
 * totals. The local functions share the items and payments collections, the document d and the
 * controls, so they must stay inside Open. save copies the header controls into d and hands
 * everything to DocumentService.Save, and the print and close buttons run only after save
 * succeeds. SearchProducts feeds the popup with ranked matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using ObdeTec.Core;

namespace ObdeTec.Views.Management {
/// <summary>
/// All document types in one editor. This is the common core:
///   * product search accepts code / barcode / name,
///   * quantity and price are asked per product, price only shown when it exists on the document,
///   * cart discount with a dropdown for % / currency,
///   * optional expiration date per line for purchase invoices,
///   * stock adjustment additionally has expected qty + counted qty + difference value.
/// </summary>
public static class DocumentEditor {
  /// <summary>
  /// Opens the editor for a new or existing document.
  /// When <paramref name="preset"/> is supplied the items
  /// are used directly instead of being re-loaded from the database.
  /// </summary>
  public static bool Open(Document d, List<DocumentItem> preset = null) {
    // A document counts as new only while its Id is 0; this flag also decides the title suffix,
    // whether rows are loaded, and whether the Print button appears.
    bool isNew = d.Id == 0;
    string title = DocTypes.Name(d.DocumentTypeId) + (isNew ? "" : " — " + d.Number);
    var work = SystemParameters.WorkArea;
    // The width is capped at 1500 or the work area width minus 20, whichever is smaller, so on a
    // 1366-wide screen the window is 1346 wide.
    var (w, body, actions) = Ui.Frame(title, Math.Min(1500, work.Width - 20), work.Height - 20);
    // Maximisable — used on small screens so all the totals and buttons stay within reach.
    w.ResizeMode = ResizeMode.CanResize;

    // Preset lines win over both sources, so a preset on an existing document replaces its stored
    // lines in the editor rather than merging with them.
    var items = new ObservableCollection<DocumentItem>(preset ?? (isNew ? new List<DocumentItem>() : DocumentService.LoadItems(d.Id)));
    var payments = new ObservableCollection<Payment>(isNew ? new List<Payment>() : DocumentService.LoadPayments(d.Id));
    var taxes = Db.Query<Tax>("select * from Tax where IsEnabled=1");
    bool usesCost = DocTypes.UsesCost(d.DocumentTypeId);
    bool supplier = DocTypes.IsSupplierDoc(d.DocumentTypeId);
    bool inventory = d.DocumentTypeId == DocTypes.InventoryCount;

    var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
    // The partner query also matches the document's current CustomerId, so an existing document
    // still shows its partner even when that partner no longer has the supplier or customer flag.
    var partners = Db.Query<Customer>(supplier
      ? "select * from Customer where IsSupplier=1 or Id=@CustomerId order by Name"
      : "select * from Customer where IsCustomer=1 or Id=@CustomerId order by Name", d);
    // The placeholder row has Id 0, and save maps that value back to no partner (null).
    partners.Insert(0, new Customer { Id = 0, Name = "—" });
    var partner = new ComboBox { ItemsSource = partners, DisplayMemberPath = "Name", SelectedValuePath = "Id",
                                 SelectedValue = d.CustomerId ?? 0,
                                 IsTextSearchEnabled = true };
    var date = new DatePicker { SelectedDate = d.Date };
    var due = new DatePicker { SelectedDate = d.DueDate };
    var ext = new TextBox { Text = d.ExternalNumber };
    var paid = new CheckBox { Content = L.T("Document.Paid"), IsChecked = d.Paid, Margin = new Thickness(0, 24, 0, 0) };

    // Labelled header field. For inventory the partner, due date and paid toggle are omitted.
    FrameworkElement field(string label, FrameworkElement e, double width = 170) {
      // Each field is wrapped in a fixed-width labelled panel and added straight to head, so the
      // order of the calls below is the order on screen.
      var p = new StackPanel { Width = width, Margin = new Thickness(0, 0, 12, 0) };
      p.Children.Add(new TextBlock { Text = label, Style = Ui.Style("FieldLabel") });
      p.Children.Add(e);
      head.Children.Add(p);
      return e;
    }
    if (!inventory) field(supplier ? L.T("Document.Supplier") : L.T("Order.Customer"), partner, 280);
    field(L.T("Document.Date"), date, 150);
    if (!inventory) field(L.T("Document.DueDate"), due, 150);
    field(L.T("Document.ExternalNumber"), ext, 160);
    if (!inventory) head.Children.Add(paid);

    var grid = new DataGrid { IsReadOnly = false };
    grid.ItemsSource = items;
    grid.SelectionMode = DataGridSelectionMode.Single;
    grid.CanUserAddRows = false;

    var totals = new StackPanel();
    // Index 0 is a percentage and index 1 is an amount in the shop currency; the index is stored
    // as d.DiscountType by recalc.
    var discType = new ComboBox { ItemsSource = new[] { "%", Settings.Currency }, SelectedIndex = d.DiscountType, Width = 70 };
    // Left-to-right flow keeps the number readable even when the window lays out right to left.
    var disc = new TextBox { Text = d.Discount.ToString("0.##", Fmt.Culture), FlowDirection = FlowDirection.LeftToRight };
    var payGrid = Grids.New(
      Grids.Col(L.T("Payment.Type"), "PaymentTypeName", 1, null, false, true),
      Grids.Col(L.T("Document.Date"), "Date", 80, "{0:dd/MM/yy}", false, false),
      Grids.Col(L.T("Cash.Amount"), "Amount", 80, "{0:N2}", true, false));
    payGrid.ItemsSource = payments; payGrid.Height = 160;
    // Every grid column is made here with a PropertyChanged binding in Fmt.Culture, so each
    // keystroke reaches the bound line and parsing follows the same culture as the rest of the
    // display.
    DataGridTextColumn Col(string h, string path, double width, string fmt = null, bool ro = false, bool star = false) {
      var b = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ConverterCulture = Fmt.Culture};
      if (fmt != null) b.StringFormat = fmt;
      // Editing template — base-style, with padding so the cursor doesn't sit on the text.
      var et = new Style(typeof(TextBox), (Style)Application.Current.FindResource(typeof(TextBox)));
      et.Setters.Add(new Setter(TextBox.PaddingProperty, new Thickness(2)));
      et.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
      var c = new DataGridTextColumn { Header = h, Binding = b, IsReadOnly = ro,
        Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : width,
        MinWidth = star ? 160 : 0, EditingElementStyle = et };
      // Only formatted, numeric columns are centred; text columns keep the default alignment.
      if (fmt != null) Grids.Center(c);
      return c;
    }

    // ---- product search
    var search = new TextBox();
    var resultsList = new ListBox { MaxHeight = 320, MinWidth = 420, FontSize = 15 };
    // StaysOpen false lets a click outside close the popup without picking anything.
    var popup = new Popup { PlacementTarget = search, Placement = PlacementMode.Bottom, StaysOpen = false,
      Child = new Border { BorderBrush = Ui.Res("AccentBrush"), BorderThickness = new Thickness(1), Background = Ui.Res("Panel"),
        Child = resultsList } };

    var addBtn = Ui.Btn("+ " + L.T("Document.AddItem"), "Accent",
      delegate { addByText(); }, 0);
    var browseBtn = Ui.Btn(L.T("Document.Browse"), null,
      delegate { pickProduct(); }, 0);
    DockPanel.SetDock(addBtn, Dock.Right); DockPanel.SetDock(browseBtn, Dock.Right);
    var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
    line.Children.Add(addBtn);
    line.Children.Add(browseBtn);
    // Inventory: one click fills the list with every product (all stocks).
    if (inventory) {
      var all = Ui.Btn(L.T("Document.LoadAllProducts"), null,
        delegate { loadAllProducts(); }, 0);
      DockPanel.SetDock(all, Dock.Right);
      line.Children.Add(all);
    }
    line.Children.Add(new TextBlock { Text = L.T("Document.SearchProduct") + "  ", VerticalAlignment = VerticalAlignment.Center });
    line.Children.Add(search);

    grid.Columns.Add(Col(L.T("Product.Code"), "ProductCode", 70, ro: true));
    grid.Columns.Add(Col(L.T("Product.Name"), "ProductName", 0, ro: true, star: true));
    grid.Columns.Add(Col(L.T("Product.Unit"), "Unit", 50, ro: true));
    // Expected quantity is read-only because it is copied from stock when the line is created.
    if (inventory) grid.Columns.Add(Col(L.T("Document.Expected"), "ExpectedQuantity", 100, "{0:0.###}", ro: true));
    // For inventory this one Quantity column holds the counted amount, which recalc compares with
    // ExpectedQuantity.
    grid.Columns.Add(Col(inventory ? L.T("Document.Counted") : L.T("Order.Quantity"), "Quantity", 75, "{0:0.###}"));
    if (!inventory) {
      grid.Columns.Add(Col(usesCost ? L.T("Document.UnitCost") : L.T("Order.Price"), "Price", 90, "{0:0.00##}"));
      grid.Columns.Add(Col(L.T("Order.Discount") + " %", "Discount", 65, "{0:0.##}"));
      grid.Columns.Add(Col(L.T("Order.Tax"), "TaxNames", 85, ro: true));
      grid.Columns.Add(Col(L.T("Order.TotalBeforeTax"), "TotalBeforeTax", 95, "{0:N2}", ro: true));
      grid.Columns.Add(Col(L.T("Order.Total"), "Total", 95, "{0:N2}", ro: true));
    }
    // Expiration date per line — purchase invoices only (and only if enabled).
    if (d.DocumentTypeId == DocTypes.Purchase && Settings.GetBool("ExpirationDate.Enabled", true)) {
      // The templates are parsed from XAML so the cell shows a formatted date and editing uses a
      // DatePicker bound with PropertyChanged.
      grid.Columns.Add(new DataGridTemplateColumn {
        Header = L.T("Document.Expiration"), Width = 110,
        CellTemplate = (DataTemplate)XamlReader.Parse(
          "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"+
          "<TextBlock VerticalAlignment='Center' Text='{Binding ExpirationDate, StringFormat=dd/MM/yyyy}'/></DataTemplate>"),
        CellEditingTemplate = (DataTemplate)XamlReader.Parse(
          "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"+
          "<DatePicker SelectedDate='{Binding ExpirationDate, UpdateSourceTrigger=PropertyChanged}'/></DataTemplate>")
      });
    }

    // CellEditEnding fires before the edited value is committed, so recalc is queued at Background
    // priority to run after the commit and see the new value.
    grid.CellEditEnding += delegate { grid.Dispatcher.BeginInvoke(new Action(recalc), System.Windows.Threading.DispatcherPriority.Background); };
    // The check on TextBox keeps Delete working as a text key while a cell is being edited.
    grid.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
      // Delete removes the selected line, unless the key comes from a cell being edited.
      if (e.Key == Key.Delete && grid.SelectedItem is DocumentItem i && !(e.OriginalSource is TextBox))
        { items.Remove(i); recalc(); e.Handled = true; }
    };

    var summary = new StackPanel { Width = 280, Margin = new Thickness(12, 0, 0, 0) };
    if (!inventory) {
      summary.Children.Add(new TextBlock { Text = L.T("Document.CartDiscount"), Style = Ui.Style("FieldLabel") });
      var discLine = new DockPanel();
      DockPanel.SetDock(discType, Dock.Right); discLine.Children.Add(discType); discLine.Children.Add(disc);
      summary.Children.Add(discLine);
      // The cart discount is applied when the box loses focus, not on every keystroke, while a
      // change of discount type applies at once.
      disc.LostFocus += delegate { recalc(); };
      discType.SelectionChanged += delegate { recalc(); };
    }
    summary.Children.Add(totals);
    // Payment history — not for inventory or proformas.
    if (!inventory && d.DocumentTypeId != DocTypes.Proforma) {
      summary.Children.Add(new TextBlock { Text = L.T("Document.Payments"), Style = Ui.Style("FieldLabel"), Margin = new Thickness(0, 14, 0, 4) });
      summary.Children.Add(payGrid);
      var payLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
      payLine.Children.Add(Ui.Btn("+ " + L.T("Document.AddPayment"), null, delegate { addPayment(); }, 0));
      payLine.Children.Add(Ui.Btn("✕", "Danger", delegate { removePayment(); }, 40));
      summary.Children.Add(payLine);
    }
    summary.Children.Add(new TextBlock { Text = L.T("Document.Note"), Style = Ui.Style("FieldLabel"), Margin = new Thickness(0, 12, 0, 3) });
    var note = new TextBox { Text = d.Note, AcceptsReturn = true, Height = 60, TextWrapping = TextWrapping.Wrap,
                             VerticalContentAlignment = VerticalAlignment.Top };
    summary.Children.Add(note);
    summary.Children.Add(new TextBlock { Text = L.T("Document.InternalNote"), Style = Ui.Style("FieldLabel") });
    var inote = new TextBox { Text = d.InternalNote, AcceptsReturn = true, Height = 50, TextWrapping = TextWrapping.Wrap,
                              VerticalContentAlignment = VerticalAlignment.Top };
    summary.Children.Add(inote);

    var mid = new DockPanel();
    DockPanel.SetDock(head, Dock.Top);   mid.Children.Add(head);
    // The summary scrolls on its own so totals, payments and notes stay reachable on short
    // screens.
    var scroll = new ScrollViewer { Content = summary, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    DockPanel.SetDock(scroll, Dock.Right); mid.Children.Add(scroll);
    // Add/search toolbar sits right above the item list it acts on.
    DockPanel.SetDock(line, Dock.Top);     mid.Children.Add(line);
    mid.Children.Add(grid);
    body.Child = mid;

    // Every change of the search text runs a database search and rebuilds the popup.
    search.TextChanged += delegate { openPopup(); };
    // While the popup is open, arrow keys move through its results and Escape closes it.
    search.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
      if (popup.IsOpen) {
        if (e.Key == Key.Down) {
          // The index stops at the last result; with 3 results and index 2 it stays at 2.
          resultsList.SelectedIndex = Math.Min(resultsList.Items.Count - 1, resultsList.SelectedIndex + 1);
          resultsList.ScrollIntoView(resultsList.SelectedItem); e.Handled = true;
        } else if (e.Key == Key.Up) {
          resultsList.SelectedIndex = Math.Max(0, resultsList.SelectedIndex - 1);
          resultsList.ScrollIntoView(resultsList.SelectedItem); e.Handled = true;
        } else if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; }
      }
    };
    // A mouse click on a result adds that product, like Enter does.
    resultsList.MouseUp += delegate { pickSelection(); };
    resultsList.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Enter) { pickSelection(); e.Handled = true; } };
    // Enter in the search box adds the typed code / barcode (or the highlighted result).
    search.KeyDown += delegate(object s, KeyEventArgs e) {
      if (e.Key == Key.Enter) { addByText(); e.Handled = true; }
    };

    void addByText() {
      // With an empty term, Enter or the add button opens the full product picker instead.
      string term = search.Text.Trim();
      if (term.Length == 0) { pickProduct(); return; }
      // Exact barcode first, then exact product code.
      long? id = Db.Scalar<long?>("select ProductId from Barcode where Value=@t", new { t = term })
              ?? Db.Scalar<long?>("select Id from Product where Code=@t", new { t = term });
      if (id.HasValue) {
        popup.IsOpen = false;
        addProduct(Db.One<Product>("select * from Product where Id=@pid", new { pid = id }));
        return;
      }
      // Otherwise the popup's highlighted candidate.
      if (popup.IsOpen && resultsList.SelectedItem != null) { pickSelection(); return; }
      Ui.Toast(L.T("Order.NotFound", term));
    }

    void pickProduct() {
      // The picker lists only enabled products, showing code, name and sale price.
      var p = Ui.Pick(L.T("Document.SelectProduct"), Db.Query<Product>("select * from Product where IsEnabled=1 order by Name"), x => x.Code + "  —  " + x.Name + "  (" + Fmt.Money(x.Price) + ")");
      if (p != null) addProduct(p);
    }

    /// <summary>Adds every enabled non-service product that isn't already on the list.</summary>
    void loadAllProducts() {
      // Products with no Stock row get quantity 0 through the left join and coalesce.
      var all = Db.Query<Product>("select p.*, coalesce(s.Quantity,0.0) as Quantity from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and p.IsEnabled=1 order by p.Name");
      foreach (var p in all) {
        // Products already on the list are skipped, so counts already entered are not overwritten.
        if (items.All(i => i.ProductId != p.Id)) items.Add(newItem(p));
      }
      recalc();
    }

    /// <summary>Line template built from a product.</summary>
    DocumentItem newItem(Product p) {
      var taxes = Db.Query<Tax>("select t.* from Tax t join ProductTax pt on pt.TaxId=t.Id where pt.ProductId=@Id", p);
      // The line keeps a copy of the product's stock as the expected quantity.
      double inStock = Db.Scalar<double?>("select Quantity from Stock where ProductId=@Id", p) ?? 0;
      return new DocumentItem {
        ProductId = p.Id, ProductCode = p.Code, ProductName = p.Name, Unit = p.Unit,
        Quantity = inventory ? inStock : 1,
        ExpectedQuantity = inStock,
        Price = usesCost ? (p.LastPurchasePrice > 0 ? p.LastPurchasePrice : p.Cost) : p.Price,
        ProductCost = p.Cost,
        Taxes = taxes
      };
    }

    /// <summary>Adds one product (or merges into existing line) and prompts for the details.</summary>
    void addProduct(Product p) {
      // Only the first line for the product is reused, so a product never gets a second line
      // through this path.
      var existing = items.FirstOrDefault(i => i.ProductId == p.Id);
      DocumentItem item = existing ?? newItem(p);
      // One prompt, quantity + price together. Inventory prices aren't asked for.
      var answer = QuantityPrice.Ask(p.Name,
        inventory ? L.T("Document.Counted") : L.T("Order.Quantity"), inventory ? item.Quantity : 1,
        inventory ? null : (usesCost ? L.T("Document.UnitCost") : L.T("Order.Price")), item.Price,
        inventory ? null : existing != null ? L.T("Document.AlreadyInList", Fmt.Qty(existing.Quantity)) : null,
        p.PackSize);
      // A null answer means the prompt was cancelled: nothing is added and focus goes back to the
      // search box.
      if (answer == null) { search.Focus(); return; }

      // New lines are added only after the prompt is confirmed, so cancelling never leaves an
      // empty line behind.
      if (existing == null) { item.Quantity = answer.Value.qty; items.Add(item); }
      else item.Quantity = inventory ? answer.Value.qty : item.Quantity + answer.Value.qty;
      // Inventory lines keep the price set in newItem, because no price is asked for.
      if (!inventory) item.Price = answer.Value.price;

      grid.SelectedItem = item; grid.ScrollIntoView(item);
      recalc(); search.Clear(); search.Focus();
    }

    /// <summary>Fills the popup with matches and keeps it closed when there's nothing to pick.</summary>
    void openPopup() {
      var list = SearchProducts(search.Text.Trim());
      resultsList.Items.Clear();
      foreach (var p in list) {
        resultsList.Items.Add(new ListBoxItem { Tag = p,
          Content = p.Code + "   " + p.Name + "   —   " + Fmt.Money(usesCost ? (p.LastPurchasePrice > 0 ? p.LastPurchasePrice : p.Cost) : p.Price)
                  + "   (" + L.T("Stock.Quantity") + ": " + Fmt.Qty(p.Quantity) + ")" });
      }
      // The popup is at least 420 wide and grows with the search box.
      popup.Width = Math.Max(420, search.ActualWidth);
      popup.IsOpen = list.Count > 0;
      // The first result is preselected so that Enter in the search box picks it when no exact
      // code matches.
      if (list.Count > 0) resultsList.SelectedIndex = 0;
    }

    void pickSelection() {
      // Results carry their Product in Tag; anything else selected is ignored.
      if (resultsList.SelectedItem is ListBoxItem { Tag: Product p }) { popup.IsOpen = false; addProduct(p); }
    }

    /// <summary>Recomputes the document, cart discount included, and refreshes the totals panel.</summary>
    void recalc() {
      // The discount controls are written into d first, so Compute works from what is on screen.
      d.Discount = Fmt.Parse(disc.Text); d.DiscountType = discType.SelectedIndex;
      // The totals shown below are read from d after this call, so Compute must run before them.
      DocumentService.Compute(d, items.ToList());
      // Each line is refreshed so the grid's computed columns show the new values.
      foreach (var i in items) i.Refresh();
      // The totals panel is rebuilt from scratch on every recalc.
      totals.Children.Clear();
      if (inventory) {
        // Counted differs from expected — value of the difference, using the stock cost.
        totalLine(L.T("Document.Lines"), items.Count.ToString());
        // Expected 10 and counted 8 gives a difference of -2; at a cost of 3 the value line below
        // shows -6.
        totalLine(L.T("Document.Difference"), Fmt.Qty(items.Sum(i => i.Quantity - i.ExpectedQuantity)));
        totalLine(L.T("Document.DifferenceValue"), Fmt.Money(items.Sum(i => (i.Quantity - i.ExpectedQuantity) * i.ProductCost)), true);
        return;
      }
      totalLine(L.T("Order.TotalBeforeTax"),           Fmt.Money(d.TotalBeforeTax));
      totalLine(L.T("Order.Tax"),                      Fmt.Money(d.Tax));
      totalLine(L.T("Order.Total"),                    Fmt.MoneyC(d.Total), true);
      // Paid and balance rows appear only once a payment exists; a total of 100 with 60 paid shows
      // a balance of 40.
      double paid = payments.Sum(p => p.Amount);
      if (payments.Count > 0) {
        totalLine(L.T("Document.PaidAmount"), Fmt.Money(paid));
        totalLine(L.T("Payment.Balance"), Fmt.Money(d.Total - paid));
      }
    }
    void totalLine(string l, string v, bool b = false) {
      var p = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
      var t = new TextBlock { Text = v, FontWeight = b ? FontWeights.Bold : FontWeights.Normal, FontSize = b ? 20 : 14 };
      DockPanel.SetDock(t, Dock.Right);
      p.Children.Add(t);
      p.Children.Add(new TextBlock { Text = l, Foreground = Ui.Res("Muted"), VerticalAlignment = VerticalAlignment.Center });
      totals.Children.Add(p);
    }

    // The first recalc fills the totals panel before the window is shown.
    recalc();

    bool save() {
      // Committing the row first moves any value still being typed into its line before the checks
      // and the save.
      grid.CommitEdit(DataGridEditingUnit.Row, true);
      if (items.Count == 0) { Ui.Warn(L.T("Document.NoItems")); return false; }
      // SelectedValue is a boxed long, and the placeholder Id 0 becomes null.
      d.CustomerId = partner.SelectedValue as long? is > 0 ? (long?)partner.SelectedValue : null;
      if (DocTypes.IsSupplierDoc(d.DocumentTypeId) && d.CustomerId == null) {
        // Proceed without a supplier only if the user acknowledges it.
        if (!Ui.Confirm(L.T("Document.NoSupplier")))
          return false;
      }
      // Preserve an existing document's time — the picker only yields a date
      d.Date = (date.SelectedDate ?? DateTime.Now).Date + (isNew ? DateTime.Now.TimeOfDay : d.Date.TimeOfDay);
      d.DueDate = due.SelectedDate; d.ExternalNumber = ext.Text.Trim(); d.Note = note.Text; d.InternalNote = inote.Text;
      // Inventory documents are always stored as paid, since they have no paid toggle.
      d.Paid = inventory || paid.IsChecked == true;
      // The last recalc makes sure the stored totals match the final lines and discount.
      recalc();
      try {
        DocumentService.Save(d, items.ToList(), payments.ToList());
      } catch (Exception ex) {
        // On a failed save the message is shown and the editor stays open with all edits intact.
        Ui.Error(ex.Message);
        return false;
      }
      return true;
    }
    void addPayment() {
      recalc();
      // Payment types with code LOYALTY are left out of the choice.
      var t = Ui.Pick(L.T("Payment.Type"), Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 and Code<>'LOYALTY' order by Ordinal"));
      if (t == null) return;
      // The suggested amount is the open balance rounded to 2 decimals; a total of 100 with 30
      // paid suggests 70.
      double balance = Math.Round(d.Total - payments.Sum(p => p.Amount), 2);
      var full = NumberDialog.Ask(L.T("Cash.Amount"), t.Name, balance, true, false);
      if (full == null) return;
      payments.Add(new Payment { PaymentTypeId = t.Id, PaymentTypeName = t.Name, Amount = full.Value,
                                 Date = DateTime.Now, UserId = Session.User.Id });
      // The 0.001 tolerance lets sums with rounding leftovers tick Paid; 99.9995 against a total
      // of 100 counts as fully paid.
      if (payments.Sum(p => p.Amount) >= d.Total - 0.001) paid.IsChecked = true;
      recalc();
    }
    void removePayment() {
      // Only the payment selected in the payment grid is removed, and nothing happens without a
      // selection.
      if (payGrid.SelectedItem is Payment p) { payments.Remove(p); recalc(); }
    }

    // Print is offered only for existing documents; it saves first so the printout matches the
    // editor, and it leaves the window open.
    if (!isNew)
      actions.Children.Add(Ui.Btn(L.T("Btn.Print"), null, delegate {
        if (save()) Printer.ShowDocument(d.Id, d.Number, Printer.Paper.A4); }, 110));
    actions.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, delegate { w.DialogResult = false; }, 110));
    // Save and print closes the window only after both saving and printing have run.
    actions.Children.Add(Ui.Btn(L.T("Btn.SaveAndPrint"), null, delegate { if (save()) { Printer.ShowDocument(d.Id, d.Number, Printer.Paper.A4); w.DialogResult = true; } }, 140));
    actions.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", delegate { if (save()) w.DialogResult = true; }, 110));
    w.Loaded += delegate {
      // A new supplier document without a supplier asks for one up front.
      if (isNew && supplier && d.CustomerId == null && preset == null) {
        var chosen = SupplierPicker.Ask();
        if (chosen != null) {
          if (!partners.Any(x => x.Id == chosen.Id)) {
            partners.Add(chosen);
            // ItemsSource is reset so the combo picks up the added supplier before it is selected.
            partner.ItemsSource = null; partner.ItemsSource = partners;
          }
          partner.SelectedValue = chosen.Id;
        }
      }
      search.Focus();
    };
    // The dialog result is true only when Save or Save and print succeeded, and only then does
    // Pos.LoadProducts run.
    bool? r = w.ShowDialog();
    if (r == true) Pos.LoadProducts();
    return r == true;
  }

  /// <summary>
  /// Product search for the popup: exact code or barcode first, then names starting
  /// with the term, then the rest; at most 30 rows.
  /// </summary>
  internal static List<Product> SearchProducts(string t) {
    // An empty term returns no rows without a query, which keeps the popup closed.
    if (t.Length == 0) return new List<Product>();
    // Names match anywhere in the text, while codes and barcodes match by prefix; rank 0 is an
    // exact code or barcode, 1 a name starting with the term, 2 the rest, with ties by name, so
    // for "12" a product coded 12 comes before one named "12 pack".
    return Db.Query<Product>(@"select p.*, coalesce(s.Quantity,0.0) as Quantity from Product p left join Stock s on s.ProductId=p.Id
                where p.IsEnabled=1 and (p.Code=@t or p.Code like @start or p.Name like @any or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value like @start))
                order by case when p.Code=@t or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value=@t) then 0 when p.Name like @start then 1 else 2 end, p.Name limit 30",
      new { t, start = t + "%", any = "%" + t + "%" });
  }
}

}
