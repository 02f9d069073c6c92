/*
 * Plain data classes for users, taxes and product groups, each shown by its name through ToString,
 * for example in list controls.
 */
namespace ObdeTec.Core;

public class User
{
    public long Id { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public int AccessLevel { get; set; }
    /// <summary>
    /// New instances start enabled unless set otherwise.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public string Email { get; set; }
    /// <summary>
    /// Trim drops the joining space when either part is empty, so a FirstName of Sam alone gives
    /// Sam.
    /// </summary>
    public string FullName => (FirstName + " " + LastName).Trim();
    public override string ToString() => FullName;
}

public class Tax
{
    public long Id { get; set; }
    public string Name { get; set; }
    public double Rate { get; set; }
    public string Code { get; set; }
    public bool IsFixed { get; set; }
    public bool IsEnabled { get; set; } = true;
    public override string ToString() => Name;
}

public class ProductGroup
{
    public long Id { get; set; }
    public string Name { get; set; }
    public long? ParentId { get; set; }
    public string? Color { get; set; }
    public byte[]? Image { get; set; }
    public int Rank { get; set; }
    public override string ToString() => Name;
}
