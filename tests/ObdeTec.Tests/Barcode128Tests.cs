using ObdeTec.Core;
using Xunit;

namespace ObdeTec.Tests;

public class Barcode128Tests
{
    [Fact]
    public void DigitsUseCodeCAndAnOddLastDigitSwitchesToCodeB()
    {
        // Start C, 12, 34, Code B, "5", check (105 + 12 + 34*2 + 100*3 + 21*4) % 103 = 54, stop:
        // the bars a scanner reads back as 12345.
        Assert.Equal("211232" + "112232" + "131123" + "114131" + "213212" + "311123" + "2331112", Barcode128.Widths("12345"));
    }
}
