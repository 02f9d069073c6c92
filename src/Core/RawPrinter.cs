// PLACEHOLDER (temporary, replaced by the misc branch)
namespace ObdeTec.Core;
public static class RawPrinter { public static void OpenDrawer() { } public static bool Send(string printer, byte[] data) => false; }
