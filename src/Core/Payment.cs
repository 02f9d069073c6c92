/*
 * Records one amount paid toward a document with one payment type, linked by ids. Date defaults to
 * the moment the object is created.
 */
namespace ObdeTec.Core;

public class Payment
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public long PaymentTypeId { get; set; }
    public double Amount { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public long? UserId { get; set; }
    public long? ZReportId { get; set; }
    public string? PaymentTypeName { get; set; }
}
