/*
 * Maps the seven document type ids to a localized name, a three-digit code, a stock direction, and
 * cost and supplier flags. Purchase and Refund add stock, while Sales, StockReturn and
 * LossAndDamage remove it. Proforma and InventoryCount leave stock unchanged.
 */
namespace ObdeTec.Core;

/// <summary>Document object types.</summary>
public static class DocTypes
{
    public const long Purchase = 1;        // فاتورة شراء
    public const long StockReturn = 2;     // رد للمخزون
    public const long Sales = 3;           // فاتورة مبيعات
    public const long Refund = 4;          // ترجيع مبيعات
    public const long Proforma = 5;        // عرض سعر / Proforma
    public const long InventoryCount = 6;  // جرد مخزون
    public const long LossAndDamage = 7;   // تالف

    /// <summary>
    /// Lists every type in id order, 1 through 7. A new constant must be added here and to each
    /// switch, or it falls to the default arms: "?" for the name, "000" for the code and 0 for the
    /// direction.
    /// </summary>
    public static readonly long[] All = { Purchase, StockReturn, Sales, Refund, Proforma, InventoryCount, LossAndDamage };

    public static string Name(long id) => id switch
    {
        Purchase => L.T("Doc.Purchase"), StockReturn => L.T("Doc.StockReturn"), Sales => L.T("Doc.Sales"),
        Refund => L.T("Doc.Refund"), Proforma => L.T("Doc.Proforma"), InventoryCount => L.T("Doc.InventoryCount"),
        LossAndDamage => L.T("Doc.LossAndDamage"), _ => "?"
    };

    /// <summary>Numeric code per document type.</summary>
    public static string Code(long id) => id switch
    {
        Purchase => "100", StockReturn => "120", Sales => "200", Refund => "220",
        Proforma => "230", InventoryCount => "300", LossAndDamage => "400", _ => "000"
    };

    /// <summary>Stock direction per type: +1 in, -1 out, 0 no effect.</summary>
    public static int StockDirection(long id) => id switch
    {
        Purchase => +1, Refund => +1, Sales => -1, StockReturn => -1, LossAndDamage => -1, _ => 0
    };

    public static bool UsesCost(long id) => id is Purchase or StockReturn or InventoryCount or LossAndDamage;
    public static bool IsSupplierDoc(long id) => id is Purchase or StockReturn;
}
