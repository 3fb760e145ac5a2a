/*
 * Keeps a locked list of role callbacks, one per owner, and asks them in registration order for a
 * pawn's fight role. AddSource writes the list. Of copies it and calls each callback outside the
 * lock, returning the first answer that RoleRules.Parse maps to something other than None.
 */
using System;
using System.Collections.Generic;

namespace AshCombatCore
{
    // Asks the other mods what role a pawn fights in.
    //
    // Each mod registers one delegate under its own name; registering again under the same
    // name replaces the earlier one. When none is registered, or none answers with a known
    // role, Of() is None.

    internal static class Roles
    {
        private static readonly List<KeyValuePair<string, Func<object, string>>> Sources =
            new List<KeyValuePair<string, Func<object, string>>>();

        internal static void AddSource(string owner, Func<object, string> source)
        {
            if (source == null) return;
            lock (Sources)
            {
                // Removing before adding moves a re-registered owner to the end of the query
                // order.
                Sources.RemoveAll(kv => kv.Key == (owner ?? "unknown"));
                Sources.Add(new KeyValuePair<string, Func<object, string>>(owner ?? "unknown", source));
            }
            CombatCoreMod.Log("fight roles answered by " + (owner ?? "unknown"));
        }

        internal static bool Any
        {
            get { lock (Sources) return Sources.Count > 0; }
        }

        internal static FightRole Of(object pawn)
        {
            KeyValuePair<string, Func<object, string>>[] registered;
            lock (Sources)
            {
                if (Sources.Count == 0) return FightRole.None;
                // Looping over a copy means a callback that calls AddSource cannot change the list
                // mid-loop, and slow callbacks do not block other threads.
                registered = Sources.ToArray();
            }
            foreach (var kv in registered)
            {
                try
                {
                    var role = RoleRules.Parse(kv.Value(pawn));
                    if (role != FightRole.None) return role;
                }
                catch (Exception ex)
                {
                    // A throwing source is logged and skipped, and later sources are still asked.
                    CombatCoreMod.Log("role source " + kv.Key + " threw: " + ex.Message);
                }
            }
            return FightRole.None;
        }
    }
}
