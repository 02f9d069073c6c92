/*
 * Writes raw bytes, such as ESC/POS commands, to a Windows printer through the spooler with the
 * RAW datatype, so the driver passes them to the device unchanged. OpenDrawer sends the drawer
 * command from the settings to the receipt printer, which the cash drawer hangs on.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObdeTec.Core;

public static class RawPrinter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DocInfo
    {
        public string? DocName;
        public string? OutputFile;
        public string? Datatype;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo docInfo);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>
    /// Sends Print.DrawerCommand, comma-separated decimal bytes ("27,112,0,25,250" is ESC p 0 25
    /// 250), to the receipt printer. Does nothing when no receipt printer is set.
    /// </summary>
    public static void OpenDrawer()
    {
        var printer = Settings.Get("Print.ReceiptPrinter", "");
        if (string.IsNullOrEmpty(printer)) return;
        var command = Settings.Get("Print.DrawerCommand", "27,112,0,25,250")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(byte.Parse).ToArray();
        Send(printer, command);
    }

    /// <summary>
    /// Writes data unchanged to the named printer as one RAW job. Returns false when the printer
    /// can't be opened or the spooler refuses the job or the bytes.
    /// </summary>
    public static bool Send(string printer, byte[] data)
    {
        if (!OpenPrinter(printer, out var h, IntPtr.Zero)) return false;
        try
        {
            if (StartDocPrinter(h, 1, new DocInfo { DocName = "OBDETEC", Datatype = "RAW" }) == 0) return false;
            StartPagePrinter(h);
            var ok = WritePrinter(h, data, data.Length, out var written) && written == data.Length;
            EndPagePrinter(h);
            EndDocPrinter(h);
            return ok;
        }
        finally { ClosePrinter(h); }
    }
}
