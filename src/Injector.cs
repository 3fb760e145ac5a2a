/*
 * Grafts three core nodes into each loaded behaviour tree that holds both a Group and a Drafted
 * node, once per run. The caller keeps calling TryInject until it returns true. The first
 * completed scan sets Done, and Trees collects one line per tree for the summary log.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Dec;

namespace AshCombatCore;

/// Puts the core's nodes into the pawn behaviour trees.
internal static class Injector
{
    /// <summary>
    /// One entry per tree that was grafted or skipped as already grafted, joined into the summary
    /// log.
    /// </summary>
    internal static readonly List<string> Trees = new List<string>();
    internal static bool Done;

    /// Scans every loaded tree for a Group and a Drafted node and puts the core's nodes in beside
    /// them, wherever the tree lives. Returns false while the decs are not populated yet, so the
    /// caller can retry; returns true once a scan has run.
    internal static bool TryInject(System.Action<string> log)
    {
        if (Done) return true;
        BehaviorTreeDec[] trees;
        try { trees = Dec.Database<BehaviorTreeDec>.List; }
        catch { return false; }                       // decs not populated yet; retry later
        // An empty or missing list is treated like unpopulated decs, so the caller retries.
        if (trees == null || trees.Length == 0) return false;

        int injected = 0;
        foreach (BehaviorTreeDec tree in trees)
        {
            List<DecisionNode> nodes = tree?.Nodes;
            if (nodes == null) continue;

            // Matched by type, not by node name.
            int group = nodes.FindIndex(n => n is DecisionNode_Group);
            int drafted = nodes.FindIndex(n => n is DecisionNode_Drafted);
            if (group < 0 || drafted < 0) continue;

            // One graft per tree: a tree already holding the core's nodes is skipped.
            if (nodes.Any(n => n is CoreNode)) { Note(tree, "already has the core's nodes"); continue; }

            // The after-Drafted insert goes first so drafted still points at the Drafted node for
            // the next insert. Example with Group at 1 and Drafted at 3: Civil lands at 4. The
            // core Drafted node at 3 then pushes Drafted to 4 and Civil to 5. Finally the NPC node
            // at 1 moves Group to 2 and shifts the later nodes by one more. A Group after Drafted has
            // been moved down two by the first two inserts.
            nodes.Insert(drafted + 1, new CoreNode_Civil());         // after Drafted
            nodes.Insert(drafted, new CoreNode_Drafted());           // ahead of Drafted
            nodes.Insert(group < drafted ? group : group + 2, new CoreNode_Npc());   // ahead of Group
            Note(tree, "core nodes in at Group (" + group + ") and Drafted (" + drafted + ")");
            injected++;
        }

        // Set even when nothing was injected, so a scan that found no pawn tree is not repeated.
        Done = true;                // never retry after a scan
        if (log != null) log(injected > 0
            ? "injected into " + injected + " tree(s): " + string.Join(", ", Trees)
            : "⚠ found no pawn tree (a top-level Group and Drafted node) — the core is idle. Trees seen: "
              + string.Join(", ", trees.Select(t => t?.DecName ?? "?")));
        return true;
    }

    private static void Note(BehaviorTreeDec tree, string what)
        => Trees.Add((tree.DecName ?? "?") + " (" + what + ")");
}
