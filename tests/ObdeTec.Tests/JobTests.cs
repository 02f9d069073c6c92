/*
 * Runs the program's jobs end to end against the test database. Each test builds its data with the
 * Make helpers, makes one core call such as Pos.CompleteSale, DocumentService.CreateRefund,
 * Zr.Close or License.Check, then reads rows back to check totals, stock, payments and stamps. The
 * test that turns on a setting turns it off in a finally, and the test that adds a future-dated
 * document deletes it in a finally.
 */
using ObdeTec.Core;
using ObdeTec.Views;
using Xunit;

namespace ObdeTec.Tests;

/// <summary>One test per job of the program, through the core calls its windows make.</summary>
public class JobTests
{
    [Fact]
    public void SaleFromOrderWritesDocumentItemsTaxesStockAndPayment()
    {
        var u = Make.User();
        var p = Make.Product(price: 12, stock: 10);
        var o = Make.Order((p, 3, 1));
        // The cash payment of 36 is exactly 3 × 12, so the sale is expected to come out paid.
        var doc = Pos.CompleteSale(o, new List<PaymentLine> { new() { Type = Make.Type("CASH"), Amount = 36 } }, 0);

        var d = DocumentService.Load(doc.Id);
        Assert.Equal((DocTypes.Sales, u.Id, o.Number, true), (d.DocumentTypeId, d.UserId.Value, d.OrderNumber, d.Paid));
        // Sale prices include the 20% tax: 36 splits into 30 before tax and 6 of tax, which is 30
        // × 0.2.
        Assert.Equal((36.0, 30.0, 6.0, 36.0), (d.Total, d.TotalBeforeTax, d.Tax, d.PaidAmount));
        var line = Assert.Single(DocumentService.LoadItems(doc.Id));
        Assert.Equal((3.0, 12.0, 6.0), (line.Quantity, line.Price, line.TaxAmount));
        Assert.Equal("A", Assert.Single(line.Taxes).Code);
        // Stock falls from 10 by the 3 pieces sold.
        Assert.Equal(7, Pos.StockOf(p.Id));
        var pay = Assert.Single(DocumentService.LoadPayments(doc.Id));
        Assert.Equal((Make.Type("CASH").Id, 36.0), (pay.PaymentTypeId, pay.Amount));
        // Once sold, the order no longer appears among the parked orders.
        Assert.DoesNotContain(Pos.LoadOrders(), x => x.Id == o.Id);
    }

    [Fact]
    public void CartonLineIsSoldInPieces()
    {
        Make.User();
        var p = Make.Product(price: 2, stock: 30, packSize: 12);
        // The third tuple value matches the pack size of 12, so the line is 2 cartons priced 24
        // each, that is 12 pieces at 2.
        var o = Make.Order((p, 2, 12));
        Assert.Equal(24, o.Items[0].Price);
        var doc = Pos.CompleteSale(o, new List<PaymentLine> { new() { Type = Make.Type("CASH"), Amount = 48 } }, 0);

        var line = Assert.Single(DocumentService.LoadItems(doc.Id));
        // The saved document line is counted in pieces: 2 cartons become 24 pieces at 2, still 48
        // in total.
        Assert.Equal((24.0, 2.0, 48.0), (line.Quantity, line.Price, line.Total));
        // 30 in stock less 24 pieces leaves 6.
        Assert.Equal(6, Pos.StockOf(p.Id));
    }

    [Fact]
    public void ParkedOrderIsSavedAndLoadedBack()
    {
        var u = Make.User();
        var p = Make.Product(price: 5, stock: 10);
        var c = Make.Customer();
        var o = Make.Order((p, 2, 1));
        o.Customer = c; o.Name = "Table 4"; o.Discount = 10; o.ServiceType = (int)ServiceType.Takeaway;
        o.Items[0].Comment = "sans sel";
        o.Recalculate();
        // The second save, after the quantity changes, must update the same order: LoadOrders
        // still returns a single order, carrying the new quantity.
        Pos.SaveOrder(o);
        o.Items[0].Quantity = 4;
        Pos.SaveOrder(o);

        var back = Assert.Single(Pos.LoadOrders(u.Id));
        Assert.Equal((o.Id, o.Number, c.Id, "Table 4", 10.0, (int)ServiceType.Takeaway), (back.Id, back.Number, back.Customer?.Id ?? 0, back.Name, back.Discount, back.ServiceType));
        var i = Assert.Single(back.Items);
        Assert.Equal((p.Id, 4.0, 5.0, "sans sel"), (i.ProductId, i.Quantity, i.Price, i.Comment));
        // 4 × 5 = 20, and the 10% discount takes off 2, which gives 18.
        Assert.Equal(18, back.Total);
        Pos.DeleteOrder(back);
    }

    [Fact]
    public void RefundPutsStockAndMoneyBack()
    {
        Make.User();
        var p = Make.Product(price: 12, stock: 10);
        var sale = DocumentService.Load(Make.Sale(p, 3).Id);
        var line = DocumentService.LoadItems(sale.Id)[0];

        // Two of the three pieces are returned and paid back in cash.
        var r = DocumentService.CreateRefund(sale, new() { (line, 2) }, Make.Type("CASH"));

        var d = DocumentService.Load(r.Id);
        Assert.Equal((DocTypes.Refund, sale.Id, 24.0), (d.DocumentTypeId, d.ReferenceDocumentId.Value, d.Total));
        // 10 less the 3 sold plus the 2 returned leaves 9.
        Assert.Equal(9, Pos.StockOf(p.Id));
        var pay = Assert.Single(DocumentService.LoadPayments(r.Id));
        // The refund payment is negative because the money goes back to the customer.
        Assert.Equal((Make.Type("CASH").Id, -24.0), (pay.PaymentTypeId, pay.Amount));
        Assert.Equal(2, DocumentService.RefundedQuantity(sale.Id, p.Id));

        // A tax exempt customer paid 12 less its 20% VAT, and gets back no more than that.
        var exempt = Make.Customer();
        Db.Exec("update Customer set TaxExempt=1 where Id=@Id", exempt); exempt.TaxExempt = true;
        var exemptSale = DocumentService.Load(Make.Sale(p, 1, c: exempt).Id);
        var back = DocumentService.CreateRefund(exemptSale, new() { (DocumentService.LoadItems(exemptSale.Id)[0], 1) }, Make.Type("CASH"));
        // Both the exempt sale and its full refund come to 10, which is 12 / 1.2.
        Assert.Equal((10.0, 10.0), (exemptSale.Total, back.Total));
    }

    [Fact]
    public void RefundOfAnUnpaidSaleGoesToStoreCreditAndSettlesIt()
    {
        Make.User();
        var p = Make.Product(price: 12, stock: 10);
        // Paid on CREDIT for a customer, the sale stays unpaid.
        var sale = DocumentService.Load(Make.Sale(p, 3, "CREDIT", Make.Customer()).Id);
        Assert.False(sale.Paid);

        // Cash is passed for the refund of all three pieces, yet the assertions expect a CREDIT
        // payment of -36, CreditReduced of 36 and the original sale marked paid.
        var r = DocumentService.CreateRefund(sale, new() { (DocumentService.LoadItems(sale.Id)[0], 3) }, Make.Type("CASH"));

        var pay = Assert.Single(DocumentService.LoadPayments(r.Id));
        Assert.Equal((Make.Type("CREDIT").Id, -36.0, 36.0), (pay.PaymentTypeId, pay.Amount, r.CreditReduced));
        Assert.True(DocumentService.Load(sale.Id).Paid);
    }

    [Fact]
    public void PercentPromotionIsGivenAtItsMinimumQuantityAndTakenBackBelowIt()
    {
        var p = Make.Product(price: 10, stock: 10);
        var promo = Db.Insert("insert into Promotion(Name) values('T')");
        Db.Exec("insert into PromotionItem(PromotionId,ProductId,DiscountPercent,MinQuantity) values(@promo,@Id,10,3)", new { promo, p.Id });
        var o = new Order();
        var i = new OrderItem { ProductId = p.Id, Product = p, Quantity = 3 };

        // At quantity 3 the promotion's minimum is met and its 10% applies; at 2 the discount goes
        // back to 0.
        Pos.ApplyPricing(o, i);
        Assert.Equal(10, i.Discount);
        i.Quantity = 2;
        Pos.ApplyPricing(o, i);
        Assert.Equal(0, i.Discount);
        // A discount keyed by hand stays.
        i.Discount = 5;
        Pos.ApplyPricing(o, i);
        Assert.Equal(5, i.Discount);
    }

    [Fact]
    public void PurchaseRaisesStockAndCostAndStockCountSetsTheCount()
    {
        var u = Make.User();
        var p = Make.Product(price: 12, stock: 10, cost: 4);
        // Records a purchase of qty at price, with the current stock as ExpectedQuantity and no
        // payments.
        void Buy(double qty, double price) => DocumentService.Save(
            new Document { DocumentTypeId = DocTypes.Purchase, UserId = u.Id, Date = DateTime.Now },
            new List<DocumentItem> { new() { ProductId = p.Id, Quantity = qty, ExpectedQuantity = Pos.StockOf(p.Id), Price = price, ProductCost = p.Cost, Taxes = p.Taxes } },
            new List<Payment>());
        double Cost() => Db.Scalar<double>("select Cost from Product where Id=@Id", p);

        Buy(10, 5);
        Assert.Equal(20, Pos.StockOf(p.Id));
        // With the moving average off, the cost takes the last purchase price of 5 in place of the
        // old 4.
        Assert.Equal((5.0, 5.0), (Cost(), Db.Scalar<double>("select LastPurchasePrice from Product where Id=@Id", p)));
        // The purchase Total is 60, that is 10 × 5 = 50 plus the 20% tax, so purchase prices are
        // entered before tax.
        Assert.Equal(60, Db.Scalar<double>("select Total from Document where DocumentTypeId=1 order by Id desc limit 1"));
        Settings.Set("MovingAveragePrice", true);
        // The finally turns the setting off again even when this purchase throws.
        try { Buy(20, 8); } finally { Settings.Set("MovingAveragePrice", false); }
        // (20 × 5 + 20 × 8) / 40 = 260 / 40 = 6.5, the cost weighted by the quantities.
        Assert.Equal((40.0, 6.5), (Pos.StockOf(p.Id), Cost()));

        // StockPage's adjust: the count as Quantity, the old stock as ExpectedQuantity.
        DocumentService.Save(new Document { DocumentTypeId = DocTypes.InventoryCount, UserId = u.Id, Paid = true },
            new List<DocumentItem> { new() { ProductId = p.Id, Quantity = 33, ExpectedQuantity = 40, ProductCost = Cost() } });
        // Stock becomes the counted 33, not the 40 it held.
        Assert.Equal(33, Pos.StockOf(p.Id));
    }

    [Fact]
    public void ZCloseStampsTheDaysDocumentsAndPayments()
    {
        Make.User();
        var doc = Make.Sale(Make.Product(price: 12, stock: 10), 1);
        // Numbering follows the highest existing Z report, or 0 when there is none.
        var last = Db.Scalar<long?>("select max(Number) from ZReport") ?? 0;

        var (z, lines) = Zr.Close();

        Assert.Equal(last + 1, Db.Scalar<long>("select Number from ZReport where Id=@z", new { z }));
        Assert.Equal("Z #" + (last + 1), lines[0].label);
        // The new report's Id is stamped on the sale and on its payment.
        Assert.Equal(z, Db.Scalar<long>("select ZReportId from Document where Id=@Id", doc));
        Assert.Equal(z, Db.Scalar<long>("select ZReportId from Payment where DocumentId=@Id", doc));
        // With nothing new since the first close, a second close gives 0 as the first element of
        // its tuple.
        Assert.Equal(0, Zr.Close().n);
    }

    [Fact]
    public void BackupAndRestore()
    {
        var kept = Make.Product(price: 1, stock: 1);
        // A Guid in the name makes each run write a new backup file.
        var file = Path.Combine(TestData.Folder, "backup-" + Guid.NewGuid().ToString("N") + ".db");
        Db.Backup(file);
        var later = Make.Product(price: 1, stock: 1);

        // After the restore, the product made before the backup is still there and the one made
        // after it is gone.
        Db.Restore(file);

        Assert.Equal(1, Db.Scalar<long>("select count(*) from Product where Id=@Id", kept));
        Assert.Equal(0, Db.Scalar<long>("select count(*) from Product where Id=@Id", later));
    }

    [Fact]
    public void LicenceOnAFreshFolderIsATrialAndAMadeUpKeyIsRefused()
    {
        // The test folder holds no licence, so Check reports a trial that is still usable.
        var trial = License.Check();
        Assert.Equal(License.State.Trial, trial.State);
        Assert.True(License.IsUsable(trial));

        // 120 symbols: version byte 1, a device, dates and a signature of zeros.
        var key = "AE" + new string('A', 118);
        Assert.Null(License.Read(key));
        // Activation rejects the key with the bad-key message and leaves the state at Trial.
        Assert.Equal(L.T("License.BadKey"), License.Activate(key));
        Assert.Equal(License.State.Trial, License.Check().State);
    }

    [Fact]
    public void LicenceCheckWritesAMissingLastSeenStampEvenBehindTheSeal()
    {
        // A document an hour ahead (within the three-hour slack) puts now behind the seal.
        var ahead = Db.Insert("insert into Document(DocumentTypeId,Date,DateCreated) values(6,@d,@d)",
                              new { d = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss") });
        // The future-dated document is deleted whatever the outcome, so it can't put later tests
        // behind the seal.
        try
        {
            // With the stamp deleted and the settings reloaded, Check must not report
            // ClockTampered and must leave a non-empty stamp.
            Db.Exec("delete from AppProperty where Name='License.LastSeen'");
            Settings.Reload();
            Assert.NotEqual(License.State.ClockTampered, License.Check().State);
            Assert.NotEqual("", Settings.Get("License.LastSeen"));
        }
        finally { Db.Exec("delete from Document where Id=@ahead", new { ahead }); }
    }

    [Fact]
    public void AmountInFrenchWords()
    {
        // Cents are spoken as a second whole number: 2750.5 gives cinquante centimes and 71.8
        // gives quatre-vingts centimes.
        Assert.Equal("deux mille sept cent cinquante et cinquante centimes", NumberToWords.French(2750.5));
        Assert.Equal("soixante et onze et quatre-vingts centimes", NumberToWords.French(71.8));
        // 91 joins quatre-vingt and onze with hyphens and no et, unlike 71.
        Assert.Equal("quatre-vingt-onze", NumberToWords.French(91));
        // Before mille, cent and quatre-vingt take no plural s, as French spelling requires.
        Assert.Equal("deux cent mille", NumberToWords.French(200000));
        Assert.Equal("un million quatre-vingt mille", NumberToWords.French(1080000));
    }
}
