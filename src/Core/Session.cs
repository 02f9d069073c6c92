using System.Linq;
using ObdeTec.Views;

namespace ObdeTec.Core;

public static class Session
{
    public static User? User { get; set; }
    public static int RequiredLevel(string key) => Db.Scalar<int?>("select Level from SecurityKey where Name=@key", new { key }) ?? 1;
    /// <summary>تأكيد تنفيذ عملية حساسة حسب الصلاحية المحددة في الإعدادات، مع إجازة الأدمن/الوردية الحالية.</summary>
    public static bool Authorize(string key, string? titleKey = null)
    {
        int need = RequiredLevel(key);
        if (User != null && User.AccessLevel >= need) return true;
        var dlg = new PasswordDialog(L.T(titleKey ?? "Security.Authorize"));
        if (dlg.ShowDialog() != true) return false;
        var u = FindByPassword(dlg.Password);
        if (u != null && u.AccessLevel >= need) return true;
        Ui.Error(L.T("Security.AccessDenied"));
        return false;
    }
    /// <summary>تأكيد عملية حساسة (مثل حذف مستند) برمز مستخدم بالمستوى المطلوب وبمستوى 9 على الأقل.</summary>
    public static bool ConfirmAdminCode(string key = "DeleteDocument")
    {
        var dlg = new PasswordDialog(L.T("Security.AdminCode"));
        if (dlg.ShowDialog() != true) return false;
        var u = FindByPassword(dlg.Password);
        if (u != null && u.AccessLevel >= Math.Max(RequiredLevel(key), 9)) return true;
        Ui.Error(L.T("Security.AccessDenied"));
        return false;
    }
    /// <summary>البحث عن مستخدم نشط بكلمة المرور (لتحديد المفوِّض دون تغيير الجلسة الحالية).</summary>
    public static User? FindByPassword(string password)
    {
        foreach (var u in Db.Query<User>("select * from User where IsEnabled=1"))
            if (Pwd.Verify(password, u.Password)) return u;
        return null;
    }
}
