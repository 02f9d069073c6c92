/*
 * Holds one trading party's identity, contact details and terms. IsCustomer and IsSupplier are
 * separate flags, so one record can be both, or neither when both are cleared.
 */
namespace ObdeTec.Core;

public class Customer
{
    public long Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? TaxNumber { get; set; }          // الرمز الجبائي
    public string? ICE { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public long? CountryId { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public double Discount { get; set; }            // default discount %
    public bool IsCustomer { get; set; } = true;
    public bool IsSupplier { get; set; }
    public int DueDays { get; set; }                // آجال الأداء (days)
    /// <summary>
    /// When true, Order.Recalculate charges no tax on this customer's order, and with tax-inclusive
    /// prices it takes the tax share out of each line's total.
    /// </summary>
    public bool TaxExempt { get; set; }             // خاضع للضريبة / المعفى
    public string? LoyaltyCard { get; set; }
    public double Points { get; set; }
    public long? PriceListId { get; set; }          // قائمة الأسعار
    public string? Notes { get; set; }
    public bool IsEnabled { get; set; } = true;

    public override string ToString() => Name;
}
