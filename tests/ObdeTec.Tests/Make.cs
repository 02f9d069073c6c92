using ObdeTec.Core;

namespace ObdeTec.Tests;

/// <summary>Fresh rows with unique names, so tests sharing the database never meet.</summary>
static class Make
{
    static string Name() => "T" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>A product taxed at TVA 20% (seeded code A), reloaded into the Pos cache as the till does.</summary>
    public static Product Product(double price, double stock, double cost = 0, double packSize = 0)
    {
        var name = Name();
        var id = Db.Insert("insert into Product(Code,Name,Price,Cost,PackSize) values(@name,@name,@price,@cost,@packSize)", new { name, price, cost, packSize });
        Db.Exec("insert into ProductTax(ProductId,TaxId) select @id, Id from Tax where Code='A'", new { id });
        Db.Exec("insert into Stock(ProductId,Quantity) values(@id,@stock)", new { id, stock });
        Pos.LoadProducts();
        return Pos.ById(id);
    }

    /// <summary>A logged-in user, as LoginWindow leaves it in Session.User.</summary>
    public static User User()
    {
        var u = new User { FirstName = Name(), AccessLevel = 9 };
        u.Id = Db.Insert("insert into User(FirstName,AccessLevel) values(@FirstName,@AccessLevel)", u);
        return Session.User = u;
    }

    public static Customer Customer()
    {
        var name = Name();
        return Db.One<Customer>("select * from Customer where Id=@id", new { id = Db.Insert("insert into Customer(Name) values(@name)", new { name }) });
    }

    public static PaymentType Type(string code) => Db.One<PaymentType>("select * from PaymentType where Code=@code", new { code });

    /// <summary>An order built as MainWindow builds it: numbered, priced by ApplyPricing, saved.</summary>
    public static Order Order(params (Product p, double qty, double pack)[] lines)
    {
        var o = new Order { Number = Pos.NextOrderNumber(), UserId = Session.User.Id };
        foreach (var (p, qty, pack) in lines)
        {
            var i = new OrderItem { ProductId = p.Id, Product = p, Quantity = qty, Round = o.CurrentRound, Pack = pack };
            Pos.ApplyPricing(o, i);
            o.Items.Add(i);
        }
        Pos.SaveOrder(o);
        return o;
    }

    /// <summary>A sale paid as PaymentWindow completes it.</summary>
    public static Document Sale(Product p, double qty, string payCode = "CASH", Customer c = null)
    {
        var o = Order((p, qty, 1));
        o.Customer = c;
        o.Recalculate();
        return Pos.CompleteSale(o, new List<PaymentLine> { new() { Type = Type(payCode), Amount = o.Total } }, 0);
    }
}
