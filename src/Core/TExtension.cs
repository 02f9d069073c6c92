/*
 * Supplies a translated string for a key through L.T whenever XAML markup using this extension is
 * evaluated.
 */
using System.Windows.Markup;
namespace ObdeTec.Core;

public class TExtension : MarkupExtension
{
    public TExtension() { }
    public TExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
