// PLACEHOLDER (temporary, replaced by the print branch)
using System.Data;
using System.Windows;
using System.Windows.Documents;
namespace ObdeTec.Core;
public class DocBuilder
{
    public DocBuilder(double pageWidth, double fontSize) { }
    public FlowDocument Doc { get; } = new();
    public bool HasGrid => false;
    public UIElement Visual => throw new NotImplementedException();
    public static DocBuilder? Of(FlowDocument doc) => null;
    public void Image(byte[] png, double width) { }
    public void Center(string text, bool bold = false, double size = 0) { }
    public void Text(string text, bool bold = false, double size = 0) { }
    public void Row(string left, string right, bool bold = false, double size = 0) { }
    public void Sep(char c) { }
    public void Space(double h) { }
    public void Grid(string[] headers, IEnumerable<string[]> rows, double[] widths, int[] right, string[]? footer) { }
    public void Grid(DataTable t, int[]? right, string[]? footer) { }
}
