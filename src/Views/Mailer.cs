/*
 * Builds HTML e-mails for sale receipts and end-of-day reports and sends them through the SMTP
 * server set in settings. Both builders pass every text through Esc, then hand the page to Send.
 * Send checks the host, sender and password first, and turns any failure into an error dialog
 * instead of an exception. Sending is synchronous, so the caller waits, under a wait cursor, until
 * the server answers or the timeout ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using ObdeTec.Core;

namespace ObdeTec.Views;

/// <summary>Envoi d'emails via SMTP</summary>
public static class Mailer
{
    /// <summary>
    /// Needs both a host and a sender address. The password is checked separately in Send so that
    /// it gets its own warning.
    /// </summary>
    public static bool Configured =>
        !string.IsNullOrWhiteSpace(Settings.Get("Email.Host", ""))
        && !string.IsNullOrWhiteSpace(Settings.Get("Email.From", ""));

    public static bool Send(string to, string subject, string html, string? bcc = null)
    {
        if (!Configured) { Ui.Warn(L.T("Email.NotConfigured")); return false; }
        // This uses IsNullOrEmpty, so a password made only of spaces still goes on to the server.
        if (string.IsNullOrEmpty(Settings.Get("Email.Password", ""))) { Ui.Warn(L.T("Email.NoPassword")); return false; }
        try
        {
            // The port defaults to 587 with SSL on. The timeout is in milliseconds, so 20000 means
            // 20 seconds.
            using var smtp = new SmtpClient(Settings.Get("Email.Host", ""), Settings.GetInt("Email.Port", 587))
            {
                EnableSsl = Settings.GetBool("Email.Ssl", true),
                Credentials = new NetworkCredential(Settings.Get("Email.User", ""), Settings.Get("Email.Password", "")),
                Timeout = 20000
            };
            var msg = new MailMessage(Settings.Get("Email.From", ""), to, subject, html) { IsBodyHtml = true };
            if (!string.IsNullOrWhiteSpace(bcc)) msg.Bcc.Add(bcc);
            // The wait cursor is set just before the blocking send, and the finally block always
            // clears it, whether the send succeeds or fails.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            smtp.Send(msg);
            return true;
        }
        catch (Exception ex)
        {
            // The inner message is preferred because it often holds the server's reply. SMTP
            // status codes starting with "5.7." report security or authentication refusals.
            string inner = ex.InnerException?.Message ?? ex.Message;
            bool authFail = inner.Contains("5.7.") || inner.Contains("Authentication", StringComparison.OrdinalIgnoreCase)
                            || ex.Message.Contains("5.7.");
            Ui.Error(L.T("Email.Error") + "\n" + (authFail ? L.T("Email.BadPassword") + "\n\n" : "") +
                     ex.Message + (ex.InnerException != null ? "\n" + inner : ""));
            return false;
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Null becomes an empty string, so no null ever reaches the page.
    /// </summary>
    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static void SendReceipt(long docId, string to)
    {
        var doc = DocumentService.Load(docId);
        var items = DocumentService.LoadItems(docId);
        var company = Db.Scalar<string>("select Name from Company where Id=1");
        var sb = new StringBuilder();
        sb.Append($"<div style='font-family:Segoe UI,Arial;max-width:520px'><h2>{Esc(company)}</h2>");
        sb.Append($"<p>{Esc(L.T("Print.Number"))}: <b>{Esc(doc.Number)}</b><br>{Esc(L.T("Print.Date"))}: {Fmt.DayTime(doc.Date)}</p>");
        sb.Append("<table style='width:100%;border-collapse:collapse'>");
        foreach (var it in items)
            sb.Append($"<tr><td style='padding:4px;border-bottom:1px solid #ddd'>{Esc(it.ProductName)}<br><small>{Fmt.Qty(it.Quantity)} x {Fmt.Money(it.Price)}</small></td><td style='text-align:right;border-bottom:1px solid #ddd'>{Fmt.Money(it.Total)}</td></tr>");
        sb.Append($"<tr><td style='padding:6px'><b>{Esc(L.T("Order.Total"))}</b></td><td style='text-align:right'><b>{Fmt.MoneyC(doc.Total)}</b></td></tr></table>");
        sb.Append($"<p>{Esc(Settings.Get("Print.Footer", L.T("Print.DefaultFooter")))}</p></div>");
        // With CopySelf on, the sender address gets a blind copy, which the customer cannot see.
        string? bcc = Settings.GetBool("Email.CopySelf", false) ? Settings.Get("Email.From", "") : null;
        // The toast appears only on success, because Send has already reported any failure.
        if (Send(to, L.T("Email.ReceiptSubject", doc.Number), sb.ToString(), bcc))
            Ui.Toast(L.T("Email.Sent", to));
    }

    public static void SendZReport(List<(string label, string value, bool bold)> lines)
    {
        string to = Settings.Get("Email.ZReportTo", "");
        // Returns silently, with no warning, when there is no recipient or the mail server is not
        // configured.
        if (string.IsNullOrWhiteSpace(to) || !Configured) return;
        // Finds the value by its translated label. If no line matches, the default tuple's value
        // is null, so the result is "".
        string cash = lines.FirstOrDefault(x => x.label == L.T("Z.CashInDrawer")).value ?? "";
        string net = lines.FirstOrDefault(x => x.label == L.T("Z.Net")).value ?? "";
        var sb = new StringBuilder("<div style='font-family:Segoe UI,Arial;max-width:520px'>");
        sb.Append($"<div style='background:#F57C00;color:#fff;padding:14px 18px;border-radius:8px;margin-bottom:12px'><div style='font-size:14px'>{Esc(L.T("Z.CashInDrawer"))}</div><div style='font-size:30px;font-weight:bold'>{Esc(cash)} {Esc(Settings.Currency)}</div><div style='font-size:14px;margin-top:4px'>{Esc(L.T("Z.Net"))} : <b>{Esc(net)} {Esc(Settings.Currency)}</b></div></div>");
        sb.Append("<table style='width:100%'>");
        // A "---" label draws a rule and ignores value and bold. On other lines, bold makes both
        // cells bold.
        foreach (var (label, value, bold) in lines)
            sb.Append(label == "---"
                ? "<tr><td colspan=2><hr></td></tr>"
                : $"<tr><td>{(bold ? "<b>" : "")}{Esc(label)}{(bold ? "</b>" : "")}</td><td style='text-align:right'>{(bold ? "<b>" : "")}{Esc(value)}{(bold ? "</b>" : "")}</td></tr>");
        sb.Append("</table></div>");
        // The subject repeats the drawer amount, for example "… — Cash in drawer : 412.50 EUR". No
        // copy is sent.
        Send(to, L.T("EndOfDay.ZReport") + " — " + Db.Scalar<string>("select Name from Company where Id=1") + " — " + Fmt.Day(DateTime.Now) + " — " + L.T("Z.CashInDrawer") + " : " + cash + " " + Settings.Currency, sb.ToString());
    }
}
