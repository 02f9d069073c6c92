/*
 * Models a dining room plan and the tables placed on it. Each table points to its plan through
 * FloorPlanId and carries its own position, size, shape and color.
 */
namespace ObdeTec.Core;

/// <summary>مخطط قاعة — dining floor plan.</summary>
public class FloorTable
{
    public long Id { get; set; }
    public long FloorPlanId { get; set; }
    public string? Name { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 100;
    public double Height { get; set; } = 80;
    public bool IsRound { get; set; }
    public string? Color { get; set; }
}

public class FloorPlan
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Color { get; set; }   // حسب الصنف يمكن تلوين مجموعة طاولات

    public override string? ToString() => Name;
}
