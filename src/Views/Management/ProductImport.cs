/*
 * Imports products from a CSV file laid out like the product export of ProductsPage. Run asks for
 * the file and, when some codes already exist, whether to update those products; Import does the
 * writing and needs no window. Headers match without regard to case, in English or French.
 */
using Dapper;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

public static class ProductImport
{
    public static void Run()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV|*.csv" };
        if (dlg.ShowDialog() != true) return;
        var rows = Csv.Read(dlg.FileName);
        if (rows.Count < 2) { Ui.Warn(L.T("Import.Empty")); return; }
        var headers = Headers(rows[0]);
        if (Idx(headers, "name", "nom") < 0) { Ui.Warn(L.T("Import.NoName")); return; }
        // The question is asked only when at least one row carries the code of a stored product.
        int ic = Idx(headers, "code");
        var codes = Db.Query<string>("select Code from Product where Code<>''").ToHashSet();
        bool update = rows.Skip(1).Any(r => ic >= 0 && ic < r.Length && codes.Contains(r[ic].Trim())) && Ui.Confirm(L.T("Import.UpdateExisting"));
        var (added, updated) = Import(rows, update);
        Ui.Ok(L.T("Import.Done", added, updated));
    }

    /// <summary>
    /// rows[0] holds the headers. A row whose code belongs to a stored product updates it when
    /// update is true and is skipped otherwise; other rows add a product with its Stock row. Rows
    /// without a name are skipped. For an updated product only the columns present in the file
    /// change, and its stock is left alone. Everything is written in one transaction.
    /// </summary>
    public static (int Added, int Updated) Import(List<string[]> rows, bool update)
    {
        var headers = Headers(rows[0]);
        int iCode = Idx(headers, "code"), iName = Idx(headers, "name", "nom"), iGroup = Idx(headers, "groupname", "group", "groupe"),
            iBarcode = Idx(headers, "barcode", "barcodes", "code-barres", "codebarre"), iUnit = Idx(headers, "unit", "unité", "unite"),
            iCost = Idx(headers, "cost", "coût", "cout"), iMarkup = Idx(headers, "markup", "marge"), iPrice = Idx(headers, "price", "prix"),
            iTaxes = Idx(headers, "taxes", "tax", "tva"), iStock = Idx(headers, "stock", "quantity", "quantité"),
            iService = Idx(headers, "isservice", "service"), iEnabled = Idx(headers, "isenabled", "actif"), iDesc = Idx(headers, "description");
        int added = 0, updated = 0;
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        // Finds a group by name, or creates it at the root.
        long GroupId(string group)
        {
            var gid = conn.ExecuteScalar<long?>("select Id from ProductGroup where Name=@group", new { group }, tx);
            if (gid != null) return gid.Value;
            conn.Execute("insert into ProductGroup(Name) values(@group)", new { group }, tx);
            return conn.ExecuteScalar<long>("select last_insert_rowid()", null, tx);
        }
        foreach (var r in rows.Skip(1))
        {
            // Null for a column the file lacks or a row shorter than the header.
            string? V(int i) => i >= 0 && i < r.Length ? r[i].Trim() : null;
            var name = V(iName); if (string.IsNullOrEmpty(name)) continue;
            var code = V(iCode);
            long? id = string.IsNullOrEmpty(code) ? null : conn.ExecuteScalar<long?>("select Id from Product where Code=@code", new { code }, tx);
            if (id != null && !update) continue;
            var p = id == null ? new Product() : conn.QueryFirst<Product>("select * from Product where Id=@id", new { id }, tx);
            p.Code = code ?? p.Code; p.Name = name;
            p.Unit = V(iUnit) ?? p.Unit;
            p.Description = V(iDesc) ?? p.Description;
            // Decimals are read as the export writes them, with a comma, though a point works too.
            p.Cost = Fmt.Parse(V(iCost), p.Cost);
            p.Markup = Fmt.Parse(V(iMarkup), p.Markup);
            p.Price = Fmt.Parse(V(iPrice), p.Price);
            if (V(iService) is { } service) p.IsService = service == "1";
            if (V(iEnabled) is { } enabled) p.IsEnabled = enabled != "0";
            // A group named in the file is found by name or created; an empty cell means no group.
            if (V(iGroup) is { } group) p.GroupId = group.Length == 0 ? null : GroupId(group);
            var args = new { p.Id, p.GroupId, p.Code, p.Name, p.Unit, p.Cost, p.Markup, p.Price, p.IsService, p.IsEnabled, p.Description, now = Fmt.Now };
            if (id == null)
            {
                conn.Execute(@"insert into Product(GroupId,Code,Name,Unit,Cost,Markup,Price,IsService,IsEnabled,Description,DateCreated,DateUpdated)
                            values(@GroupId,@Code,@Name,@Unit,@Cost,@Markup,@Price,@IsService,@IsEnabled,@Description,@now,@now)", args, tx);
                p.Id = conn.ExecuteScalar<long>("select last_insert_rowid()", null, tx);
                conn.Execute("insert into Stock(ProductId,Quantity) values(@Id,@init)", new { p.Id, init = Fmt.Parse(V(iStock)) }, tx);
                added++;
            }
            else
            {
                conn.Execute("update Product set GroupId=@GroupId,Code=@Code,Name=@Name,Unit=@Unit,Cost=@Cost,Markup=@Markup,Price=@Price,IsService=@IsService,IsEnabled=@IsEnabled,Description=@Description,DateUpdated=@now where Id=@Id", args, tx);
                updated++;
            }
            // Taxes come as rates ("20.0,10.0") and link to the first tax with each rate; rates
            // with no tax are dropped.
            if (V(iTaxes) is { } taxes)
            {
                conn.Execute("delete from ProductTax where ProductId=@Id", p, tx);
                var taxIds = taxes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(t => conn.ExecuteScalar<long?>("select Id from Tax where Rate=@rate order by Id limit 1", new { rate = Fmt.Parse(t) }, tx))
                    .OfType<long>().Distinct().ToList();
                foreach (var t in taxIds)
                    conn.Execute("insert into ProductTax(ProductId,TaxId) values(@Id,@t)", new { p.Id, t }, tx);
            }
            if (V(iBarcode) is { } barcodes)
            {
                conn.Execute("delete from Barcode where ProductId=@Id", p, tx);
                foreach (var b in barcodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    conn.Execute("insert into Barcode(ProductId,Value) values(@Id,@b)", new { p.Id, b }, tx);
            }
        }
        tx.Commit();
        return (added, updated);
    }

    static List<string> Headers(string[] row) => row.Select(h => h.Trim().ToLowerInvariant()).ToList();

    /// <summary>
    /// The index of the first header equal to any of the names, or -1 when none matches.
    /// </summary>
    static int Idx(List<string> headers, params string[] names) => headers.FindIndex(names.Contains);
}
