/*
 * Builds printable documents for sales, such as thermal receipts, A4/A5 invoices, estimates,
 * kitchen tickets, text reports and data tables, and sends them to a printer, a PDF printer or a
 * preview window. The Build* methods read data through DocumentService, Db and Settings and lay it
 * out with a DocBuilder, which returns a FlowDocument. Print then routes that document: narrow
 * builder documents with no grid are printed as one image sized to the content, and everything
 * else goes through the document paginator. Preview and ShowDocument host the same documents on
 * screen. They detach the document or visual again on close so the next viewer or print can reuse
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;

namespace ObdeTec.Core
{
    public static class Printer
    {
        public enum Paper { Ticket, A5, A4 }

        /// <summary>
        /// Largeur utile du reçu (px) selon le format papier. 272 px pour 80 mm, 180 px pour 58 mm.
        /// </summary>
        public static double ReceiptWidth
        {
            get
            {
                // The paper width in millimetres comes from settings and defaults to 80; the two
                // known widths use fixed pixel values, and any other width is scaled by 3.4, so 76
                // mm gives 258.4 px.
                int mm = Settings.GetInt("Print.PaperWidth", 80);
                return mm switch
                {
                    58 => 180,
                    80 => 272,
                    _ => mm * 3.4
                };
            }
        }

        // ================================================================
        // 🖨 Impression directe vers une imprimante locale
        // ================================================================
        public static List<string> InstalledPrinters()
        {
            try
            {
                // Local and connected queues are both listed, so shared network printers appear as
                // well; any failure of the print server yields an empty list, which makes SavePdf
                // fall back to the print dialog.
                return new LocalPrintServer()
                    .GetPrintQueues(new[]
                    {
                        EnumeratedPrintQueueTypes.Local,
                        EnumeratedPrintQueueTypes.Connections
                    })
                    .Select(q => q.FullName)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Returns true once the job is handed to the spooler, and false when the dialog is
        /// cancelled, the printer name is blank or unknown, or any exception occurs; errors and an
        /// unknown printer are also reported to the user here.
        /// </summary>
        public static bool Print(FlowDocument doc, string? printer, string jobName, bool showDialog = false,
                                 PageMediaSizeName? media = null)
        {
            try
            {
                // The PrintDialog is created in both modes: with showDialog the user picks the
                // queue, and otherwise the dialog is only used as the carrier for the named queue
                // and its print ticket.
                var dlg = new PrintDialog();
                if (showDialog)
                {
                    if (dlg.ShowDialog() != true) return false;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(printer)) return false;
                    // The lookup matches the full queue name exactly, so a name stored in settings
                    // must match what InstalledPrinters returns.
                    var q = new LocalPrintServer()
                        .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                        .FirstOrDefault(x => x.FullName == printer);
                    if (q == null)
                    {
                        Ui.Warn(L.T("Print.PrinterNotFound", printer!));
                        return false;
                    }
                    dlg.PrintQueue = q;
                }

                var b = DocBuilder.Of(doc);
                // Only documents made by a DocBuilder can take the image path: they must have no
                // grid, be narrower than 500 px and have no forced media, so receipts, estimates,
                // kitchen and text reports qualify, while BuildA4 and BuildTable output does not.
                if (b != null && !b.HasGrid && doc.PageWidth < 500 && media == null)
                {
                    // 🧾 Reçu thermique : impression du document entier comme image
                    PrintReceiptVisual(dlg, b, jobName);
                    return true;
                }

                // A forced media size, such as A4 or A5 from ShowDocument or SavePdf, is applied
                // to a clone of the current ticket so the queue's default ticket is left
                // unchanged.
                if (media != null)
                {
                    try
                    {
                        var pt = (dlg.PrintTicket ?? dlg.PrintQueue.DefaultPrintTicket).Clone();
                        pt.PageMediaSize = new PageMediaSize(media.Value);
                        pt.PageOrientation = PageOrientation.Portrait;
                        dlg.PrintTicket = pt;
                    }
                    catch { /* imprimante qui n'accepte pas ce format : on garde les réglages */ }
                    // The page height is set to 794 for A5 and 1123 for any other media, whether
                    // or not the printer accepted the ticket change.
                    doc.PageHeight = media == PageMediaSizeName.ISOA5 ? 794 : 1123;
                }
                // A builder document may have no usable page height, and this guard replaces NaN,
                // zero, negative or absurdly large heights; it uses the printable height and falls
                // back to 1100 when the driver reports none.
                if (double.IsNaN(doc.PageHeight) || doc.PageHeight <= 0 || doc.PageHeight > 100000)
                    doc.PageHeight = dlg.PrintableAreaHeight > 0 ? dlg.PrintableAreaHeight : 1100;
                // Only wide documents, over 400 px, are shrunk to the printable width. ColumnWidth
                // is set too, so the flow content stays in one column instead of splitting into
                // several.
                if (doc.PageWidth > dlg.PrintableAreaWidth && dlg.PrintableAreaWidth > 0 && doc.PageWidth > 400)
                {
                    doc.PageWidth = dlg.PrintableAreaWidth;
                    doc.ColumnWidth = dlg.PrintableAreaWidth;
                }
                dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, jobName);
                return true;
            }
            catch (Exception ex) { Ui.Error(L.T("Print.Error") + "\n" + ex.Message); return false; }
        }

        /// <summary>Imprime un reçu thermique en tant qu'image (rendu fidèle, sans coupure de ligne).</summary>
        private static void PrintReceiptVisual(PrintDialog dlg, DocBuilder b, string jobName)
        {
            // The margin setting, default 4, becomes padding inside a border of receipt width, so
            // the printed content is the receipt width minus twice the margin. With 80 mm paper
            // and the default margin that is 272 − 8 = 264 px.
            double m = Settings.GetDouble("Print.Margin", 4);
            double w = ReceiptWidth;

            // Conteneur de la même largeur que la zone imprimable, fond blanc
            var border = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(m),
                Width = w,
                Child = b.Visual
            };

            // Mesure de la hauteur réelle du contenu
            border.Measure(new Size(w, double.PositiveInfinity));
            // Measure with unbounded height followed by Arrange gives the visual its real layout
            // height without a window; PrintVisual needs this because an unarranged element prints
            // with no size.
            border.Arrange(new Rect(0, 0, w, border.DesiredSize.Height));
            border.UpdateLayout();
            // The height is rounded up, with 2 px added so the last line is not clipped. For
            // example, 613.4 px gives 616.
            double h = Math.Ceiling(border.ActualHeight) + 2;

            // Papier à la hauteur exacte du reçu
            try
            {
                // The page size is the receipt's own size, 4 px wider than the content. Drivers
                // that reject a custom size throw, and the empty catch keeps their existing
                // ticket.
                var pt = (dlg.PrintQueue.UserPrintTicket ?? dlg.PrintQueue.DefaultPrintTicket).Clone();
                pt.PageMediaSize = new PageMediaSize(w + 4, h);
                pt.PageOrientation = PageOrientation.Portrait;
                dlg.PrintTicket = pt;
            }
            catch { }
            dlg.PrintVisual(border, jobName);
            // The builder's visual is detached after printing, because a WPF element can have only
            // one parent and the same visual may be hosted again later.
            border.Child = null;
        }

        /// <summary>Aperçu avec choix du papier (ticket 80 mm, A5, A4).</summary>
        public static void Preview(FlowDocument doc, string title)
        {
            // The preview window is modal and is centred on Ui.Owner only when that owner is
            // visible; otherwise it opens without an owner.
            var win = new Window
            {
                Title = title,
                Width = 900,
                Height = 760,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Style = Ui.Style("WindowBase"),
                FlowDirection = L.Flow
            };
            if (Ui.Owner != null && Ui.Owner.IsVisible) win.Owner = Ui.Owner;

            var panel = new DockPanel();
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
            DockPanel.SetDock(bar, Dock.Top);
            // The print button always opens the print dialog, because no printer name is passed.
            bar.Children.Add(Ui.Btn(L.T("Btn.Print"), "Accent", (_, _) => Print(doc, null, title, true), 110));
            bar.Children.Add(Ui.Btn(L.T("Btn.SavePdf"), null, (_, _) => SavePdf(doc, title), 110));
            bar.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (_, _) => win.Close(), 110));
            panel.Children.Add(bar);

            var viewer = new FlowDocumentScrollViewer { Document = doc, Background = Brushes.Gray, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(viewer);

            win.Content = panel;
            win.ShowDialog();
            // A FlowDocument can belong to only one viewer, so clearing it here lets the caller
            // print or show the same document again after the window closes.
            viewer.Document = null;   // libère le document du visualiseur
        }

        /// <summary>Enregistre en PDF via l'imprimante PDF si présente, sinon ouvre la boîte d'impression.</summary>
        public static void SavePdf(FlowDocument doc, string title, PageMediaSizeName? media = null)
        {
            // The first installed printer with "PDF" anywhere in its name is used, ignoring case.
            // Without one, the normal print dialog opens with the same media so the user can
            // choose a PDF target there.
            string? pdf = InstalledPrinters().FirstOrDefault(p =>
                p.Contains("PDF", StringComparison.OrdinalIgnoreCase));
            if (pdf == null) { Print(doc, null, title, true, media); return; }
            Print(doc, pdf, title, false, media);
        }

        /// <summary>Construit le document selon le format choisi.</summary>
        public static FlowDocument Build(long docId, Paper paper) => paper switch
        {
            Paper.Ticket => BuildReceipt(docId, true),
            Paper.A5 => BuildA4(docId, 559),
            _ => BuildA4(docId)
        };

        /// <summary>
        /// Aperçu du document avec choix du papier (ticket, A5, A4), impression et PDF.
        /// </summary>
        public static void ShowDocument(long docId, string title, Paper paper = Paper.A4)
        {
            // The window height is capped at the work area minus 20 px, so on small screens the
            // window stays fully visible, with the 860 px height as the upper bound.
            var win = new Window
            {
                Title = title,
                Width = 980,
                Height = Math.Min(860, SystemParameters.WorkArea.Height - 20),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Style = Ui.Style("WindowBase"),
                FlowDirection = L.Flow
            };
            if (Ui.Owner != null && Ui.Owner.IsVisible) win.Owner = Ui.Owner;

            var panel = new DockPanel();

            // ---------------- Barre d'outils en haut ----------------
            var bar = new WrapPanel { Margin = new Thickness(10) };
            // The toolbar is added to the DockPanel before the host, so it docks at the top and
            // the host fills the rest.
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);

            // Two hosts exist: the flow viewer for A4/A5 documents and a plain ScrollViewer for
            // the receipt image. The ContentControl below swaps between them.
            var viewer = new FlowDocumentScrollViewer
            {
                Background = Brushes.Gray,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var ticketHost = new ScrollViewer
            {
                Background = Brushes.Gray,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 16, 0, 16)
            };
            var host = new ContentControl();
            panel.Children.Add(host);

            // These locals are shared by the nested functions and the button handlers; the paper
            // parameter is captured and changed by them too, so it always holds the format
            // currently shown.
            FlowDocument? doc = null;
            // Keeps each format's toggle button so Show can check exactly the button that matches
            // the current paper.
            var formats = new List<(Paper P, ToggleButton B)>();
            // Set to true while Show updates the toggles, so the Checked and Unchecked handlers do
            // not react to those changes and rebuild again.
            bool showing = false;

            // Maps the paper to a media size for printing; Ticket has none, which lets Print
            // choose the receipt image path.
            PageMediaSizeName? PaperMedia(Paper p) => p switch
            {
                Paper.A5 => PageMediaSizeName.ISOA5,
                Paper.A4 => PageMediaSizeName.ISOA4,
                _ => null
            };

            // Rebuilds the document for the current paper from the database on each call and
            // places it in the right host.
            void Show()
            {
                showing = true;

                // The previous document and receipt visual are detached before the new one is
                // built, so neither stays tied to a host it no longer belongs to.
                if (viewer.Document != null) viewer.Document = null;
                if (ticketHost.Content is Border old) old.Child = null;
                // A ticket built by DocBuilder is shown as its live visual, and a ticket with no
                // builder falls through to the flow viewer like A4/A5.
                doc = Build(docId, paper);
                bool ticket = false;
                if (paper == Paper.Ticket)
                {
                    // Reçu : aperçu = image réelle du reçu
                    var b = DocBuilder.Of(doc);
                    if (b != null)
                    {
                        // The preview border is sized as receipt width plus both margins, so with
                        // 80 mm paper and margin 4 it is 272 + 8 = 280 px wide, centred on a grey
                        // background.
                        ticketHost.Content = new Border
                        {
                            Background = Brushes.White,
                            Width = ReceiptWidth + 2 * Settings.GetDouble("Print.Margin", 4),
                            Padding = new Thickness(Settings.GetDouble("Print.Margin", 4)),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = b.Visual
                        };
                        host.Content = ticketHost;
                        ticket = true;
                    }
                }
                if (!ticket)
                {
                    doc.Background = Brushes.White;
                    viewer.Document = doc;
                    host.Content = viewer;
                }

                // Syncs the toggles so only the current paper's button is checked.
                foreach (var (p, b) in formats) b.IsChecked = p == paper;
                showing = false;
            }

            bar.Children.Add(new TextBlock { Text = L.T("Print.Paper") + "  ", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold });
            // One toggle per format is created; the ticket label is localized, while A5 and A4 are
            // fixed text.
            foreach (var (p, label) in new[] {
                (Paper.Ticket, "🧾 " + L.T("Print.Ticket80")),
                (Paper.A5, "📄 " + "A5"),
                (Paper.A4, "📄 " + "A4") })
            {
                var b = new ToggleButton { Content = label, MinWidth = 120, Height = 40, Margin = new Thickness(0, 0, 6, 0), FontWeight = FontWeights.SemiBold };
                // Checking another format switches the paper and rebuilds. Checking the current
                // format again, or a check made by Show itself, does nothing.
                b.Checked += (_, _) => { if (!showing && paper != p) { paper = p; Show(); } };
                // Unchecking the active format by clicking it again re-checks it, so one format
                // always stays selected.
                b.Unchecked += (_, _) => { if (!showing && paper == p) b.IsChecked = true; };
                formats.Add((p, b));
                bar.Children.Add(b);
            }
            bar.Children.Add(new Border { Width = 24 });
            // The receipt printer setting is read on each click, so changes made while the window
            // is open are used.
            bar.Children.Add(Ui.Btn("🖨  " + L.T("Btn.Print"), "Accent", (_, _) =>
            {
                var printer = Settings.Get("Print.ReceiptPrinter", "");
                // In the ticket format, printing goes to the main station as a copy when ViaMain
                // is on. Otherwise it goes silently to the configured receipt printer, or through
                // the dialog when none is set. A4/A5 always use the dialog with their media size.
                if (paper == Paper.Ticket && Printer.ViaMain)
                    Printer.PrintReceipt(docId, copy: true);
                else if (paper == Paper.Ticket && !string.IsNullOrEmpty(printer))
                    Print(Build(docId, paper), printer, title);
                else
                    Print(Build(docId, paper), null, title, true, PaperMedia(paper));
            }, 140));
            // A fresh document is built for the PDF, so the one in the viewer is not moved. The
            // ticket format has no media of its own and is saved as A4.
            bar.Children.Add(Ui.Btn("PDF", null, (_, _) => SavePdf(Build(docId, paper), title, PaperMedia(paper) ?? PageMediaSizeName.ISOA4), 110));
            bar.Children.Add(Ui.Btn(L.T("Btn.Close"), null, (_, _) => win.Close(), 110));

            win.Content = panel;
            // Show runs before ShowDialog so the window opens with the initial paper already
            // rendered and its toggle checked.
            Show();
            win.ShowDialog();

            // After the modal window closes, both the document and the receipt visual are detached
            // from their hosts.
            viewer.Document = null;
            if (ticketHost.Content is Border border) border.Child = null;
        }

        /// <summary>
        /// Reçu thermique 80 mm. [copy] marque la copie : le client à l'encaissement,
        /// la copie restée en caisse. [change] = la monnaie rendue, imprimée.
        /// </summary>
        public static FlowDocument BuildReceipt(long docId, bool copy = false, double change = 0)
        {
            // Document, items, payments and the company row with Id 1 are each loaded separately.
            // When no company row exists, co is null and the logo, name and address lines are
            // skipped.
            var d = DocumentService.Load(docId);
            var items = DocumentService.LoadItems(docId);
            var pays = DocumentService.LoadPayments(docId);
            var co = Db.One<dynamic>("select * from Company where Id=1");
            // The builder gets the receipt width and the font size setting, default 11.
            var b = new DocBuilder(ReceiptWidth, Settings.GetDouble("Print.FontSize", 11));

            // The logo is printed only when enabled in settings and present, scaled to 70 % of the
            // receipt width, so 190.4 px on 80 mm paper.
            if (Settings.GetBool("Print.Logo", false) && co?.Logo != null)
                b.Image((byte[])co.Logo, ReceiptWidth * 0.7);
            if (co != null && !string.IsNullOrWhiteSpace((string)co.Name)) b.Center((string)co.Name, true, 15);
            foreach (string line in CompanyLines(co)) b.Center(line);
            string header = Settings.Get("Print.Header", "");
            if (!string.IsNullOrWhiteSpace(header)) { b.Space(4); b.Center(header); }

            // The copy marker goes between the separator and the title. Refund documents get the
            // refund title, and every other type is titled as a receipt.
            b.Sep('=');
            if (copy) b.Center(L.T("Print.Copy"), true);
            b.Center(d.DocumentTypeId == DocTypes.Refund ? L.T("Doc.Refund").ToUpper() : L.T("Print.Receipt").ToUpper(), true, 13);
            b.Row(L.T("Print.Number"), d.Number);
            b.Row(L.T("Print.Date"), Fmt.DayTime(d.Date));
            b.Row(L.T("Print.User"), d.UserName);
            if (!string.IsNullOrEmpty(d.OrderNumber)) b.Row(L.T("Print.Order"), d.OrderNumber);
            // The service type is printed through its enum name as part of a translation key, so
            // each ServiceType value needs a matching "Service.*" text.
            if (d.ServiceType > 0) b.Row(L.T("Print.Service"), L.T("Service." + ((ServiceType)d.ServiceType)));
            if (d.CustomerId != null)
            {
                var cust = Db.One<Customer>("select * from Customer where Id=@id", new { id = d.CustomerId });
                if (cust != null)
                {
                    b.Row(L.T("Print.Customer"), cust.Name);
                    if (!string.IsNullOrEmpty(cust.TaxNumber)) b.Row(L.T("Customer.TaxNumber"), cust.TaxNumber);
                    if (!string.IsNullOrEmpty(cust.ICE)) b.Row("ICE", cust.ICE);
                }
            }
            b.Sep('-');

            // Articles
            bool first = true;
            // A separator is printed between items but not before the first, and can be turned off
            // in settings.
            foreach (var i in items)
            {
                if (!first && Settings.GetBool("Print.ItemSeparator", true)) b.Sep('=');
                first = false;
                b.Text(i.ProductName);
                // Each line shows quantity × unit price, rounded with Fmt.Round. For example, 2 ×
                // 15.50 = 31.00.
                double gross = Fmt.Round(i.Quantity * i.Price);
                b.Row("  " + Fmt.Qty(i.Quantity) + " x " + Fmt.Money(i.Price), Fmt.Money(gross));
                if (i.Discount > 0)
                {
                    // DiscountType 0 means a percentage of the gross line amount, and any other
                    // type is a fixed amount. For example, 10 % of 31.00 prints −3.10, while a
                    // fixed 5 prints −5.00.
                    double disc = i.DiscountType == 0
                        ? Fmt.Round(gross * i.Discount / 100) : i.Discount;
                    b.Row("  " + L.T("Order.Discount") + (i.DiscountType == 0 ? $" {i.Discount:0.##}%" : ""), "-" + Fmt.Money(disc));
                }
                if (!string.IsNullOrWhiteSpace(i.Comment))
                    b.Text("  * " + i.Comment);
            }
            b.Sep('-');

            // The same per-line rounding is applied as on the item rows, so the subtotal equals
            // the sum of the printed line amounts.
            double grossHt = items.Sum(i => Fmt.Round(i.Quantity * i.Price));

            // 🎟️ Sous-total et remise
            double lineDiscount = grossHt - d.Total - (Settings.PricesIncludeTax ? 0 : -d.Tax);
            // The discount is the gross amount minus the document total; when prices exclude tax,
            // the tax is added back. For example, gross 100, total 108 and tax 18 give 100 − 108 +
            // 18 = 10. The subtotal and discount rows appear only when the difference exceeds
            // 0.009, so rounding noise does not print a zero discount.
            if (Math.Abs(lineDiscount) > 0.009)
            {
                b.Row(L.T("Order.Subtotal"), Fmt.Money(grossHt));
                b.Row(L.T("Order.Discount"), "-" + Fmt.Money(lineDiscount));
            }
            // The total uses MoneyC and larger bold text. When a rounding adjustment exists, the
            // adjusted amount to pay follows. For example, total 99.98 with adjustment +0.02 gives
            // 100.00.
            b.Row(L.T("Order.Total").ToUpper(), Fmt.MoneyC(d.Total), true, 16);
            if (d.RoundingAdjustment != 0)
            {
                b.Row(L.T("Payment.Rounding"), Fmt.Money(d.RoundingAdjustment));
                b.Row(L.T("Payment.ToPay"), Fmt.Money(d.Total + d.RoundingAdjustment), true);
            }
            // Tax lines are summed per tax: Base is the pre-tax total of the items that carry it,
            // and Amount is the tax collected. The summary prints only when there are taxes and
            // the setting allows it, default on.
            var taxLines = Db.Query<(double Rate, string Name, double Base, double Amount)>(
            @"select it.Rate, t.Name, sum(i.TotalBeforeTax) as Base, sum(it.Amount) as Amount
            from DocumentItemTax it join DocumentItem i on i.Id=it.DocumentItemId join Tax t on t.Id=it.TaxId where i.DocumentId=@docId group by it.TaxId", new { docId });
            if (taxLines.Count > 0 && Settings.GetBool("Print.TaxSummary", true))
            {
                b.Sep('-');
                foreach (var t in taxLines) b.Row(t.Name + "  (" + Fmt.Money(t.Base) + ")", Fmt.Money(t.Amount));
                b.Row(L.T("Order.TotalBeforeTax"), Fmt.Money(d.TotalBeforeTax));
            }
            b.Sep('-');

            // Each payment is listed. The paid running total is accumulated but not printed.
            double paid = 0;
            foreach (var p in pays) { b.Row(p.PaymentTypeName, Fmt.Money(p.Amount)); paid += p.Amount; }
            if (change > 0) b.Row(L.T("Payment.Change"), Fmt.Money(change), true);
            // The unpaid remainder, total minus paid amount, is printed only for unpaid sales
            // documents.
            if (!d.Paid && d.DocumentTypeId == DocTypes.Sales)
                b.Row(L.T("Payment.Unpaid"), Fmt.Money(d.Total - d.PaidAmount), true);

            // Fidélité (points cumulés)
            if (d.CustomerId != null && Settings.GetBool("Loyalty.Enabled", false))
            {
                // Points are read fresh from the customer record, so they show the balance at
                // printing time; a missing value prints 0.
                double pts = Db.Scalar<double?>("select Points from Customer where Id=@id", new { id = d.CustomerId }) ?? 0;
                b.Row(L.T("Loyalty.Points"), Fmt.Qty(pts));
            }

            // When no footer is set, the translated default footer is used; an empty setting
            // prints no footer.
            string footer = Settings.Get("Print.Footer", L.T("Print.DefaultFooter"));
            if (!string.IsNullOrWhiteSpace(footer)) { b.Space(6); b.Center(footer); }

            // The final blank space feeds paper past the last line before the cut.
            b.Space(16);
            return b.Doc;
        }

        /// <summary>Coordonnées de la société imprimées en-tête de reçu.</summary>
        public static IEnumerable<string> CompanyLines(dynamic? c)
        {
            // A null company yields nothing. Otherwise lines come lazily in order: address, phone,
            // tax numbers, register and e-mail, and blank fields are skipped.
            if (c == null) yield break;
            // Address, postal code and city share one line, joined by spaces, with blank parts
            // left out; when all three are blank, no address line is produced.
            var addr = string.Join(" ", new[] { (string?)c.Address, (string?)c.PostalCode, (string?)c.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (addr.Length > 0) yield return addr;
            if (!string.IsNullOrWhiteSpace((string)c.Phone)) yield return L.T("Company.Phone") + ": " + c.Phone;
            if (!string.IsNullOrWhiteSpace((string)c.TaxNumber)) yield return "IF: " + c.TaxNumber;
            if (!string.IsNullOrWhiteSpace((string)c.ICE)) yield return "ICE: " + c.ICE;
            if (!string.IsNullOrWhiteSpace((string)c.CommercialRegister)) yield return "RC: " + c.CommercialRegister;
            if (!string.IsNullOrWhiteSpace((string)c.Email)) yield return (string)c.Email;
        }

        // 🖶 Imprimante du ticket de caisse = celle du PC caisse (poste principal)
        public static bool ViaMain => Db.IsRemote && Settings.GetBool("Print.UseMainPrinter", false);

        /// <summary>Imprime le reçu sur l'imprimante de reçus (ou celle du poste principal).</summary>
        public static void PrintReceipt(long docId, bool copy = false, double change = 0)
        {
            // On a remote client with the main-printer option, only the document id and flags are
            // sent to the server, which builds and prints the receipt itself. Any error shows only
            // the first line of its message, and no local printing follows.
            if (ViaMain)
            {
                try
                {
                    var rdb = new RemoteDb(Network.Server, Network.Key);
                    rdb.Call("db/print", new { docId, copy, change });
                }
                catch (Exception ex) { Ui.Error(L.T("Print.MainFailed") + "\n" + ex.Message.Split('\n')[0]); }
                return;
            }
            // Local printing needs a receipt printer set in settings; without one the user is
            // warned and nothing prints.
            string printer = Settings.Get("Print.ReceiptPrinter", "");
            if (string.IsNullOrEmpty(printer)) { Ui.Warn(L.T("Print.NotConfigured")); return; }
            // Copies from settings are clamped to at least 1. Each copy is rebuilt and printed
            // with the same copy flag and change.
            int copies = Math.Max(1, Settings.GetInt("Print.Copies", 1));
            // Every receipt is printed through Print, and its result is ignored, so the paper-cut
            // command is still sent after a failed print.
            for (int n = 0; n < copies; n++)
                Print(BuildReceipt(docId, copy, change), printer, "Receipt");
            // ESC/POS : avance et coupe du papier (GS V B 0)
            if (Settings.GetBool("Print.CutPaper", false)) RawPrinter.Send(printer, new byte[] { 29, 86, 66, 0 });
        }

        /// <summary>Facture / Bon de livraison / Devis en A4 (ou A5 pour la facturette).</summary>
        public static FlowDocument BuildA4(long docId, double pageWidth = 794)
        {
            // Any width below 700 counts as A5, as with the 559 passed by Build. A5 uses a 9.5 pt
            // font and 26 px padding, and A4 uses 12 pt and 48 px.
            bool a5 = pageWidth < 700;
            var d = DocumentService.Load(docId);
            var items = DocumentService.LoadItems(docId);
            var pays = DocumentService.LoadPayments(docId);
            var co = Db.One<dynamic>("select * from Company where Id=1");
            var b = new DocBuilder(pageWidth, a5 ? 9.5 : 12);
            b.Doc.FontFamily = new FontFamily("Segoe UI");
            b.Doc.PagePadding = new Thickness(a5 ? 26 : 48);

            // ---------------- En-tête société + bloc document ----------------
            var header = new Grid();
            // Two equal columns: the company block on the left and the document block on the
            // right.
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition());

            var left = new StackPanel();
            // The logo is added only when Ui.Image can turn the stored bytes into an image. It is
            // capped at 80×220 px.
            if (Ui.Image(co?.Logo as byte[]) is { } logo)
                left.Children.Add(new Image { Source = logo, MaxHeight = 80, MaxWidth = 220, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) });
            left.Children.Add(new TextBlock { Text = (string?)co?.Name ?? "", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.Black });
            foreach (string line in CompanyLines(co)) left.Children.Add(new TextBlock { Text = line, Foreground = Brushes.Black });
            if (!string.IsNullOrWhiteSpace((string?)co?.BankAccount))
                left.Children.Add(new TextBlock { Text = "RIB: " + co.BankAccount + " " + co.BankName, Foreground = Brushes.Black });
            header.Children.Add(left);

            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(right, 1);
            // Sales documents are titled as invoices, and other types use their own type name in
            // capitals.
            right.Children.Add(new TextBlock
            {
                Text = (d.DocumentTypeId == DocTypes.Sales ? L.T("Print.Invoice") : d.TypeName).ToUpper(),
                FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right
            });
            right.Children.Add(new TextBlock { Text = L.T("Print.Number") + ": " + d.Number, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right });
            right.Children.Add(new TextBlock { Text = L.T("Print.Date") + ": " + Fmt.Day(d.Date), Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right });
            if (d.DueDate != null) right.Children.Add(new TextBlock { Text = L.T("Document.DueDate") + ": " + Fmt.Day(d.DueDate.Value), Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right });
            if (!string.IsNullOrEmpty(d.ExternalNumber))
                right.Children.Add(new TextBlock { Text = L.T("Document.ExternalNumber") + ": " + d.ExternalNumber, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right });

            // A customer whose record is gone gets no address box.
            if (d.CustomerId != null && Db.One<Customer>("select * from Customer where Id=@id", new { id = d.CustomerId }) is Customer c)
            {
                // The customer box sits in the right column under the document details and is at
                // least 260 px wide.
                var box = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 0), MinWidth = 260 };
                var cs = new StackPanel();
                cs.Children.Add(new TextBlock { Text = c.Name, FontWeight = FontWeights.Bold, Foreground = Brushes.Black });
                // The postal code and city are joined and trimmed, and tax numbers are prefixed
                // only when present, so every empty field drops out through the blank check below.
                foreach (string line in new[] { c.Address, (c.PostalCode + " " + c.City).Trim(),
                    string.IsNullOrEmpty(c.TaxNumber) ? null : "IF: " + c.TaxNumber,
                    string.IsNullOrEmpty(c.ICE) ? null : "ICE: " + c.ICE,
                    c.Phone, c.Email })
                    if (!string.IsNullOrWhiteSpace(line)) cs.Children.Add(new TextBlock { Text = line, Foreground = Brushes.Black });
                box.Child = cs;
                right.Children.Add(box);
            }
            header.Children.Add(right);
            // The header grid is wrapped in a BlockUIContainer so WPF controls can sit inside the
            // flow document.
            b.Doc.Blocks.Add(new BlockUIContainer(header));
            b.Space(16);

            // ---------------- Lignes ----------------
            var rows = items.Select((i, n) => new[]
            {
                (n + 1).ToString(), i.ProductCode, i.ProductName + (string.IsNullOrWhiteSpace(i.Comment) ? "" : "\n" + i.Comment),
                i.Unit, Fmt.Qty(i.Quantity), Fmt.Money(i.PriceBeforeTax),
                i.Discount > 0 ? (i.DiscountType == 0 ? $"{i.Discount:0.##}%" : Fmt.Money(i.Discount)) : "",
                string.Join(",", i.Taxes.Select(t => $"{t.Rate:0.##}%")),
                Fmt.Money(i.TotalBeforeTax), Fmt.Money(i.Total)
            });

            // Each row has ten cells in the header order. The relative widths give the name column
            // the most space. Columns 4, 5, 6, 8 and 9 (quantity, price, discount and both totals)
            // are right-aligned, and the tax-rate column is not.
            b.Grid(new[] { "#", L.T("Product.Code"), L.T("Product.Name"), L.T("Product.Unit"), L.T("Order.Quantity"),
                           L.T("Document.PriceBeforeTax"), L.T("Order.Discount"), L.T("Order.Tax"), L.T("Order.TotalBeforeTax"), L.T("Order.Total") },
                rows, new[] { 0.4, 1, 3, 0.7, 0.8, 1.1, 0.8, 0.8, 1.2, 1.2 },
                new[] { 4, 5, 6, 8, 9 }, null);

            // ---------------- Totaux ----------------
            var taxes = Db.Query<(string Name, double Base, double Amount)>(
                @"select t.Name, sum(i.TotalBeforeTax), sum(it.Amount) from DocumentItemTax it join DocumentItem i on i.Id=it.DocumentItemId join Tax t on t.Id=it.TaxId where i.DocumentId=@docId group by it.TaxId", new { docId });

            // The totals grid is right-aligned: a stretching label column and an auto-sized value
            // column, at least 300 px wide.
            var tot = new Grid { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 300 };
            tot.ColumnDefinitions.Add(new ColumnDefinition());
            tot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Adds one row to the totals grid: the label in column 0 and the right-aligned value
            // in column 1. The bold variant uses 15 pt instead of 12.
            void trow(string a, string v, bool bold = false) { tot.RowDefinitions.Add(new RowDefinition()); int r = tot.RowDefinitions.Count - 1; var la = new TextBlock { Text = a, Foreground = Brushes.Black, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, 2, 20, 2), FontSize = bold ? 15 : 12 }; var lv = new TextBlock { Text = v, Foreground = Brushes.Black, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 2), FontSize = bold ? 15 : 12 }; Grid.SetRow(la, r); Grid.SetRow(lv, r); Grid.SetColumn(lv, 1); tot.Children.Add(la); tot.Children.Add(lv); }

            // The order is: total before tax, one row per tax with its base, the document
            // discount, then the bold total.
            trow(L.T("Order.TotalBeforeTax"), Fmt.Money(d.TotalBeforeTax));
            foreach (var t in taxes) trow(t.Name + " (" + Fmt.Money(t.Base) + ")", Fmt.Money(t.Amount));
            // The document discount is printed as entered: a percentage when DiscountType is 0,
            // otherwise an amount.
            if (d.Discount > 0) trow(L.T("Order.Discount"), d.DiscountType == 0 ? $"{d.Discount:0.##}%" : Fmt.Money(d.Discount));
            trow(L.T("Order.Total").ToUpper(), Fmt.MoneyC(d.Total), true);
            // Payments and the balance appear only when at least one payment exists. The balance
            // is total minus paid amount, so a document paid 60 of 100 shows 40.
            if (pays.Count > 0)
            {
                foreach (var p in pays) trow(p.PaymentTypeName + " (" + Fmt.Day(p.Date) + ")", Fmt.Money(p.Amount));
                trow(L.T("Payment.Balance"), Fmt.Money(d.Total - d.PaidAmount), true);
            }
            b.Doc.Blocks.Add(new BlockUIContainer(tot));

            b.Space(10);
            // The total is written in words, followed by the currency from settings.
            b.Text(L.T("Print.AmountInWords") + ": " + NumberToWords.French(d.Total) + " " + Settings.Currency);
            if (!string.IsNullOrWhiteSpace(d.Note)) { b.Space(10); b.Text(d.Note); }

            // The A4 footer is separate from the receipt footer and defaults to empty, so nothing
            // prints unless it is set.
            string footer = Settings.Get("Print.A4Footer", "");
            if (!string.IsNullOrWhiteSpace(footer)) { b.Space(20); b.Center(footer); }
            return b.Doc;
        }

        /// <summary>Devis / Bon de commande sur ticket.</summary>
        public static FlowDocument BuildEstimate(Order o)
        {
            // The estimate is built from the in-memory order, not the database, so unsaved orders
            // can be printed. The date printed is the current time.
            var b = new DocBuilder(ReceiptWidth, Settings.GetDouble("Print.FontSize", 11));
            // Only the company name is read, and a missing company prints an empty centred line.
            var co = Db.One<dynamic>("select Name from Company where Id=1");
            b.Center((string?)co?.Name ?? "", true, 14);
            b.Center(L.T("Print.Estimate"), true, 13);
            b.Row(L.T("Print.Order"), o.Number);
            b.Row(L.T("Print.Date"), Fmt.DayTime(DateTime.Now));
            b.Row(L.T("Print.User"), Session.User?.FullName);
            b.Sep('-');
            // Each item prints its name, then quantity × price with the gross amount; the order's
            // total discount is shown once below.
            foreach (var i in o.Items)
            {
                b.Text(i.Name);
                b.Row("  " + Fmt.Qty(i.Quantity) + " x " + Fmt.Money(i.Price), Fmt.Money(i.Gross));
            }
            b.Sep('-');
            if (o.TotalDiscount > 0) b.Row(L.T("Order.Discount"), "-" + Fmt.Money(o.TotalDiscount));
            b.Row(L.T("Order.Total").ToUpper(), Fmt.MoneyC(o.Total), true, 16);
            b.Space(6);
            b.Center(L.T("Print.EstimateFooter"));
            b.Space(16);
            return b.Doc;
        }
        /// <summary>
        /// Bon de cuisine — uniquement les articles non encore envoyés en cuisine,
        /// aucun prix. Un ticket par imprimante affectée au groupe du produit
        /// (bar, pizzeria...), sinon l'imprimante par défaut.
        /// Les articles « service » (coupe de cheveux...) n'ont pas de bon.
        /// Les articles imprimés sont marqués comme tels.
        /// </summary>
        public static void PrintKitchen(Order o)
        {
            // Only items not yet printed and not services are sent. When none remain, nothing
            // prints and no ticket is produced.
            var items = o.Items.Where(i => !i.IsPrinted && i.Product?.IsService != true).ToList();
            if (items.Count == 0) return;

            // Maps product group to kitchen printer. ToDictionary throws if the table holds the
            // same GroupId twice.
            var map = Db.Query<(long GroupId, string Printer)>("select GroupId, Printer from KitchenPrinterGroup")
                        .ToDictionary(x => x.GroupId, x => x.Printer);
            string def = Settings.Get("Print.KitchenPrinter", "");

            // Items are grouped by target printer: their group's mapped printer, or the default
            // kitchen printer. Groups with no printer name are dropped, so those items stay
            // unprinted and are offered again next time.
            foreach (var g in items.GroupBy(i => i.Product?.GroupId is long gid && map.TryGetValue(gid, out var p) ? p : def)
                                   .Where(g => !string.IsNullOrEmpty(g.Key)))
            {
                // Each printer gets its own ticket with a fixed 13 pt font and no prices. Only the
                // time is printed, not the date.
                var b = new DocBuilder(ReceiptWidth, 13);
                b.Center(L.T("Print.Kitchen"), true, 16);
                b.Row(L.T("Print.Order"), o.Name + " #" + o.Number, true);
                if (o.ServiceType > 0) b.Center(L.T("Service." + ((ServiceType)o.ServiceType)).ToUpper(), true, 14);
                b.Row(L.T("Print.User"), Session.User?.FullName);
                b.Row(L.T("Print.Date"), DateTime.Now.ToString("HH:mm"));
                b.Sep('=');
                foreach (var i in g)
                {
                    b.Row(i.Name, Fmt.Qty(i.Quantity), true, 14);
                    if (i.HasComment) b.Text("   >> " + i.Comment);
                }
                // The order note is repeated in bold on every printer's ticket.
                if (!string.IsNullOrWhiteSpace(o.Note)) { b.Sep('-'); b.Text(o.Note, bold: true); }
                b.Space(20);
                // Items are marked printed only when their own printer accepted the job, so a
                // failed printer's items are sent again on the next call.
                if (Print(b.Doc, g.Key, "Kitchen"))
                    foreach (var i in g) i.IsPrinted = true;
            }
        }

        /// <summary>Ticket générique Z / X / X-position (lignes libellé/valeur pré-formatées).</summary>
        public static FlowDocument BuildTextReport(string title, IEnumerable<(string Label, string? Value, bool Bold)> lines)
        {
            // The report header is the company name and the title, followed by the caller's lines
            // in order.
            var b = new DocBuilder(ReceiptWidth, Settings.GetDouble("Print.FontSize", 11));
            var co = Db.One<dynamic>("select Name from Company where Id=1");
            b.Center((string?)co?.Name ?? "", true, 14);
            b.Center(title, true, 13);
            b.Sep('=');
            foreach (var (l, v, bold) in lines)
            {
                // The label "---" is a separator marker. A null value prints the label alone as
                // text, and any other value makes a label/value row with the given boldness.
                if (l == "---") b.Sep('-');
                else if (v == null) b.Text(l, bold: bold);
                else b.Row(l, v, bold);
            }
            b.Space(16);
            return b.Doc;
        }

        /// <summary>Tableau simple imprimable (rapports).</summary>
        public static FlowDocument BuildTable(string title, string subtitle, DataTable dt, int[]? rightAlign = null, string[]? footer = null, bool landscape = false)
        {
            // The builder width is 1122 for landscape and 794 otherwise. With this width, Print
            // keeps the document on the paginated path instead of the receipt image.
            var b = new DocBuilder(landscape ? 1122 : 794, 11);
            b.Doc.FontFamily = new FontFamily("Segoe UI");
            b.Doc.PagePadding = new Thickness(36);
            var co = Db.One<dynamic>("select Name from Company where Id=1");
            b.Text((string?)co?.Name ?? "", bold: true, size: 14);
            b.Text(title, bold: true, size: 18);
            if (!string.IsNullOrEmpty(subtitle)) b.Text(subtitle);
            b.Text(L.T("Print.Printed") + ": " + Fmt.DayTime(DateTime.Now) + " — " + (Session.User?.FullName ?? ""), size: 10);
            // The DataTable and the alignment and footer arrays are passed unchanged to the
            // builder's grid.
            b.Grid(dt, rightAlign, footer);
            return b.Doc;
        }
    }
}
