/*
 * Makes in-store EAN-13 barcodes: the Barcode.Prefix setting, a running number padded to 12
 * digits, then the check digit. A code already used as a barcode or a pack barcode is skipped.
 */
using System.Linq;

namespace ObdeTec.Core;

public static class Ean13
{
    /// <summary>
    /// Returns the lowest free code for the prefix: with prefix "200" the first one is
    /// 200000000001 followed by its check digit 5.
    /// </summary>
    public static string Generate()
    {
        var prefix = Settings.Get("Barcode.Prefix", "200");
        var used = Db.Query<string>("select Value from Barcode where Value like @p union select PackBarcode from Product where PackBarcode like @p",
            new { p = prefix + "%" }).ToHashSet();
        for (long n = 1; ; n++)
        {
            var body = prefix + n.ToString().PadLeft(12 - prefix.Length, '0');
            var code = body + CheckDigit(body);
            if (!used.Contains(code)) return code;
        }
    }

    /// <summary>
    /// Digits are weighted 1, 3, 1, 3... from the left; the check digit tops the sum up to a
    /// multiple of 10.
    /// </summary>
    static int CheckDigit(string body)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++) sum += (body[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10;
    }
}
