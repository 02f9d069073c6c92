/*
 * Builds the whole sign-in screen in code: a decorative left column with a live clock, the date
 * and the shop name from the Company row with Id 1, and a right column with a PIN box, an
 * on-screen keypad, a sign-in button and language and exit buttons. The keypad, the Enter key and
 * the sign-in button all work on the same PasswordBox, and DoLogin reads it. DoLogin finds the
 * user, checks the licence, may warn about expiry, then makes MainWindow the application's main
 * window and closes this one. The _loggedIn flag decides whether closing the window also shuts
 * down the application.
 */
using System;
using ObdeTec.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ObdeTec.Views;

/// <summary>Login screen – luxury brand panel + compact numeric keypad.</summary>
public class LoginWindow : Window
{
    /// <summary>
    /// Added under the licence warning only when it is not empty; an empty value drops the phone
    /// line.
    /// </summary>
    private const string SupportPhone = "06 00 00 00 00";

    /// <summary>
    /// Created first so the layout code can restyle it later. It is the only PIN source for the
    /// keypad, the Enter key and DoLogin.
    /// </summary>
    private readonly PasswordBox _pb;
    private readonly TextBlock _err;
    /// <summary>
    /// Set only in DoLogin, just before Close. The Closed handler reads it to tell a sign-in from
    /// the user simply closing the window.
    /// </summary>
    private bool _loggedIn;

    public LoginWindow()
    {
        _pb = new PasswordBox { FontSize = 26, HorizontalContentAlignment = HorizontalAlignment.Center, MinHeight = 56 };
        _err = new TextBlock { Foreground = Brushes.Salmon, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        Style = Core.Ui.Style("WindowBase");
        Title = "OBDETEC";
        WindowState = WindowState.Maximized;
        // Borderless when the FullScreen setting is on and framed otherwise; the window is
        // maximized in both cases.
        WindowStyle = Settings.GetBool("FullScreen", true) ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        FlowDirection = L.Flow;
        Icon = Brand.Icon;

        var brand = Color.FromRgb(0xF5, 0x7C, 0x00);

        var bg = new Grid { Background = Core.Ui.Res("Bg") };
        // The 5:6 star split gives the brand panel 5/11 of the width. On a 1100-px window that is
        // 500 px, leaving 600 px for the login column.
        bg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        bg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });

        // ===== Brand panel =====
        var hero = new Grid { Background = new LinearGradientBrush(Color.FromRgb(0x26, 0x1E, 0x18), Color.FromRgb(0x10, 0x0D, 0x0B), 60), ClipToBounds = true };
        // Negative margins push both translucent circles partly off the panel's corners, and
        // ClipToBounds on hero cuts off the overflow.
        hero.Children.Add(new Ellipse { Width = 520, Height = 520, Fill = new SolidColorBrush(Color.FromArgb(0x1C, brand.R, brand.G, brand.B)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-220, -220, 0, 0) });
        hero.Children.Add(new Ellipse { Width = 380, Height = 380, Fill = new SolidColorBrush(Color.FromArgb(0x16, brand.R, brand.G, brand.B)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -150, -150) });
        // A 5-px accent strip on the hero's right edge marks the seam between the two columns.
        hero.Children.Add(new Border { Width = 5, Background = new SolidColorBrush(brand), HorizontalAlignment = HorizontalAlignment.Right });

        var brandStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var logo = new Border
        {
            Width = 120, Height = 120, CornerRadius = new CornerRadius(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0x9A, 0x2E), Color.FromRgb(0xE0, 0x6A, 0x00), 90),
            Effect = new DropShadowEffect { Color = brand, BlurRadius = 40, ShadowDepth = 0, Opacity = 0.55 },
            Child = new TextBlock { Text = "T", FontSize = 82, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -8, 0, 0) }
        };
        brandStack.Children.Add(logo);
        // Forced left-to-right so the two coloured runs keep their order when the window flows
        // right-to-left.
        var title = new TextBlock { FontSize = 46, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        title.Inlines.Add(new Run("TODOS") { Foreground = Brushes.White });
        title.Inlines.Add(new Run(" POS") { Foreground = new SolidColorBrush(brand) });
        brandStack.Children.Add(title);
        brandStack.Children.Add(new TextBlock { Text = "Point de vente  ·  نقطة البيع", FontSize = 16, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xB3, 0xA0)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });

        // Kept left-to-right so the HH:mm digits are not mirrored in right-to-left layouts.
        var clock = new TextBlock { FontSize = 72, FontWeight = FontWeights.Light, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 48, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        var date = new TextBlock { FontSize = 18, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xB3, 0xA0)), HorizontalAlignment = HorizontalAlignment.Center };
        brandStack.Children.Add(clock);
        brandStack.Children.Add(date);

        var shop = Db.Scalar<string>("select Name from Company where Id=1");
        // The shop pill is added only for a non-blank name; a null or whitespace result leaves it
        // out.
        if (!string.IsNullOrWhiteSpace(shop))
            brandStack.Children.Add(new Border { Margin = new Thickness(0, 30, 0, 0), Padding = new Thickness(22, 8, 22, 8), CornerRadius = new CornerRadius(20), HorizontalAlignment = HorizontalAlignment.Center, Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), Child = new TextBlock { Text = shop, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White } });

        hero.Children.Add(brandStack);
        bg.Children.Add(hero);

        // Shows a 24-hour time, such as 14:05. The long date uses the ar-MA culture when L.IsRtl
        // is set, and Fmt.Culture otherwise.
        void Tick() { clock.Text = DateTime.Now.ToString("HH:mm"); date.Text = DateTime.Now.ToString("dddd dd MMMM yyyy", L.IsRtl ? System.Globalization.CultureInfo.GetCultureInfo("ar-MA") : Fmt.Culture); }
        Tick();
        // With a 5-second interval the clock can lag a minute change by up to 5 s. If the minute
        // turns at 14:05:00 after a tick at 14:04:58, the display changes at 14:05:03.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (s, e) => Tick();
        timer.Start();
        // Stops the timer when the window closes. If no sign-in happened and the application
        // object is App, closing means quitting, so the whole application shuts down.
        Closed += (s, e) => { timer.Stop(); if (!_loggedIn && Application.Current is App) Application.Current.Shutdown(); };

        // ===== Login panel =====
        var right = new Grid();
        Grid.SetColumn(right, 1);

        var form = new StackPanel { Width = 380, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        form.Children.Add(new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(32), Background = new SolidColorBrush(Color.FromArgb(0x28, brand.R, brand.G, brand.B)), HorizontalAlignment = HorizontalAlignment.Center, Child = new TextBlock { Text = "\uE72E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 28, Foreground = new SolidColorBrush(brand), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        form.Children.Add(new TextBlock { Text = L.T("Login.Title"), FontSize = 28, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
        form.Children.Add(new TextBlock { Text = L.T("Login.Info"), FontSize = 15, Foreground = Core.Ui.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 22) });

        // Replaces the font size and height set when the box was first created.
        _pb.FontSize = 30;
        _pb.MinHeight = 60;
        _pb.BorderThickness = new Thickness(0, 0, 0, 3);
        _pb.BorderBrush = new SolidColorBrush(brand);
        _pb.Background = Core.Ui.Res("Panel");
        // Kept left-to-right so the masked dots fill in the same direction in both languages.
        _pb.FlowDirection = FlowDirection.LeftToRight;
        _pb.PasswordChar = '●';
        _pb.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) DoLogin(); };
        form.Children.Add(_pb);
        form.Children.Add(_err);

        var pad = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 18, 0, 0), FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Center };
        // With three columns these twelve keys form four rows; C and ⌫ sit on either side of 0 on
        // the bottom row.
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "⌫" })
        {
            // C gets the DangerBrush foreground. A null value lets RoundKey fall back to the
            // normal text brush.
            var kb = RoundKey(key, key == "C" ? Core.Ui.Res("DangerBrush") : null);
            kb.Click += (s, e) =>
            {
                _err.Text = "";
                // C empties the PIN, ⌫ drops the last character and any other key appends its
                // text. For example, "12" then ⌫ gives "1". The length guard is needed because
                // [..^1] on an empty string would throw.
                _pb.Password = key switch { "C" => "", "⌫" => _pb.Password.Length <= 0 ? "" : _pb.Password[..^1], _ => _pb.Password + key };
                // The keys cannot take focus, so focus goes back to the box and Enter still
                // submits.
                _pb.Focus();
            };
            pad.Children.Add(kb);
        }
        form.Children.Add(pad);

        var go = Core.Ui.Btn(L.T("Login.Button"), "Accent", (s, e) => DoLogin());
        go.Margin = new Thickness(0, 18, 0, 0);
        go.MinHeight = 60;
        go.FontSize = 20;
        go.FontWeight = FontWeights.Bold;
        form.Children.Add(go);

        // DownOnly shrinks the 380-px form on small screens but never enlarges it. The 70-px
        // bottom margin keeps it clear of the language and exit row.
        right.Children.Add(new Viewbox { Child = form, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(20, 20, 20, 70) });

        var langs = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(24), Orientation = Orientation.Horizontal };
        var langBtn = Core.Ui.Btn("🌐  " + L.T("Login.Language"), "Ghost", (s, e) => SwitchLanguage());
        langBtn.Margin = new Thickness(0, 0, 8, 0);
        langs.Children.Add(langBtn);
        langs.Children.Add(Core.Ui.Btn("⏻  " + L.T("App.Exit"), "Ghost", (s, e) => ExitApp()));
        right.Children.Add(langs);

        bg.Children.Add(right);
        Content = bg;

        // Focuses the box on load so a hardware keypad can type into it at once.
        Loaded += (s, e) => _pb.Focus();
    }

    /// <summary>
    /// Builds a round key template in code. The Border is named "bd" so both triggers can set its
    /// Background, which is otherwise bound to the button's own Background. A radius of 39 is half
    /// of the 78-px key size, which makes each key a circle.
    /// </summary>
    internal static Button RoundKey(string text, Brush fg)
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(39));
        bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetValue(Border.BorderBrushProperty, Core.Ui.Res("BorderBrush"));
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        var hov = new Trigger { Property = IsMouseOverProperty, Value = true };
        hov.Setters.Add(new Setter(Border.BackgroundProperty, Core.Ui.Res("Hover"), "bd"));
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, Core.Ui.Res("AccentBrush"), "bd"));
        t.Triggers.Add(hov);
        // Triggers added later take precedence, so while pressed (which also implies hover) the
        // accent brush wins over the hover brush.
        t.Triggers.Add(pressed);

        // Focusable = false keeps keypad clicks from taking focus away from the PIN box.
        return new Button
        {
            Content = text, Width = 78, Height = 78, Margin = new Thickness(9),
            FontSize = 30, FontWeight = FontWeights.SemiBold,
            Background = Core.Ui.Res("Panel"), Foreground = fg ?? Core.Ui.Res("Text"),
            Template = t, Focusable = false, Cursor = System.Windows.Input.Cursors.Hand
        };
    }

    /// <summary>
    /// The steps run in a fixed order: find the user by PIN, check the licence, maybe warn, then
    /// switch windows.
    /// </summary>
    private void DoLogin()
    {
        var u = Session.FindByPassword(_pb.Password);
        // On an unknown PIN the method shows the error, clears the entry and refocuses the box.
        if (u == null)
        {
            _err.Text = L.T("Login.Error");
            _pb.Password = "";
            _pb.Focus();
            return;
        }

        // If this check fails, the PIN is cleared and the method returns; this method shows no
        // message of its own.
        if (!App.EnsureLicense(false))
        {
            _pb.Password = "";
            return;
        }

        var lic = License.Check();
        // Warns for any trial, and for a limited valid licence with 7 days or fewer left. DaysLeft
        // 7 warns but 8 does not, and a null result never warns. The warning does not block
        // sign-in.
        if (lic != null && (lic.State == License.State.Trial || (lic.State == License.State.Valid && !lic.IsUnlimited && lic.DaysLeft <= 7)))
            Core.Ui.Warn(License.Describe(lic) + "\n" + L.T("License.Renew") + (string.IsNullOrEmpty(SupportPhone) ? "" : "\n📞 " + SupportPhone));

        Session.User = u;
        // Must be set before Close so the Closed handler does not shut down the application.
        // MainWindow also becomes the application's main window before this window closes.
        _loggedIn = true;
        Pos.LoadProducts();
        var main = new MainWindow();
        Application.Current.MainWindow = main;
        main.Show();
        Close();
    }

    private void SwitchLanguage()
    {
        var pick = Core.Ui.Pick(L.T("Login.Language"), new[] { "Français", "العربية" });
        // Cancelling the choice changes nothing.
        if (pick == null) return;
        // Any choice other than the Arabic label stores "fr". The new language takes effect
        // through App.Restart, not by rebuilding this window.
        Settings.Set("Language", pick == "العربية" ? "ar" : "fr");
        App.Restart();
    }

    private void ExitApp()
    {
        // Shuts down only after the user confirms.
        if (Core.Ui.Confirm(L.T("App.ExitConfirm"))) Application.Current.Shutdown();
    }
}

/// <summary>
/// Shared branding: the window icon and a scalable logo element.
/// </summary>
public static class Brand
{
    public static ImageSource Icon
    {
        get
        {
            // Loads the icon from the assembly's resources through a pack URI, creating a new
            // bitmap on every read. Any failure returns null, and the window is left without a
            // custom icon.
            try { return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ObdeTec;component/Assets/todos.ico")); }
            catch { return null; }
        }
    }

    /// <summary>Logo badge + TODOS wordmark.</summary>
    public static FrameworkElement Logo(double size)
    {
        // Kept left-to-right so the badge stays before the wordmark in Arabic layouts.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
        // Every measure scales with size. For size 40 this gives a corner radius of 8.8, a 10-px
        // gap, a 24.8-pt letter, a 22-pt wordmark and an 8-pt subtitle.
        var mark = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.22), Background = Core.Ui.Res("AccentBrush"), Margin = new Thickness(0, 0, size * 0.25, 0) };
        mark.Child = new TextBlock { Text = "T", FontSize = size * 0.62, FontWeight = FontWeights.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(mark);

        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = "TODOS", FontSize = size * 0.55, FontWeight = FontWeights.Bold, Foreground = Core.Ui.Res("Text") });
        txt.Children.Add(new TextBlock { Text = "POINT OF SALE", FontSize = size * 0.2, Foreground = Core.Ui.Res("Muted"), Margin = new Thickness(2, -4, 0, 0) });
        panel.Children.Add(txt);
        return panel;
    }
}
