/*
 * Defines a promotion's active period and the products or groups it covers. Each PromotionItem
 * links to its Promotion by PromotionId and targets either a ProductId or a GroupId.
 */
namespace ObdeTec.Core;

public class Promotion
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    /// <summary>
    /// 127 sets all seven low bits, so a new promotion applies on every day of the week.
    /// </summary>
    public int Days { get; set; } = 127;         // bitmask of week days
    public bool IsEnabled { get; set; } = true;
    public override string ToString() => Name;
}

public class PromotionItem
{
    public long Id { get; set; }
    public long PromotionId { get; set; }
    public long? ProductId { get; set; }
    public long? GroupId { get; set; }
    public double DiscountPercent { get; set; }
    public double PromoPrice { get; set; }        // السعر التنشيطي
    public double MinQuantity { get; set; }
    public string? TargetName { get; set; }  // resolved for the UI
}
