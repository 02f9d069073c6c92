/*
 * Stores the header of a document of any kind, with DocumentTypeId holding one of the DocTypes
 * constants. It carries the totals, the discount, the payment state and links to the user, the
 * customer, the Z report and a reference document, plus three extras used by list views.
 */
namespace ObdeTec.Core;

/// <summary>A document of any type (purchase / sale / stock return / return / proforma / inventory count / lost and damaged).</summary>
public class Document
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public long DocumentTypeId { get; set; }      // → DocTypes
    public long? UserId { get; set; }
    public long? CustomerId { get; set; }
    /// <summary>
    /// Defaults to the local time at the moment the object is constructed.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;
    public DateTime? StockDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string? ExternalNumber { get; set; }
    public string? OrderNumber { get; set; }
    public double Total { get; set; }             // القيمة الإجمالية (شاملة الضريبة)
    public double TotalBeforeTax { get; set; }    // المجموع الفرعي
    public double Tax { get; set; }               // مبلغ الضريبة
    public double Discount { get; set; }          // مبلغ الخصم
    public int DiscountType { get; set; }         // 0 % · 1 amount
    /// <summary>
    /// A new document starts with DiscountApplyRule 1 and DiscountType 0, which is the percent
    /// mode.
    /// </summary>
    public int DiscountApplyRule { get; set; } = 1;
    public bool Paid { get; set; }
    public string? Note { get; set; }
    public string? InternalNote { get; set; }
    public long? ZReportId { get; set; }
    public long? ReferenceDocumentId { get; set; }   // مستند مرجعي (فاتورة الأصل في المردودات والرد للمخزون)
    public int ServiceType { get; set; }             // 0 عدم تحديد · 1 داخل المحل · 2 الوجبات الجاهزة · 3 التوصيل
    public double RoundingAdjustment { get; set; }
    public string? CustomerName { get; set; }        // joined
    public string? UserName { get; set; }
    public double PaidAmount { get; set; }

    /// <summary>
    /// Computed from DocumentTypeId on each read, so an id outside DocTypes shows as "?".
    /// </summary>
    public string TypeName => DocTypes.Name(DocumentTypeId);
    public string? PaymentTypes { get; set; }

    // list-view extras
    public double? MatchQty { get; set; }
    public double? MatchTotal { get; set; }
    public double CreditReduced { get; set; }
}
