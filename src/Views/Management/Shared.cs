/*
 * Builds back-office screens from descriptions. Editor.Edit turns a list of Field entries into a
 * modal form and writes the values back into the edited object through reflection. ListPage shows
 * a search box, a toolbar and a grid, and reloads through a caller-supplied loader after every
 * search change and every add, edit or delete. Csv writes a DataTable as a semicolon-separated
 * file and reads delimited text back into rows of strings.
 */
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Dapper;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>Editor declarativo: uma janela com um campo por propriedade descrita.</summary>
public static class Editor
{
    /// <summary>
    /// Returns true only when Save ran, every required field was filled and validateAndSave
    /// returned true. Cancel, closing the window or a thrown exception all return false.
    /// </summary>
    public static bool Edit(object obj, string title, IList<Field> fields, Func<bool> validateAndSave, int columns = 1)
    {
        // Ui.Frame supplies the window, the border that receives the form and the panel that
        // receives the buttons. A two-or-more column form gets the wider window.
        var (w, border, panel) = Ui.Frame(title, columns == 1 ? 520 : 820);
        var type = obj.GetType();
        var grid = new Grid();
        // An 18-pixel spacer column goes between data columns, so three columns become grid
        // columns 0, 2 and 4, with spacers at 1 and 3.
        for (int i = 0; i < columns; i++) { if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) }); grid.ColumnDefinitions.Add(new ColumnDefinition()); }
        var colPanels = Enumerable.Range(0, columns).Select(i => { var sp = new StackPanel(); Grid.SetColumn(sp, i * 2); grid.Children.Add(sp); return sp; }).ToArray();
        // Each field adds a closure that copies its control's value into obj. Nothing is written
        // before Save runs them.
        var getters = new List<Action>();
        Control? firstFocus = null;
        foreach (var f in fields)
        {
            var pi = type.GetProperty(f.Prop, BindingFlags.Instance | BindingFlags.Public);
            // A field whose Prop names no public instance property is skipped with no control.
            if (pi == null) continue;
            // An out-of-range column is clamped: with two columns, a field asking for column 5
            // lands in column 1.
            var col = colPanels[Math.Min(f.Column, columns - 1)];
            var label = new TextBlock { Text = f.Label + (f.Required ? " *" : ""), Style = Ui.Style("FieldLabel") };
            object? cur = pi.GetValue(obj);
            switch (f.Kind)
            {
                case FieldKind.Bool:
                {
                    var cb = new CheckBox { Content = f.Label, IsChecked = cur is bool b && b, Margin = new Thickness(0, 10, 0, 2) };
                    col.Children.Add(cb);
                    // A checkbox carries its own label text, so the separate label is not added.
                    getters.Add(() => pi.SetValue(obj, cb.IsChecked ?? false));
                    break;
                }
                case FieldKind.Combo:
                {
                    col.Children.Add(label);
                    var combo = new ComboBox { ItemsSource = f.Items, SelectedValuePath = f.ValuePath, DisplayMemberPath = f.DisplayPath, SelectedValue = cur };
                    col.Children.Add(combo);
                    getters.Add(() =>
                    {
                        var v = combo.SelectedValue;
                        // For nullable properties the selected value is converted to the
                        // underlying type. For example, a long 3 becomes the int 3 for an int?
                        // property. No selection stores null.
                        var target = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                        pi.SetValue(obj, v == null ? null : Convert.ChangeType(v, target));
                    });
                    break;
                }
                case FieldKind.Password:
                {
                    col.Children.Add(label);
                    var pb = new PasswordBox();
                    col.Children.Add(pb);
                    // The password box starts empty and writes only when something was typed,
                    // prefixed with the marker text. Leaving it blank keeps the stored value.
                    getters.Add(() => { if (pb.Password.Length > 0) pi.SetValue(obj, "PLAIN:" + pb.Password); });
                    break;
                }
                case FieldKind.Color:
                {
                    col.Children.Add(label);
                    string? color = cur as string;
                    var cbtn = new Button { Height = 34, Background = Ui.Brush(color, "#38404A"), Content = color ?? L.T("Common.Default") };
                    // The chosen colour lives in the captured variable. Cancelling the picker
                    // leaves both it and the button unchanged.
                    cbtn.Click += (_, _) => { var picked = Ui.PickColor(color); if (picked != null) { color = picked; cbtn.Background = Ui.Brush(picked, "#38404A"); cbtn.Content = picked; } };
                    col.Children.Add(cbtn);
                    getters.Add(() => pi.SetValue(obj, color));
                    break;
                }
                case FieldKind.Date:
                {
                    col.Children.Add(label);
                    var dp = new DatePicker { SelectedDate = cur as DateTime? };
                    col.Children.Add(dp);
                    getters.Add(() => pi.SetValue(obj, dp.SelectedDate));
                    break;
                }
                default:
                {
                    col.Children.Add(label);
                    var tb = new TextBox
                    {
                        Text = cur is double d ? d.ToString("0.####", Fmt.Culture) : cur?.ToString() ?? "",
                        AcceptsReturn = f.Kind == FieldKind.Multiline,
                        TextWrapping = f.Kind == FieldKind.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        Height = f.Kind == FieldKind.Multiline ? 80 : double.NaN,
                        VerticalContentAlignment = f.Kind == FieldKind.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
                    };
                    // Numeric boxes are forced left-to-right so digits keep their order under a
                    // right-to-left layout.
                    if (f.Kind is FieldKind.Number or FieldKind.Int) tb.FlowDirection = FlowDirection.LeftToRight;
                    // Only text boxes take initial focus. The first one in field order wins.
                    firstFocus ??= tb;
                    col.Children.Add(tb);
                    getters.Add(() =>
                    {
                        object? v = f.Kind switch
                        {
                            FieldKind.Number => Fmt.Parse(tb.Text),
                            FieldKind.Int => (int)Fmt.Parse(tb.Text),
                            _ => string.IsNullOrWhiteSpace(tb.Text) ? null : tb.Text.Trim(),
                        };
                        // A Number field bound to an int property is truncated, so 2.7 is stored
                        // as 2.
                        if (pi.PropertyType == typeof(int) && v is double dd) v = (int)dd;
                        pi.SetValue(obj, v);
                    });
                    break;
                }
            }
        }

        border.Child = new ScrollViewer { Content = grid, MaxHeight = SystemParameters.WorkArea.Height - 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(Ui.Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));
        panel.Children.Add(Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            // All getters write into obj first, so the required check and validateAndSave see the
            // form's current values.
            foreach (var g in getters) g();
            foreach (var f in fields.Where(f => f.Required))
            {
                var v = type.GetProperty(f.Prop)?.GetValue(obj);
                // Whitespace-only strings count as missing. The first empty required field stops
                // the save and keeps the dialog open.
                if (v == null || (v is string s && string.IsNullOrWhiteSpace(s))) { Ui.Error(L.T("Common.Required", f.Label)); return; }
            }
            try { if (validateAndSave()) w.DialogResult = true; } catch (Exception ex) { Ui.Error(ex.Message); }
        }, 110));
        // Focus waits for Loaded because the controls cannot take focus before the window is
        // shown.
        w.Loaded += (_, _) => firstFocus?.Focus();
        return w.ShowDialog() == true;
    }
}

// ----- página-padrão: busca + tabela + botões -----
public class ListPage : DockPanel
{
    /// <summary>
    /// Called with the trimmed search text. Returns the rows to show.
    /// </summary>
    private readonly Func<string, IEnumerable> _load;
    private readonly TextBlock _count;
    public DataGrid Grid { get; }
    public TextBox SearchBox { get; } = new() { Width = 260 };
    public WrapPanel Toolbar { get; } = new();

    public ListPage(string title, Func<string, IEnumerable> load, params DataGridColumn[] columns)
    {
        _load = load;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = title, Style = Ui.Style("Title"), Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center });
        var searchWrap = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(searchWrap, Dock.Right);
        searchWrap.Children.Add(new TextBlock { Text = "⌕ ", FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res("Muted") });
        searchWrap.Children.Add(SearchBox);
        header.Children.Add(searchWrap);
        // The last DockPanel child fills the remaining space, which keeps the title on the left
        // and the search box on the right.
        header.Children.Add(new Border { }); // espaçador
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(Toolbar);
        _count = new TextBlock { Style = Ui.Style("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        bar.Children.Add(_count);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        Grid = Grids.New(columns);
        Children.Add(Grid);
        // Every keystroke reloads through the loader.
        SearchBox.TextChanged += (_, _) => Reload();
        Reload();
    }

    public object? Selected => Grid.SelectedItem;
    public void Reload()
    {
        // The selection is restored by position, not by item. If row 4 was selected and the reload
        // returns three rows, nothing is selected.
        var sel = Grid.SelectedIndex;
        Grid.ItemsSource = _load(SearchBox.Text.Trim());
        _count.Text = L.T("Common.Count") + ": " + Grid.Items.Count;
        if (sel >= 0 && sel < Grid.Items.Count) Grid.SelectedIndex = sel;
    }

    public Button Add(string text, Action a, string? style = null)
    {
        var b = Ui.Btn(text, style, (_, _) => a());
        b.Margin = new Thickness(0, 0, 6, 6);
        Toolbar.Children.Add(b);
        return b;
    }

    /// <summary>
    /// A null action adds no button for it. A null edit also disables double-click and Enter
    /// editing.
    /// </summary>
    public ListPage Crud(Action create, Action<object> edit, Action<object> delete)
    {
        if (create != null) Add("+ " + L.T("Btn.New"), () => { create(); Reload(); }, "Accent");
        if (edit != null)
        {
            Add(L.T("Btn.Edit"), () => { if (Selected != null) { edit(Selected); Reload(); } });
            Grid.MouseDoubleClick += (_, _) => { if (Selected != null) { edit(Selected); Reload(); } };
        }
        if (delete != null)
            Add(L.T("Btn.Delete"), () =>
            {
                if (Selected == null) return;
                // The confirmation text uses the item's ToString.
                if (!Ui.Confirm(L.T("Common.DeleteConfirm", Selected.ToString()))) return;
                try { delete(Selected); } catch (Exception ex) { Ui.Error(L.T("Common.DeleteError") + "\n" + ex.Message); }
                // The reload runs even when delete threw, so the grid always reflects the loader's
                // current data.
                Reload();
            }, "Danger");
        Grid.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && edit != null && Selected != null) { edit(Selected); Reload(); e.Handled = true; }
        };
        return this;
    }
}

// ----- exportação CSV (abre no Excel) -----
public static class Csv
{
    public static void Export(DataTable dt, string name)
    {
        // Cancelling the save dialog writes nothing and shows no toast.
        var d = new SaveFileDialog { FileName = name + ".csv", Filter = "CSV (Excel)|*.csv" };
        if (d.ShowDialog() != true) return;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", dt.Columns.Cast<DataColumn>().Select(c => Q(c.ColumnName))));
        // Doubles use Fmt.Culture. Every other value uses its own ToString, and null becomes an
        // empty field.
        foreach (DataRow r in dt.Rows) sb.AppendLine(string.Join(";", r.ItemArray.Select(v => Q(v is double dnum ? dnum.ToString(Fmt.Culture) : v?.ToString()))));
        // The byte-order mark lets Excel detect UTF-8 when it opens the file.
        File.WriteAllText(d.FileName, sb.ToString(), new UTF8Encoding(true));
        Ui.Toast(L.T("Common.Exported"));
    }
    private static string Q(string? s)
    {
        s ??= "";
        // Quoting happens only when the value holds the separator, a quote or a newline. For
        // example, a"b;c is written as "a""b;c".
        if (!s.Contains(';') && !s.Contains('"') && !s.Contains('\n')) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Lê um CSV (separador ; ou ,). Retorna linhas como string[] (inclui cabeçalho).</summary>
    public static List<string[]> Read(string path)
    {
        var text = File.ReadAllText(path, System.Text.Encoding.UTF8);
        // The separator is whichever of ';' and ',' occurs more often in the first line, with ties
        // going to ';'. For example, the line a,b;c yields ';'.
        char sep = text.Split('\n')[0].Count(c => c == ';') >= text.Split('\n')[0].Count(c => c == ',') ? ';' : ',';
        var rows = new List<string[]>();
        var cur = new List<string>(); var sb = new StringBuilder(); bool quotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quotes)
            {
                // Inside quotes, a doubled quote becomes one quote character, and the separator
                // and newlines are kept as text.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quotes = false;
                else sb.Append(c);
            }
            else if (c == '"') quotes = true;
            else if (c == sep) { cur.Add(sb.ToString()); sb.Clear(); }
            else if (c == '\n') { cur.Add(sb.ToString().TrimEnd('\r')); sb.Clear(); rows.Add(cur.ToArray()); cur = new List<string>(); }
            else sb.Append(c);
        }
        // This keeps a final row that has no trailing newline.
        if (sb.Length > 0 || cur.Count > 0) { cur.Add(sb.ToString().TrimEnd('\r')); rows.Add(cur.ToArray()); }
        // Rows whose fields are all blank are dropped, so blank lines vanish and the header stays
        // as the first row.
        return [.. rows.Where(r => r.Any(x => x.Trim().Length > 0))];
    }
}
