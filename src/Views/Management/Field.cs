/*
 * Describes one form field: the property it binds, its label and input kind, an optional item
 * source with value and display paths, whether it is required, and its column.
 */
using System.Collections;

namespace ObdeTec.Views.Management;

public class Field
{
    public string Prop;
    public string Label;
    public FieldKind Kind;
    public IEnumerable Items;
    public string ValuePath = "Id";
    public string DisplayPath = "Name";
    public bool Required;
    public int Column;
    public Field(string prop, string label, FieldKind kind = FieldKind.Text) { Prop = prop; Label = label; Kind = kind; }
}
