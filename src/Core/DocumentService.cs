/*
 * Works out document and line totals, saves documents with their lines, per-line taxes, stock
 * changes and payments, and creates refunds. `Save` always recomputes totals first. It then
 * numbers, writes and adjusts stock in one transaction, so an error before commit leaves nothing
 * behind. Stock is kept as running totals in the Stock table: editing or deleting a document first
 * reverses the stock change of its stored lines and then applies the new ones. A document's paid
 * amount also counts store credit given by refunds that point to it, which is what `CreateRefund`
 * and `FixCreditRefunds` rely on.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ObdeTec.Core;

public static class DocumentService
{
    /// <summary>SQL fragment computing a document's paid amount as a column "PaidAmount".</summary>
    public const string PaidSql = """
        ((select coalesce(sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId where pp.DocumentId=d.Id and tt.MarkAsPaid=1)
        + (select coalesce(-sum(pp.Amount),0.0) from Payment pp join PaymentType tt on tt.Id=pp.PaymentTypeId join Document rr on rr.Id=pp.DocumentId where rr.ReferenceDocumentId=d.Id and rr.DocumentTypeId=4 and tt.MarkAsPaid=0))
        """;

    /// <summary>Continues the count from existing numbers of the same type in the same year so
    /// numbers stay unique even when imported rows break the sequence.</summary>
    public static string NextNumber(DbConnection c, long typeId, DateTime date, DbTransaction? tx = null)
    {
        // The prefix is the two-digit year, the type code and a dash. Every type and year pair
        // therefore has its own count.
        string prefix = $"{date:yy}-{DocTypes.Code(typeId)}-";
        string? last = c.ExecuteScalar<string?>(
            "select Number from Document where DocumentTypeId=@typeId and Number like @p order by Number desc limit 1",
            new { typeId, p = prefix + "%" }, tx);
        int n = 1;
        // Ordering by text finds the highest number because the counter is zero-padded to six
        // digits. For example, a last number ending "-000041" yields "-000042". A suffix that
        // doesn't parse as an integer starts the count at 1.
        if (last != null && int.TryParse(last[prefix.Length..], out int v)) n = v + 1;
        return prefix + n.ToString("000000");
    }

    /// <summary>
    /// Sets the line and document before-tax, tax and total fields in place. `Save` calls this
    /// itself, so callers only need it for showing totals before saving.
    /// </summary>
    public static void Compute(Document d, List<DocumentItem> items, bool exemptInclusive = false)
    {
        // Purchase prices (cost) are entered WITHOUT VAT, so prices in settings never include tax there.
        var includeTax = !DocTypes.UsesCost(d.DocumentTypeId) && Settings.PricesIncludeTax;
        // The document discount is spread over all lines.
        double gross = items.Sum(i => LineAmount(i) - LineDiscount(i));
        // `DiscountType` 0 is a percentage of `gross`. Any other type is a fixed amount capped at
        // `gross`.
        double dAmount = d.Discount <= 0 ? 0
            : (d.DiscountType == 0 ? Fmt.Round(gross * d.Discount / 100) : Math.Min(d.Discount, gross));
        // `f` scales every line by the same share. For example, lines of 60 and 40 with a 10%
        // document discount give `dAmount` 10 and `f` 0.9, so the 60 line becomes 54. With zero
        // `gross`, `f` is 1 to avoid dividing by zero.
        double f = gross != 0 ? (gross - dAmount) / gross : 1;
        double docTax = 0, docBefore = 0, docTotal = 0;
        foreach (var line in items)
        {
            double amount = (LineAmount(line) - LineDiscount(line)) * f;
            // Several taxes on a line add up their rates and are applied as one rate.
            double rate = line.Taxes.Sum(t => t.Rate);
            double before, tax;
            if (includeTax)
            {
                // Tax exempt customers on an inclusive price pay the price without the product's VAT.
                if (exemptInclusive && rate == 0)
                {
                    double itemRate = Pos.ById(line.ProductId)?.TaxRate ?? 0;
                    // The product's current tax rate is removed from the price but no tax is
                    // charged. For example, 54 at a product rate of 20% gives a before-tax amount
                    // of 45 and tax 0.
                    before = amount / (1 + itemRate / 100); tax = 0;
                }
                else
                {
                    // Inclusive prices take the tax out. For example, 54 at 20% gives 45 before
                    // tax and 9 tax. Exclusive prices add it, so 54 becomes 54 plus 10.8.
                    before = amount / (1 + rate / 100);
                    tax = amount - before;
                }
                line.PriceBeforeTax = Fmt.Round(line.Price / (1 + rate / 100));
            }
            else
            {
                before = amount;
                tax = amount * rate / 100;
                line.PriceBeforeTax = line.Price;
            }
            line.TotalBeforeTax = Fmt.Round(before);
            line.TaxAmount = Fmt.Round(tax);
            line.Total = Fmt.Round(before + tax);
            // Document totals add up the unrounded line values and are rounded once. They can
            // therefore differ by a cent from the sum of the rounded line fields.
            docBefore += before; docTax += tax; docTotal += before + tax;
        }
        d.TotalBeforeTax = Fmt.Round(docBefore);
        d.Tax = Fmt.Round(docTax);
        d.Total = Fmt.Round(docTotal);
    }

    /// <summary>Stock change of a line; a stock check (type 6) adjusts by the variance.</summary>
    private static double StockDelta(long typeId, DocumentItem i) =>
        typeId == DocTypes.InventoryCount ? i.Quantity - i.ExpectedQuantity : DocTypes.StockDirection(typeId) * i.Quantity;

    /// <summary>
    /// `sign` -1 reverses a stored change. `Save` and `Delete` pass the stored lines with -1 so the
    /// running stock stays consistent.
    /// </summary>
    private static void ApplyStock(DbConnection c, DbTransaction tx, long typeId, IEnumerable<DocumentItem> items, int sign)
    {
        foreach (var i in items)
        {
            // A product row that is missing reads as null and is treated as tracked stock.
            if (c.ExecuteScalar<long?>("select IsService from Product where Id=@id", new { id = i.ProductId }, tx) == 1)
                continue; // services don't track stock
            double d = StockDelta(typeId, i) * sign;
            if (d == 0) continue;
            // The upsert adds to an existing Stock row or creates one, and needs a unique key on
            // `ProductId`.
            c.Execute("insert into Stock(ProductId,Quantity) values(@p,@q) on conflict(ProductId) do update set Quantity=Quantity+@q", new { p = i.ProductId, q = d }, tx);
        }
    }

    /// <summary>Insert when Id=0, otherwise update and replace items (stock levels are re-reconciled).</summary>
    public static void Save(Document d, List<DocumentItem> items, List<Payment>? payments = null,
                            bool exemptInclusive = false)
    {
        // Totals are computed before the connection opens, so the stored line and document amounts
        // always match what is inserted.
        Compute(d, items, exemptInclusive);
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        string now = Fmt.Now;
        if (d.Id == 0)
        {
            // Numbering runs inside the transaction, so the lookup sees rows written earlier in
            // it.
            d.Number = NextNumber(c, d.DocumentTypeId, d.Date, tx);
            c.Execute("""
                insert into Document(Number,DocumentTypeId,UserId,CustomerId,Date,StockDate,DueDate,ExternalNumber,OrderNumber,Total,TotalBeforeTax,Tax,Discount,DiscountType,DiscountApplyRule,Paid,Note,InternalNote,ReferenceDocumentId,ServiceType,RoundingAdjustment,DateCreated,DateUpdated)
                        values(@Number,@DocumentTypeId,@UserId,@CustomerId,@Date,@StockDate,@DueDate,@ExternalNumber,@OrderNumber,@Total,@TotalBeforeTax,@Tax,@Discount,@DiscountType,@DiscountApplyRule,@Paid,@Note,@InternalNote,@ReferenceDocumentId,@ServiceType,@RoundingAdjustment,@now,@now)
                """, Params(d, now), tx);
            d.Id = c.ExecuteScalar<long>("select last_insert_rowid()", transaction: tx);
            // Costs are updated before stock is applied, so the moving average reads the stock
            // level from before this purchase. This happens only when a type-1 document is first
            // inserted, not when it is edited.
            if (d.DocumentTypeId == DocTypes.Purchase) UpdateCosts(c, tx, items);
        }
        else
        {
            var old = c.Query<DocumentItem>("select * from DocumentItem where DocumentId=@Id", new { d.Id }, tx).ToList();
            // Reverses the old lines' stock before they are deleted. For a stock check this uses
            // their stored `ExpectedQuantity`, so the reversal is exact.
            ApplyStock(c, tx, d.DocumentTypeId, old, -1);
            c.Execute("delete from DocumentItem where DocumentId=@Id", new { d.Id }, tx);
            // Number, type and user are not rewritten on update. They keep their values from the
            // insert.
            c.Execute("update Document set CustomerId=@CustomerId,Date=@Date,StockDate=@StockDate,DueDate=@DueDate,ExternalNumber=@ExternalNumber,OrderNumber=@OrderNumber,Total=@Total,TotalBeforeTax=@TotalBeforeTax,Tax=@Tax,\n                        Discount=@Discount,DiscountType=@DiscountType,DiscountApplyRule=@DiscountApplyRule,Paid=@Paid,Note=@Note,InternalNote=@InternalNote,ServiceType=@ServiceType,RoundingAdjustment=@RoundingAdjustment,DateUpdated=@now where Id=@Id", Params(d, now), tx);
        }
        foreach (var i in items)
        {
            i.DocumentId = d.Id;
            c.Execute("""
                insert into DocumentItem(DocumentId,ProductId,Quantity,ExpectedQuantity,PriceBeforeTax,Price,Discount,DiscountType,ProductCost,TotalBeforeTax,Total,TaxAmount,Comment,ExpirationDate)
                        values(@DocumentId,@ProductId,@Quantity,@ExpectedQuantity,@PriceBeforeTax,@Price,@Discount,@DiscountType,@ProductCost,@TotalBeforeTax,@Total,@TaxAmount,@Comment,@Exp)
                """, new { i.DocumentId, i.ProductId, i.Quantity, i.ExpectedQuantity, i.PriceBeforeTax, i.Price, i.Discount, i.DiscountType, i.ProductCost, i.TotalBeforeTax, i.Total, i.TaxAmount, i.Comment, Exp = i.ExpirationDate?.ToString("yyyy-MM-dd") }, tx);
            i.Id = c.ExecuteScalar<long>("select last_insert_rowid()", transaction: tx);
            double sum = i.Taxes.Sum(t => t.Rate);
            foreach (var t in i.Taxes)
                c.Execute("insert into DocumentItemTax(DocumentItemId,TaxId,Rate,Amount) values(@a,@b,@r,@amt)",
                    new { a = i.Id, b = t.Id, r = t.Rate, amt = sum > 0 ? Fmt.Round(i.TaxAmount * t.Rate / sum) : 0 }, tx);
        }
        ApplyStock(c, tx, d.DocumentTypeId, items, 1);
        // A null list leaves stored payments untouched. A list, even an empty one, makes the
        // stored payments match it.
        if (payments != null)
        {
            // `DefaultIfEmpty(-1)` keeps the expanded `in` list from being empty, so every stored
            // payment is deleted when none are kept.
            c.Execute("delete from Payment where DocumentId=@Id and Id not in @keep", new { d.Id, keep = payments.Where(p => p.Id > 0).Select(p => p.Id).DefaultIfEmpty(-1L) }, tx);
            foreach (var p in payments)
            {
                p.DocumentId = d.Id;
                if (p.Id == 0)
                    c.Execute("insert into Payment(DocumentId,PaymentTypeId,Amount,Date,UserId) values(@DocumentId,@PaymentTypeId,@Amount,@Date,@UserId)",
                        new { p.DocumentId, p.PaymentTypeId, p.Amount, Date = Fmt.D(p.Date), p.UserId }, tx);
                else
                    c.Execute("update Payment set PaymentTypeId=@PaymentTypeId, Amount=@Amount, Date=@Date where Id=@Id",
                        new { p.PaymentTypeId, p.Amount, Date = Fmt.D(p.Date), p.Id }, tx);
            }
        }
        // Without this commit, disposing the transaction rolls everything back.
        tx.Commit();
    }

    /// <summary>
    /// Dates are written through `Fmt.D`. Missing stock and due dates stay null.
    /// </summary>
    private static object Params(Document d, string now) => new
    {
        d.Id, d.Number, d.DocumentTypeId, d.UserId, d.CustomerId, Date = Fmt.D(d.Date),
        StockDate = d.StockDate.HasValue ? Fmt.D(d.StockDate.Value) : null,
        DueDate = d.DueDate.HasValue ? Fmt.D(d.DueDate.Value) : null,
        d.ExternalNumber, d.OrderNumber, d.Total, d.TotalBeforeTax, d.Tax, d.Discount, d.DiscountType, d.DiscountApplyRule, d.Paid, d.Note, d.InternalNote, d.ReferenceDocumentId, d.ServiceType, d.RoundingAdjustment, now
    };

    /// <summary>AverageCost = (stockQty*cost + newQty*unitPurchase)/(stockQty+newQty).</summary>
    private static void UpdateCosts(DbConnection c, DbTransaction tx, List<DocumentItem> items)
    {
        bool avg = Settings.GetBool("MovingAveragePrice", false);
        foreach (var i in items)
        {
            if (i.Quantity <= 0) continue;
            // The unit cost comes from the discounted before-tax line total. After the check
            // above, `Quantity` is never zero here.
            double unit = i.Quantity != 0 ? i.TotalBeforeTax / i.Quantity : i.Price;
            if (avg)
            {
                double stockQty = c.ExecuteScalar<double?>("select Quantity from Stock where ProductId=@id", new { id = i.ProductId }, tx) ?? 0;
                double oldCost = c.ExecuteScalar<double?>("select Cost from Product where Id=@id", new { id = i.ProductId }, tx) ?? 0;
                // For example, 10 in stock at cost 5 plus 10 bought at 7 gives (50+70)/20 = 6. An
                // empty or negative stock takes the new unit cost as it is.
                double newCost = stockQty > 0 ? (stockQty * oldCost + i.Quantity * unit) / (stockQty + i.Quantity) : unit;
                c.Execute("update Product set Cost=@newCost, LastPurchasePrice=@unit where Id=@id", new { id = i.ProductId, unit, newCost = Math.Round(newCost, 4) }, tx);
            }
            else
                c.Execute("update Product set LastPurchasePrice=@unit, Cost=@unit where Id=@id", new { id = i.ProductId, unit }, tx);
        }
    }

    public static void Delete(long id)
    {
        using var c = Db.Open();
        using var tx = c.BeginTransaction();
        var d = c.QueryFirstOrDefault<Document>("select * from Document where Id=@id", new { id }, tx);
        // For an unknown id it returns without committing, so nothing changes.
        if (d == null) return;
        var items = c.Query<DocumentItem>("select * from DocumentItem where DocumentId=@id", new { id }, tx).ToList();
        // The stock change is reversed before the document row is removed.
        ApplyStock(c, tx, d.DocumentTypeId, items, -1);
        c.Execute("delete from Document where Id=@id", new { id }, tx);
        tx.Commit();
    }

    /// <summary>
    /// `PaidAmount` comes from `PaidSql`. The `UserName` is trimmed, so a user with no names gives
    /// an empty string.
    /// </summary>
    public static Document? Load(long id) => Db.One<Document>(
        $"select d.*, c.Name as CustomerName, trim(coalesce(u.FirstName,'')||' '||coalesce(u.LastName,'')) as UserName,\n            {PaidSql} as PaidAmount\n            from Document d left join Customer c on c.Id=d.CustomerId left join User u on u.Id=d.UserId where d.Id=@id", new { id });

    public static List<DocumentItem> LoadItems(long id)
    {
        var items = Db.Query<DocumentItem>("select i.*, p.Code as ProductCode, p.Name as ProductName, p.Unit from DocumentItem i left join Product p on p.Id=i.ProductId where i.DocumentId=@id order by i.Id", new { id });
        foreach (var i in items)
            i.Taxes = Db.Query<Tax>("select t.Id, t.Name, it.Rate, t.Code from DocumentItemTax it join Tax t on t.Id=it.TaxId where it.DocumentItemId=@id", new { id = i.Id });
        return items;
    }

    public static List<Payment> LoadPayments(long id)
        => Db.Query<Payment>("select p.*, t.Name as PaymentTypeName from Payment p left join PaymentType t on t.Id=p.PaymentTypeId where p.DocumentId=@id order by p.Id", new { id });

    /// <summary>Creates a refund for the chosen quantities (lines with 0 are skipped). The part of
    /// the original that is still unpaid is refunded as store credit; the rest goes back through
    /// the chosen payment method.</summary>
    public static Document CreateRefund(Document original, List<(DocumentItem line, double qty)> lines, PaymentType pt)
    {
        // Only a percentage document discount is copied. A fixed discount is dropped and the
        // refund gets none.
        var d = new Document
        {
            DocumentTypeId = DocTypes.Refund, UserId = Session.User?.Id, CustomerId = original.CustomerId,
            Date = DateTime.Now, ReferenceDocumentId = original.Id,
            Discount = original.DiscountType == 0 ? original.Discount : 0, DiscountType = 0, Paid = true,
            Note = original.Number
        };
        // Lines with a zero or negative quantity are left out of the refund.
        var items = lines.Where(l => l.qty > 0).Select(l => new DocumentItem
        {
            ProductId = l.line.ProductId, Quantity = l.qty, Price = l.line.Price,
            Discount = l.line.Discount, DiscountType = l.line.DiscountType,
            ProductCost = l.line.ProductCost, Taxes = l.line.Taxes
        }).ToList();
        bool exempt = IsTaxExempt(original);
        Compute(d, items, exempt); // prices and taxes are taken from the original lines
        // `unpaid` holds the original's still-open amount: total minus what
        // `PaidSql` counts, never below zero.
        double unpaid = Math.Max(0, Fmt.Round(original.Total - Db.Scalar<double>("select " + PaidSql + " from Document d where d.Id=@Id", new { original.Id })));
        // For example, an original of 100 with 30 paid leaves 70 open. A refund of 50 is all
        // credit. A refund of 90 gives 70 credit and 20 through `pt`.
        double credit = Math.Min(unpaid, d.Total);
        // Credit under half a cent is ignored. With no credit payment type, the whole refund goes
        // through `pt`.
        long? creditType = credit > 0.005 ? CreditTypeId() : null;
        if (creditType == null) credit = 0;
        var payments = new List<Payment>();
        // Refund payments are negative, so `PaidSql` adds the credit to the original's paid
        // amount.
        if (credit > 0) payments.Add(new Payment { PaymentTypeId = creditType!.Value, Amount = -credit, UserId = Session.User?.Id, Date = DateTime.Now });
        if (d.Total - credit > 0.005) payments.Add(new Payment { PaymentTypeId = pt.Id, Amount = -Fmt.Round(d.Total - credit), UserId = Session.User?.Id, Date = DateTime.Now });
        Save(d, items, payments, exempt);
        // The unpaid part is cancelled by the store credit, so the invoice is settled.
        if (credit > 0 && unpaid - credit <= 0.005)
            Db.Exec("update Document set Paid=1 where Id=@Id", new { original.Id });
        d.CreditReduced = credit;
        return d;
    }

    /// <summary>A tax exempt customer paid inclusive prices without their VAT, so a refund of the
    /// document gives back the same.</summary>
    public static bool IsTaxExempt(Document d) =>
        d.CustomerId != null && Db.Scalar<bool>("select TaxExempt from Customer where Id=@id", new { id = d.CustomerId });

    /// <summary>Number of distinct documents and POS orders the product appears on.</summary>
    public static long ProductUsage(long productId) =>
        Db.Scalar<long>("select count(distinct DocumentId) from DocumentItem where ProductId=@productId", new { productId })
        + Db.Scalar<long>("select count(distinct OrderId) from PosOrderItem where ProductId=@productId", new { productId });

    public static long? CreditTypeId() =>
        Db.Scalar<long?>("select Id from PaymentType where Code='CREDIT'") ?? Db.Scalar<long?>("select min(Id) from PaymentType where MarkAsPaid=0");

    /// <summary>One-off repair (DocumentTypeId=4 is a refund): refunds of unpaid invoices that were
    /// paid back without store credit get their payments moved to store credit, up to the
    /// invoice's open amount, and a fully covered invoice is marked paid. Runs once.</summary>
    public static void FixCreditRefunds()
    {
        // The flag is set at the end even when no credit type exists, so the repair never runs a
        // second time.
        if (Settings.GetBool("Fix.RefundCredit", false)) return;
        long? creditType = CreditTypeId();
        if (creditType != null)
        {
            var refunds = Db.Query<Document>(
                "select r.* from Document r join Document o on o.Id=r.ReferenceDocumentId where r.DocumentTypeId=4 and o.DocumentTypeId=3 and o.Paid=0\n                and not exists(select 1 from Payment p join PaymentType t on t.Id=p.PaymentTypeId where p.DocumentId=r.Id and t.MarkAsPaid=0) order by r.Id");
            foreach (var r in refunds)
            {
                var inv = Load(r.ReferenceDocumentId!.Value)!;
                // The open amount is read again for each refund. Credit moved for an earlier
                // refund of the same invoice already counts through `PaidSql` and lowers it.
                double unpaid = Math.Max(0, Fmt.Round(inv.Total - Db.Scalar<double>("select " + PaidSql + " from Document d where d.Id=@Id", new { inv.Id })));
                double credit = Math.Min(unpaid, r.Total);
                foreach (var p in LoadPayments(r.Id).Where(p => p.Amount < 0))
                {
                    if (credit <= 0.005) break;
                    double shift = Math.Min(credit, -p.Amount);
                    // A payment that is fully covered just changes type. Otherwise it is split.
                    // For example, -30 with 20 to shift becomes -10 plus a new -20 credit payment
                    // with the same date, user and `ZReportId`.
                    if (shift >= -p.Amount - 0.005) // the whole amount turns into a credit
                        Db.Exec("update Payment set PaymentTypeId=@creditType where Id=@Id", new { creditType, p.Id });
                    else
                    {
                        Db.Exec("update Payment set Amount=@a where Id=@Id", new { a = Fmt.Round(p.Amount + shift), p.Id });
                        Db.Exec("insert into Payment(DocumentId,PaymentTypeId,Amount,Date,UserId,ZReportId) values(@DocumentId,@creditType,@a,@Date,@UserId,@ZReportId)",
                            new { p.DocumentId, creditType, a = -shift, Date = Fmt.D(p.Date), p.UserId, p.ZReportId });
                    }
                    // Each statement runs on its own connection call, outside any transaction.
                    credit = Fmt.Round(credit - shift);
                }
                // The invoice is marked paid when this refund's total alone covers the open
                // amount.
                if (unpaid - Math.Min(unpaid, r.Total) <= 0.005)
                    Db.Exec("update Document set Paid=1 where Id=@Id", new { inv.Id });
            }
        }
        Settings.Set("Fix.RefundCredit", true);
    }

    /// <summary>Already refunded quantity of the product on a bill.</summary>
    public static double RefundedQuantity(long originalDocId, long productId) =>
        Db.Scalar<double?>("select sum(i.Quantity) from DocumentItem i join Document d on d.Id=i.DocumentId where d.ReferenceDocumentId=@originalDocId and d.DocumentTypeId=4 and i.ProductId=@productId", new { originalDocId, productId }) ?? 0;

    /// <summary>Line amount before the line discount.</summary>
    internal static double LineAmount(DocumentItem i) => Fmt.Round(i.Quantity * i.Price);

    /// <summary>Line discount: a percentage (type 0) or a fixed amount capped at the line amount.</summary>
    internal static double LineDiscount(DocumentItem i)
    {
        if (i.Discount <= 0) return 0;
        // For example, a 10% discount on 7.50 gives 0.75. A fixed discount of 10 on the same line
        // is capped at 7.50. A negative quantity takes the fixed discount with its sign, as it does
        // a percentage, so the discount always brings the line amount towards zero.
        return i.DiscountType == 0
            ? Fmt.Round(LineAmount(i) * i.Discount / 100)
            : Math.Sign(LineAmount(i)) * Math.Min(i.Discount, Math.Abs(LineAmount(i)));
    }
}
