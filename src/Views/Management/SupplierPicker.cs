/*
 * Shows a modal list of enabled suppliers filtered by a search box, and returns the chosen
 * Customer or null. Refresh re-queries the database on each text change, matching the trimmed text
 * anywhere in the name, phone or code, and preselects the first row. Done copies the selected
 * row's Customer into result and closes the dialog. The no-supplier button closes with false, so
 * Ask returns null. The new-supplier button fills a supplier from the search text and, when the
 * editor confirms it, reads it back before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeTec.Core;

namespace ObdeTec.Views.Management;

/// <summary>نافذة اختيار مورد + «بلا مورد» + إضافة مورد جديد. الناتج <c>null</c> يعني «بلا مورد».</summary>
public static class SupplierPicker
{
    public static Customer Ask()
    {
        var (w, border, stack) = Ui.Frame(L.T("Document.ChooseSupplier"), 520, height: 560);
        var dock = new DockPanel();
        var search = new TextBox { FontSize = 16 };
        DockPanel.SetDock(search, Dock.Top); dock.Children.Add(search);
        var list = new ListBox { FontSize = 16, Margin = new Thickness(0, 8, 0, 0) };
        dock.Children.Add(list);
        border.Child = dock;

        Customer result = null;

        void Refresh()
        {
            list.Items.Clear();
            // The search text is passed as a parameter and wrapped in % on both sides, so it
            // matches anywhere in each column.
            foreach (var c in Db.Query<Customer>("select * from Customer where IsSupplier=1 and IsEnabled=1 and (Name like @t or Phone like @t or Code like @t) order by Name",
                new { t = "%" + search.Text.Trim() + "%" }))
                list.Items.Add(new ListBoxItem { Content = c.Name + (string.IsNullOrEmpty(c.Phone) ? "" : "   ·   " + c.Phone), Tag = c });
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }

        void Done()
        {
            // When nothing is selected, nothing happens and the window stays open.
            if (list.SelectedItem is ListBoxItem item) { result = (Customer)item.Tag; w.DialogResult = true; }
        }

        search.TextChanged += (_, _) => Refresh();
        search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) Done();
            // Down moves focus into the list, so the arrow keys then walk through the rows.
            if (e.Key == Key.Down && list.Items.Count > 0) list.Focus();
        };
        list.MouseDoubleClick += (_, _) => Done();
        list.KeyDown += (_, e) => { if (e.Key == Key.Return) Done(); };

        stack.Children.Add(Ui.Btn(L.T("Document.NoSupplierOption"), click: (_, _) => w.DialogResult = false, minWidth: 0));
        stack.Children.Add(Ui.Btn("+ " + L.T("Document.NewSupplier"), click: (_, _) =>
        {
            var c = new Customer { Name = search.Text.Trim(), IsCustomer = false, IsSupplier = true };
            if (CustomerEditor.Edit(c))
            {
                // Reads the stored row back by c's Id instead of returning c itself.
                result = Db.One<Customer>("select * from Customer where Id=@Id", c);
                w.DialogResult = true;
            }
        }, minWidth: 0));
        stack.Children.Add(Ui.Btn(L.T("Btn.Ok"), "Accent", (_, _) => Done(), minWidth: 110));

        // Fills the list once before the dialog is shown, since TextChanged has not fired yet.
        Refresh();
        w.Loaded += (_, _) => search.Focus();
        return w.ShowDialog() == true ? result : null;
    }
}
