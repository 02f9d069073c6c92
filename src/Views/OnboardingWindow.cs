/*
 * Runs first-time setup as a modal window that swaps two pages inside one body: business details
 * first, then an administrator access code typed twice. Local functions share the captured `code`
 * and `firstCode` state. The on-screen pad and the physical keyboard both feed `AddKey` or
 * `NextPage`, and `NextPage` walks the steps in order until `Finish` writes the company, the user
 * and the currency. Changing the language instead closes the window with `Relaunch` set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObdeTec.Core;

namespace ObdeTec.Views;

// Mise en service : 1) bienvenue + l'entreprise, 2) création du code
// d'accès administrateur, en double saisie.
public class OnboardingWindow : Window
{
    /// <summary>
    /// True only when the window closed because the language changed. `DialogResult` is then left
    /// unset, so a caller can tell this apart from finishing or cancelling.
    /// </summary>
    public bool Relaunch { get; private set; }

    public OnboardingWindow()
    {
        Ui.Setup(this, "OBDETEC", 560);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Icon = Brand.Icon;
        var (body, buttons) = Ui.Fill(this, L.T("Onboarding.Title"));

        var sp = new StackPanel();
        sp.Children.Add(Brand.Logo(44));
        sp.Children.Add(new TextBlock { Text = L.T("Onboarding.Info"), TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 14, 0, 6) });

        var language = new ComboBox { ItemsSource = new[] { "Français", "العربية" } };
        language.SelectedIndex = L.IsRtl ? 1 : 0;
        language.SelectionChanged += (s, e) =>
        {
            // Index 1 is the Arabic entry, matching the item order above. The choice is saved
            // before closing so it is kept after the window closes.
            L.SetLanguage(language.SelectedIndex == 1 ? "ar" : "fr");
            Settings.Set("Language", L.Lang);
            Relaunch = true;
            Close();     // par Close(), pas DialogResult
        };
        var company = new TextBox();
        var city = new TextBox();
        var phone = new TextBox();
        var ice = new TextBox();
        // Currency defaults to DH, and `Finish` falls back to the same value when the box is left
        // blank.
        var currency = new TextBox { Text = "DH" };
        var first = new TextBox { Text = "Admin" };
        var sample = new CheckBox { Content = L.T("Onboarding.SampleData"), IsChecked = false,
            Margin = new Thickness(0, 14, 0, 0) };
        void Add(string label, UIElement el) { sp.Children.Add(new TextBlock { Text = label, Style = Ui.Style("FieldLabel") }); sp.Children.Add(el); }

        Add(L.T("Settings.Language"), language);
        Add(L.T("Company.Name") + " *", company);
        var two = new Grid();
        two.ColumnDefinitions.Add(new ColumnDefinition());
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        two.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        two.Children.Add(left);
        two.Children.Add(right);
        left.Children.Add(new TextBlock { Text = L.T("Company.City"), Style = Ui.Style("FieldLabel") }); left.Children.Add(city);
        right.Children.Add(new TextBlock { Text = L.T("Company.Phone"), Style = Ui.Style("FieldLabel") }); right.Children.Add(phone);
        left.Children.Add(new TextBlock { Text = "ICE", Style = Ui.Style("FieldLabel") }); left.Children.Add(ice);
        right.Children.Add(new TextBlock { Text = L.T("Settings.Currency"), Style = Ui.Style("FieldLabel") }); right.Children.Add(currency);
        sp.Children.Add(two);
        sp.Children.Add(new TextBlock { Text = L.T("Onboarding.Admin"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
        Add(L.T("User.FirstName"), first);
        sp.Children.Add(sample);

        body.Child = sp;

        // Deux pages : le code se saisit au clavier tactile ou au clavier.
        var codePage = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Width = 360 };
        var step = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        var info = new TextBlock { Text = L.T("Onboarding.CodeInfo"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 6, 0, 14) };
        // `LeftToRight` keeps the dot row from mirroring when the interface is in Arabic.
        var dots = new TextBlock { FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.Res("AccentBrush"), MinHeight = 46, FlowDirection = FlowDirection.LeftToRight };
        var codeErr = new TextBlock { Foreground = Ui.Res("DangerBrush"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, MinHeight = 20 };
        codePage.Children.Add(step);
        codePage.Children.Add(info);
        codePage.Children.Add(dots);
        codePage.Children.Add(codeErr);
        var pad = new UniformGrid { Columns = 3, HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = System.Windows.FlowDirection.LeftToRight };
        // `code` holds the digits typed so far. `firstCode` is null during the first entry and
        // holds that entry while it is confirmed. `next`, `back` and `connect` start null because
        // the local functions and lambdas below capture them before the buttons exist; they are
        // only read when invoked.
        string code = "", firstCode = null;
        Button next = null, back = null, connect = null;
        void Refresh()
        {
            step.Text = L.T(firstCode == null ? "Onboarding.NewCode" : "Onboarding.ConfirmCode");
            // Shows one dot per digit, so a code such as 4821 shows four dots. An empty code shows
            // dashes instead.
            dots.Text = code.Length == 0 ? "–  –  –  –" : string.Join(" ", System.Linq.Enumerable.Select(code, _ => "●"));
            // The guard skips the label update while `next` is still unassigned.
            if (next != null)
                next.Content = firstCode == null ? L.T("Onboarding.Next") + " ›" : L.T("Onboarding.Start");
        }
        void Finish()
        {
            // Updates the existing company row with Id 1 rather than inserting one. Only the name
            // is trimmed.
            Db.Exec("update Company set Name=@n, City=@c, Phone=@p, ICE=@i where Id=1",
                new { n = company.Text.Trim(), c = city.Text, p = phone.Text, i = ice.Text });
            // The administrator gets access level 9 and the first name as both FirstName and
            // Username, with Admin used when the box is blank. Only `Pwd.Hash` of the code is
            // stored.
            Db.Exec("insert into User(FirstName,LastName,Username,Password,AccessLevel,IsEnabled) values(@f,'',@f,@p,9,1)",
                new { f = string.IsNullOrWhiteSpace(first.Text) ? "Admin" : first.Text.Trim(), p = Pwd.Hash(code) });
            Settings.Set("Currency", string.IsNullOrWhiteSpace(currency.Text) ? "DH" : currency.Text.Trim());
            if (sample.IsChecked == true) SampleData.Create();
            Ui.Ok(L.T("Onboarding.CodeCreated"));
            // Setting `DialogResult` closes the modal window and makes `ShowDialog` return true.
            DialogResult = true;
        }
        void CompanyPage()
        {
            // The company name is the only required field; the code page cannot be reached without
            // it.
            if (string.IsNullOrWhiteSpace(company.Text)) { Ui.Error(L.T("Onboarding.CompanyRequired")); return; }
            body.Child = codePage;
            // Entering the code page always restarts from the first entry, so going Back and
            // returning discards any half-typed or first code.
            code = "";
            firstCode = null;
            Refresh();
            back.Visibility = Visibility.Visible;
            connect.Visibility = Visibility.Collapsed;
            Refresh();
        }
        void AddKey(string key)
        {
            codeErr.Text = "";
            // C clears. Backspace drops the last digit and does nothing on an empty code. Any
            // other key appends only while fewer than 12 digits are held, so a thirteenth digit is
            // ignored.
            code = key switch
            {
                "C" => "",
                "⌫" => code.Length == 0 ? "" : code[..^1],
                _ => code.Length < 12 ? code + key : code,
            };
            Refresh();
        }
        void NextPage()
        {
            // One Next button drives both pages; on the company page it only validates and
            // switches.
            if (body.Child == sp) { CompanyPage(); return; }
            // Each entry needs 4 to 12 digits before it counts.
            if (code.Length < 4) { codeErr.Text = L.T("Onboarding.CodeShort"); return; }
            if (firstCode == null) { firstCode = code; code = ""; Refresh(); return; }       // première saisie posée, on confirme
            // A mismatch discards both entries, so the user starts again with a new first code
            // rather than retrying only the confirmation.
            if (code != firstCode) { codeErr.Text = L.T("Onboarding.CodeMismatch"); firstCode = null; code = ""; Refresh(); return; }
            Finish();
        }
        PreviewKeyDown += (s, e) =>
        {
            if (body.Child != codePage) { return; }   // les chiffres de la page entreprise restent libres
            // Key values for D0–D9 and NumPad0–NumPad9 are contiguous, so subtracting the first
            // key gives the digit; for example, `Key.D7 - Key.D0` is 7. Any other key yields -1.
            int digit = e.Key is >= Key.D0 and <= Key.D9 ? e.Key - Key.D0
                : e.Key is >= Key.NumPad0 and <= Key.NumPad9 ? e.Key - Key.NumPad0 : -1;
            // Handled keys are marked so they go no further. Enter on the code page submits the
            // same way as Next.
            if (digit >= 0 && code.Length < 12) { AddKey(digit.ToString()); e.Handled = true; }
            else if (e.Key == Key.Back && code.Length > 0) { code = code[..^1]; Refresh(); e.Handled = true; }
            else if (e.Key == Key.Enter) { NextPage(); e.Handled = true; }
        };
        // Phone-style layout: three rows of digits, then C, 0 and backspace on the last row. The
        // pad stays left-to-right in Arabic too.
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "⌫" })
        {
            var b = LoginWindow.RoundKey(key, key == "C" ? Ui.Res("DangerBrush") : null);
            b.Click += (s, e) => AddKey(key);
            pad.Children.Add(b);
        }
        codePage.Children.Add(pad);

        // Connecting to a main terminal is offered only on the company page; `CompanyPage` hides
        // this button and Back shows it again.
        connect = Ui.Btn(L.T("Network.ConnectToMain"), null, (s, e) => new NetworkWindow().ShowDialog());
        // Cancel closes the window with false and writes nothing.
        var cancel = Ui.Btn(L.T("Btn.Cancel"), null, (s, e) => DialogResult = false, 110);
        back = Ui.Btn("‹ " + L.T("Common.Back"), null, (s, e) =>
        {
            body.Child = sp;                    // les saisies `sp` sont intactes
            back.Visibility = Visibility.Collapsed;
            connect.Visibility = Visibility.Visible;
            // Back resets the Next label itself because `Refresh` is not called here.
            next.Content = L.T("Onboarding.Next") + " ›";
        });
        back.Visibility = Visibility.Collapsed;
        next = Ui.Btn(L.T("Onboarding.Next") + " ›", "Accent", (s, e) => NextPage(), 160);
        buttons.Children.Add(connect);
        buttons.Children.Add(cancel);
        buttons.Children.Add(back);
        buttons.Children.Add(next);
    }
}
