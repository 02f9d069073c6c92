/*
 * Builds the cashier's side menu and the user profile window entirely in code. MenuWindow sizes
 * itself against its owner MainWindow and lays out a header, a scrolling list of entries and a
 * bottom bar of icon buttons. A click only stores the entry's lambda in Action and closes the
 * panel, so nothing runs until whoever opened the menu invokes Action afterwards. Most entries
 * check Session.Authorize before opening their dialog, and some call back into MainWindow
 * (AfterManagement, SignOut, ToggleCustomerDisplay). UserProfileWindow edits the signed-in
 * Session.User, writes it back with Db.Exec, and shows the lines from Zr.Build on screen and for
 * printing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObdeTec.Core;
using ObdeTec.Views.Management;

namespace ObdeTec.Views;

/// <summary>Slide-in side panel opened with the hamburger button. Provides window controls, navigation to the
/// other parts of the program and sign-out; clicking an entry stores its action and closes the panel.</summary>
public class MenuWindow : Window
{
    /// <summary>
    /// Stays null when the panel closes through Escape, the close button or losing focus, so the
    /// caller can tell that no entry was chosen.
    /// </summary>
    public Action? Action { get; private set; }

    public MenuWindow(MainWindow main)
    {
        Style = Ui.Style("WindowBase");
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Owner = main; FlowDirection = L.Flow; Width = 380;
        // Same height as the main window; the whole screen when the main window runs full screen.
        var area = main.WindowState == WindowState.Maximized ? SystemParameters.WorkArea
                 : new Rect(main.Left, main.Top, main.ActualWidth, main.ActualHeight);
        // A borderless maximized main window covers the taskbar, and WorkArea would leave the
        // taskbar out, so the full primary screen size is used instead.
        if (main.WindowStyle == WindowStyle.None && main.WindowState == WindowState.Maximized)
        {
            area = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }
        Height = area.Height; Top = area.Top;
        // Slides in from the left in right-to-left languages, from the right otherwise.
        Left = L.IsRtl ? area.Left : area.Right - Width;
        // Clicking outside the panel deactivates it and closes it. Closing from an entry also
        // deactivates the window, so this second Close can come while the window is already
        // closing; any exception it raises is discarded.
        Deactivated += (_, _) => { try { Close(); } catch { } };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var root = new DockPanel { Background = Ui.Res("Panel2") };
        var top = new DockPanel { Margin = new Thickness(24, 24, 16, 20) };
        var close = new Button
        {
            Style = Ui.Style("Ghost"),
            Content = L.IsRtl ? "\uE72B" : "\uE72A", FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 24, Foreground = Ui.Res("AccentBrush"), Width = 50
        };
        close.Click += (_, _) => Close();
        // The close button is docked right before the title is added, so the title, as the last
        // child, fills the remaining width and long names get an ellipsis.
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        top.Children.Add(new TextBlock
        {
            Text = Settings.CashRegisterName + " - " + Session.User.FullName, FontSize = 24,
            FontWeight = FontWeights.Light, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var foot = new StackPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        // The date is formatted once when the menu is built and does not update while the panel is
        // open.
        foot.Children.Add(new TextBlock
        {
            Text = DateTime.Now.ToString("dd/MM/yyyy"), FontSize = 22, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18)
        });
        // With a single row, UniformGrid gives each of the three bar buttons an equal share of the
        // width.
        var bar = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Height = 82 };
        var barBorder = new Border { BorderBrush = Ui.Res("BorderBrush"), BorderThickness = new Thickness(0, 1, 0, 0) };
        barBorder.Child = bar;
        foot.Children.Add(barBorder);
        root.Children.Add(foot);

        // Like nav below, the button stores the action and closes the panel, so any dialog it
        // opens appears only after the menu is gone.
        void barButton(string glyph, string tip, Action a)
        {
            var b = new Button
            {
                Style = Ui.Style("Ghost"),
                Content = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 28, ToolTip = tip
            };
            b.Click += (_, _) => { Action = a; Close(); };
            bar.Children.Add(b);
        }
        barButton("\uE713", L.T("Menu.Settings"), () =>
        {
            if (Session.Authorize("Settings", "Menu.SettingsAuth")) { new SettingsWindow().ShowDialog(); main.AfterManagement(); }
        });
        barButton("\uE740", L.T("Settings.FullScreen"), () =>
        {
            // exit is true when the main window still has a border, meaning it is not yet full
            // screen. For example, from a bordered maximized window the style becomes None and
            // FullScreen is saved as true.
            var exit = main.WindowStyle != WindowStyle.None;
            // Dropping to Normal before changing the style and maximizing again makes the window
            // maximize anew with the new border style.
            main.WindowState = WindowState.Normal;
            main.WindowStyle = exit ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            main.WindowState = WindowState.Maximized;
            Settings.Set("FullScreen", exit);
        });
        barButton("\uE7E8", L.T("App.Exit"), () =>
        {
            // The choice is matched by comparing translated labels, so each branch relies on L.T
            // giving the same text as the labels passed here.
            var pick = Ui.Pick(L.T("App.Exit"), new[] { L.T("App.Exit"), L.T("App.Restart"), L.T("App.TurnOff") });
            if (pick == null) return;
            if (pick == L.T("App.Restart")) App.Restart();
            else
            {
                // The Windows shutdown command with /s and /t 5 powers the machine off after five
                // seconds, which leaves the application time to shut itself down on the next line.
                if (pick == L.T("App.TurnOff")) Process.Start(new ProcessStartInfo("shutdown", "/s /t 5") { CreateNoWindow = true });
                Application.Current.Shutdown();
            }
        });

        var items = new StackPanel();
        // The ScrollViewer is added after the header and footer were docked, so as the last child
        // it fills the space between them.
        root.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        void nav(string glyph, string text, Action a)
        {
            var b = new Button { Style = Ui.Style("Nav"), Padding = new Thickness(24, 12, 16, 12), MinHeight = 56 };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Width = 42, FontSize = 24, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 18, VerticalAlignment = VerticalAlignment.Center });
            b.Content = sp;
            b.Click += (_, _) => { Action = a; Close(); };
            items.Children.Add(b);
        }
        void section(string? title)
        {
            if (title == null)
            {
                items.Children.Add(new Border { Height = 1, Background = Ui.Res("BorderBrush"), Margin = new Thickness(0, 8, 0, 8) });
            }
            else
            {
                var sec = new DockPanel { Margin = new Thickness(18, 8, 0, 4) };
                sec.Children.Add(new TextBlock { Text = title, FontSize = 16, Foreground = Ui.Res("Muted"), Margin = new Thickness(0, 0, 8, 0) });
                sec.Children.Add(new Border { Height = 1, Background = Ui.Res("BorderBrush"), VerticalAlignment = VerticalAlignment.Center });
                items.Children.Add(sec);
            }
        }

        nav("\uE90F", L.T("Menu.Management"), () =>
        {
            if (Session.Authorize("Management", "Menu.ManagementAuth")) { new ManagementWindow().ShowDialog(); main.AfterManagement(); }
        });
        section(null);
        nav("\uE73E", L.T("Menu.SalesHistory"), () => { if (Session.Authorize("SalesHistory", "Menu.SalesHistoryAuth")) new SalesHistoryWindow(false).ShowDialog(); });
        // There is no Authorize prompt here: the sale screen lists only a user's own sales when
        // their AccessLevel is below the level required for OpenOrders.
        nav("\uE8F1", L.T("Order.OpenSales"), main.OpenSales);
        nav("\uE896", L.T("Menu.CashInOut"), () => { if (Session.Authorize("StartingCash", null)) new CashInOutWindow(false).ShowDialog(); });
        nav("\uE70F", L.T("Menu.CreditPayments"), () => { if (Session.Authorize("CreditPayments", null)) new CreditPaymentsWindow().ShowDialog(); });
        nav("\uE823", L.T("Menu.EndOfDay"), () => { if (Session.Authorize("ClosingDay", "EndOfDay.Auth")) new EndOfDayWindow().ShowDialog(); });
        nav("\uE7F4", L.T("Menu.CustomerDisplay"), () => main.ToggleCustomerDisplay());
        // The floor plan entry exists only when Mode.Tables is on, and the setting is read once
        // each time the menu is built.
        if (Settings.GetBool("Mode.Tables", false))
        {
            nav("\uE80A", L.T("Menu.FloorPlans"), () => { if (Session.Authorize("DesignFloorPlans", null)) new FloorPlanWindow(true).ShowDialog(); });
        }
        section(L.T("Order.User"));
        nav("\uE77B", L.T("Menu.Profile"), () => { if (Session.Authorize("UserProfile", null)) new UserProfileWindow().ShowDialog(); });
        // The method group is stored like the other lambdas, so sign-out happens only after the
        // menu has closed.
        nav("\uE7E8", L.T("App.SignOut"), main.SignOut);
        section(null);
        nav("\uE946", L.T("Menu.Feedback"), () => { new LicenseWindow(License.Check(), false).ShowDialog(); });
    }
}

/// <summary>Profile of the user: edits their own name, email and password and shows
/// their user report, which can be printed.</summary>
public class UserProfileWindow : Window
{
    public UserProfileWindow()
    {
        Ui.Setup(this, L.T("Menu.Profile"), 760, double.NaN);
        // outer receives the two-column grid and body receives the close button.
        var (outer, body) = Ui.Fill(this, L.T("Menu.Profile"));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // u is the session's own user object, so the edits made by Save change the signed-in user
        // for the rest of the session, not only the database row.
        var u = Session.User;
        var sp = new StackPanel();
        void field(string l, UIElement e) { sp.Children.Add(new TextBlock { Text = l, Style = Ui.Style("FieldLabel") }); sp.Children.Add(e); }
        var first = new TextBox { Text = u.FirstName };
        var last = new TextBox { Text = u.LastName };
        var email = new TextBox { Text = u.Email };
        var newPassword = new PasswordBox(); var confirmPassword = new PasswordBox();
        field(L.T("User.FirstName"), first);
        field(L.T("User.LastName"), last);
        field(L.T("User.Email"), email);
        field(L.T("User.NewPassword"), newPassword);
        field(L.T("User.PasswordConfirm"), confirmPassword);
        var save = Ui.Btn(L.T("Btn.Save"), "Accent", (_, _) =>
        {
            // An empty new password leaves u.Password holding the existing hash, which the update
            // then writes back unchanged.
            if (newPassword.Password.Length > 0)
            {
                if (newPassword.Password != confirmPassword.Password) { Ui.Error(L.T("User.PasswordMismatch")); return; }
                var used = Session.FindByPassword(newPassword.Password);
                // The match is allowed when it is the user's own password, so the user can save
                // the same password again.
                if (used != null && used.Id != u.Id) { Ui.Error(L.T("User.PasswordInUse")); return; }  // sign-in by password stays distinct
                u.Password = Pwd.Hash(newPassword.Password);
            }
            u.FirstName = first.Text.Trim(); u.LastName = last.Text.Trim(); u.Email = email.Text.Trim();
            // u serves as the parameter object, and each @name is filled from the property of the
            // same name.
            Db.Exec("update User set FirstName=@FirstName, LastName=@LastName, Email=@Email, Password=@Password where Id=@Id", u);
            Ui.Ok(L.T("User.Saved"));
        });
        save.Margin = new Thickness(0, 14, 0, 0);
        sp.Children.Add(save);
        grid.Children.Add(sp);

        var report = new StackPanel();
        Grid.SetColumn(report, 2);
        report.Children.Add(new TextBlock { Text = L.T("EndOfDay.UserReport"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        // The lines are built once when the window opens, and the Print button prints this same
        // list, so the printout matches what is shown.
        var lines = Zr.Build(u.Id, null);
        foreach (var (label, value, total) in lines)
        {
            // A "---" label marks a separator row, and its value and total flag are ignored.
            if (label == "---") { report.Children.Add(new Border { Height = 1, Background = Ui.Res("BorderBrush"), Margin = new Thickness(0, 4, 0, 4) }); continue; }
            var line = new DockPanel();
            // A null value shows as empty text. Total rows are bold in both the label and the
            // value.
            var val = new TextBlock { Text = value ?? "", FontWeight = total ? FontWeights.Bold : FontWeights.Normal };
            // The value is docked right and the label fills the rest, so the values line up along
            // the right edge.
            DockPanel.SetDock(val, Dock.Right);
            line.Children.Add(val);
            line.Children.Add(new TextBlock { Text = label, FontWeight = total ? FontWeights.Bold : FontWeights.Normal });
            report.Children.Add(line);
        }
        var print = Ui.Btn(L.T("Btn.Print"), null, (_, _) =>
        {
            var doc = Printer.BuildTextReport(L.T("EndOfDay.UserReport"), lines);
            var prn = Settings.Get("Print.ReceiptPrinter", "");
            // With no receipt printer configured the report is shown as a preview; otherwise it is
            // sent straight to the named printer.
            if (string.IsNullOrEmpty(prn)) Printer.Preview(doc, L.T("EndOfDay.UserReport"));
            else Printer.Print(doc, prn, "X");
        });
        print.Margin = new Thickness(0, 12, 0, 0);
        report.Children.Add(print);
        // Long reports scroll within 520 units of height instead of stretching the window.
        var sv = new ScrollViewer { Content = report, MaxHeight = 520 };
        grid.Children.Add(sv);
        Grid.SetColumn(sv, 2);

        outer.Child = grid;
        // Setting DialogResult closes a window that was opened with ShowDialog, which is how
        // MenuWindow opens it.
        body.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (_, _) => DialogResult = false, 110));
    }
}
