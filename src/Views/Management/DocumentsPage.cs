/*
 * Builds a document browser whose filter bar (type, period, paid status) and the list's search
 * text feed a single SQL query in Load, which also fills the totals line and shows or hides the
 * product-match columns. Every action reads the grid's current or selected rows and calls Reload
 * afterwards, so the query, the totals and the column visibility are refreshed together. Deleting
 * one or many documents asks for confirmations and an admin code first, and bulk deletion backs up
 * a local database before it starts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeTec.Core;
using static ObdeTec.Core.Ui;

namespace ObdeTec.Views.Management;

/// <summary>Documents: filter by type/period/customer, view, re-print.</summary>
public class DocumentsPage : DockPanel
{
    readonly ComboBox _type = new() { Width = 180, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    readonly DatePicker _from = new DatePicker { SelectedDate = DateTime.Today.AddDays(-30), Width = 130 }, _to = new DatePicker { SelectedDate = DateTime.Today, Width = 130 };
    readonly ComboBox _paid = new() { Width = 120 };
    readonly ListPage _list;
    readonly TextBlock _sum = new() { FontSize = 14, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    DataGridTextColumn? _matchCol;
    DataGridTextColumn? _matchTotalCol;

    public DocumentsPage()
    {
        // The "all" entry uses 0L so that its SelectedValue is a long, which Load's pattern test
        // accepts and passes as @type=0, the query's "every type" case.
        var items = new List<object> { new { Id = 0L, Name = L.T("Common.All") } };
        items.AddRange(DocTypes.All.Select(t => new { Id = t, Name = DocTypes.Name(t) }));
        _type.ItemsSource = items; _type.SelectedIndex = 0;
        // The order of these entries is significant: Load passes SelectedIndex as @paid, so 0
        // means all, 1 means Paid=1 and 2 means Paid=0.
        _paid.ItemsSource = new[] { L.T("Common.All"), L.T("Document.Paid"), L.T("Document.Unpaid") }; _paid.SelectedIndex = 0;

        var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Adds each label and control in sequence, so the filters appear in the order they are
        // added below.
        void AddFilter(string l, FrameworkElement e) { filters.Children.Add(new TextBlock { Text = l + " ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }); filters.Children.Add(e); }
        AddFilter(L.T("Document.Type"), _type); AddFilter(L.T("Period.From"), _from); AddFilter(L.T("Period.To"), _to); AddFilter(L.T("Document.Paid"), _paid);
        var refresh = Btn(L.T("Btn.Refresh"), "Accent", (_, _) => _list.Reload(), 100);
        refresh.Margin = new Thickness(8, 0, 0, 0);
        filters.Children.Add(refresh);

        // The two match columns are captured while the column array is built, so Load can collapse
        // them when no search is active.
        _list = new ListPage(L.T("Mgmt.Documents"), Load, new DataGridColumn[]
        {
            Grids.Col(L.T("Document.Number"), nameof(Document.Number), 130),
            Grids.Col(L.T("Document.Type"), nameof(Document.TypeName), 120),
            Grids.Col(L.T("Document.Date"), nameof(Document.Date), 150, "{0:dd/MM/yyyy HH:mm}"),
            Grids.Col(L.T("Document.Partner"), nameof(Document.CustomerName), 2, null, false, true),
            _matchCol = Grids.Col(L.T("Document.MatchQty"), nameof(Document.MatchQty), 90, "{0:0.###}", true),
            _matchTotalCol = Grids.Col(L.T("Document.MatchTotal"), nameof(Document.MatchTotal), 100, "{0:N2}", true),
            Grids.Col(L.T("Document.ExternalNumber"), nameof(Document.ExternalNumber), 110),
            Grids.Col(L.T("Order.User"), nameof(Document.UserName), 110),
            Grids.Col(L.T("Order.TotalBeforeTax"), nameof(Document.TotalBeforeTax), 100, "{0:N2}", true),
            Grids.Col(L.T("Order.Tax"), nameof(Document.Tax), 80, "{0:N2}", true),
            Grids.Col(L.T("Order.Total"), nameof(Document.Total), 100, "{0:N2}", true),
            Grids.Check(L.T("Document.Paid"), nameof(Document.Paid), 60)
        });
        // Extended selection also lets Mark paid update several documents at once.
        _list.Grid.SelectionMode = DataGridSelectionMode.Extended;   // multi-select for delete

        foreach (var t in DocTypes.All)
            if (t != DocTypes.Refund) { _list.Add("+ " + DocTypes.Name(t), () => { if (DocumentEditor.Open(new Document { DocumentTypeId = t, UserId = Session.User.Id }, null)) _list.Reload(); }, t == DocTypes.Purchase ? "Accent" : null); }
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        void AddAction(string text, Action a, string? style = null)
        { var b = Btn(text, style, (_, _) => a()); b.Margin = new Thickness(0, 0, 6, 0); actions.Children.Add(b); }
        AddAction(L.T("Btn.Edit"), () => { if (_list.Selected is Document d && DocumentEditor.Open(DocumentService.Load(d.Id), null)) _list.Reload(); });
        _list.Grid.MouseDoubleClick += (_, _) => { if (_list.Selected is Document d && DocumentEditor.Open(DocumentService.Load(d.Id), null)) _list.Reload(); };   // פתיחה
        AddAction(L.T("Btn.Print"), () => { if (_list.Selected is Document d) Printer.ShowDocument(d.Id, d.Number, Printer.Paper.A4); });
        AddAction(L.T("History.Reprint"), () => { if (_list.Selected is Document d) Printer.PrintReceipt(d.Id, true); });
        AddAction(L.T("Document.Convert"), Convert);
        // Each selected document is updated on its own, and the list reloads once after the last
        // one.
        AddAction(L.T("Document.MarkPaid"), () => { foreach (Document d in _list.Grid.SelectedItems) Db.Exec("update Document set Paid=1 where Id=@Id", d); _list.Reload(); });
        // Exports every row currently loaded in the grid, not only the selected rows, by passing
        // their ids to the in-list query.
        AddAction(L.T("Btn.Export"), () => Csv.Export(Db.Table("select d.Number, d.Date, c.Name as Partner, d.ExternalNumber, d.TotalBeforeTax, d.Tax, d.Total, d.Paid from Document d left join Customer c on c.Id=d.CustomerId where d.Id in @ids", new { ids = _list.Grid.Items.Cast<Document>().Select(x => x.Id) }), "documents"));
        AddAction(L.T("Btn.Delete"), Delete, "Danger");
        AddAction("🗑  " + L.T("Document.DeleteAll"), DeleteAll, "Danger");

        // toolbar in two rows: filters and actions
        var toolbar = new StackPanel();
        toolbar.Children.Add(filters);
        toolbar.Children.Add(actions);
        // Positions 2 and 3 place the toolbar and the totals line among the list's own children,
        // and their Top and Bottom docking keeps them above and below the grid.
        _list.Children.Insert(2, toolbar);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_sum, Dock.Bottom);
        _list.Children.Insert(3, _sum);
        Children.Add(_list);
        // Only type and paid status reload on change; new From/To dates take effect when Refresh
        // is pressed or a reload happens.
        _type.SelectionChanged += (_, _) => _list.Reload();
        _paid.SelectionChanged += (_, _) => _list.Reload();
        _list.Reload();
    }

    IEnumerable<Document> Load(string s)
    {
        if (_type is null) return new List<Document>();
        // A null or non-long selection falls back to 0, which means all types.
        var t = _type.SelectedValue is long v ? v : 0L;
        s = (s ?? "").Trim();
        // Text search uses LIKE with %s% on number, partner, external number and product name, but
        // needs an exact match on product code or barcode. MatchQty and MatchTotal stay null
        // without search text, so documents match on their header alone. Only the 5000 newest rows
        // are returned.
        var rows = Db.Query<Document>(@"select d.*, c.Name as CustomerName, trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as UserName,
              case when @s='' then null else (select sum(i.Quantity) from DocumentItem i join Product p on p.Id=i.ProductId where i.DocumentId=d.Id and (p.Name like @t or p.Code=@s or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value=@s))) end as MatchQty,
              case when @s='' then null else (select sum(i.Total) from DocumentItem i join Product p on p.Id=i.ProductId where i.DocumentId=d.Id and (p.Name like @t or p.Code=@s or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value=@s))) end as MatchTotal
            from Document d left join Customer c on c.Id=d.CustomerId left join User u on u.Id=d.UserId
            where (@type=0 or d.DocumentTypeId=@type) and d.Date>=@from and d.Date<@to and (@paid=0 or (@paid=1 and d.Paid=1) or (@paid=2 and d.Paid=0))
              and (@s='' or d.Number like @t or ifnull(c.Name,'') like @t or ifnull(d.ExternalNumber,'') like @t
                   or exists(select 1 from DocumentItem i join Product p on p.Id=i.ProductId where i.DocumentId=d.Id and (p.Name like @t or p.Code=@s or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value=@s))))
            order by d.Date desc limit 5000",
            new { type = t, from = Fmt.D(_from.SelectedDate ?? DateTime.Today.AddYears(-10)), to = Fmt.D((_to.SelectedDate ?? DateTime.Today).AddDays(1)), paid = _paid.SelectedIndex, t = "%" + s + "%", s = s });
        // Only searched rows with a product match have a MatchQty, so an empty list here means no
        // search or no product hits.
        var matched = rows.Where(x => x.MatchQty.HasValue).ToList();
        if (_matchCol is not null) _matchCol.Visibility = matched.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_matchTotalCol is not null) _matchTotalCol.Visibility = matched.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var summary = $"{L.T("History.Count")}: {rows.Count}     {L.T("Order.Total")}: {Fmt.MoneyC(rows.Sum(x => x.Total))}";
        if (matched.Count > 0)
        {
            summary += "\n" + L.T("Document.ProductSummary", s, Fmt.Qty(matched.Sum(x => x.MatchQty ?? 0)), Fmt.MoneyC(matched.Sum(x => x.MatchTotal ?? 0)));
            // The type 1 share is added only when both type 1 and other types matched. For
            // example, type 1 quantities of 3 and other quantities of 2 show 5 in total and 3 for
            // type 1.
            if (rows.Any(x => x.DocumentTypeId == DocTypes.Purchase && x.MatchQty.HasValue)
                && rows.Any(x => x.DocumentTypeId != DocTypes.Purchase && x.MatchQty.HasValue))
                summary += "   ·   " + L.T("Document.ProductPurchased", Fmt.Qty(matched.Where(x => x.DocumentTypeId == DocTypes.Purchase).Sum(x => x.MatchQty ?? 0)));
        }
        _sum.Text = summary;
        return rows;
    }

    void Delete()
    {
        var docs = _list.Grid.SelectedItems.Cast<Document>().ToList();
        if (docs.Count == 0) return;
        // Documents with a ZReportId need one extra confirmation before the usual count
        // confirmation and the admin code.
        if (docs.Any(d => d.ZReportId is not null) && !Ui.Confirm(L.T("Document.DeleteClosed"))) return;
        if (!Ui.Confirm(L.T("Document.DeleteConfirm", docs.Count))) return;
        if (!Session.ConfirmAdminCode("DeleteDocument")) return;
        foreach (var d in docs) DocumentService.Delete(d.Id);
        _list.Reload();
    }

    /// <summary>Deletes every document shown by the current filters in one confirmed batch.</summary>
    void DeleteAll()
    {
        // Takes every loaded row, so the batch is exactly what the current filters and search
        // show, up to the query's limit.
        var docs = _list.Grid.Items.Cast<Document>().ToList();
        if (docs.Count == 0) return;
        var from = (_from.SelectedDate ?? DateTime.Today).ToString("dd/MM/yyyy");
        var to = (_to.SelectedDate ?? DateTime.Today).ToString("dd/MM/yyyy");
        if (!Ui.Confirm(L.T("Document.DeleteAllConfirm", docs.Count, Fmt.MoneyC(docs.Sum(d => d.Total)), from, to))) return;
        if (!Session.ConfirmAdminCode("DeleteDocument")) return;   // permission gate
        // Only a local database is backed up, to a file whose name carries the time down to the
        // second, so later runs do not overwrite earlier backups.
        try { if (!Db.IsRemote) Db.Backup(Path.Combine(Db.DataFolder, "Backups", $"avant-suppression-documents-{DateTime.Now:yyyyMMdd-HHmmss}.db")); } catch { }
        Mouse.OverrideCursor = Cursors.Wait;
        // The finally block clears the wait cursor even if a deletion throws.
        try { foreach (var d in docs) DocumentService.Delete(d.Id); }
        finally { Mouse.OverrideCursor = null; }
        Pos.LoadProducts();                       // refresh the in-memory product list
        _list.Reload();
        Ui.Ok(L.T("Document.DeletedAll", docs.Count));
    }

    void Convert()
    {
        if (_list.Selected is not Document src) return;
        // The target type must differ from the source's type and cannot be type 4.
        var t = Ui.Pick(L.T("Document.Convert"), DocTypes.All.Where(t => t != src.DocumentTypeId && t != DocTypes.Refund).Select(t => new TypeItem { Id = t }));
        if (t is null) return;
        // The new document copies partner, discount and note, and links back to the source through
        // ReferenceDocumentId. Nothing is saved until the editor confirms.
        var doc = new Document { DocumentTypeId = t.Id, UserId = Session.User.Id, CustomerId = src.CustomerId, Discount = src.Discount, DiscountType = src.DiscountType, Note = src.Note, ReferenceDocumentId = src.Id };
        // Zeroing Id and DocumentId detaches the copied lines from the source document's rows.
        var items = DocumentService.LoadItems(src.Id); foreach (var it in items) { it.Id = 0; it.DocumentId = 0; }
        if (DocumentEditor.Open(doc, items)) _list.Reload();
    }

    /// <summary>
    /// ToString returns the type's display name, so the picker shows names instead of ids.
    /// </summary>
    class TypeItem { public long Id; public override string ToString() => DocTypes.Name(Id); }
}
