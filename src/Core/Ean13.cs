// PLACEHOLDER (temporary, replaced by the misc branch)
namespace ObdeTec.Core;
public static class Ean13 { public static string Generate() => throw new NotImplementedException(); }
