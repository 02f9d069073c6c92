// PLACEHOLDER (temporary, replaced by the misc branch)
namespace ObdeTec.Core;
public static class ProductImport { public static void Run() { } }
