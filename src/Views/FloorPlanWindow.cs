/*
 * Shows dining-room plans as tabs, each drawing its tables on a canvas at their stored positions
 * and sizes. In design mode tables can be dragged, resized, reshaped, recoloured, renamed, added
 * or deleted, and plans added, renamed or deleted, with each change written to the database at
 * once. In sales mode, clicking a table closes the window with Table set. Loading runs LoadPlans
 * (pick the current plan, rebuild the tabs), then LoadTables (read that plan's tables), then
 * Render (redraw them), and each edit reruns the step it affects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObdeTec.Core;

namespace ObdeTec.Views;

/// <summary>Floor plan editor (design mode) or table picker (sales mode).</summary>
public class FloorPlanWindow : Window
{
    /// <summary>
    /// Set once in the constructor; it decides which buttons exist and whether tables drag or pick.
    /// </summary>
    private readonly bool _design;
    private readonly StackPanel _tabs;
    private readonly Canvas _canvas;
    private readonly Border _canvasHost;
    private FloorPlan? _plan;
    private List<FloorTable> _tables = new();
    /// <summary>
    /// Table chosen for editing in design mode, and the tool buttons do nothing while it is null.
    /// Render highlights it by reference comparison against the entries in _tables.
    /// </summary>
    private FloorTable? _selected;
    /// <summary>
    /// Result for the caller in sales mode, set only by clicking a table, which also closes the
    /// window.
    /// </summary>
    public FloorTable? Table { get; private set; }

    public FloorPlanWindow(bool design)
    {
        _design = design;
        _tabs = new StackPanel { Orientation = Orientation.Horizontal };
        _canvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        _canvasHost = new Border();
        string title = design ? L.T("Menu.FloorPlans") : L.T("Order.Tables");
        Ui.Setup(this, title, 1100, 720);
        WindowState = WindowState.Maximized;
        var (body, btns) = Ui.Fill(this, title);

        var root = new DockPanel();

        // Plan tabs + tool buttons (design)
        var tabRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (design)
        {
            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(tools, Dock.Right);
            tools.Children.Add(Ui.Btn("+ " + L.T("Floor.AddPlan"), null, (s, e) => AddPlan(), 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.RenamePlan"), null, (s, e) => RenamePlan(), 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.DeletePlan"), "Danger", (s, e) => DeletePlan(), 0));
            tabRow.Children.Add(tools);
        }
        var scroll = new ScrollViewer { Content = _tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        tabRow.Children.Add(scroll);
        DockPanel.SetDock(tabRow, Dock.Top);
        root.Children.Add(tabRow);

        if (design)
        {
            var tools = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(tools, Dock.Bottom);
            tools.Children.Add(Ui.Btn("+ " + L.T("Floor.AddTable"), "Accent", (s, e) => AddTable(), 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.RenameTable"), null, (s, e) =>
            {
                if (_selected == null) return;
                var name = Ui.Ask(L.T("Floor.RenameTable"), L.T("Common.Name"), _selected.Name);
                if (!string.IsNullOrWhiteSpace(name)) { _selected.Name = name.Trim(); SaveTable(_selected); Render(); }
            }, 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.Bigger"), null, (s, e) => Resize(20), 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.Smaller"), null, (s, e) => Resize(-20), 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.Shape"), null, (s, e) =>
            {
                if (_selected == null) return;
                _selected.IsRound = !_selected.IsRound; SaveTable(_selected); Render();
            }, 0));
            tools.Children.Add(Ui.Btn(L.T("Common.Color"), null, (s, e) =>
            {
                if (_selected == null) return;
                var c = Ui.PickColor(_selected.Color);
                if (c != null) { _selected.Color = c; SaveTable(_selected); Render(); }
            }, 0));
            tools.Children.Add(Ui.Btn(L.T("Floor.DeleteTable"), "Danger", (s, e) =>
            {
                // Deleting clears the selection before reloading, so no tool can act on a row that
                // is gone.
                if (_selected == null || !Ui.Confirm(L.T("Common.DeleteConfirm", _selected.Name))) return;
                Db.Exec("delete from FloorTable where Id=@Id", _selected);
                _selected = null; LoadTables();
            }, 0));
            tools.Children.Add(new TextBlock { Text = L.T("Floor.DesignInfo"), Style = Ui.Style("MutedText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            root.Children.Add(tools);
        }

        _canvasHost.Background = Ui.Res("Panel");
        _canvasHost.CornerRadius = new CornerRadius(6);
        _canvasHost.Child = _canvas;
        root.Children.Add(_canvasHost);

        body.Child = root;
        body.Padding = new Thickness(14);
        if (!design)
        {
            // No table and Close both end with DialogResult false; only a table click returns
            // true.
            btns.Children.Add(Ui.Btn(L.T("Order.NoTable"), null, (s, e) => { Table = null; DialogResult = false; }, 160));
        }
        btns.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (s, e) => { DialogResult = false; }, 110));
        LoadPlans();
    }

    private void LoadPlans()
    {
        var plans = Db.Query<FloorPlan>("select * from FloorPlan order by Id");
        _tabs.Children.Clear();
        // Takes the fresh row of the current plan when its Id still exists, otherwise falls back to
        // the first plan by Id, or null when there are none. AddPlan, RenamePlan and DeletePlan
        // rely on this.
        _plan = plans.FirstOrDefault(p => p.Id == _plan?.Id) ?? plans.FirstOrDefault();
        foreach (var p in plans)
        {
            var btn = new ToggleButton { Content = p.Name, IsChecked = p.Id == _plan?.Id, Margin = new Thickness(0, 0, 6, 0), MinWidth = 120, Height = 40 };
            // A tab click rebuilds every tab, so only the chosen one stays checked, and then
            // reloads that plan's tables.
            btn.Click += (s, e) => { _plan = p; LoadPlans(); };
            _tabs.Children.Add(btn);
        }
        LoadTables();
    }

    private void LoadTables()
    {
        // With no plan the table list is emptied instead of queried, so Render draws nothing. The
        // selection is dropped, since it points at an object that is no longer in _tables.
        _selected = null;
        _tables = _plan == null ? new List<FloorTable>() : Db.Query<FloorTable>("select * from FloorTable where FloorPlanId=@Id order by Id", _plan);
        Render();
    }

    private void Render()
    {
        _canvas.Children.Clear();
        // Orders are loaded only in sales mode and only if they belong to a table, so design mode
        // draws every table as free.
        var orders = _design ? new List<Order>() : Pos.LoadOrders().Where(o => o.TableId != null).ToList();
        var users = Db.Query<User>("select * from User").ToDictionary(u => u.Id);
        foreach (var t in _tables)
        {
            // Only the first order found for a table counts, and one with no items leaves the
            // table drawn as free.
            var order = orders.FirstOrDefault(o => o.TableId == t.Id);
            bool occupied = order != null && order.Items.Count > 0;
            // Round tables get a corner radius of half the shorter side, so 110 by 90 gives 45.
            // Occupied tables use a fixed fill instead of their own colour.
            var border = new Border
            {
                Width = t.Width, Height = t.Height,
                CornerRadius = new CornerRadius(t.IsRound ? Math.Min(t.Width, t.Height) / 2 : 8),
                Background = occupied ? Ui.Brush("#C0392B", "#38404A") : Ui.Brush(t.Color, "#2E7D5B"),
                BorderBrush = t == _selected ? Brushes.White : Brushes.Transparent,
                BorderThickness = new Thickness(3),
                Cursor = Cursors.Hand
            };
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(new TextBlock { Text = t.Name, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            if (occupied)
            {
                inner.Children.Add(new TextBlock { Text = Fmt.Money(order!.Total), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
                // If the order's user is not found, the server line is left empty instead of
                // throwing.
                inner.Children.Add(new TextBlock { Text = users.TryGetValue(order.UserId, out var u) ? u.FirstName : "", FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            }
            border.Child = inner;
            Canvas.SetLeft(border, t.X);
            Canvas.SetTop(border, t.Y);

            // Design mode wires up dragging; sales mode closes on click with this table as the
            // result.
            if (_design) AttachDrag(border, t);
            else
            {
                border.MouseLeftButtonUp += (s, e) =>
                {
                    Table = t;
                    DialogResult = true;
                };
            }
            _canvas.Children.Add(border);
        }
    }

    private void AttachDrag(Border b, FloorTable t)
    {
        // Drag state lives in locals captured by the three handlers, so each table border keeps
        // its own.
        Point start = default;
        double ox = 0, oy = 0;
        bool drag = false;
        b.MouseLeftButtonDown += (s, e) =>
        {
            _selected = t;
            start = e.GetPosition(_canvas);
            ox = t.X; oy = t.Y; drag = true;
            // Capturing the mouse keeps move and release events coming to this border even when
            // the pointer leaves it.
            b.CaptureMouse();
            // The highlight is updated in place instead of calling Render, which would replace
            // this border mid-drag. The cast expects the canvas to hold only table borders.
            foreach (Border other in _canvas.Children)
                other.BorderBrush = other == b ? Brushes.White : Brushes.Transparent;
            e.Handled = true;
        };
        b.MouseMove += (s, e) =>
        {
            if (!drag) return;
            var p = e.GetPosition(_canvas);
            // The new position is the start position plus the pointer offset, snapped to a 10-unit
            // grid and kept at or above zero. For example, start 20 moved 37 gives 57, which
            // rounds to 60; moved -44 gives -24, which rounds to -20 and is clamped to 0.
            t.X = Math.Max(0, Math.Round((ox + p.X - start.X) / 10) * 10);
            t.Y = Math.Max(0, Math.Round((oy + p.Y - start.Y) / 10) * 10);
            Canvas.SetLeft(b, t.X);
            Canvas.SetTop(b, t.Y);
        };
        b.MouseLeftButtonUp += (s, e) =>
        {
            if (!drag) return;
            drag = false;
            b.ReleaseMouseCapture();
            // The position is saved once on release, not on every move.
            SaveTable(t);
        };
    }

    private static void SaveTable(FloorTable t) =>
        Db.Exec("update FloorTable set Name=@Name, X=@X, Y=@Y, Width=@Width, Height=@Height, IsRound=@IsRound, Color=@Color where Id=@Id", t);

    /// <summary>
    /// Grows or shrinks the width by d and the height by 0.8 times d, with floors of 60 and 50. For
    /// example, 110 by 90 with +20 becomes 130 by 106.
    /// </summary>
    private void Resize(double d)
    {
        if (_selected == null) return;
        _selected.Width = Math.Max(60, _selected.Width + d);
        _selected.Height = Math.Max(50, _selected.Height + d * 0.8);
        SaveTable(_selected);
        Render();
    }

    private void AddTable()
    {
        if (_plan == null) return;
        // The suggested name counts tables across all plans, not just this one, so with 5 tables
        // elsewhere the first table of a new plan is offered as T6.
        long n = Db.Scalar<long>("select count(*) from FloorTable") + 1;
        string name = Ui.Ask(L.T("Floor.AddTable"), L.T("Common.Name"), "T" + n)!;
        if (string.IsNullOrWhiteSpace(name)) return;
        // New tables start at 20,20, sized 110 by 90 and rectangular, with no colour given.
        Db.Exec("insert into FloorTable(FloorPlanId,Name,X,Y,Width,Height,IsRound) values(@p,@name,20,20,110,90,0)", new { p = _plan.Id, name = name.Trim() });
        LoadTables();
    }

    private void AddPlan()
    {
        string name = Ui.Ask(L.T("Floor.AddPlan"), L.T("Common.Name"), "")!;
        if (string.IsNullOrWhiteSpace(name)) return;
        long id = Db.Insert("insert into FloorPlan(Name) values(@name)", new { name = name.Trim() });
        // A stub holding only the new Id is enough for LoadPlans, which matches by Id, so the new
        // plan's tab comes up checked.
        _plan = new FloorPlan { Id = id };
        LoadPlans();
    }

    private void RenamePlan()
    {
        if (_plan == null) return;
        string name = Ui.Ask(L.T("Floor.RenamePlan"), L.T("Common.Name"), _plan.Name)!;
        if (string.IsNullOrWhiteSpace(name)) return;
        Db.Exec("update FloorPlan set Name=@name where Id=@id", new { name = name.Trim(), id = _plan.Id });
        LoadPlans();
    }

    private void DeletePlan()
    {
        if (_plan == null || !Ui.Confirm(L.T("Common.DeleteConfirm", _plan.Name))) return;
        Db.Exec("delete from FloorPlan where Id=@id", new { id = _plan.Id });
        // Clearing _plan makes LoadPlans fall back to the first remaining plan.
        _plan = null;
        LoadPlans();
    }
}
