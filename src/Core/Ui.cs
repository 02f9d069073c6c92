/*
 * Builds dialogs in code with one shared frameless look. Setup sizes a window and centers it over
 * the active window, Fill adds a draggable title bar, a body border and a right-aligned button
 * footer, and Frame combines the two. The message, input, choice, list and color dialogs start
 * from Frame and return their answer through ShowDialog. When SilentLog is set, the message
 * dialogs only append their text to it instead of opening. Further helpers look up theme
 * resources, parse color strings, decode and re-encode PNG images, and show a timed toast.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObdeTec.Core;

/// <summary>حوارات موحّدة بنفس تصميم النافذة.</summary>
public static class Ui
{
    /// <summary>
    /// Both lookups cast the resource directly, so a missing key or a resource of another type
    /// throws rather than returning null.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>النافذة المالكة الحالية (النشطة) كي تُعرض الحوارات فوقها لا خلفها.</summary>
    public static Window? Owner => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                                   ?? Application.Current.MainWindow;

    /// <summary>ضبط نافذة حوار إلى وسط نافذة العمل الحالية بحجم لا يتجاوز مساحة الشاشة المتاحة.</summary>
    public static void Setup(Window w, string title, double width, double height = double.NaN)
    {
        // A NaN height lets the window grow vertically to fit its content while keeping the given
        // width; any real height switches to manual sizing.
        w.Title = title; w.Width = width; w.SizeToContent = double.IsNaN(height) ? SizeToContent.Height : SizeToContent.Manual;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner; w.ResizeMode = ResizeMode.NoResize;
        w.ShowInTaskbar = false; w.WindowStyle = WindowStyle.None; w.Style = Style("WindowBase");
        w.FlowDirection = L.Flow; w.BorderBrush = Res("BorderBrush"); w.BorderThickness = new Thickness(1);
        // لا تتجاوز النافذة المساحة المتاحة (شريط المهام محجوز) وإن طال المحتوى يُقيّد الارتفاع لتظهر الأزرار
        var wa = SystemParameters.WorkArea;
        w.MaxWidth = wa.Width - 10; w.MaxHeight = wa.Height - 10;
        if (w.Width > wa.Width - 10) w.Width = wa.Width - 10;
        // On a work area 1040 pixels high, a requested height of 1200 becomes 1030, which keeps
        // the footer buttons on screen.
        if (!double.IsNaN(height)) w.Height = Math.Min(height, wa.Height - 10);
        var o = Owner;
        // Assigning a window as its own owner throws in WPF, so the self check comes before the
        // assignment.
        if (o != null && !ReferenceEquals(o, w) && o.IsVisible) w.Owner = o;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen; // لا مالك (مثلاً تسجيل دخول): يُعرض وسط الشاشة
        // Setting DialogResult throws when the window was not opened with ShowDialog, so the catch
        // closes a modelessly shown window instead.
        w.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && w.IsVisible) { try { w.DialogResult = false; } catch { w.Close(); } } };
    }

    /// <summary>
    /// Returns a bare window that Setup has already styled and positioned; the caller still
    /// supplies the content.
    /// </summary>
    public static Window NewDialog(string title, double width, double height = double.NaN)
    { var w = new Window(); Setup(w, title, width, height); return w; }

    /// <summary>إطار موحّد: شريط عنوان قابل للسحب، وجسم، وتذييل للأزرار.</summary>
    public static (Window win, Border body, StackPanel foot) Frame(string title, double width, double height = double.NaN)
    {
        // Nothing is shown here; the caller fills the body, adds buttons to the footer and then
        // calls ShowDialog.
        var w = NewDialog(title, width, height);
        var (body, foot) = Fill(w, title);
        return (w, body, foot);
    }

    public static (Border body, StackPanel foot) Fill(Window w, string title)
    {
        var root = new DockPanel();
        var bar = new Border { Background = Res("Panel"), Padding = new Thickness(18, 12, 18, 12) };
        // DragMove throws if the left button is no longer pressed when it runs, so that failure is
        // swallowed.
        bar.MouseLeftButtonDown += (_, _) => { try { w.DragMove(); } catch { } };
        bar.Child = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold };
        // The bar and footer claim the top and bottom first, and the body, added last, fills the
        // remaining space because a DockPanel's last child fills by default.
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        var foot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(14, 6, 14, 14) };
        DockPanel.SetDock(foot, Dock.Bottom); root.Children.Add(foot);
        var body = new Border { Padding = new Thickness(18, 12, 18, 6) };
        root.Children.Add(body);
        w.Content = root;
        return (body, foot);
    }

    /// <summary>
    /// A null style keeps the default button look, and the 110 minimum width keeps footer buttons a
    /// uniform size.
    /// </summary>
    public static Button Btn(string text, string? style = null, RoutedEventHandler? click = null, double minWidth = 110)
    {
        var b = new Button { Content = text, MinWidth = minWidth, Margin = new Thickness(4, 0, 4, 0) };
        if (style != null) b.Style = Style(style);
        if (click != null) b.Click += click;
        return b;
    }

    /// <summary>وضع تجريبي: بدلاً من عرض الحوارات أثناء الفحص، تُسجَّل نصوصها (بما فيها الأخطاء) في هذه القائمة.</summary>
    public static List<string>? SilentLog { get; set; }

    /// <summary>حوار رسالة موحّد بأيقونة ملوّنة حسب النوع.</summary>
    static bool? Show(string text, string title, string kind, bool confirm)
    {
        // In silent mode nothing is shown and the result is false, so Confirm answers no and
        // callers take their cancel path.
        if (SilentLog != null) { SilentLog.Add($"[{kind}] {text}"); return false; }
        var (w, body, foot) = Frame(title, 460);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var badge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = kind == "error" ? Res("DangerBrush") : kind == "warn" ? Res("Warning")
                : kind == "ok" ? Res("SuccessBrush") : Res("AccentBrush")
        };
        // Any kind other than error, warn or ok uses the accent color and an "i", except a
        // confirmation, which shows a question mark.
        badge.Child = new TextBlock
        {
            Text = kind == "error" ? "✕" : kind == "warn" ? "!" : kind == "ok" ? "✓" : confirm ? "?" : "i",
            FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White
        };
        row.Children.Add(badge);
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        body.Child = row;
        body.Padding = new Thickness(20, 18, 20, 14);

        // A confirmation gets Yes and No buttons; every other message has only OK.
        if (confirm)
        {
            foot.Children.Add(Btn(L.T("Btn.Yes"), "Accent", (_, _) => w.DialogResult = true));
            foot.Children.Add(Btn(L.T("Btn.No"), null, (_, _) => w.DialogResult = false));
        }
        else
        {
            foot.Children.Add(Btn(L.T("Btn.Ok"), "Accent", (_, _) => w.DialogResult = true));
        }
        // Enter always sets a true result, so in a confirmation it acts as Yes.
        w.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) w.DialogResult = true; };
        return w.ShowDialog();
    }

    /// <summary>
    /// Info and Ok fall back to the fixed title OBDETEC, while Warn, Error and Confirm use
    /// localized titles.
    /// </summary>
    public static void Info(string text, string? title = null) => Show(text, title ?? "OBDETEC", "info", false);
    public static void Ok(string text, string? title = null) => Show(text, title ?? "OBDETEC", "ok", false);
    public static void Warn(string text, string? title = null) => Show(text, title ?? L.T("Common.Warning"), "warn", false);
    public static void Error(string text, string? title = null) => Show(text, title ?? L.T("Common.Error"), "error", false);
    /// <summary>
    /// Only an explicit true counts, so No, Escape and silent mode all read as no.
    /// </summary>
    public static bool Confirm(string text, string? title = null) => Show(text, title ?? L.T("Common.Confirm"), "info", true) == true;

    /// <summary>إشعار صغير ينزلق في أسفل النافذة ويختفي من تلقاء نفسه.</summary>
    public static void Toast(string text)
    {
        var o = Owner;
        // Without a visible active or main window, the toast is dropped rather than shown unowned.
        if (o == null || !o.IsVisible) return;
        var tip = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, Topmost = true, SizeToContent = SizeToContent.WidthAndHeight, ShowActivated = false, Owner = o
        };
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 0x28, 0x30, 0x38)),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(20, 12, 20, 12)
        };
        card.Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 15 };
        tip.Content = card;
        // Position is computed on Loaded because the toast's ActualWidth and ActualHeight are
        // known only after layout.
        tip.Loaded += (_, _) =>
        {
            // The toast is centered on the owner and sits 60 pixels above its bottom edge; for an
            // owner at Left 100 that is 1000 wide and a toast 300 wide, Left becomes 100 + 350 =
            // 450.
            tip.Left = o.Left + (o.ActualWidth - tip.ActualWidth) / 2;
            tip.Top = o.Top + o.ActualHeight - tip.ActualHeight - 60;
            // A maximized window's Left and Top report its restored bounds, so the work area is
            // used for placement instead.
            if (o.WindowState == WindowState.Maximized)
            { tip.Left = (System.Windows.SystemParameters.WorkArea.Width - tip.ActualWidth) / 2;
              tip.Top = System.Windows.SystemParameters.WorkArea.Height - tip.ActualHeight - 60; }
        };
        tip.Show();
        // Each toast owns its timer, which stops itself and closes the toast after 2.2 seconds.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
        timer.Tick += (_, _) => { timer.Stop(); tip.Close(); };
        timer.Start();
    }

    public static string? Ask(string title, string label, string value = "", bool multiline = false)
    {
        var (w, body, foot) = Frame(title, 460);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, Style = Style("FieldLabel") });
        // A multiline box accepts Enter as a newline and is 110 pixels high, while a single-line
        // box sizes to its text.
        var tb = new TextBox { Text = value ?? "", AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 110 : double.NaN, VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center };
        stack.Children.Add(tb);
        body.Child = stack;
        foot.Children.Add(Btn(L.T("Btn.Ok"), "Accent", (_, _) => w.DialogResult = true));
        foot.Children.Add(Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false));
        // Enter submits only a single-line box, since a multiline box uses Enter for new lines.
        if (!multiline) tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) w.DialogResult = true; };
        // Focus and selection wait for Loaded so the existing value can be typed over at once.
        w.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        // Cancel returns null, but OK with an empty box returns an empty string, so callers can
        // tell the two apart.
        return w.ShowDialog() == true ? tb.Text : null;
    }

    /// <summary>قائمة خيارات بأزرار واضحة؛ القيمة المرتجعة هي فهرس الخيار، أو -1 عند الإلغاء.</summary>
    public static int Choose(string title, params string[] options)
    {
        var (w, body, foot) = Frame(title, 520);
        var stack = new StackPanel();
        int result = -1;
        for (int i = 0; i < options.Length; i++)
        {
            // idx copies the for-loop variable so that each handler keeps its own index instead of
            // the final one.
            int idx = i;
            // The first option keeps the default style and the rest use the accent style; a
            // minWidth of 0 removes the usual 110 minimum.
            var b = Btn(options[i], i == 0 ? null : "Accent", (_, _) => { result = idx; w.DialogResult = true; }, 0);
            b.Height = 76; b.FontSize = 20; b.FontWeight = FontWeights.Bold; b.Margin = new Thickness(0, 0, 0, 10);
            stack.Children.Add(b);
        }
        body.Child = stack;
        foot.Children.Add(Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false, 110));
        // With options A, B and C, clicking B returns 1, while Cancel or Escape returns -1.
        return w.ShowDialog() == true ? result : -1;
    }

    public static T? Pick<T>(string title, IEnumerable<T> items, Func<T, string>? text = null) where T : class
    {
        var (w, body, foot) = Frame(title, 460);
        var list = new ListBox { Height = 360, FontSize = 15 };
        // Each row keeps its source object in Tag, and the label falls back to ToString when no
        // text selector is given.
        foreach (var it in items) list.Items.Add(new ListBoxItem { Content = text != null ? text(it) : it.ToString(), Tag = it });
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem != null) w.DialogResult = true; };
        body.Child = list;
        // OK and double-click do nothing without a selection, so a true result comes with a
        // selected row.
        foot.Children.Add(Btn(L.T("Btn.Ok"), "Accent", (_, _) => { if (list.SelectedItem != null) w.DialogResult = true; }));
        foot.Children.Add(Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false));
        if (w.ShowDialog() != true) return null;
        // The Tag holds the object passed in, so the caller gets back the very item it listed.
        return ((ListBoxItem)list.SelectedItem).Tag as T;
    }

    // ---------- أدوات مشتركة لعناصر الواجهة ----------

    /// <summary>لون من نص hex بأمان.</summary>
    public static SolidColorBrush Brush(string? hex, string fallback = "#38404A")
    {
        // A null or blank value uses the fallback, and a string the converter rejects throws and
        // also ends with the fallback; "#1E88E5" gives a brush of that color, while "xyz" gives
        // #38404A.
        try { return (SolidColorBrush)new BrushConverter().ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex)!; }
        catch { return (SolidColorBrush)new BrushConverter().ConvertFromString(fallback)!; }
    }

    /// <summary>صورة من بايتات (PNG عادةً) — مجمدة للأداء.</summary>
    public static System.Windows.Media.Imaging.BitmapImage? Image(byte[]? data)
    {
        // Null or empty data returns null without attempting to decode.
        if (data == null || data.Length == 0) return null;
        try
        {
            var img = new System.Windows.Media.Imaging.BitmapImage();
            using var ms = new System.IO.MemoryStream(data);
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed on
            // return, and Freeze makes the image usable from other threads.
            img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.StreamSource = ms; img.EndInit(); img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>تحميل صورة وملاءمتها وتخزينها كـ PNG (بايتات).</summary>
    public static byte[]? LoadImageFile(string path, int max = 300)
    {
        // With no height given, DecodePixelWidth keeps the aspect ratio, so a 1200×800 file at the
        // default 300 decodes to 300×200; unlike Image, an unreadable path throws to the caller.
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path); bmp.DecodePixelWidth = max; bmp.EndInit();
        // The decoded bitmap is re-encoded as PNG regardless of the source format.
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>ألوان جاهزة للاختيار (شبكة سريعة).</summary>
    public static readonly string[] Palette = { "#38404A", "#1E88E5", "#3949AB", "#8E24AA", "#D81B60", "#E53935", "#F4511E", "#FB8C00", "#FDD835", "#7CB342", "#43A047", "#00897B", "#00ACC1", "#6D4C41", "#757575", "#546E7A" };

    /// <summary>اختيار لون من لوحة سريعة؛ يرجع hex أو null عند الإلغاء.</summary>
    public static string? PickColor(string? current)
    {
        var (w, body, foot) = Frame(L.T("Common.Color"), 420);
        var wrap = new System.Windows.Controls.WrapPanel();
        string? result = null;
        foreach (var c in Palette)
        {
            // Only the palette entry whose text equals current exactly gets the thick white
            // border, so the same color written differently is not marked.
            var b = new Button { Width = 80, Height = 56, Margin = new Thickness(4), Background = Brush(c), BorderThickness = new Thickness(c == current ? 3 : 0), BorderBrush = Brushes.White };
            // C# gives each foreach iteration a fresh variable, so each button returns its own
            // color.
            b.Click += (_, _) => { result = c; w.DialogResult = true; };
            wrap.Children.Add(b);
        }
        body.Child = wrap;
        foot.Children.Add(Btn(L.T("Btn.Cancel"), null, (_, _) => w.DialogResult = false));
        return w.ShowDialog() == true ? result : null;
    }
}
