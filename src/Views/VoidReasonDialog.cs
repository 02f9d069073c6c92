/*
 * Asks for a void reason and returns it. Without stored reasons it asks for free text; otherwise
 * it offers the stored names plus an extra "other" entry that leads to free text, and returns null
 * when the pick is cancelled.
 */
using System.Linq;
using ObdeTec.Core;

namespace ObdeTec.Views;

public static class VoidReasonDialog
{
    public static string Ask()
    {
        var list = Db.Query<string>("select Name from VoidReason order by Name");
        if (list.Count == 0) return Ui.Ask(L.T("Void.Reason"), L.T("Void.ReasonInfo"));
        var pick = Ui.Pick(L.T("Void.Reason"), list.Concat(new[] { "✎ " + L.T("Void.Other") }));
        if (pick == null) return null;
        return pick.StartsWith("✎ ") ? Ui.Ask(L.T("Void.Reason"), L.T("Void.ReasonInfo")) : pick;
    }
}
