using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Dec;

namespace AshCombatCore
{
    /// <summary>
    /// Inserts the core's nodes into each pawn tree. The place is derived from the tree, not hard-coded: a
    /// pawn tree is one with a top-level `DecisionNode_Group` and `DecisionNode_Drafted` node. If no such tree
    /// exists, the core logs instead of doing something wrong.
    /// </summary>
    internal static class Injector
    {
        internal static bool Done;
        internal static readonly List<string> Trees = new List<string>();

        internal static bool TryInject(Action<string> log)
        {
            if (Done) return true;
            BehaviorTreeDec[] all;
            try { all = Database<BehaviorTreeDec>.List; } catch { return false; }
            if (all == null || all.Length == 0) return false;

            int injected = 0;
            foreach (BehaviorTreeDec tree in all)
            {
                List<DecisionNode> nodes = tree?.Nodes;
                if (nodes == null) continue;
                int group = nodes.FindIndex(n => n is DecisionNode_Group);
                int drafted = nodes.FindIndex(n => n is DecisionNode_Drafted);
                if (group < 0 || drafted < 0) continue; // not a pawn tree

                // Never two copies of the core's nodes in one tree.
                if (nodes.Any(n => n is CoreNode))
                {
                    Note(tree, "already has the core's nodes");
                    continue;
                }

                // Civil just below the Drafted node, Drafted just above it...
                nodes.Insert(drafted + 1, new CoreNode_Civil());
                nodes.Insert(drafted, new CoreNode_Drafted());
                // ...and the NPC node above Group.
                nodes.Insert(group, new CoreNode_Npc());
                Note(tree, "core nodes in at Group (" + group + ") and Drafted (" + drafted + ")");
                injected++;
            }
            Done = true;
            if (log != null)
                log(injected > 0
                    ? "injected into " + injected + " tree(s): " + string.Join(", ", Trees)
                    : "⚠ found no pawn tree (a top-level Group and Drafted node) — the core is idle. Trees seen: "
                      + string.Join(", ", all.Select(t => t?.DecName ?? "?")));
            return true;
        }

        private static void Note(BehaviorTreeDec tree, string what) =>
            Trees.Add((tree.DecName ?? "?") + " (" + what + ")");
    }
}
