/*
 * Builds a sale at the register. OrderItem prices one line from its quantity, its price, an
 * optional pack and a percent or amount discount. Order.Recalculate spreads the cart discount over
 * those lines and splits each one into pre-tax and tax parts. Recalculate must run after any edit
 * to the items, the discounts or the customer, because Subtotal, Tax and the other totals change
 * only there. PaymentLine pairs a payment type with an amount.
 */
using System.Collections.ObjectModel;

namespace ObdeTec.Core;

public class OrderItem : Bindable
{
    private double _qty, _price, _discount;
    private int _discountType;
    private string? _comment;
    private double _total;

    public long Id { get; set; }
    public long ProductId { get; set; }
    public Product? Product { get; set; }
    public string? Name => Product?.Name + (IsPack ? "  📦 " + L.T("Pack.Carton") + " ×" + Fmt.Qty(Pack) : "");
    public string? Code => Product?.Code;
    public string? Unit => IsPack ? L.T("Pack.Carton") : Product?.Unit;
    /// <summary>
    /// Pack defaults to 1, so a line counts as a carton only when Pack is above 1; Pieces for 3
    /// cartons of 12 is 36.
    /// </summary>
    public bool IsPack => Pack > 1;
    public double Pieces => Quantity * Pack;   // pieces inside the carton × cartons

    public double Quantity { get => _qty; set { _qty = value; Notify(); } }
    public double Price { get => _price; set { _price = value; Notify(); } }
    public double Discount { get => _discount; set { _discount = value; Notify(); } }
    public int DiscountType { get => _discountType; set { _discountType = value; Notify(); } } // 0 = %, 1 = amount
    public string? Comment { get => _comment; set { _comment = value; Notify(); Notify(nameof(HasComment)); } }
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

    public double Pack { get; set; } = 1;            // pieces per carton (Product.PackSize)
    public int Round { get; set; } = 1;              // order round
    public bool IsPrinted { get; set; }
    public bool TaxRemoved { get; set; }
    public bool PriceManual { get; set; }            // user keyed the price at sale
    public DateTime DateCreated { get; set; } = DateTime.Now;

    public double Gross  => Fmt.Round(Quantity * Price);
    /// <summary>
    /// A percent discount takes its share of Gross, and an amount discount is capped at Gross:
    /// Discount 80 on Gross 50 gives 50, so Net is 0.
    /// </summary>
    public double DiscountAmount => Discount <= 0 ? 0
                                  : DiscountType == 0 ? Fmt.Round(Gross * Discount / 100) : Math.Min(Discount, Gross);
    public double Net    => Gross - DiscountAmount;
    /// <summary>
    /// TaxRemoved sets this line's rate to 0, and a line without a Product also has rate 0.
    /// </summary>
    public double TaxRate => TaxRemoved ? 0 : (Product?.TaxRate ?? 0);
    public string DiscountText => Discount <= 0 ? "" : DiscountType == 0 ? $"-{Discount:0.##}%" : "-" + Fmt.Money(Discount);
    public double Total  { get => _total; set { _total = value; Notify(); } }
    public double TaxAmount { get; set; }
    public double TotalBeforeTax { get; set; }

    /// <summary>Refresh bindings after qty/price/discount edits (live grid).</summary>
    public void Refresh() => NotifyAll();
}

/// <summary>An open receipt being built at the POS.</summary>
public class Order : Bindable
{
    public long Id { get; set; }                 // document id once saved
    public string? Number { get; set; }
    public long UserId { get; set; }
    public Customer? Customer { get; set; }
    public ObservableCollection<OrderItem> Items { get; } = new();
    public double Discount { get; set; }         // cart-level, percent or amount
    public int DiscountType { get; set; }
    public int ServiceType { get; set; }         // 0 عدم تحديد · 1 داخل المحل · 2 الوجبات الجاهزة · 3 التوصيل
    public string? Name { get; set; }            // name to identify a held invoice
    public string? Note { get; set; }
    public bool IsLocked { get; set; }            // حساب مقفل — الأصناف مثبتة
    public long? TableId { get; set; }            // المخطط: رقم الطاولة
    public DateTime DateCreated { get; set; } = DateTime.Now;

    public double Subtotal { get; private set; }
    public double CartDiscountAmount { get; private set; } // الخصم العام المحسوب
    public double TotalDiscount { get; private set; } // خصومات الأصناف + الخصم العام
    public double Tax { get; private set; }
    public double TotalBeforeTax { get; private set; }
    public double Total { get; private set; }
    /// <summary>
    /// Gives the highest Round among the items, or 1 for an empty order.
    /// </summary>
    public int CurrentRound { get => Items.Count == 0 ? 1 : Items.Max(i => i.Round); }

    public void Recalculate()
    {
        var pti = Settings.PricesIncludeTax;
        var exempt = Customer?.TaxExempt == true;
        Subtotal = Items.Sum(i => i.Net);
        CartDiscountAmount = Discount <= 0 ? 0 : DiscountType == 0 ? Fmt.Round(Subtotal * Discount / 100) : Math.Min(Discount, Subtotal);
        // The cart discount is spread by scaling every line's Net. A Subtotal of 200 with 10
        // percent gives a discount of 20 and a factor of 0.9, and a Subtotal of 0 or less keeps
        // the factor at 1.
        var factor = Subtotal > 0 ? (Subtotal - CartDiscountAmount) / Subtotal : 1;
        double tax = 0, ht = 0, t = 0;
        foreach (var i in Items)
        {
            var net = i.Net * factor;
            double effRate = exempt ? 0 : i.TaxRate;     // TaxExempt customer → 0% while keeping product rates
            double h, tx;
            // For Net 120 at 20 percent, inclusive pricing gives 100 plus 20 tax, while exclusive
            // pricing gives 120 plus 24, for a total of 144.
            if (pti)
            {
                // For a tax-exempt customer, the product rate still strips the tax out of an
                // inclusive price while tax stays 0, so the 120 line totals 100.
                double rate = exempt ? i.TaxRate : effRate;
                h = net / (1 + rate / 100);
                tx = exempt ? 0 : net - h;
            }
            else
            {
                h = net;
                tx = net * effRate / 100;
            }
            i.TotalBeforeTax = Fmt.Round(h);
            i.TaxAmount = Fmt.Round(tx);
            i.Total = Fmt.Round(h + tx);
            ht += h; tax += tx; t += h + tx;
        }
        // Order totals are rounded once from the unrounded sums, so they can differ slightly from
        // the sum of the rounded line values.
        Tax = Fmt.Round(tax); TotalBeforeTax = Fmt.Round(ht); Total = Fmt.Round(t);
        TotalDiscount = Fmt.Round(Items.Sum(i => i.DiscountAmount) + CartDiscountAmount);
        NotifyAll();
    }
}

public class PaymentLine
{
    public PaymentType? Type { get; set; }
    public double Amount { get; set; }
}
