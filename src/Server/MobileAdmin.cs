/*
 * Registers the mobile back-office HTTP endpoints for products, groups, stock, customers and
 * reports. Every handler runs through one guard that resolves the caller with the supplied auth
 * callback, requires the management access level, and turns the handler's result or exception into
 * JSON. Product saves write the product row, its tax links and its barcodes in one SQLite
 * transaction. Stock changes are never written to Stock directly here: receipts, returns, losses
 * and absolute adjustments are built as documents and saved through DocumentService, with Adjust
 * shared by the adjust endpoint and a new product's initial stock. Reports aggregate documents by
 * type over a half-open day range, and DebtSql is shared by customer balances and the credit
 * total.
 */
using System.Data;
using System.Windows.Media.Imaging;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ObdeTec.Core;

namespace ObdeTec.Server;

/// <summary>Cataloging, stock and reporting endpoints for mobile administration: every action re-checks the session role.</summary>
public static class MobileAdmin
{
    /// <summary>
    /// Per document, outstanding amount = Total - (sum of its payments whose type has MarkAsPaid=1)
    /// + (sum of payments with MarkAsPaid=0 on type-4 documents referencing it). For example, Total
    /// 100 with 60 paid and no such references gives 40. The string ends at "from Document d" so
    /// callers append their own where clause.
    /// </summary>
    const string DebtSql = "select sum(d.Total - ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)\n        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0))) from Document d";

    /// <summary>
    /// A null user is never admin. Otherwise the access level must reach whatever
    /// Session.RequiredLevel returns for "Management".
    /// </summary>
    static bool IsAdmin(User u) => u is not null && u.AccessLevel >= Session.RequiredLevel("Management");

    /// <summary>
    /// Maps every /api/admin route; auth returns null when the request carries no valid session.
    /// </summary>
    public static void Map(WebApplication app, Func<HttpContext, User?> auth)
    {
        // Order matters: no user gives 401 before the role check gives 403, and only then does the
        // handler run. A handler that returns an IResult (NotFound, a custom 400) is passed
        // through unchanged, anything else is serialized as JSON, and an exception thrown while
        // the handler runs becomes a 400 carrying its message.
        IResult Guarded(HttpContext ctx, Func<User, object?> f)
        {
            var u = auth(ctx);
            if (u is null) return Results.Json(new { error = "auth" }, statusCode: 401);
            if (!IsAdmin(u)) return Results.Json(new { error = L.T("Security.AccessDenied") }, statusCode: 403);
            try { var r = f(u); return r is IResult res ? res : Results.Json(r); }
            catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
        }

        // Lookup data for the client's forms: groups by rank, enabled taxes, suppliers, and
        // payment types except the one coded LOYALTY. nextCode is only a suggestion; the save
        // endpoint recomputes it when the code is left blank.
        app.MapGet("/api/admin/meta", (HttpContext ctx) => Guarded(ctx, _ => new
        {
            groups = Db.Query<ProductGroup>("select Id, Name, ParentId, Color from ProductGroup order by Rank, Name")
                .Select(g => new { g.Id, g.Name, g.ParentId, g.Color }),
            taxes = Db.Query<Tax>("select * from Tax where IsEnabled=1 order by Rate desc").Select(t => new { t.Id, t.Name, t.Rate }),
            suppliers = Db.Query<Customer>("select Id, Name from Customer where IsSupplier=1 and IsEnabled=1 order by Name").Select(c => new { c.Id, c.Name }),
            paymentTypes = Db.Query<PaymentType>("select * from PaymentType where IsEnabled=1 and Code<>'LOYALTY' order by Ordinal").Select(p => new { p.Id, p.Name }),
            pricesIncludeTax = Settings.PricesIncludeTax,
            defaultTax = Settings.GetDouble("Product.DefaultTaxRate"),
            nextCode = NextCode()
        }));

        // q is wrapped as %q% and matched against name, code or any barcode, so % or _ typed by
        // the user act as wildcards. Disabled products are included only when all=true, and
        // results stop at 500 rows ordered by name.
        app.MapGet("/api/admin/products", (HttpContext ctx, string q, bool? all) => Guarded(ctx, u =>
        {
            var pattern = "%" + q + "%";
            return Db.Query<ProductRow>(
                @"select p.Id, p.Code, p.Name, p.Price, p.Cost, p.Unit, p.IsService, p.IsEnabled, g.Name as GroupName, coalesce(s.Quantity,0.0) as Quantity,
                    (select group_concat(Value, ', ') from Barcode where ProductId=p.Id) as Barcodes
                    from Product p left join ProductGroup g on g.Id=p.GroupId left join Stock s on s.ProductId=p.Id
                    where (@all=1 or p.IsEnabled=1) and (p.Name like @t or p.Code like @t or exists(select 1 from Barcode b where b.ProductId=p.Id and b.Value like @t))
                    order by p.Name limit 500", new { t = pattern, all = all == true ? 1 : 0 });
        }));

        // Returns only a hasImage flag, not the image bytes. A missing product yields a 404
        // through the guard's IResult pass-through.
        app.MapGet("/api/admin/products/{id:long}", (HttpContext ctx, long id) => Guarded(ctx, u =>
        {
            var prod = Db.One<Product>("select p.*, coalesce(s.Quantity,0.0) as Quantity from Product p left join Stock s on s.ProductId=p.Id where p.Id=@id", new { id });
            if (prod is null) return Results.NotFound();
            return new
            {
                prod.Id, prod.Code, prod.Name, prod.GroupId, prod.Unit, prod.Cost, prod.Price, prod.IsService, prod.IsEnabled, prod.IsPriceChangeAllowed,
                prod.Description, stock = prod.Quantity, prod.LowStockWarning, prod.LowStockWarningQuantity, color = prod.Color,
                hasImage = prod.Image is { Length: > 0 },
                taxIds = Db.Query<long>("select TaxId from ProductTax where ProductId=@id", new { id }),
                barcodes = Db.Query<string>("select Value from Barcode where ProductId=@id", new { id })
            };
        }));

        // create/update product (+ taxes, barcodes); imageless
        app.MapPost("/api/admin/products", (HttpContext ctx, ProductSave r) => Guarded(ctx, u =>
        {
            // The r? check also rejects a missing body.
            if (string.IsNullOrWhiteSpace(r?.Name)) return Results.Json(new { error = L.T("Common.Required", L.T("Product.Name")) }, statusCode: 400);
            string code = (r.Code ?? "").Trim();
            // A blank code takes the next numeric code, so codes are never stored empty.
            if (code.Length == 0) code = NextCode();
            // Id<>@id lets a product keep its own code on update; for a new product (Id 0) every
            // existing row is checked.
            if (Db.Scalar<long>("select count(*) from Product where Code=@code and Id<>@id", new { code, id = r.Id }) > 0)
                return Results.Json(new { error = L.T("Product.CodeExists", code) }, statusCode: 400);
            // Barcodes are trimmed, blanks dropped and repeats collapsed before the conflict
            // check, so a list like " 123", "123" stores one barcode.
            var barcodes = (r.Barcodes ?? []).Select(b => b.Trim()).Where(b => b.Length > 0).Distinct().ToList();
            foreach (var b in barcodes)
            {
                // A barcode already owned by another product rejects the whole save, and the error
                // names that product. These checks run before any write, so a rejection leaves the
                // database untouched.
                var owner = Db.Scalar<string?>("select p.Name from Barcode x join Product p on p.Id=x.ProductId where x.Value=@b and p.Id<>@id", new { b, id = r.Id });
                if (owner != null) return Results.Json(new { error = L.T("Product.BarcodeExists", b, owner) }, statusCode: 400);
            }
            // A GroupId of 0 or less, or none, is stored as null (no group).
            long? gid = r.GroupId > 0 ? r.GroupId : null;
            // Product, tax links and barcodes share one transaction; an exception before Commit
            // disposes it uncommitted, so none of them are written.
            using var conn = Db.Open(); using var tx = conn.BeginTransaction();
            // IsEnabled defaults to true when the client omits it; the same @now fills DateCreated
            // and DateUpdated on insert.
            var prm = new { r.Id, Name = r.Name.Trim(), Code = code, GroupId = gid, r.Unit, r.Cost, r.Price, r.IsService, IsEnabled = r.IsEnabled ?? true, r.Description, r.LowStockWarning, r.LowStockWarningQuantity, now = Fmt.Now };
            long id = r.Id;
            if (id == 0)
            {
                conn.Execute(@"insert into Product(GroupId,Code,Name,Unit,Cost,Price,IsService,IsEnabled,Description,LowStockWarning,LowStockWarningQuantity,DateCreated,DateUpdated)
                            values(@GroupId,@Code,@Name,@Unit,@Cost,@Price,@IsService,@IsEnabled,@Description,@LowStockWarning,@LowStockWarningQuantity,@now,@now)", prm, tx);
                // last_insert_rowid is read on the same connection and transaction, so it is this
                // insert's id. Each new product also gets a Stock row starting at 0.
                id = conn.ExecuteScalar<long>("select last_insert_rowid()", null, tx);
                conn.Execute("insert into Stock(ProductId,Quantity) values(@id,0)", new { id }, tx);
            }
            else conn.Execute(@"update Product set GroupId=@GroupId,Code=@Code,Name=@Name,Unit=@Unit,Cost=@Cost,Price=@Price,IsService=@IsService,IsEnabled=@IsEnabled,Description=@Description,
                            LowStockWarning=@LowStockWarning,LowStockWarningQuantity=@LowStockWarningQuantity,DateUpdated=@now where Id=@Id", prm, tx);
            // Tax links and barcodes are replaced wholesale: delete all, then reinsert from the
            // request.
            conn.Execute("delete from ProductTax where ProductId=@id", new { id }, tx);
            // "insert or ignore" skips a link row that hits a constraint, such as a repeated tax
            // id, instead of failing the save.
            foreach (var tid in r.TaxIds ?? []) conn.Execute("insert or ignore into ProductTax(ProductId,TaxId) values(@id,@t)", new { id, t = tid }, tx);
            conn.Execute("delete from Barcode where ProductId=@id", new { id }, tx);
            foreach (var b in barcodes) conn.Execute("insert into Barcode(ProductId,Value) values(@id,@b)", new { id, b }, tx);
            tx.Commit();
            // Initial stock applies only on create and only when positive. It runs after Commit as
            // a separate adjustment document, so the product exists even if this step throws. For
            // example, InitialStock 12 records quantity 12 against an expected 0.
            if (r.Id == 0 && r.InitialStock is > 0) Adjust(id, r.InitialStock.Value, u.Id, L.T("Product.InitialStock"));
            // The code is echoed back so the client learns a generated one.
            return new { id, code };
        }));

        // image: base64 (png/jpeg), max ~3MB
        app.MapPost("/api/admin/products/{id:long}/image", (HttpContext ctx, long id, ImageRequest r) => Guarded(ctx, u =>
        {
            // An empty or missing Data clears the image.
            if (string.IsNullOrEmpty(r?.Data)) { Db.Exec("update Product set Image=null where Id=@id", new { id }); return new { ok = true }; }
            // Anything up to the first comma is treated as a data-URL prefix and dropped, e.g.
            // "data:image/png;base64,XXXX" keeps "XXXX".
            var b64 = r.Data.Contains(',') ? r.Data[(r.Data.IndexOf(',') + 1)..] : r.Data;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(b64); } catch { return Results.Json(new { error = L.T("Image.Invalid") }, statusCode: 400); }
            // The limit applies to decoded bytes: anything over 3,000,000 is refused.
            if (bytes.Length > 3_000_000) return Results.Json(new { error = L.T("Image.TooBig") }, statusCode: 400);
            try // WPF decoders are used for validation
            {
                // OnLoad forces a full decode, so any WPF decoder error or a width below 1 counts
                // as invalid. The original bytes are stored, not a re-encoded copy.
                using var ms = new MemoryStream(bytes);
                if (BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).PixelWidth < 1)
                    return Results.Json(new { error = L.T("Image.Invalid") }, statusCode: 400);
            }
            catch { return Results.Json(new { error = L.T("Image.Invalid") }, statusCode: 400); }
            Db.Exec("update Product set Image=@bytes, DateUpdated=@now where Id=@id", new { bytes, id, now = Fmt.Now });
            return new { ok = true };
        }));

        app.MapPost("/api/admin/products/{id:long}/delete", (HttpContext ctx, long id) => Guarded(ctx, u =>
        {
            // A product used by any document (count n) is refused with its name and n, and nothing
            // is deleted.
            long n = DocumentService.ProductUsage(id);
            if (n > 0) return Results.Json(new { error = L.T("Product.InUseNoDelete",
                Db.Scalar<string>("select Name from Product where Id=@id", new { id }), n) }, statusCode: 400);
            Db.Exec("delete from Product where Id=@id", new { id });
            return new { deleted = true };
        }));

        app.MapPost("/api/admin/groups", (HttpContext ctx, GroupSave r) => Guarded(ctx, u =>
        {
            if (string.IsNullOrWhiteSpace(r?.Name)) return Results.Json(new { error = L.T("Common.Required", L.T("Common.Name")) }, statusCode: 400);
            // Id > 0 updates name and colour only; otherwise a new group is inserted without
            // parent or rank.
            if (r.Id > 0) { Db.Exec("update ProductGroup set Name=@n, Color=@c where Id=@Id", new { n = r.Name.Trim(), c = r.Color, r.Id }); return new { id = r.Id }; }
            return new { id = Db.Insert("insert into ProductGroup(Name,Color) values(@n,@c)", new { n = r.Name.Trim(), c = r.Color }) };
        }));

        // absolute stock set: bon d'ajustement (document type 6)
        app.MapPost("/api/admin/stock/adjust", (HttpContext ctx, AdjustRequest r) => Guarded(ctx, u =>
        {
            // The target is an absolute quantity, so negatives are refused; a missing body is
            // refused too.
            if (r is null || r.Quantity < 0) return Results.Json(new { error = L.T("Common.InvalidNumber") }, statusCode: 400);
            Adjust(r.ProductId, r.Quantity, u.Id, string.IsNullOrWhiteSpace(r.Note) ? L.T("Stock.Adjust") : r.Note);
            // Reads the resulting stock back after the adjustment, 0 when no Stock row exists.
            return new { stock = Db.Scalar<double?>("select Quantity from Stock where ProductId=@ProductId", r) ?? 0 };
        }));

        // stock documents: receipt (1) / return (2) / loss (7), all through DocumentService
        app.MapPost("/api/admin/stock/receive", (HttpContext ctx, ReceiveRequest r) => Guarded(ctx, u =>
        {
            // Lines with zero or negative quantity are dropped; if none remain, the request fails.
            var items = (r?.Items ?? [])
                .Where(i => i.Quantity > 0)
                .ToList();
            if (items.Count == 0) return Results.Json(new { error = L.T("Document.NoItems") }, statusCode: 400);
            var doc = new Document
            {
                DocumentTypeId = r.Type == "loss" ? 7 : r.Type == "return" ? 2 : 1,
                UserId = u.Id, CustomerId = r.SupplierId > 0 ? r.SupplierId : null,
                ExternalNumber = r.Reference, Note = r.Note
            };
            // Price is the entered cost, while ProductCost is the product's current cost. Losses
            // carry no taxes; other types take the product's linked taxes, with one lookup per
            // line.
            var docItems = items.Select(i => new DocumentItem
            {
                ProductId = i.ProductId, Quantity = i.Quantity, Price = i.Cost,
                ProductCost = Db.Scalar<double?>("select Cost from Product where Id=@ProductId", i) ?? 0,
                Taxes = doc.DocumentTypeId == DocTypes.LossAndDamage ? new List<Tax>() : Db.Query<Tax>(
                    "select t.* from Tax t join ProductTax pt on pt.TaxId=t.Id where pt.ProductId=@ProductId", i)
            }).ToList();
            var payments = new List<Payment>();
            // Only receipts with a payment type are paid on the spot. Compute must run first so
            // doc.Total is filled before it is copied into the payment amount. Without a payment
            // type the document is saved unpaid with no payments.
            if (doc.DocumentTypeId == DocTypes.Purchase && r.PaymentTypeId > 0)
            {
                DocumentService.Compute(doc, docItems);
                payments.Add(new Payment { PaymentTypeId = r.PaymentTypeId.Value, Amount = doc.Total, UserId = u.Id, Date = DateTime.Now });
                doc.Paid = true;
            }
            DocumentService.Save(doc, docItems, payments);
            // Save fills doc.Id; the document number is read back from the saved row.
            return new { doc.Id, number = Db.Scalar<string>("select Number from Document where Id=@Id", doc), doc.Total };
        }));

        // Delta signs by type: 6 gives counted minus expected (setting 10 to 7 gives -3), 1 and 4
        // add the quantity, 2, 3 and 7 subtract it, and other types give 0. Type 5 is excluded.
        // Only the latest 50 rows are returned, with the date cut to its first 16 characters.
        app.MapGet("/api/admin/stock/history/{id:long}", (HttpContext ctx, long id) => Guarded(ctx, u =>
            Db.Query<HistoryRow>(@"select substr(d.Date,1,16) as Date, d.Number, d.DocumentTypeId as Type,
                case when d.DocumentTypeId=6 then i.Quantity-i.ExpectedQuantity when d.DocumentTypeId in (1,4) then i.Quantity when d.DocumentTypeId in (2,3,7) then -i.Quantity else 0 end as Delta
                from DocumentItem i join Document d on d.Id=i.DocumentId where i.ProductId=@id and d.DocumentTypeId<>5 order by d.Date desc limit 50", new { id })
                .Select(h => new { h.Date, h.Number, type = DocTypes.Name(h.Type), h.Delta })));

        // Each customer's balance runs DebtSql over their unpaid type-3 documents, one query per
        // customer for up to 300 customers.
        app.MapGet("/api/admin/customers", (HttpContext ctx, string q) => Guarded(ctx, u =>
            Db.Query<Customer>("select * from Customer where Name like @t or Phone like @t or Code like @t order by Name limit 300", new { t = "%" + q + "%" })
                .Select(c => new { c.Id, c.Code, c.Name, c.Phone, c.Email, c.Address, c.City, c.TaxNumber, c.ICE, c.Discount, c.IsCustomer, c.IsSupplier, c.IsEnabled,
                    balance = Db.Scalar<double?>(DebtSql + " where d.CustomerId=@Id and d.DocumentTypeId=3 and d.Paid=0", c) ?? 0 })));

        app.MapPost("/api/admin/customers", (HttpContext ctx, Customer r) => Guarded(ctx, u =>
        {
            // The body binds straight to Customer; the update writes every listed column, so the
            // client must send the full record.
            if (string.IsNullOrWhiteSpace(r?.Name)) return Results.Json(new { error = L.T("Common.Required", L.T("Customer.Name")) }, statusCode: 400);
            r.Name = r.Name.Trim();
            if (r.Id == 0) r.Id = Db.Insert(@"insert into Customer(Code,Name,TaxNumber,ICE,Address,City,Phone,Email,Discount,IsCustomer,IsSupplier,IsEnabled)
                    values(@Code,@Name,@TaxNumber,@ICE,@Address,@City,@Phone,@Email,@Discount,@IsCustomer,@IsSupplier,@IsEnabled)", r);
            else Db.Exec(@"update Customer set Code=@Code,Name=@Name,TaxNumber=@TaxNumber,ICE=@ICE,Address=@Address,City=@City,Phone=@Phone,Email=@Email,Discount=@Discount,
                    IsCustomer=@IsCustomer,IsSupplier=@IsSupplier,IsEnabled=@IsEnabled where Id=@Id", r);
            return new { id = r.Id };
        }));

        app.MapGet("/api/admin/reports", (HttpContext ctx, string? from, string? to) => Guarded(ctx, u =>
        {
            // A missing or unparsable from or to falls back to today, and times are dropped.
            var f = DateTime.TryParse(from, out var a) ? a.Date : DateTime.Today;
            // The upper bound is the day after to and is exclusive, so from = to = day D covers
            // all of D.
            var t = (DateTime.TryParse(to, out var b) ? b.Date : DateTime.Today).AddDays(1);
            var fr = new { f = Fmt.D(f), t = Fmt.D(t) };
            double sales = Db.Scalar<double?>("select sum(Total) from Document where DocumentTypeId=3 and Date>=@f and Date<@t", fr) ?? 0;
            double returns = Db.Scalar<double?>("select sum(Total) from Document where DocumentTypeId=4 and Date>=@f and Date<@t", fr) ?? 0;
            long count = Db.Scalar<long>("select count(*) from Document where DocumentTypeId=3 and Date>=@f and Date<@t", fr);
            // Gross profit: before-tax line total minus quantity ×
            // product cost, negated for type 4. A line of 200 with 2 units at cost 60 gives 80, or
            // -80 on a type-4 document.
            double profit = Db.Scalar<double?>(@"select sum((case when d.DocumentTypeId=4 then -1 else 1 end)*(i.TotalBeforeTax - i.Quantity*i.ProductCost)) from DocumentItem i join Document d on d.Id=i.DocumentId
                    where d.DocumentTypeId in (3,4) and d.Date>=@f and d.Date<@t", fr) ?? 0;
            double tax = Db.Scalar<double?>("select sum(Tax) from Document where DocumentTypeId=3 and Date>=@f and Date<@t", fr) ?? 0;
            double purchases = Db.Scalar<double?>("select sum(Total) from Document where DocumentTypeId=1 and Date>=@f and Date<@t", fr) ?? 0;
            // avg is 0 when there are no sales. Payments are filtered by payment date, not
            // document date. lowStock covers enabled non-service products at or below 0, or at or
            // below their threshold when warnings are on, with Value holding that threshold.
            // stockValue counts only positive quantities at current cost. cashNow and credit
            // ignore the date range: cashNow adds cash payments not yet in a Z report to open
            // StartingCash entries of Type 1 and subtracts those of Type -1.
            return new
            {
                sales, refunds = returns, net = sales - returns, count, avg = count > 0 ? sales / count : 0, profit, tax, purchases,
                products = Db.Query<NameValue>(@"select p.Name as Name, sum(i.Quantity) as Qty, sum(i.Total) as Value from DocumentItem i join Document d on d.Id=i.DocumentId join Product p on p.Id=i.ProductId
                    where d.DocumentTypeId=3 and d.Date>=@f and d.Date<@t group by p.Id order by Value desc limit 50", fr),
                payments = Db.Query<NameValue>(@"select pt.Name as Name, count(*) as Qty, sum(pa.Amount) as Value from Payment pa join PaymentType pt on pt.Id=pa.PaymentTypeId
                    join Document dd on dd.Id=pa.DocumentId where dd.DocumentTypeId in (3,4) and pa.Date>=@f and pa.Date<@t group by pt.Id order by Value desc", fr),
                users = Db.Query<NameValue>(@"select trim(coalesce(us.FirstName,'')||' '||coalesce(us.LastName,'')) as Name, count(*) as Qty, sum(d.Total) as Value from Document d join User us on us.Id=d.UserId
                    where d.DocumentTypeId=3 and d.Date>=@f and d.Date<@t group by us.Id order by Value desc", fr),
                lowStock = Db.Query<NameValue>(@"select p.Name as Name, coalesce(s.Quantity,0.0) as Qty, p.LowStockWarningQuantity as Value from Product p left join Stock s on s.ProductId=p.Id
                    where p.IsService=0 and p.IsEnabled=1 and (coalesce(s.Quantity,0.0)<=0 or (p.LowStockWarning=1 and coalesce(s.Quantity,0.0)<=p.LowStockWarningQuantity)) order by Qty limit 50"),
                stockValue = Db.Scalar<double?>("select sum(coalesce(s.Quantity,0.0)*p.Cost) from Product p left join Stock s on s.ProductId=p.Id where p.IsService=0 and coalesce(s.Quantity,0.0)>0") ?? 0,
                cashNow = (Db.Scalar<double?>(@"select sum(pa.Amount) from Payment pa join PaymentType pt on pt.Id=pa.PaymentTypeId join Document dd on dd.Id=pa.DocumentId
                            where pa.ZReportId is null and pt.Code='CASH' and dd.DocumentTypeId in (3,4)") ?? 0)
                    + (Db.Scalar<double?>("select sum(Amount) from StartingCash where ZReportId is null and Type=1") ?? 0)
                    - (Db.Scalar<double?>("select sum(Amount) from StartingCash where ZReportId is null and Type=-1") ?? 0),
                credit = Db.Scalar<double?>(DebtSql + " where d.DocumentTypeId=3 and d.Paid=0") ?? 0
            };
        }));
    }

    // absolute stock set through an adjustment document (type 6)
    static void Adjust(long productId, double quantity, long userId, string note)
    {
        // The current stock becomes ExpectedQuantity so the document records the difference. For
        // example, stock 10 set to 7 stores Quantity 7 and ExpectedQuantity 10, which history
        // shows as -3. A missing Stock row counts as 0.
        double current = Db.Scalar<double?>("select Quantity from Stock where ProductId=@productId", new { productId }) ?? 0;
        double cost = Db.Scalar<double?>("select Cost from Product where Id=@productId", new { productId }) ?? 0;
        DocumentService.Save(
            new Document { DocumentTypeId = DocTypes.InventoryCount, UserId = userId, Paid = true, Note = note },
            [new DocumentItem { ProductId = productId, Quantity = quantity, ExpectedQuantity = current, ProductCost = cost }]);
    }

    /// <summary>
    /// The next code is the highest numeric code + 1, and non-numeric codes count as 0. Codes "15",
    /// "A7" and "3" give "16"; an empty table gives "1".
    /// </summary>
    static string NextCode() => (Db.Query<string>("select Code from Product", null)
        .Select(c => long.TryParse(c, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();

    /// <summary>
    /// Builds the same {error} 400 response the handlers here build inline.
    /// </summary>
    internal static IResult Fail(string m) => Results.Json(new { error = m }, statusCode: 400);

    /// <summary>
    /// Search result row: Barcodes is the comma-joined list and Quantity is 0 when there is no
    /// Stock row.
    /// </summary>
    public class ProductRow
    {
        public long Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public double Price { get; set; }
        public double Cost { get; set; }
        public string? Unit { get; set; }
        public bool IsService { get; set; }
        public bool IsEnabled { get; set; }
        public string? GroupName { get; set; }
        public double Quantity { get; set; }
        public string? Barcodes { get; set; }
    }

    /// <summary>
    /// Save request body: Id 0 means create, a null IsEnabled means enabled, and InitialStock is
    /// used only on create.
    /// </summary>
    public class ProductSave
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public long? GroupId { get; set; }
        public string? Unit { get; set; }
        public double Cost { get; set; }
        public double Price { get; set; }
        public bool IsService { get; set; }
        public bool? IsEnabled { get; set; }
        public string? Description { get; set; }
        public bool LowStockWarning { get; set; }
        public double LowStockWarningQuantity { get; set; }
        public List<long>? TaxIds { get; set; }
        public List<string>? Barcodes { get; set; }
        public double? InitialStock { get; set; }
    }

    /// <summary>
    /// Data holds base64, optionally with a data-URL prefix; empty clears the image.
    /// </summary>
    public class ImageRequest { public string? Data { get; set; } }
    public class GroupSave { public long Id { get; set; } public string? Name { get; set; } public string? Color { get; set; } }
    /// <summary>
    /// Quantity is the absolute target stock, not a delta.
    /// </summary>
    public class AdjustRequest { public long ProductId { get; set; } public double Quantity { get; set; } public string? Note { get; set; } }
    /// <summary>
    /// Cost becomes the document line's price.
    /// </summary>
    public class ReceiveLine { public long ProductId { get; set; } public double Quantity { get; set; } public double Cost { get; set; } }
    /// <summary>
    /// Type selects the document: "loss", "return", or anything else for a receipt. PaymentTypeId
    /// pays a receipt in full.
    /// </summary>
    public class ReceiveRequest
    {
        public string? Type { get; set; }
        public long? SupplierId { get; set; }
        public string? Reference { get; set; }
        public string? Note { get; set; }
        public long? PaymentTypeId { get; set; }
        public List<ReceiveLine>? Items { get; set; }
    }
    /// <summary>
    /// Type is the document type id, turned into a name through DocTypes.Name; Delta is the signed
    /// stock change.
    /// </summary>
    public class HistoryRow { public string? Date { get; set; } public string? Number { get; set; } public long Type { get; set; } public double Delta { get; set; } }
    /// <summary>
    /// Shared by several report lists, so Qty and Value mean different things in each (count,
    /// quantity sold, stock, threshold, amount).
    /// </summary>
    public class NameValue { public string? Name { get; set; } public double Qty { get; set; } public double Value { get; set; } }
}
