#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore
{
    /// <summary>
    /// Drops this mod's per-world tables when the run they hold data for is no longer
    /// the one being played — a new world, a different map, or an expedition ending.
    ///
    /// A coven's cavalry cycle, its barding, its smiths, its stolen banner and its ride
    /// listing are all kept in dictionaries keyed on the agent that owns them. When you
    /// moved straight from one world on one machine into another — or back, or simply
    /// without the game being restarted — those dictionaries carried the previous world:
    /// keyed on agents and horses that no longer existed, and at one point *still holding
    /// the old world's map graph*, so every time such an agent moved an AreaMap travelled
    /// with it and the saving machinery tried to serialise it. The horses themselves
    /// survived in the other world (a mounted soldier placed into it rode them); it was
    /// the bookkeeping and the map that did not, which is why the actual combat behaved
    /// while everything written down in memory was about somewhere else.
    ///
    /// The cure is to discover the dictionaries by what they hold rather than by which
    /// file they were written in — the mod adds more files than holds "new state",
    /// readonly fields included — and to clear any of them that contains an object whose
    /// map is no longer reachable from the game.
    ///
    /// Reachability, not identity: the old world's map is another <see cref="Map"/> with a
    /// different ID and so is every map inside it, so a list of ids goes stale exactly
    /// when this needs to work. Every map that is genuinely part of the running game is in
    /// the active world's tree — the home overworld, its area maps and buildings under
    /// it, or the live expedition — which is built when the world is loaded, long before
    /// a mod touches it. Anything that is none of those belongs to a dead world and is
    /// what its owning agent was standing on.
    /// </summary>
    internal static class WorldScope
    {
        private static WeakReference _world = new WeakReference(null);
        private static WeakReference _map = new WeakReference(null);
        private static bool _seen;

        private static List<FieldInfo>? _fields;
        private static Assembly? _game;

        /// <summary>Called from the very top of every tick, before any ticker runs.</summary>
        internal static void FrameTick()
        {
            var world = World.Active;
            if (_seen && world == _world.Target)
            {
                var map = World.Active?.ActiveMap;
                object? expedition = null;
                try { expedition = World.Active?.ExpeditionManager?.Current; } catch { }

                if (map != _map.Target)
                {
                    _map = new WeakReference(map);
                    Prune("the active map changed");
                }

                if (expedition != null)
                {
                    _expeditionOut = true;
                }
                else if (_expeditionOut)
                {
                    _expeditionOut = false;
                    Prune("an expedition ended");
                }
                return;
            }

            // First observation of a world (including the main menu, where there is none)
            // establishes the baseline without clearing anything.
            bool rebuilt = _seen;
            _seen = true;
            _world = new WeakReference(world);
            _map = new WeakReference(World.Active?.ActiveMap);
            _expeditionOut = false;

            if (rebuilt)
            {
                Reset(world == null ? "the world closed" : "a new world started");
            }
        }

        private static bool _expeditionOut;

        /// <summary>
        /// Removes from every registered table each entry that refers to something no
        /// longer reachable from the running game. Safe to call at any time; a no-op when
        /// no world is running. Returns the number of entries removed.
        /// </summary>
        internal static int Prune(string why)
        {
            var world = World.Active;
            if (world == null) return 0;

            // Reachability, not identity: the old world's map is another Map with a
            // brand-new ID and so are its sub-maps, so a list of ids is stale exactly
            // when this needs to work. What counts is being part of *this* world's tree.
            var live = new HashSet<object>(ReferenceEqualityComparer.Instance);
            void Keep(object? o) { if (o != null) live.Add(o); }
            bool Dead(object? o)
            {
                if (o is Map map) return !live.Contains(map);
                if (o is Entity entity)
                    return entity.Map == null ? entity.IsDestroyed : !live.Contains(entity.Map);
                return o is AgentGroup group && group.Agents != null && group.Agents.Count > 0
                    && group.Agents.Any(agent => agent != null && Dead(agent));
            }
            Keep(world.HomeMap);
            Keep(world.ActiveMap);
            try { Keep(world.ExpeditionManager?.Current?.Destination?.ExpeditionMap); } catch { }

            int removed = 0;
            foreach (var field in Fields())
            {
                try
                {
                    var value = field.GetValue(null);
                    if (value == null) continue;

                    if (value is IDictionary dict)
                    {
                        var doomed = new List<object>();
                        foreach (DictionaryEntry e in dict)
                            if (Dead(e.Key) || Dead(e.Value)) doomed.Add(e.Key);
                        foreach (var k in doomed) dict.Remove(k);
                        removed += doomed.Count;
                    }
                    else if (value is IList ls && !ls.IsFixedSize)
                    {
                        for (int i = ls.Count - 1; i >= 0; i--)
                            if (Dead(ls[i])) { ls.RemoveAt(i); removed++; }
                    }
                    else
                    {
                        if (value is IEnumerable en)
                        {
                            // A set or anything else enumerable that accepts removal.
                            var remove = value.GetType().GetMethod("Remove",
                                new[] { value.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(object) });
                            if (remove != null)
                            {
                                var doomed = new List<object>();
                                foreach (var x in en) if (Dead(x)) doomed.Add(x!);
                                foreach (var x in doomed) remove.Invoke(value, new[] { x });
                                removed += doomed.Count;
                                continue;
                            }
                        }
                        if ((!field.IsInitOnly) && Dead(value)) { field.SetValue(null, null); removed++; }
                        else if (value.GetType().Assembly == typeof(WorldScope).Assembly)
                        {
                            // Tables held *inside* the mod's own bookkeeping objects:
                            // the per-map context graphs cached in MapRegistry.Contexts.
                            foreach (var inner in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            {
                                if (inner.GetValue(value) is IDictionary innerDict)
                                {
                                    var doomed = new List<object>();
                                    foreach (DictionaryEntry e in innerDict)
                                        if (Dead(e.Key) || Dead(e.Value)) doomed.Add(e.Key);
                                    foreach (var k in doomed) innerDict.Remove(k);
                                    removed += doomed.Count;
                                }
                            }
                        }
                    }
                }
                catch (Exception e) { CombatCoreMod.Log($"world scope: could not prune {field.DeclaringType?.Name}.{field.Name}: {e.Message}"); }
            }

            CombatCoreMod.Log($"world scope: {why} — dropped {removed} entr(y/ies) belonging to a map that is gone.");
            return removed;
        }

        /// <summary>
        /// Empties every registered table outright. Used when a new world starts or a
        /// save is loaded: there is then nothing in the mod's memory that could belong to
        /// the game being played, and deciding what does point at a *live* map is
        /// impossible — a settlement mounts its garrison's horses permanently, so those
        /// agents and their immortal mounts are part of the running game while
        /// representing none of it.
        /// </summary>
        internal static int Reset(string why)
        {
            int removed = 0;
            foreach (var field in Fields())
            {
                try
                {
                    var value = field.GetValue(null);
                    if (value == null) continue;
                    if (!field.IsInitOnly)
                    {
                        field.SetValue(null, null);
                        removed++;
                        continue;
                    }
                    var clear = value.GetType().GetMethod("Clear", Type.EmptyTypes);
                    if (clear != null) { clear.Invoke(value, null); removed++; }
                }
                catch (Exception e) { CombatCoreMod.Log($"world scope: could not clear {field.DeclaringType?.Name}.{field.Name}: {e.Message}"); }
            }
            CombatCoreMod.Log($"world scope: {why} — cleared {removed} per-world table(s).");
            return removed;
        }

        /// <summary>
        /// Static fields in the mod that hold things owned or derived from the running
        /// game, discovered rather than enumerated: the mod keeps adding files, and a
        /// readonly dictionary is just as capable of carrying the previous world.
        ///
        /// A field belongs here when it is not a constant and its type can reach a type
        /// from the game: that is everything the mod stores state in, and nothing it
        /// stores only numbers or text.
        /// </summary>
        private static List<FieldInfo> Fields()
        {
            if (_fields != null) return _fields;
            _game = typeof(World).Assembly;

            var found = new List<FieldInfo>();
            Type[] types;
            try { types = typeof(WorldScope).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null)!; }

            foreach (var type in types)
            {
                if (type.IsGenericTypeDefinition || type == typeof(WorldScope)) continue;
                foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral) continue;   // compile-time constants are skipped
                        var ft = f.FieldType;

                        bool collection = ft.IsGenericType && ft.GetMethod("Clear", Type.EmptyTypes) != null;
                        bool own = !collection && ft.Assembly == typeof(WorldScope).Assembly && f.IsInitOnly
                                && ft.GetMethod("Clear", Type.EmptyTypes) != null
                                && OwnHoldsGame(ft);

                        if (!(own || (collection ? CollectionHoldsGame(ft) : !f.IsInitOnly && IsGame(ft)))) continue;
                        found.Add(f);
                    }
            }

            return _fields = found;
        }

        /// <summary>
        /// A collection's generic arguments say whether anything in it can be from the
        /// game — what it holds *now* is decided by use, e.g. a <c>HashSet&lt;Agent&gt;</c>
        /// is readonly and starts empty.
        /// </summary>
        private static bool CollectionHoldsGame(Type ft)
        {
            foreach (var arg in ft.GetGenericArguments())
                if (arg == typeof(object) || Mentions(arg)) return true;
            return false;
        }

        /// <summary>Does this type name the game, directly or inside its own fields?</summary>
        private static bool Mentions(Type t)
        {
            // A delegate type's field is the *endpoint method* of a subscriber — the
            // tuner's listeners are lambdas over its own fields, and the thing that was
            // leaking through it was the tuner's menu, not anything of the game's.
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (IsGame(t)) return true;
            if (t.IsArray) return Mentions(t.GetElementType()!);
            if (t.IsGenericType)
                foreach (var a in t.GetGenericArguments()) if (Mentions(a)) return true;
            if (t.Assembly == typeof(WorldScope).Assembly && !t.IsEnum)
            {
                if (OwnMentions.TryGetValue(t, out var known)) return known;
                OwnMentions[t] = false;        // guards against cycles
                bool hit = false;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(object) || Mentions(f.FieldType)) { hit = true; break; }
                return OwnMentions[t] = hit;
            }
            return false;
        }

        /// <summary>
        /// Whether a bookkeeping type of the mod's own keeps references to game objects
        /// — and therefore must be cleared, and its instances pruned, when the world
        /// changes.
        /// </summary>
        private static bool OwnHoldsGame(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var ft = f.FieldType;
                if (ft == typeof(object) || Mentions(ft)) return true;
                if (ft.IsGenericType && ft.GetMethod("Clear", Type.EmptyTypes) != null && CollectionHoldsGame(ft)) return true;
            }
            return false;
        }

        /// <summary>Whether a type, or an array's element type, comes from the game.</summary>
        private static bool IsGame(Type t)
        {
            return t.Assembly == _game || t.IsArray && t.GetElementType()!.Assembly == _game;
        }

        // Answers of Mentions for the mod's own types, remembered once worked out.
        private static readonly Dictionary<Type, bool> OwnMentions = new Dictionary<Type, bool>();
    }
}
