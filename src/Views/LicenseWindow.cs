/*
 * Builds the licence activation dialog entirely in code, with no XAML. The constructor stacks a
 * status line, an optional contact card, the machine code with a copy button, a key box and an
 * error line into the card returned by Fill, and adds backup, close and activate buttons to its
 * button row. The caller learns the outcome through DialogResult, and the blocking flag changes
 * what closing means. ContactCard is static and public, so other windows can show the same support
 * box.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObdeTec.Core;
using static ObdeTec.Core.Ui;

namespace ObdeTec.Views;

/// <summary>Fenêtre d'activation : affiche l'état de la licence et permet de l'activer.</summary>
public class LicenseWindow : Window
{
    /// <summary>
    /// When blocking is true, the close button is labelled as exit, and closing only reports
    /// success if a fresh licence check passes.
    /// </summary>
    public LicenseWindow(License.Info info, bool blocking)
    {
        Setup(this, L.T("License.Title"), 600, double.NaN);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true; Icon = Brand.Icon;

        // Fill returns the content card and the button row. The stack built below becomes the
        // card's child at the end.
        var (card, btns) = Fill(this, L.T("License.Title"));

        var stack = new StackPanel();
        stack.Children.Add(Brand.Logo(40));
        // The ok flag sets the status colour and decides whether the locked notice and the contact
        // card are added.
        bool ok = License.IsUsable(info);
        stack.Children.Add(new TextBlock
        {
            Text = License.Describe(info), FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 6),
            Foreground = ok ? Res("SuccessBrush") : Res("DangerBrush")
        });
        if (!ok)
            stack.Children.Add(new TextBlock { Text = L.T("License.Locked"), TextWrapping = TextWrapping.Wrap, Foreground = Res("Muted") });

        // contact card — shown while not activated (or while on trial, to encourage upgrade)
        if (!ok || info.State == License.State.Trial)
            stack.Children.Add(ContactCard());

        stack.Children.Add(new TextBlock { Text = L.T("License.MachineCode"), Style = Ui.Style("FieldLabel"), Margin = new Thickness(0, 16, 0, 4) });
        var codeRow = new DockPanel();
        // This copies the same License.MachineCode that the read-only box shows, so the user never
        // has to select it by hand.
        var copy = Btn(L.T("License.Copy"), null, (_, _) => { Clipboard.SetText(License.MachineCode); Toast(L.T("License.Copied")); });
        // The dock is set before the button is added, so the button sits on the right and the text
        // box, added last, fills the remaining width.
        DockPanel.SetDock(copy, Dock.Right);
        codeRow.Children.Add(copy);
        codeRow.Children.Add(new TextBox
        {
            Text = License.MachineCode, IsReadOnly = true, FontSize = 26, FontFamily = new FontFamily("Consolas"),
            FlowDirection = System.Windows.FlowDirection.LeftToRight, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
        });
        stack.Children.Add(codeRow);
        stack.Children.Add(new TextBlock { Text = L.T("License.SendCode"), TextWrapping = TextWrapping.Wrap, Foreground = Res("Muted"), FontSize = 13, Margin = new Thickness(0, 6, 0, 0) });

        stack.Children.Add(new TextBlock { Text = L.T("License.Key"), Style = Ui.Style("FieldLabel"), Margin = new Thickness(0, 16, 0, 4) });
        // The key box is multi-line and accepts Enter. Its whole text goes to License.Activate as
        // typed.
        var key = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, FontFamily = new FontFamily("Consolas"), FontSize = 14, FlowDirection = System.Windows.FlowDirection.LeftToRight, VerticalContentAlignment = System.Windows.VerticalAlignment.Top };
        stack.Children.Add(key);

        // This line starts empty and only shows the message returned by a failed activation.
        var err = new TextBlock { Foreground = Res("DangerBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        stack.Children.Add(err);
        card.Child = stack;

        btns.Children.Add(Btn(L.T("License.Backup"), null, (_, _) =>
        {
            // The minute-stamped default name keeps successive backups from overwriting each
            // other.
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"todos-backup-{DateTime.Now:yyyyMMdd-HHmm}.db", Filter = "OBDETEC backup|*.db" };
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no backup.
            if (dlg.ShowDialog() == true) { Db.Backup(dlg.FileName); Ok(L.T("Database.BackupDone")); }
        }));
        // In the non-blocking case the result is always true. In the blocking case it is true only
        // if a re-check is usable, so the caller can tell whether to exit.
        btns.Children.Add(Btn(blocking ? L.T("App.Exit") : L.T("Btn.Close"), null, (_, _) => { DialogResult = !blocking || License.IsUsable(License.Check()); }, minWidth: 110));
        btns.Children.Add(Btn(L.T("License.Activate"), "Accent", (_, _) =>
        {
            // A null result means success. Otherwise the message is shown and the window stays
            // open so the user can retry.
            var err2 = License.Activate(key.Text);
            if (err2 is not null) { err.Text = err2; return; }
            // The licence is re-checked so the confirmation describes the newly activated state.
            Ok(License.Describe(License.Check()));
            DialogResult = true;
        }, minWidth: 140));

        Loaded += (_, _) => key.Focus();
    }

    /// <summary>Support phone + WhatsApp button.</summary>
    public static FrameworkElement ContactCard()
    {
        const string phone = "06 00 00 00 00";
        const string whatsapp = "212600000000";

        var box = new Border
        {
            Background = Res("AccentBrush"), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(16, 12, 16, 12)
        };
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = L.T("License.ContactTitle"), Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        // Setting either constant to an empty string hides its row.
        if (!string.IsNullOrEmpty(phone))
            p.Children.Add(new TextBlock { Text = "📞  " + phone, Foreground = Brushes.White, FontSize = 26, FontWeight = FontWeights.Bold, FlowDirection = System.Windows.FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 0) });
        if (!string.IsNullOrEmpty(whatsapp))
        {
            var wa = Btn("💬  WhatsApp", "Success", (_, _) =>
            {
                // The prefilled message carries the machine code and the name of the company row
                // with Id 1, or an empty string if that name is null. It is escaped so it can go
                // into the query string.
                var text = Uri.EscapeDataString(L.T("License.WhatsAppText", License.MachineCode, Db.Scalar<string>("select Name from Company where Id=1") ?? ""));
                // UseShellExecute must be true on .NET for a URL to open in the default handler.
                // Any failure is swallowed, so the click then does nothing.
                try { Process.Start(new ProcessStartInfo("https://wa.me/" + whatsapp + "?text=" + text) { UseShellExecute = true }); }
                catch { }
            }, minWidth: 160);
            wa.Margin = new Thickness(0, 10, 0, 0);
            wa.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            p.Children.Add(wa);
        }
        box.Child = p;
        return box;
    }
}
