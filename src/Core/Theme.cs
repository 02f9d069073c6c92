/*
 * Reads the saved theme choice and rebuilds the application's merged resource dictionaries from
 * either the Light or Dark palette, followed by the shared styles.
 */
namespace ObdeTec.Core;

public static class Theme
{
    public static bool IsLight => Settings.Get("Theme", "dark") == "light";
    public static void Apply(bool light)
    {
        var app = System.Windows.Application.Current;
        var md = app.Resources.MergedDictionaries;
        // Clearing first drops the previous palette so dictionaries never pile up.
        md.Clear();
        md.Add(new System.Windows.ResourceDictionary { Source = new System.Uri($"pack://application:,,,/ObdeTec;component/Themes/{(light ? "Light" : "Dark")}.xaml") });
        md.Add(new System.Windows.ResourceDictionary { Source = new System.Uri("pack://application:,,,/ObdeTec;component/Themes/Styles.xaml") });
    }
}
