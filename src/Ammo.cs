namespace AshCombatCore
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ascent.AI;
    using Ascent.Entities;
    using Ascent.Maps;
    using Ascent.Worlds;
    using Dec;
    using Godot;

    /// <summary>The ammo layer: a soldier low on rounds reloads before going dry, and one
    /// out of rounds goes and gets more.
    ///
    ///  1. Reload early: in a lull, by training tier.
    ///  2. Reload under threat: where it stands if hidden crouched, lying flat if that
    ///     hides it, else a short step to nearby cover, else crouched in the open.
    ///  3. Out of rounds: a pile (or, for the player's squad, a stockpile) within reach,
    ///     then a dead or downed body's pack, never near the enemy.
    ///
    /// A soldier firing at a target it can hardly hit holds its shot instead.
    /// Switchable: a file `ashcombatcore.noammo` in the temp folder turns it all off.
    /// </summary>
    internal static class Ammo
    {
        internal const string Id = "core.ammo_sense";

        internal static readonly bool Off = File.Exists(
            Path.Combine(Path.GetTempPath(), "ashcombatcore.noammo"));

        private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();

        internal static long ToCover, CrouchedInPlace, Early, Holds, HeldFrames, Fetched,
            Looted, NothingToFetch, Asks, NpcHolds, HeadDown, UnsafeSkipped, LayFlat;

        private static bool _censused;

        private static readonly Dictionary<Agent, double> LastAttacking =
            new Dictionary<Agent, double>();
        private static readonly HashSet<Agent> Handled = new HashSet<Agent>();
        private static readonly Dictionary<Agent, int> AskedAt = new Dictionary<Agent, int>();

        /// <summary>When each soldier last went to fetch rounds; a new try waits a few
        /// seconds.</summary>
        private static readonly Dictionary<Agent, double> FetchTriedAt =
            new Dictionary<Agent, double>();
        private static readonly HashSet<Agent> DryNoted = new HashSet<Agent>();
        private static readonly HashSet<Agent> HeadDownNoted = new HashSet<Agent>();

        /// <summary>NPC soldiers held in place until their reload is done.</summary>
        private static readonly HashSet<Agent> HoldsToReload = new HashSet<Agent>();

        /// <summary>Rounds claimed by a fetch, so a second soldier does not go for the same
        /// ones; a claim lapses after 20 s or when its claimant is down.</summary>
        private static readonly Dictionary<Entity, (Agent Who, double At)> Claimed =
            new Dictionary<Entity, (Agent, double)>();

        /// <summary>Soldiers currently holding their shot to save rounds.</summary>
        private static readonly Dictionary<Agent, Hold> Conserving = new Dictionary<Agent, Hold>();

        /// <summary>The reload decision runs at most ~4x a second per soldier.</summary>
        private static readonly Dictionary<Agent, double> Polled = new Dictionary<Agent, double>();

        private sealed class Hold
        {
            public double Since, Last;
        }

        private struct Gun
        {
            public Weapon W;
            public int Rounds, Magazine, Reserve;
            public bool Ok => W != null;
        }

        private static void Why(string k)
        {
            WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;
        }

        /// <summary>Holds an NPC where it stands while it reloads.</summary>
        private static object HoldToReload(Agent a)
        {
            HoldsToReload.Add(a);
            NpcHolds++;
            return NpcPosture.HoldTask(a);
        }

        /// <summary>Claimed by another soldier who is still up, within the last 20 s.</summary>
        private static bool ClaimedByOther(Entity e, Agent a, double clock)
        {
            return Claimed.TryGetValue(e, out var c) && !ReferenceEquals(c.Who, a)
                && !c.Who.IsDeadOrDowned && clock - c.At < 20 && clock >= c.At;
        }

        private static Gun GunOf(Agent a)
        {
            try
            {
                var w = a.Inventory?.PrimaryWeapon;
                if (w == null || !w.WeaponDec.IsRanged || !w.UsesAmmo) return default;
                return new Gun
                {
                    W = w,
                    Rounds = w.CurrentAmmo,
                    Magazine = w.WeaponDec.MagazineSize,
                    Reserve = a.Inventory.GetStoredQuantity(w.WeaponDec.Ammo),
                };
            }
            catch { return default; }
        }

        /// <summary>Is this soldier reloading — mid a manual reload, or empty with spare
        /// rounds to reload with?</summary>
        internal static bool Reloading(Agent a)
        {
            if (Off || a == null) return false;
            try { if (a.Posture != null && a.Posture.IsManualReloading) return true; } catch { }
            var g = GunOf(a);
            return g.Ok && g.Rounds == 0 && g.Reserve > 0;
        }

        /// <summary>Out of rounds, by the ammo rules.</summary>
        internal static bool IsDry(Agent a)
        {
            if (Off || a == null) return false;
            var g = GunOf(a);
            return g.Ok && AmmoRules.Dry(true, g.Rounds, g.Reserve);
        }

        internal static void FrameTick()
        {
            if (Off) return;
            try
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return;
                var clock = Game.Now() / 100.0;
                if (LastAttacking.Count > 600) { LastAttacking.Clear(); Polled.Clear(); AskedAt.Clear(); Claimed.Clear(); }
                if (!_censused) Census(map);
                foreach (var a in map.GetSpawnedEntities<Agent>())
                {
                    if (a.IsDeadOrDowned || a.Faction == null || a.Attack == null) continue;
                    var g = GunOf(a);
                    if (!g.Ok) continue;
                    var attacking = a.Attack.IsAttacking && !a.Attack.IsFinished;
                    if (attacking) LastAttacking[a] = clock;
                    if (g.Rounds >= g.Magazine) Handled.Remove(a);
                    if (HoldsToReload.Contains(a))
                    {
                        if (g.Rounds >= g.Magazine || !Reloading(a))
                        {
                            HoldsToReload.Remove(a);
                            if (a.ActiveTask is TaskWatch) try { a.RefreshActiveTask(); } catch { }
                        }
                    }
                    if (g.Rounds > 0 || g.Reserve > 0)
                    {
                        DryNoted.Remove(a);
                        HeadDownNoted.Remove(a);
                    }
                    if (Followup.Count > 0 && Followup.TryGetValue(a, out var fu))
                        FollowUp(a, g, fu, clock);
                    var tier = CombatCoreMod.TrainingOf(a).Tier;
                    if (attacking) Conserve(a, g, tier, clock);

                    // --- reload EARLY (not when the magazine hits zero), read at most ~4x/s ---
                    if (Polled.TryGetValue(a, out var lastPoll) && clock - lastPoll < 0.25 && clock >= lastPoll)
                        continue;
                    Polled[a] = clock;
                    var lastShot = LastAttacking.TryGetValue(a, out var la) ? clock - la : double.PositiveInfinity;
                    bool reloadingNow = false;
                    try { reloadingNow = a.Posture != null && a.Posture.IsManualReloading; } catch { }
                    if (!reloadingNow && a.Posture != null && !Peek.IsUp(a)
                        && AmmoRules.ReloadsEarly(tier, g.Rounds, g.Magazine, g.Reserve, lastShot,
                            Fight.RecentlyUnderFire(a)))
                    {
                        a.Posture.StartManualReload(g.W);
                        Early++;
                        if (Early <= 100)
                            CombatCoreMod.Log($"Ammo: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) tops up in a lull — {g.Rounds}/{g.Magazine} in the magazine, {g.Reserve} in the pack");
                    }

                    // The player's drafted, idle soldiers are asked to re-think when they
                    // run dry or should top up, so the decision below gets its turn.
                    if (a.Combat != null && a.Combat.IsDrafted && a.Group == null
                        && a.ActiveTask is TaskCombatIdle && !Peek.IsUp(a))
                    {
                        bool empty = AmmoRules.Dry(true, g.Rounds, g.Reserve);
                        bool topUp = g.Reserve > 0 && !Handled.Contains(a) && AmmoRules.ReloadsInCover(tier, g.Rounds, g.Magazine);
                        if (!empty && !topUp) { AskedAt.Remove(a); continue; }
                        if (AskedAt.TryGetValue(a, out var askedAt) && askedAt == g.Rounds && !empty) continue;
                        // a fetch tried just now is not asked for again
                        if (empty && FetchTriedAt.TryGetValue(a, out var triedAt)
                            && clock - triedAt < 5 && clock >= triedAt) continue;
                        AskedAt[a] = g.Rounds;
                        Asks++;
                        try { a.RefreshActiveTask(); }
                        catch (Exception e) { CombatCoreMod.Log("ammo re-think of " + a.ShortNameOrLabel + " failed: " + e.Message); }
                    }
                }
            }
            catch (Exception e)
            {
                CombatCoreMod.Log("ammo tick failed: " + e.Message);
            }
        }

        /// <summary>Reloads and fetches waiting to be looked at: whether the rounds arrived,
        /// and whether a reload ended in or out of the enemy's sight. Only observes.</summary>
        private static readonly Dictionary<Agent, (double Since, string What, int Rounds, int Reserve)> Followup
            = new Dictionary<Agent, (double, string, int, int)>();

        private static void SetFollowup(Agent a, Gun g, double since, string what, int rounds, int reserve)
        {
            // An open fetch is resolved before a new line replaces it.
            if (Followup.TryGetValue(a, out var open) && open.What == "fetch")
                FollowUp(a, g, open, since);
            Followup[a] = (since, what, rounds, reserve);
        }

        private static string Who(Agent a)
        {
            return a.Group == null ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";
        }

        private static void FollowUp(Agent a, Gun g, (double Since, string What, int Rounds, int Reserve) fu, double clock)
        {
            double dt = clock - fu.Since;
            if (fu.What == "fetch")
            {
                if (g.Reserve + g.Rounds > fu.Reserve + fu.Rounds)
                {
                    Followup.Remove(a);
                    FetchArrived++;
                    CombatCoreMod.Log($"Ammo: {Who(a)} has rounds again — {g.Rounds}/{g.Magazine} + {g.Reserve} in the pack, {dt:0.0}s after it went to fetch");
                }
                else if (dt > 30)
                {
                    Followup.Remove(a);
                    CombatCoreMod.Log($"Ammo: {Who(a)} went to fetch rounds 30 s ago and has none yet ({a.ActiveTask?.GetType().Name ?? "no task"})");
                }
                return;
            }
            if (g.Rounds > fu.Rounds)
            {
                Followup.Remove(a);
                var threats = Fight.ThreatsNear(a, 3, 80.0);
                bool hidden = threats.Count == 0 || !Fight.SeenAt(a, threats,
                    a.PositionWorld, a.Posture?.GetCurrentPosture() ?? PostureTypeOf.Standing);
                if (hidden) ReloadedHidden++; else ReloadedSeen++;
                CombatCoreMod.Log($"Ammo: {Who(a)} reloaded ({fu.What}) — {g.Rounds}/{g.Magazine}, {dt:0.0}s later, {(hidden ? "out of the enemy's sight" : "still in the enemy's sight")} ({a.Posture?.GetCurrentPosture()?.DecName ?? "?"}{(a.Group != null ? ", " + NpcPosture.Describe(a) : "")})");
            }
            else if (dt > 20)
            {
                Followup.Remove(a);
            }
        }

        internal static long ReloadedHidden, ReloadedSeen, FetchArrived;

        /// <summary>Logs, once per side at the first contact, what each armed soldier carries:
        /// weapon, rounds in the magazine and in the pack, and training tier.</summary>
        private static void Census(Map map)
        {
            var all = map.GetSpawnedEntities<Agent>()
                .Where(x => !x.IsDeadOrDowned && x.Faction != null)
                .Select(x => (A: x, G: GunOf(x))).Where(t => t.G.Ok).ToList();
            if (!all.Any(t => Fight.ThreatsNear(t.A, 1, 80.0).Count > 0))
                return; // no contact yet
            _censused = true;
            foreach (var g in all.GroupBy(t => Game.SideOf(t.A).ToString()))
                CombatCoreMod.Log($"Ammo census, {g.Key}: " + string.Join(", ",
                    g.Take(8).Select(t => $"{t.A.ShortNameOrLabel} {t.G.W.WeaponDec.DecName} {t.G.Rounds}/{t.G.Magazine}+{t.G.Reserve} ({CombatCoreMod.TrainingOf(t.A).Tier})")));
        }

        // --- conserve ------------------------------------------------------------

        /// <summary>A soldier whose shot at its target is a poor one — far off for its
        /// weapon's range, or the target behind cover — aborts the attack and holds its
        /// fire, unless it holds a fire lane or has an ordered target.</summary>
        private static void Conserve(Agent a, Gun g, TrainingTier tier, double clock)
        {
            if (!AmmoRules.Conserves(tier, g.Rounds, g.Magazine, g.Reserve)) return;
            if (a.Combat != null && a.Combat.AttackTarget != null) return; // an ordered target is fired on
            var tgt = Targeting.TargetOf(a);
            if (tgt == null) return;
            double dist = Math.Sqrt(a.PositionWorld.DistanceSquaredTo(tgt.PositionWorld));
            bool tgtInCover = SeekCover.IsBehindCover(tgt);
            if (!AmmoRules.PoorShot(dist, g.W.WeaponDec.Range, tgtInCover)) return;
            if (FireLanes.IsHolding(a, clock)) return;

            a.Attack.AbortAttack();
            HeldFrames++;
            if (!Conserving.TryGetValue(a, out var c) || clock - c.Last > 1.0)
            {
                Conserving[a] = c = new Hold { Since = clock };
                Holds++;
                if (Holds <= 100)
                    CombatCoreMod.Log($"Ammo: {a.ShortNameOrLabel} ({tier}, {Game.SideOf(a)}) conserves — {g.Rounds}+{g.Reserve} rounds left; holds its shot at {tgt.ShortNameOrLabel}, {dist:0} m{(tgtInCover ? ", in cover" : "")} (range {g.W.WeaponDec.Range:0})");
            }
            c.Last = clock;
        }

        /// <summary>The decision for the player's drafted soldiers outside a group.</summary>
        internal static object Decide(object pawn) => DecideFor(pawn, npc: false);

        /// <summary>The decision for NPC soldiers in a group.</summary>
        internal static object DecideNpc(object pawn) => DecideFor(pawn, npc: true);

        private static object DecideFor(object pawn, bool npc)
        {
            if (Off || pawn is not Agent a || a.Combat == null || a.IsDeadOrDowned
                || (npc ? a.Group == null : !a.Combat.IsDrafted || a.Group != null))
                return null;
            if (CombatMedic.Treating(a)) return null;
            string who = npc ? $"{a.ShortNameOrLabel} ({Game.SideOf(a)})" : a.ShortNameOrLabel;

            try
            {
                if (Wounded.HoldsBack(a)) { Why("fell back wounded"); return null; }
                if (Peek.IsUp(a)) { Why("up to peek"); return null; }
                var g = GunOf(a);
                if (!g.Ok) return null;

                if (npc && HoldsToReload.Contains(a))
                {
                    if (Reloading(a)) { StartTopUp(a, g); return NpcPosture.HoldTask(a); }
                    HoldsToReload.Remove(a);
                }
                if (AmmoRules.Dry(true, g.Rounds, g.Reserve))
                    return Fetch(a, g, npc, who);
                var tier = CombatCoreMod.TrainingOf(a).Tier;
                if (g.Reserve <= 0 || Handled.Contains(a) || !AmmoRules.ReloadsInCover(tier, g.Rounds, g.Magazine))
                {
                    if (g.Rounds == 0 && g.Reserve > 0 && tier == TrainingTier.Recruit)
                        Why("a Recruit reloads where it stands");
                    return null;
                }
                Handled.Add(a);

                var threats = Fight.ThreatsNear(a, 3, 80.0);
                if (threats.Count == 0)
                { Why("no threat: reloads where it stands"); return null; }

                void topup() => StartTopUp(a, g);

                if (!Fight.SeenAt(a, threats, a.PositionWorld, PostureTypeOf.Crouching))
                {
                    // Hidden by a crouch where it stands: reload right here.
                    Why("hidden crouched where it is");
                    if (a.Combat.DesiredPosture == PostureTypeOf.Standing)
                        a.Combat.DesiredPosture = PostureTypeOf.Crouching;
                    topup();
                    return npc ? HoldToReload(a) : null;
                }

                var me = Fight.PosOf(a);
                if (!Fight.SeenAt(a, threats, a.PositionWorld, PostureTypeOf.Prone))
                {
                    // Hidden lying flat where it stands: go prone and reload.
                    a.Combat.DesiredPosture = PostureTypeOf.Prone;
                    SeekCover.TookCover(a, me); topup();
                    LayFlat++;
                    SetFollowup(a, g, Game.Now() / 100.0, "lay flat where it was", g.Rounds, g.Reserve);
                    if (LayFlat <= 100)
                        CombatCoreMod.Log($"Ammo: {who} ({tier}) {(g.Rounds == 0 ? "is empty" : $"is low ({g.Rounds}/{g.Magazine})")}, seen — lying flat hides it where it is: goes prone to reload, {g.Reserve} in the pack");
                    return npc ? HoldToReload(a) : null;
                }

                // Seen either way: step to the nearest hidden cover within a few tiles,
                // staying within the distance its slot allows.
                var place = Fight.PlacementOf(a);
                bool awayFromSlot(Pos p) => !double.IsNaN(place.MaxFromSlot)
                    && p.PlanarDistanceSq(place.Slot) > place.MaxFromSlot * place.MaxFromSlot;
                int maxTiles = (int)Math.Min(AmmoRules.CoverTiles, Math.Floor(place.MaxRunTiles));
                var candidates = maxTiles >= 1
                    ? Fight.CoverCandidatesNear(a, threats, maxTiles)
                    : new List<CoverCandidate>();

                foreach (var crouch in candidates
                    .Where(c => (c.HiddenCrouched || c.HiddenProne) && !awayFromSlot(c.At))
                    .OrderBy(c => c.At.PlanarDistanceSq(me)).Take(6))
                {
                    var crouchTo = Fight.Vec(crouch.At);
                    if (a.PathFinder.IsPathReachable(crouchTo))
                    {
                        var move = new TaskMove(a, crouchTo);
                        // only walk to cover the soldier can actually get to
                        if (move.CanComplete())
                        {
                            a.Combat.DesiredPosture = crouch.HiddenCrouched ? PostureTypeOf.Crouching : PostureTypeOf.Prone;
                            SeekCover.TookCover(a, crouch.At);
                            if (npc) HoldsToReload.Add(a);
                            topup(); ToCover++;
                            SetFollowup(a, g, Game.Now() / 100.0, "stepped to cover", g.Rounds, g.Reserve);
                            if (ToCover <= 100)
                                CombatCoreMod.Log($"Ammo: {who} ({tier}) {(g.Rounds == 0 ? "is empty" : $"is low ({g.Rounds}/{g.Magazine})")} in the open, seen — steps {Math.Sqrt(crouch.At.PlanarDistanceSq(me)):0.0} tiles to cover to reload ({(crouch.HiddenCrouched ? "crouched" : "prone")}), {g.Reserve} in the pack");
                            return move;
                        }
                    }
                }
                a.Combat.DesiredPosture = PostureTypeOf.Crouching;
                topup();
                CrouchedInPlace++;
                SetFollowup(a, g, Game.Now() / 100.0, "crouched in the open", g.Rounds, g.Reserve);
                if (CrouchedInPlace <= 100)
                    CombatCoreMod.Log($"Ammo: {who} ({tier}) {(g.Rounds == 0 ? "is empty" : $"is low ({g.Rounds}/{g.Magazine})")} in the open — no cover within {maxTiles} tiles{(maxTiles < AmmoRules.CoverTiles ? " (its drill or formation keeps it close)" : "")}: crouches to reload");
                return npc ? HoldToReload(a) : null;
            }
            catch (Exception x)
            {
                CombatCoreMod.Log("ammo decide failed: " + x.Message);
                return null;
            }
        }

        /// <summary>Starts a manual reload when there is room in the magazine and rounds in
        /// the pack. A drafted soldier only tops up a magazine that is not empty.</summary>
        private static void StartTopUp(Agent a, Gun g)
        {
            bool alone = a.Combat == null || !a.Combat.IsDrafted;
            try { if ((g.Rounds > 0 || alone) && g.Rounds < g.Magazine && g.Reserve > 0 && a.Posture != null && !a.Posture.IsManualReloading) a.Posture.StartManualReload(g.W); } catch { }
        }

        // --- fetch ---------------------------------------------------------------

        /// <summary>The soldier is out: find rounds. First a pile within reach (the player's
        /// soldiers also take from stockpiles), then a dead or downed body's pack — never
        /// within the safe distance of an enemy, and not while under fire.</summary>
        private static object Fetch(Agent a, Gun g, bool npc, string who)
        {
            var clock = Game.Now() / 100.0;
            if (FetchTriedAt.TryGetValue(a, out var triedAt)
                && clock - triedAt < 5 && clock >= triedAt)
            { Why("out: tried just now"); return null; }
            FetchTriedAt[a] = clock;
            if (Fight.RecentlyUnderFire(a))
            {
                Why("out: under fire, keeps its head down");
                if (HeadDownNoted.Add(a))
                {
                    if (++HeadDown <= 100)
                        CombatCoreMod.Log($"Ammo: {who} is out — under fire, keeps its head down until the fire stops before going for rounds");
                }
                return null;
            }

            // Every enemy near the soldier counts for whether a source is safe.
            var enemies = Fight.ThreatsNear(a, 12, 80.0);
            long unsafeBefore = UnsafeSkipped;

            double nearestEnemy(Vector3 at) => enemies.Count != 0
                ? enemies.Min(e => Math.Sqrt(e.PositionWorld.DistanceSquaredTo(at)))
                : double.PositiveInfinity;

            bool Safe(Vector3 at)
            {
                if (AmmoRules.SafeFetch(nearestEnemy(at), false)) return true;
                UnsafeSkipped++;
                return false;
            }

            if (!(a is Human human)) { Why("out: not a human"); return null; }
            var dec = g.W.WeaponDec.Ammo;
            int room = human.Inventory.GetStorableQuantity(dec);
            if (room <= 0) { Why("out: no room in the pack"); return null; }
            const float reach = (float)AmmoRules.FetchM;
            // Piles first; an NPC takes only what lies on the ground, the player's
            // soldiers also what is stored.
            Item pile = null;
            try
            {
                pile = EntitySelector
                    .Closest(EntitySelector.GetSpawnedOrStoredItems(i =>
                            i.ItemDec == dec
                            && (!npc || i.IsSpawned)
                            && !ReservationManager.IsReservedBySomeoneElse(i, a) && !ClaimedByOther(i, a, clock)
                            && i.PositionWorld.DistanceTo(a.PositionWorld) <= reach && Safe(i.PositionWorld)),
                        a.PositionWorld, reach,
                        i => a.PathFinder.IsPathReachable(i.PositionWorld, Pathfinder.PathEndBehavior.Enter));
            }
            catch { }
            if (pile != null)
            {
                var take = Math.Min(pile.StackCount, room);
                var task = new TaskPickUp(a, pile, take);
                if (task.CanComplete())
                {
                    Fetched++; Claimed[pile] = (a, clock); SetFollowup(a, g, clock, "fetch", g.Rounds, g.Reserve);
                    CombatCoreMod.Log($"Ammo: {who} is out — fetches {take} {dec.DecName} from {(pile.IsSpawned ? "a pile" : "a stockpile")} {Math.Sqrt(a.PositionWorld.DistanceSquaredTo(pile.PositionWorld)):0} m away");
                    return task;
                }
            }

            // Then the packs of the dead and downed, nearest first.
            var corpses = new List<(Entity Src, Human Owner)>();
            foreach (var c in a.Map.GetSpawnedEntities<Corpse>())
                if (c.Owner is Human h) corpses.Add((c, h));
            foreach (var d in a.Map.GetSpawnedEntities<Human>())
                if (!ReferenceEquals(d, a) && d.IsDeadOrDowned) corpses.Add((d, d));
            foreach (var (src, owner) in corpses
                .Where(b => b.Src.PositionWorld.DistanceSquaredTo(a.PositionWorld) <= reach * reach)
                .OrderBy(b => b.Src.PositionWorld.DistanceSquaredTo(a.PositionWorld)))
            {
                Item find = null;
                try { find = owner.Inventory?.StoredItems.FirstOrDefault(i => i.ItemDec == dec && i.StackCount > 0); } catch { }
                if (find != null && !ReservationManager.IsReservedBySomeoneElse(src, a) && !ClaimedByOther(src, a, clock)
                    && Safe(src.PositionWorld)
                    && a.PathFinder.IsPathReachable(src.PositionWorld, Pathfinder.PathEndBehavior.Enter))
                {
                    var take = Math.Min(find.StackCount, room);
                    var task = new TaskLootToInventory(human, src, owner, find, take);
                    if (task.CanComplete())
                    {
                        Looted++; Claimed[src] = (a, clock); SetFollowup(a, g, clock, "fetch", g.Rounds, g.Reserve);
                        CombatCoreMod.Log($"Ammo: {who} is out — takes {take} {dec.DecName} off {owner.ShortNameOrLabel} ({(src is Corpse ? "dead" : "downed")}, {(owner.Faction == a.Faction ? "one of ours" : "the enemy's")}), {Math.Sqrt(a.PositionWorld.DistanceSquaredTo(src.PositionWorld)):0} m away");
                        return task;
                    }
                }
            }
            bool theEnemys = UnsafeSkipped > unsafeBefore;
            Why(theEnemys ? "out: rounds only near the enemy" : "out: nothing to fetch");
            if (DryNoted.Add(a))
            {
                NothingToFetch++;
                CombatCoreMod.Log(!theEnemys
                    ? $"Ammo: {who} is out of {dec.DecName} — none within {reach:0} m (no pile, {(npc ? "" : "stockpile ")}or fallen body with any); it stays where it is"
                    : $"Ammo: {who} is out of {dec.DecName} — the only rounds within {reach:0} m are within 10 m of the enemy; it stays where it is");
            }
            return null;
        }

        internal static string Report() => $"ammo{(Off ? " (OFF)" : "")}: to cover to reload {ToCover} crouched in place {CrouchedInPlace} early top-ups {Early} conserve holds {Holds} ({HeldFrames} frames) (then reloaded out of sight {ReloadedHidden}, in sight {ReloadedSeen}) lay flat {LayFlat} NPC holds {NpcHolds} out: fetched {Fetched} looted {Looted} (rounds arrived {FetchArrived}) nothing {NothingToFetch} head down {HeadDown} unsafe sources skipped {UnsafeSkipped} re-thinks {Asks} " +
            $"[{(WhyNot.Count == 0 ? "never asked" : string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value)))}]";
    }
}
