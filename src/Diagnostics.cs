using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace AshCombatCore;

/// <summary>
/// Repeatable checks used when an installation misbehaves, rather than ad-hoc log lines. Whatever
/// Harmony already patched on the decision step or the target search decides the same things first,
/// so naming it is part of understanding why the core's priorities do not show in play.
/// </summary>
internal static class Diagnostics
{
    /// <summary>What already patches the methods named TryGetTaskFor and TryFindTarget.</summary>
    internal static void LogForeignPatches(Action<string> log)
    {
        try
        {
            var lines = new List<string>();
            foreach (var m in Harmony.GetAllPatchedMethods().Where(m => m != null && (m.Name == "TryGetTaskFor" || m.Name == "TryFindTarget")))
            {
                var p = Harmony.GetPatchInfo(m);
                if (p == null) continue;
                string Fmt(IEnumerable<Patch> ps, string kind) => string.Join(", ",
                    ps.Select(x => kind + " " + x.owner + " (priority " + x.priority + ")"));
                var parts = new[] { Fmt(p.Prefixes, "prefix"), Fmt(p.Postfixes, "postfix"), Fmt(p.Transpilers, "transpiler") };
                lines.Add("  " + m.DeclaringType?.Name + "." + m.Name + ": " + string.Join("; ", parts.Where(s => s.Length > 0)));
            }
            log(lines.Count == 0
                ? "no Harmony patches on the decision step or the target search"
                : "Harmony patches on the decision step / target search (a prefix returning false silences what follows):\n" + string.Join("\n", lines));
        }
        catch (Exception e)
        {
            log("patch report skipped: " + e.Message);
        }
    }
}
