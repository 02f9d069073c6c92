/*
 * Holds the settings for one way of paying, as named flags plus a display name, a code, a shortcut
 * and an Ordinal.
 */
namespace ObdeTec.Core;

public class PaymentType
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    public bool IsCustomerRequired { get; set; }
    /// <summary>
    /// IsFiscal, MarkAsPaid and IsEnabled start true on a new instance, and the other flags start
    /// false.
    /// </summary>
    public bool IsFiscal { get; set; } = true;
    public bool IsChangeAllowed { get; set; }
    public bool OpenCashDrawer { get; set; }        // فتح صندوق (كاش)
    public bool IsQuickPayment { get; set; }        // أزرار الدفع السريع
    public bool MarkAsPaid { get; set; } = true;    // وسيلة لا تقتضي انتظار
    public string? Shortcut { get; set; }           // F8 …
    public int Ordinal { get; set; }
    public bool IsEnabled { get; set; } = true;

    public override string ToString() => Name;
}
