/*
 * Writes CSV text to a UTF-8 file with a byte order mark, reads it back with Csv.Read and passes
 * the rows to ProductImport.Import. Each test then compares the count pair Import returns, as well
 * as the product, group, tax, barcode and stock rows. Products that already exist are inserted
 * first with stock 7, so an import that touches their stock would show.
 */
using System.Text;
using ObdeTec.Core;
using ObdeTec.Views.Management;
using Xunit;

namespace ObdeTec.Tests;

public class ProductImportTests
{
    static List<string[]> Write(string text)
    {
        // A GUID file name keeps files in the shared test folder from colliding.
        var path = Path.Combine(TestData.Folder, Guid.NewGuid().ToString("N") + ".csv");
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(path, text, new UTF8Encoding(true));
        return Csv.Read(path);
    }

    static long NewProduct(string code, string name)
    {
        var id = Db.Insert("insert into Product(Code,Name,Price) values(@code,@name,1)", new { code, name });
        Db.Exec("insert into Stock(ProductId,Quantity) values(@id,7)", new { id });
        return id;
    }

    [Fact]
    public void ImportAddsNewProductsAndUpdatesThoseWithTheSameCode()
    {
        var old = NewProduct("IMP-1", "Old tea");
        // Fields are separated by semicolons and decimals use commas ("2,5"). Inside a field,
        // lists are comma-separated: two barcodes, or two tax rates "20.0,10.0".
        var rows = Write("Code;Name;GroupName;Barcode;Unit;Cost;Markup;Price;Taxes;Stock;IsService;IsEnabled;Description\r\n"
            + "IMP-1;Green tea;Imported drinks;;pcs;2,5;20;3,5;20.0;99;0;1;\r\n"
            + "IMP-2;Coffee;Imported drinks;6110000000017,6110000000024;kg;4;50;7,2;20.0,10.0;12,5;0;1;strong\r\n");

        Assert.Equal((1, 1), ProductImport.Import(rows, true));

        var group = Db.Scalar<long>("select Id from ProductGroup where Name='Imported drinks'");
        Assert.Equal(1, Db.Scalar<long>("select count(*) from ProductGroup where Name='Imported drinks'"));
        var tea = Db.One<Product>("select * from Product where Id=@old", new { old });
        Assert.Equal(("Green tea", 3.5, group), (tea.Name, tea.Price, tea.GroupId!.Value));
        // The CSV says 99 for IMP-1, but the existing product keeps its stock of 7.
        Assert.Equal(7, Db.Scalar<double>("select Quantity from Stock where ProductId=@old", new { old }));

        var coffee = Db.One<Product>("select * from Product where Code='IMP-2'");
        Assert.Equal(("Coffee", "kg", 7.2, 50.0, group, "strong"), (coffee.Name, coffee.Unit, coffee.Price, coffee.Markup, coffee.GroupId!.Value, coffee.Description));
        // The stock "12,5" is read as 12.5 for the new product.
        Assert.Equal(12.5, Db.Scalar<double>("select Quantity from Stock where ProductId=@Id", coffee));
        Assert.Equal(new[] { 10.0, 20.0 }, Db.Query<double>("select t.Rate from ProductTax pt join Tax t on t.Id=pt.TaxId where pt.ProductId=@Id order by t.Rate", coffee));
        Assert.Equal(new[] { "6110000000017", "6110000000024" }, Db.Query<string>("select Value from Barcode where ProductId=@Id order by Value", coffee));
    }

    [Fact]
    public void WithoutUpdateAProductWithTheSameCodeIsLeftAlone()
    {
        var old = NewProduct("IMP-3", "Kept");
        // The headers differ in case and language from the first test, and the code matches an
        // existing product.
        var rows = Write("CODE;Nom;Prix\r\nIMP-3;Changed;9\r\n");

        // With update off, the matching row is neither added nor updated, so both counts are 0 and
        // the name stays unchanged.
        Assert.Equal((0, 0), ProductImport.Import(rows, false));
        Assert.Equal("Kept", Db.Scalar<string>("select Name from Product where Id=@old", new { old }));
    }
}
