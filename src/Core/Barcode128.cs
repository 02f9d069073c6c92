// PLACEHOLDER (temporary, replaced by the print branch)
namespace ObdeTec.Core;
public static class Barcode128 { public static System.Windows.UIElement Render(string value, double width, double height) => throw new NotImplementedException(); }
