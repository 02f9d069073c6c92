/*
 * Describes a sellable product together with its optional pack unit and its taxes. The pack
 * members derive carton values from PackSize, Price, PackPrice and the stocked Quantity. TaxRate
 * sums the product's non-fixed tax rates, which OrderItem.TaxRate and Order.Recalculate read when
 * pricing a sale.
 */
namespace ObdeTec.Core;

public class Product
{
    public long Id { get; set; }
    public long? GroupId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? Unit { get; set; }          // قطعة / كغ
    public double Cost { get; set; }           // تكلفة الاقتناء
    public double Markup { get; set; }         // نسبة الربح %
    public double Price { get; set; }          // سعر البيع
    public bool IsPriceChangeAllowed { get; set; }
    public bool IsService { get; set; }
    public string? Description { get; set; }
    public string? Color { get; set; }
    public byte[]? Image { get; set; }
    public int AgeRestriction { get; set; }
    public int Rank { get; set; }             // ترتيب الظهور في لوحة الملفات
    public double LastPurchasePrice { get; set; }
    public double ReorderPoint { get; set; }
    public double PreferredQuantity { get; set; }
    public bool LowStockWarning { get; set; }
    public double LowStockWarningQuantity { get; set; }
    public bool HasExpiration { get; set; }
    public bool AllowNoStock { get; set; }   // بيع رغم انعدام الكمية

    /// <summary>
    /// Order.Recalculate decides inclusive pricing from Settings.PricesIncludeTax, not from this
    /// flag.
    /// </summary>
    public bool IsTaxInclusive { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    public bool IsUsingDefaultQuantity { get; set; } = true;
    public double DefaultQuantity { get; set; } = 1;

    // وحدة القارورة: كمية مخزونة = قارورات × حجم القارورة
    public double PackSize { get; set; }      // مقدار كل قارورة (1 = لا توجد قارورة)
    public double PackPrice { get; set; }     // سعر القارورة الكاملة (0 = سعر القطعة × الحجم)
    public string? PackBarcode { get; set; }
    /// <summary>
    /// PackSize defaults to 0, so a product has no pack until PackSize is above 1.
    /// </summary>
    public bool HasPack => PackSize > 1;
    /// <summary>
    /// A zero PackPrice falls back to the piece price times the pack size: Price 2.5 with PackSize
    /// 12 gives 30.
    /// </summary>
    public double PackSalePrice => PackPrice > 0 ? PackPrice : Fmt.Round(Price * PackSize);
    public string PackStock => HasPack ? Pos.PackText(Quantity, PackSize) : "";

    public List<Tax> Taxes { get; set; } = new();

    public string? GroupName { get; set; }
    public double Quantity { get; set; }

    /// <summary>All barcodes, comma separated.</summary>
    public string? Barcodes { get; set; }

    /// <summary>
    /// Only taxes whose IsFixed is false are added: rates 20 and 7 give 27, and an empty list gives
    /// 0.
    /// </summary>
    public double TaxRate => Taxes.Where(t => !t.IsFixed).Sum(t => t.Rate);

    public override string ToString() => Name;
}
