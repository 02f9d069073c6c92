/*
 * Fills the database with a demo catalogue: four product groups with their products, tax links,
 * barcodes and stock, then one counter customer, one supplier and eight dining tables. Products
 * get sequential codes across all groups, and each code also builds that product's barcode. Tax
 * ids are looked up by rate first, so products link to whichever rows have rates 20 and 10.
 */
using System;

namespace ObdeTec.Views;

// Jeu d'essai : catégories, produits avec codes-barres, stock, TVA,
// un client, un fournisseur, des tables de salle.
public static class SampleData
{
    public static void Create()
    {
        // When a lookup yields 0, the `p.Tax > 0` check below skips the ProductTax link for those
        // products.
        long t20 = Core.Db.Scalar<long>("select Id from Tax where Rate=20 limit 1");
        long t10 = Core.Db.Scalar<long>("select Id from Tax where Rate=10 limit 1");
        var groups = new (string Name, string Color, (string Name, double Price, double Cost, long Tax)[] Products)[]
        {
            ("Boissons", "#1E88E5", new (string, double, double, long)[]
            {
                ("Café noir", 10, 3, t10), ("Café au lait", 12, 4, t10), ("Thé à la menthe", 10, 2.5, t10),
                ("Jus d'orange", 15, 6, t10), ("Eau minérale 50cl", 6, 2.5, t20), ("Soda 33cl", 10, 4.5, t20),
            }),
            ("Viennoiseries", "#FB8C00", new (string, double, double, long)[]
            {
                ("Croissant", 5, 1.8, t10), ("Pain au chocolat", 6, 2.2, t10),
                ("Msemen", 4, 1.2, t10), ("Harcha", 4, 1.2, t10),
            }),
            ("Plats", "#43A047", new (string, double, double, long)[]
            {
                ("Tajine poulet", 55, 22, t10), ("Couscous", 60, 25, t10),
                ("Sandwich thon", 25, 9, t10), ("Pizza margherita", 45, 15, t10),
            }),
            ("Épicerie", "#8E24AA", new (string, double, double, long)[]
            {
                ("Lait 1L", 7.5, 6.2, t20), ("Sucre 1kg", 9, 7.5, t20),
                ("Huile 1L", 19, 16, t20), ("Farine 1kg", 8, 6.5, t20),
            }),
        };
        // Codes run from 1 to 18 across the groups in order (6 + 4 + 4 + 4 products) and do not
        // restart for each group.
        int code = 1;
        foreach (var g in groups)
        {
            long gid = Core.Db.Insert("insert into ProductGroup(Name,Color) values(@gname,@color)", new { gname = g.Name, color = g.Color });
            foreach (var p in g.Products)
            {
                long pid = Core.Db.Insert(
                    "insert into Product(GroupId,Code,Name,Unit,Cost,Price,Markup,DateCreated) values(@gid,@code,@name,'pcs',@cost,@price,@m,@d)",
                    new { gid, code = code.ToString(), name = p.Name, cost = p.Cost, price = p.Price,
                        m = p.Cost > 0 ? Math.Round((p.Price / (p.Tax == t20 ? 1.2 : 1.1) - p.Cost) / p.Cost * 100, 2) : 0,
                        d = Core.Fmt.Now });
                if (p.Tax > 0) Core.Db.Exec("insert into ProductTax(ProductId,TaxId) values(@pid,@tax)", new { pid, tax = p.Tax });
                // The barcode is the fixed prefix followed by the code padded to five digits, so
                // code 7 gives 6110000000007.
                Core.Db.Exec("insert into Barcode(ProductId,Value) values(@pid,@v)", new { pid, v = "61100000" + code.ToString("00000") });
                Core.Db.Exec("insert into Stock(ProductId,Quantity) values(@pid,100)", new { pid });
                code++;
            }
        }
        Core.Db.Exec("insert into Customer(Code,Name,Phone,IsCustomer) values('C001','Client comptoir','',1)");
        // Suppliers live in the same Customer table and are told apart by the IsCustomer and
        // IsSupplier flags.
        Core.Db.Exec("insert into Customer(Code,Name,Phone,IsCustomer,IsSupplier) values('F001','Fournisseur principal','',0,1)");
        // Tables sit on floor plan 1 in rows of four, 160 apart horizontally and 150 apart
        // vertically. For example, T6 has (6-1)%4 = 1 and (6-1)/4 = 1, giving x = 200 and y = 190.
        // Even-numbered tables are round.
        for (int i = 1; i <= 8; i++)
            Core.Db.Exec("insert into FloorTable(FloorPlanId,Name,X,Y,Width,Height,IsRound) values(1,@n,@x,@y,110,90,@r)",
                new { n = "T" + i, x = 40 + (i - 1) % 4 * 160, y = 40 + (i - 1) / 4 * 150, r = i % 2 == 0 });
    }
}
