/*
 * Holds one line of a saved document with its quantity, prices, discount, cost, taxes and product
 * details.
 */
namespace ObdeTec.Core;

public class DocumentItem : Bindable
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public long ProductId { get; set; }
    /// <summary>
    /// Only Quantity, Price and Discount call Notify from their setters. The totals and the other
    /// fields change silently until Refresh calls NotifyAll.
    /// </summary>
    double _q, _p, _d;
    public double Quantity { get => _q; set { _q = value; Notify(); } }
    public double ExpectedQuantity { get; set; }     // الكمية المنتظرة (جرد المخزون)
    public double PriceBeforeTax { get; set; }
    public double Price { get => _p; set { _p = value; Notify(); } }
    public double Discount { get => _d; set { _d = value; Notify(); } }
    public int DiscountType { get; set; }
    public double ProductCost { get; set; }
    public double TotalBeforeTax { get; set; }
    public double Total { get; set; }
    public double TaxAmount { get; set; }
    public string? Comment { get; set; }
    public DateTime? ExpirationDate { get; set; }

    // set on load/save
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? Unit { get; set; }
    public List<Tax> Taxes { get; set; } = new();
    /// <summary>
    /// Lists the tax names separated by a comma and a space, or gives an empty string when Taxes is
    /// empty.
    /// </summary>
    public string TaxNames => string.Join(", ", Taxes.Select(t => t.Name));

    /// <summary>Refresh bindings after qty/price/discount edits (live grid).</summary>
    public void Refresh() => NotifyAll();
}
