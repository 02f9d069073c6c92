/*
 * Checks that Ean13.Generate starts codes with the Barcode.Prefix setting and steps past codes
 * already taken.
 */
using ObdeTec.Core;
using Xunit;

namespace ObdeTec.Tests;

public class Ean13Tests
{
    [Fact]
    public void GenerateTakesThePrefixAndSkipsCodesInUse()
    {
        Settings.Set("Barcode.Prefix", "21");
        // Numbers 1 and 2 under prefix 21 are taken, one as a PackBarcode and one as a Barcode
        // row.
        var id = Db.Insert("insert into Product(Code,Name,PackBarcode) values('EAN-1','Ean',@pack)", new { pack = "2100000000029" });
        Db.Exec("insert into Barcode(ProductId,Value) values(@id,'2100000000012')", new { id });

        // 210000000003 weighs 2·1 + 1·3 + 3·3 = 14, so its check digit is 6.
        Assert.Equal("2100000000036", Ean13.Generate());
    }
}
