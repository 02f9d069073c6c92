/*
 * Keeps an in-memory cache of enabled products, groups, their enabled taxes and a barcode index,
 * and answers lookups and searches from it, falling back to the database for ids not cached. Order
 * lines are priced by ApplyPricing, which picks between a manual price, the carton price, a
 * promotion, the customer's price list and the customer discount. Open orders are written to
 * PosOrder and PosOrderItem by rewriting every item row, and LoadOrders rebuilds them by resolving
 * each product again and recalculating. CompleteSale turns an order into a document with payments,
 * adjusts loyalty points and only then deletes the open order. LoadProducts must run before the
 * cache-based lookups return anything.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ObdeTec.Core
{
    // ----- POS: ürün önbelleği, sipariş hesabı, kayıt/getirme ve gerçek satışa çevirme -----
    public static class Pos
    {
        /// <summary>
        /// Replaced as a whole by LoadProducts. It holds only enabled products, each carrying
        /// GroupName and a Quantity taken from Stock, which is 0 when there is no stock row.
        /// </summary>
        public static List<Product> Products { get; private set; } = new();
        public static List<ProductGroup> Groups { get; private set; } = new();
        /// <summary>
        /// Case-insensitive barcode index, rebuilt by LoadProducts. Barcodes of disabled products
        /// never enter it, and when two rows share a value the last one read wins.
        /// </summary>
        static Dictionary<string, Product> _barcodes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serializes order numbering between threads of this process; the transaction in
        /// NextOrderNumberCore covers the database side.
        /// </summary>
        static readonly object _numLock = new();

        // Koli gösterimi: 24'lük koli + 7 adet. Birimli (packSize=1) ürünlerde miktar düz gösterilir.
        public static string PackText(double pieces, double packSize)
        {
            // Example: 55 pieces with packSize 24 gives cartons = floor(55/24 + 1e-9) = 2 and rest
            // = 55 - 48 = 7, so the text is "2 cartons + 7 pieces". The minus sign is placed only
            // before the carton count.
            if (packSize <= 1) return Fmt.Qty(pieces);
            string sg = pieces < 0 ? "-" : "";
            double abs = Math.Abs(pieces);
            // The small epsilon keeps exact multiples such as 48/24 from falling to 1 carton
            // through floating error.
            double cartons = Math.Floor(abs / packSize + 1e-9);
            // Rounding to 3 decimals removes float noise, so an exact multiple shows cartons only.
            double rest = Math.Round(abs - cartons * packSize, 3);
            string cs = sg + Fmt.Qty(cartons) + " " + L.T("Pack.CartonsShort");
            return rest > 0 ? cs + " + " + Fmt.Qty(rest) + " " + L.T("Pack.Pieces") : cs;
        }

        /// <summary>
        /// When the setting is absent, selling without stock is blocked.
        /// </summary>
        public static bool BlockNoStock => Settings.GetBool("Stock.Required", true);
        /// <summary>
        /// A null product, a service, or a product flagged AllowNoStock never requires stock,
        /// whatever the global setting says.
        /// </summary>
        public static bool MustHaveStock(Product p) => p != null && !p.IsService && !p.AllowNoStock && BlockNoStock;
        /// <summary>
        /// Reads the Stock table directly rather than the cached Quantity; a missing row counts as
        /// 0.
        /// </summary>
        public static double StockOf(long productId) => Db.Scalar<double?>("select Quantity from Stock where ProductId=@productId", new { productId }) ?? 0;

        public static void LoadProducts()
        {
            using var cn = Db.Open();
            Groups = cn.Query<ProductGroup>("select * from ProductGroup order by Rank, Name").ToList();
            Products = cn.Query<Product>(
                @"select p.*, g.Name as GroupName, coalesce(s.Quantity,0.0) as Quantity from Product p
                  left join ProductGroup g on g.Id=p.GroupId
                  left join Stock s on s.ProductId=p.Id where p.IsEnabled=1 order by p.Rank, p.Name").ToList();
            // Only enabled taxes are attached. Links to products outside the enabled cache are
            // ignored.
            var taxes = cn.Query<Tax>("select * from Tax").ToDictionary(t => t.Id);
            var pt = cn.Query<(long ProductId, long TaxId)>("select ProductId, TaxId from ProductTax").ToList();
            var dict = Products.ToDictionary(p => p.Id);
            // Taxes are appended to the freshly queried Product objects, so a reload does not
            // duplicate them.
            foreach (var (pid, tid) in pt)
                if (dict.TryGetValue(pid, out var p) && taxes.TryGetValue(tid, out var t) && t.IsEnabled) p.Taxes.Add(t);
            _barcodes = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
            foreach (var (pid, code) in cn.Query<(long, string)>("select ProductId, Value from Barcode"))
                if (dict.TryGetValue(pid, out var p)) _barcodes[code] = p;
        }

        public static Product ByBarcode(string code) => _barcodes.TryGetValue(code, out var p) ? p : null;
        public static Product ByCode(string code) => Products.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Falls back to the database for ids missing from the cache, such as disabled products
        /// still referenced by saved orders. The product found this way is not added to the cache.
        /// </summary>
        public static Product ById(long id) => Products.FirstOrDefault(p => p.Id == id) ?? LoadProduct(id);

        static Product LoadProduct(long id)
        {
            // Unlike the cache, this loads taxes without the enabled filter and fills no GroupName
            // or Quantity.
            var p = Db.One<Product>("select * from Product where Id=@id", new { id });
            if (p != null)
                p.Taxes = Db.Query<Tax>(@"select t.* from Tax t join ProductTax pt on pt.TaxId=t.Id where pt.ProductId=@id", new { id });
            return p;
        }

        /// <summary>
        /// Blank input returns an empty list. A product matches by a substring of its name, a
        /// prefix of its code, or any barcode starting with the text. Results keep the Rank, Name
        /// order of Products and stop at 200.
        /// </summary>
        public static List<Product> Search(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return new List<Product>();
            var byBarcode = _barcodes.Where(b => b.Key.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                                     .Select(b => b.Value).ToHashSet();
            return Products.Where(p => (p.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
                || (p.Code ?? "").StartsWith(text, StringComparison.OrdinalIgnoreCase) || byBarcode.Contains(p))
                .Take(200).ToList();
        }

        public static (Product Product, double Quantity, double? Value)? ParseWeightBarcode(string code)
        {
            // Returning null lets the caller treat the code as an ordinary barcode when scale
            // labels are off or the length is not 13.
            if (!Settings.GetBool("Scale.Enabled", false) || code.Length != 13) return null;
            string prefix = Settings.Get("Scale.Prefix", "2");
            if (!code.StartsWith(prefix)) return null;
            int clen = Settings.GetInt("Scale.CodeLength", 5);
            // Layout: the prefix, then clen product-code digits, then value digits up to index 11;
            // the 13th character is not read. Example: prefix "2", clen 5 and code "2001230012345"
            // give pc "00123" and the value "001234", which is 1234.
            string pc = code.Substring(prefix.Length, clen);
            // The code without leading zeros is tried first, so product codes stored as "123"
            // still match "00123".
            var p = ByCode(pc.TrimStart('0')) ?? ByCode(pc);
            if (p == null) return null;
            // A non-numeric value part rejects the label.
            if (!long.TryParse(code.Substring(prefix.Length + clen, 12 - prefix.Length - clen), out long raw)) return null;
            int dec = Settings.GetInt("Scale.Decimals", 3);
            // Example: 1234 with 3 decimals becomes 1.234.
            double value = raw / Math.Pow(10, dec);
            // Değer okutma modunda okutulan rakam tutardır: miktar = tutar / birim fiyat
            if (Settings.Get("Scale.Mode", "weight") == "price")
                return (p, p.Price > 0 ? Math.Round(value / p.Price, 3) : 1, null);
            return (p, value, null);
        }

        /// <summary>
        /// The customer's price list applies only when the list is enabled and has a row for this
        /// product; otherwise the product's own Price is used. Every call queries the database.
        /// </summary>
        public static double PriceFor(Product p, Customer c)
        {
            if (c != null && c.PriceListId != null)
            {
                var v = Db.Scalar<double?>(@"select pli.Price from PriceListItem pli join PriceList pl on pl.Id=pli.PriceListId
                        where pl.IsEnabled=1 and pli.PriceListId=@l and pli.ProductId=@p", new { l = c.PriceListId, p = p.Id });
                if (v != null) return v.Value;
            }
            return p.Price;
        }

        // Basit fiyat politikası: ürüne özel promosyon gruba ait olandan önce denenir, ilk geçerli olan döner
        public static PromotionItem ActivePromotion(Product p, double qty)
        {
            // The day bit follows DayOfWeek, so Sunday is 1, Monday 2 and so on up to Saturday 64;
            // a promotion's Days mask must contain today's bit.
            var now = DateTime.Now; int day = 1 << (int)now.DayOfWeek;
            // Sorting puts product-specific rows before group rows. A product with no group is
            // matched against -1, so it matches product rows only.
            foreach (var x in Db.Query<PromoRow>(@"select p.Id as PromotionId, p.StartDate, p.EndDate, p.Days, p.StartTime, p.EndTime, i.ProductId, i.GroupId, i.DiscountPercent, i.PromoPrice, i.MinQuantity
              from Promotion p join PromotionItem i on i.PromotionId=p.Id where p.IsEnabled=1 and (i.ProductId=@pid or i.GroupId=@gid)",
                new { pid = p.Id, gid = p.GroupId ?? -1 }).OrderByDescending(r => r.ProductId != null))
            {
                // Dates are compared by day only, which makes both the start and end days
                // inclusive; an empty date leaves that side open.
                if (!string.IsNullOrEmpty(x.StartDate) && DateTime.Parse(x.StartDate).Date > now.Date) continue;
                if (!string.IsNullOrEmpty(x.EndDate) && DateTime.Parse(x.EndDate).Date < now.Date) continue;
                if ((x.Days & day) == 0) continue;
                // An empty or unparseable time is not checked, and an end time of zero means there
                // is no end limit.
                if (TimeSpan.TryParse(x.StartTime, out var st) && now.TimeOfDay < st) continue;
                if (TimeSpan.TryParse(x.EndTime, out var et) && et > TimeSpan.Zero && now.TimeOfDay > et) continue;
                // The quantity is checked on every call, so raising a line's quantity can switch a
                // promotion on.
                if (qty < x.MinQuantity) continue;
                return new PromotionItem { PromotionId = x.PromotionId, ProductId = x.ProductId, GroupId = x.GroupId,
                    DiscountPercent = x.DiscountPercent, PromoPrice = x.PromoPrice, MinQuantity = x.MinQuantity };
            }
            return null;
        }

        /// <summary>
        /// A discount is written only while the line's Discount is 0, so an existing discount is
        /// never overwritten. A percent promotion therefore blocks the customer discount: a 10%
        /// promotion with a 5% customer discount leaves 10.
        /// </summary>
        public static void ApplyPricing(Order o, OrderItem i)
        {
            if (i.Product == null) return;
            // A manual price is kept; only the customer discount may still be added.
            if (i.PriceManual) { if (o.Customer != null && o.Customer.Discount > 0 && i.Discount == 0) { i.Discount = o.Customer.Discount; i.DiscountType = 0; } return; }
            if (i.IsPack)
            {
                i.Price = i.Product.PackSalePrice;                 // kolinin satış fiyatı, promosyon/indirim tabanındaki üzerine eklenmez
                // Carton lines skip the price list and promotions entirely.
                if (o.Customer != null && o.Customer.Discount > 0 && i.Discount == 0) { i.Discount = o.Customer.Discount; i.DiscountType = 0; }
                return;
            }
            var basePrice = PriceFor(i.Product, o.Customer);
            var promo = ActivePromotion(i.Product, i.Quantity);
            // A percent discount that the product's promotion gave is taken back once that
            // promotion no longer applies, for example when the quantity falls below its minimum.
            // The extra lookup runs only for a line that carries a percent discount.
            if (i.Discount > 0 && i.DiscountType == 0 && promo?.DiscountPercent != i.Discount
                && ActivePromotion(i.Product, double.MaxValue)?.DiscountPercent == i.Discount) i.Discount = 0;
            // A promotion price replaces the price but leaves Discount at 0, so the customer
            // discount below can still stack on it.
            if (promo != null && promo.PromoPrice > 0) i.Price = promo.PromoPrice;
            else
            {
                i.Price = basePrice;
                if (promo != null && promo.DiscountPercent > 0 && i.Discount == 0) { i.Discount = promo.DiscountPercent; i.DiscountType = 0; }
            }
            if (o.Customer != null && o.Customer.Discount > 0 && i.Discount == 0) { i.Discount = o.Customer.Discount; i.DiscountType = 0; }
        }

        public static string NextOrderNumber()
        {
            // The counter is read and written in one transaction, so the increment is done in a
            // single step on the database side as well.
            lock (_numLock) return NextOrderNumberCore();
        }
        static string NextOrderNumberCore()
        {
            using var cn = Db.Open();
            using var tr = cn.BeginTransaction();
            // Seeds the counter the first time, so the select below always finds a row.
            cn.Execute("insert or ignore into AppProperty(Name,Value) values('Order.LastNumber','0')", transaction: tr);
            long n = (cn.ExecuteScalar<long?>("select cast(Value as integer) from AppProperty where Name='Order.LastNumber'", transaction: tr) ?? 0) + 1;
            // Numbers cycle from 1 to 999; after 999 comes 1 again.
            if (n > 999) n = 1;
            cn.Execute("update AppProperty set Value=@v where Name='Order.LastNumber'", new { v = n.ToString() }, transaction: tr);
            tr.Commit();
            return n.ToString();
        }

        /// <summary>
        /// A new order (Id 0) is inserted and takes its Id from last_insert_rowid on the same
        /// connection and transaction. Updates leave DateCreated untouched.
        /// </summary>
        public static void SaveOrder(Order o)
        {
            using var cn = Db.Open();
            using var tr = cn.BeginTransaction();
            var args = new { o.Number, UserId = o.UserId, CustomerId = o.Customer?.Id, o.Discount, DiscountType = o.DiscountType, ServiceType = o.ServiceType, o.Name, o.Note, IsLocked = o.IsLocked, TableId = o.TableId, DateCreated = Fmt.D(o.DateCreated), o.Id };
            if (o.Id == 0)
            {
                cn.Execute(@"insert into PosOrder(Number,UserId,CustomerId,Discount,DiscountType,ServiceType,Name,Note,IsLocked,TableId,DateCreated)
                    values(@Number,@UserId,@CustomerId,@Discount,@DiscountType,@ServiceType,@Name,@Note,@IsLocked,@TableId,@DateCreated)", args, transaction: tr);
                o.Id = cn.ExecuteScalar<long>("select last_insert_rowid()", transaction: tr);
            }
            else
            {
                cn.Execute(@"update PosOrder set Number=@Number,UserId=@UserId,CustomerId=@CustomerId,Discount=@Discount,DiscountType=@DiscountType,
                  ServiceType=@ServiceType,Name=@Name,Note=@Note,IsLocked=@IsLocked,TableId=@TableId where Id=@Id", args, transaction: tr);
            }
            // Item rows are deleted and inserted again on every save, so their database Ids change
            // and the Ids held in o.Items are not refreshed.
            cn.Execute("delete from PosOrderItem where OrderId=@Id", new { o.Id }, transaction: tr);
            foreach (var i in o.Items)
                cn.Execute(@"insert into PosOrderItem(OrderId,ProductId,Quantity,Price,Discount,DiscountType,Comment,Round,IsPrinted,TaxOverride,DateCreated,Pack,PriceManual)
                    values(@OrderId,@ProductId,@Quantity,@Price,@Discount,@DiscountType,@Comment,@Round,@IsPrinted,@TaxOverride,@DateCreated,@Pack,@PriceManual)",
                    new { OrderId = o.Id, i.ProductId, i.Quantity, i.Price, i.Discount, DiscountType = i.DiscountType, i.Comment, i.Round, i.IsPrinted,
                        TaxOverride = i.TaxRemoved ? "none" : null, DateCreated = Fmt.D(i.DateCreated),
                        Pack = i.Pack, PriceManual = i.PriceManual }, transaction: tr);
            tr.Commit();
        }

        /// <summary>
        /// An order with Id 0 was never saved, so there is nothing to delete.
        /// </summary>
        public static void DeleteOrder(Order o) { if (o.Id != 0) Db.Exec("delete from PosOrder where Id=@Id", new { o.Id }); }

        /// <summary>
        /// A null userId loads every user's orders. The customer and the items of each order are
        /// queried one by one.
        /// </summary>
        public static List<Order> LoadOrders(long? userId = null)
        {
            var rows = Db.Query<dynamic>("select * from PosOrder" + (userId != null ? " where UserId=@userId" : "") + " order by Id", new { userId });
            var list = new List<Order>();
            foreach (var r in rows)
            {
                // A null UserId reads as 0, and a missing DateCreated falls back to the current
                // time.
                var o = new Order { Id = (long)r.Id, Number = r.Number, UserId = (long)(r.UserId ?? 0), Discount = (double)r.Discount,
                    DiscountType = (int)r.DiscountType, ServiceType = (int)r.ServiceType, Name = r.Name, Note = r.Note, IsLocked = r.IsLocked == 1, TableId = r.TableId,
                    DateCreated = DateTime.Parse(r.DateCreated ?? Fmt.Now) };
                if (r.CustomerId != null)
                    o.Customer = Db.One<Customer>("select * from Customer where Id=@id", new { id = (long)r.CustomerId });
                foreach (var ir in Db.Query<dynamic>("select * from PosOrderItem where OrderId=@id order by Id", new { id = o.Id }))
                {
                    // A product found neither in the cache nor in the table is skipped, and that
                    // line is then dropped at the next SaveOrder.
                    var p = ById((long)ir.ProductId);
                    if (p == null) continue;
                    o.Items.Add(new OrderItem { Id = (long)ir.Id, ProductId = p.Id, Product = p, Quantity = (double)ir.Quantity, Price = (double)ir.Price,
                        Discount = (double)ir.Discount, DiscountType = (int)ir.DiscountType, Comment = ir.Comment, Round = (int)ir.Round, IsPrinted = ir.IsPrinted == 1,
                        TaxRemoved = ir.TaxOverride == "none", DateCreated = DateTime.Parse(ir.DateCreated ?? Fmt.Now),
                        Pack = (double?)ir.Pack ?? 1, PriceManual = ir.PriceManual == 1 });   // packsız kayıtlar birimli ürün demektir
                }
                // Totals are rebuilt from the loaded lines rather than stored.
                o.Recalculate();
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Records the quantity passed in, not the line's quantity, together with the line price
        /// and the session user.
        /// </summary>
        public static void LogVoid(OrderItem i, double qty, string reason, string orderNumber)
        {
            Db.Exec("insert into PosVoid(ProductId,Quantity,Price,UserId,Reason,OrderNumber,Date) values(@ProductId,@qty,@Price,@uid,@reason,@orderNumber,@d)",
                new { i.ProductId, qty, i.Price, uid = Session.User?.Id, reason, orderNumber, d = Fmt.Now });
        }

        /// <summary>
        /// Dapper target for the promotion join; dates and times stay strings and are parsed in
        /// ActivePromotion.
        /// </summary>
        class PromoRow
        {
            public long PromotionId { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public int Days { get; set; }
            public string StartTime { get; set; }
            public string EndTime { get; set; }
            public long? ProductId { get; set; }
            public long? GroupId { get; set; }
            public double DiscountPercent { get; set; }
            public double PromoPrice { get; set; }
            public double MinQuantity { get; set; }
        }

        // ---------- Sipariş → satış belgesi ----------
        public static Document CompleteSale(Order o, List<PaymentLine> payments, double rounding, long? userId = null)
        {
            // Recalculating first makes Total current for the paid check and for the loyalty
            // points.
            o.Recalculate();
            var doc = new Document
            {
                DocumentTypeId = DocTypes.Sales, UserId = userId ?? Session.User?.Id, CustomerId = o.Customer?.Id, Date = DateTime.Now,
                OrderNumber = o.Number, Discount = o.Discount, DiscountType = o.DiscountType, ServiceType = o.ServiceType, Note = o.Note,
                RoundingAdjustment = rounding
            };
            // A due date is set only for customers with positive DueDays.
            if (o.Customer?.DueDays > 0) doc.DueDate = DateTime.Today.AddDays(o.Customer.DueDays);
            // Carton lines are stored in pieces at a per-piece price, so a carton priced 48 with
            // Pack 24 becomes a price of 2. The comment keeps the carton count and price readable.
            // A tax-exempt customer or a removed tax leaves the line with no taxes.
            var items = o.Items.Select(i => new DocumentItem
            {
                ProductId = i.ProductId, Quantity = i.Pieces, Price = i.IsPack ? i.Price / i.Pack : i.Price, Discount = i.Discount, DiscountType = i.DiscountType,
                ProductCost = i.Product?.Cost ?? 0,
                Comment = i.IsPack ? L.T("Pack.LineComment", Fmt.Qty(i.Quantity), Fmt.Qty(i.Pack), Fmt.Money(i.Price))
                       + (string.IsNullOrWhiteSpace(i.Comment) ? "" : " — " + i.Comment) : i.Comment,
                Taxes = (o.Customer?.TaxExempt == true || i.TaxRemoved) ? new List<Tax>() : i.Product?.Taxes.ToList() ?? new List<Tax>()
            }).ToList();
            // Payment lines with a zero amount are dropped.
            var pays = payments.Where(p => p.Amount != 0).Select(p => new Payment { PaymentTypeId = p.Type.Id, Amount = p.Amount, UserId = userId ?? Session.User?.Id, Date = DateTime.Now }).ToList();
            // Only payments marked MarkAsPaid count. Example: a total of 99.98 with rounding 0.02
            // is paid by 100; the 0.001 tolerance absorbs float error.
            doc.Paid = payments.Where(p => p.Type.MarkAsPaid).Sum(p => p.Amount) >= (o.Total + rounding) - 0.001;
            // The loyalty rows below store doc.Id as read after this save.
            DocumentService.Save(doc, items, pays, o.Customer?.TaxExempt ?? false);
            if (o.Customer != null && Settings.GetBool("Loyalty.Enabled", false))
            {
                double per = Settings.GetDouble("Loyalty.AmountPerPoint", 10);
                // Example: a total of 57 with 10 per point earns 5 points; paying 3.5 with points
                // at a value of 1 subtracts ceil(3.5) = 4, leaving 1. The result can be negative.
                double pts = per > 0 ? Math.Floor(o.Total / per) : 0;
                // puanla ödeme: kullanılan puan kadar düşülür (Loyalty.PointValue tutar/puan)
                double spent = payments.Where(p => p.Type.Code == "LOYALTY").Sum(p => p.Amount);
                double pv = Settings.GetDouble("Loyalty.PointValue", 1);
                if (spent > 0 && pv > 0) pts -= Math.Ceiling(spent / pv);
                // When the points net to zero, no customer update and no transaction row are
                // written.
                if (pts != 0)
                {
                    Db.Exec("update Customer set Points=Points+@pts where Id=@id", new { pts, id = o.Customer.Id });
                    Db.Exec("insert into LoyaltyTransaction(CustomerId,DocumentId,Points,Date) values(@c,@d,@pts,@dt)",
                        new { c = o.Customer.Id, d = doc.Id, pts, dt = Fmt.Now });
                }
            }
            // The open order is removed only after the document and the points are written.
            DeleteOrder(o);
            return doc;
        }

        // Nakit yuvarlama farkı: toplamı CashRounding birimine yuvarlar ve aradaki farkı döndürür
        public static double CashRounding(double total)
        {
            // A unit of 0 or less turns rounding off. Example: unit 0.05 and total 12.37 give
            // 12.37/0.05 = 247.4, which rounds to 247, times 0.05 is 12.35, so the result is -0.02
            // before Fmt.Round.
            double unit = Settings.GetDouble("CashRounding", 0);
            if (unit <= 0) return 0;
            return Fmt.Round(Math.Round(total / unit, MidpointRounding.AwayFromZero) * unit - total);
        }
    }
}
