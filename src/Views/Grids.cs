/*
 * Static helpers build DataGrid columns and grids in code. Col creates a bound text column with an
 * optional format, width, star sizing and centering. New adds the given columns in order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObdeTec.Core;

namespace ObdeTec.Views;

public static class Grids
{
    public static DataGridTextColumn Col(string header, string path, double width = double.NaN, string format = null, bool center = false, bool star = false, bool resizable = true)
    {
        var col = new DataGridTextColumn { Header = header, Binding = new Binding(path) };
        if (format != null) col.Binding.StringFormat = format;
        // In star mode, width is the star weight, and it defaults to 1 when left as NaN; for
        // example, width 1 gives a 1* column. A minimum of 130 keeps such a column from
        // collapsing.
        if (star) { col.Width = new DataGridLength(double.IsNaN(width) ? 1 : width, DataGridLengthUnitType.Star); col.MinWidth = 130; }
        else if (!double.IsNaN(width)) col.Width = width;
        if (center) Center(col);
        col.CanUserResize = resizable;
        return col;
    }
    public static DataGridTextColumn Center(DataGridTextColumn c)
    {
        c.ElementStyle = new Style(typeof(TextBlock));
        c.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        // FindResource throws when the application defines no "CenterHeader" resource.
        c.HeaderStyle = (Style)Application.Current.FindResource("CenterHeader");
        return c;
    }
    public static DataGridCheckBoxColumn Check(string header, string path, double width = 70) => new() { Header = header, Binding = new Binding(path), Width = width };
    public static DataGrid New(params DataGridColumn[] cols)
    {
        var g = new DataGrid();
        foreach (var c in cols) g.Columns.Add(c);
        return g;
    }
}
