using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Dec;

namespace AshCombatCore
{
    // A companion that stays alive: a guard walks beside the figure it is
    // WITH, fights what bears on that figure, and does not chase a fleeing
    // enemy past its leash.
    internal static class Escort
    {
        internal const string Id = "core.escort";

        internal static long Ordered, Auto, Stations, Fights, Fires, Holds, Leashed, Ended, Handed;
        private static readonly Dictionary<string, long> EndWhy = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> WhyNot = new Dictionary<string, long>();
        private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

        // The escort off in one stroke: `ashcombatcore.noescort`.
        internal static readonly bool Off = File.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.noescort"));
        // `ashcombatcore.escortdebug`: every station move and fight, and why
        // not — so a play-test shows what stood watching and what did not.
        private static bool Debug => DevFiles.Exists(Path.Combine(Path.GetTempPath(), "ashcombatcore.escortdebug"));

        private sealed class Detail
        {
            public Agent Principal;
            public bool Ordered;          // a mod asked, not the automatic rule
            public double Since;          // clock when accepted
            public double LastThreat;     // clock of the last threat seen
            public Ascent.AI.Task Move;   // the station move that is standing
            public Vector3 MoveTo;
        }
        private static readonly Dictionary<Agent, Detail> Of = new Dictionary<Agent, Detail>();
        // Who is being chosen right now: Order() hands a task to the very
        // same guard, and that is not to be read as the player's order.
        private static readonly HashSet<Agent> Superseding = new HashSet<Agent>();
        // The guards per figure they are holding up, and when each guard was
        // last noted in the log.
        private static readonly Dictionary<Agent, List<Agent>> Details = new Dictionary<Agent, List<Agent>>();
        private static readonly Dictionary<Agent, double> Logged = new Dictionary<Agent, double>();

        internal static bool Has(Agent a) => !Off && a != null && Of.ContainsKey(a);
        internal static Agent PrincipalOf(Agent a) => !Off && a != null && Of.TryGetValue(a, out Detail d) ? d.Principal : null;

        // A colonist is a pawn with no group; a visiting group's members and
        // its animals have one.
        private static bool IsColonist(Agent a) => a.Group == null;
        private static string Who(Agent a) => a.Faction == FactionDecOf.Player
            ? a.ShortNameOrLabel : a.ShortNameOrLabel + " (" + Game.SideOf(a) + ")";

        // Planar metres — what a player reads off the map without climbing
        // the hill.
        private static double PlanarM(Vector3 p, Vector3 q)
        {
            double dx = p.X - q.X, dz = p.Z - q.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // One timebase for every escort interval: the game clock / 100.
        private static double Clock => Game.Now() / 100.0;

        // Whether a figure can take the next step of its owner's plan.
        private static string NotReady(Agent a) =>
            a == null || a.IsDeadOrDowned || !a.IsSpawned || a.Combat == null ? "down"
            : IsColonist(a) && !a.Combat.IsDrafted ? "not drafted"
            : Wounded.HoldsBack(a) || a.ActiveTask is TaskFlee ? "held back wounded, routing or fleeing"
            : MeleeBreak.Has(a) ? "breaking off a melee"
            : Search.Has(a) ? "clearing a building"
            : Withdrawal.Has(a)
                ? (Withdrawal.InAdvance(a) ? "advancing (a charge or a bound forward)" : "withdrawing")
            : CombatMedic.Has(a) ? "a medic at work"
            : Drag.Has(a) ? "dragging a friend"
            : null;

        private static string Gone(Agent p, Agent a)
        {
            if (p == null || !p.IsSpawned) return "the principal is gone";
            if (p.IsDeadOrDowned) return "the principal is down";
            if (a != null && p.Map != a.Map) return "the principal left the map";
            return null;
        }

        // A mod asks for an escort now; returns why not, or null.
        internal static string Order(object pawns, object principal)
        {
            if (Off) return "escort is off";
            var p = principal as Agent;
            if (p == null || Gone(p, null) != null) return "no one to escort";
            var list = pawns is Agent one ? new List<Agent> { one }
                : (pawns as System.Collections.IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
            var candidates = list.Where(a => a != null && !ReferenceEquals(a, p)).Distinct().ToList();
            var why = new List<string>();
            var able = new List<Agent>();
            foreach (var a in candidates)
            {
                string r = Game.SideOf(a) == Side.Hostile ? "a hostile (Rank and File's Screen the Captain guards their officers)"
                    : Of.TryGetValue(p, out Detail dt) && ReferenceEquals(dt.Principal, a) ? "it is escorting this one"
                    : NotReady(a);
                if (r != null) why.Add(Who(a) + " (" + r + ")"); else able.Add(a);
            }
            if (able.Count == 0)
                return "nobody able to escort " + Who(p) + (why.Count > 0 ? ": " + string.Join(", ", why) : "");
            double now = Clock;
            foreach (var a in able)
            {
                // A colonist's guard post, patrol and search stand down: the
                // escort is the order now.
                if (IsColonist(a)) { GuardPost.StandDown(a); Patrol.StandDown(a); Search.EndFor(a); }
                Join(a, p, true, now);
                Superseding.Add(a);
                try
                {
                    // A colonist busy with a task that is not ours is
                    // replanned; idle ones are skipped.
                    bool notOurTask = IsColonist(a)
                        && a.ActiveTask != null
                        && a.ActiveTask is not TaskCombatIdle
                        && !CoreTasks.Issued(a.ActiveTask);
                    if (notOurTask) a.RefreshActiveTask();
                }
                catch { }
                Hand(a);
                Superseding.Remove(a);
            }
            Ordered++;
            var names = string.Join(", ", able.Select(Who));
            CombatCoreMod.Log($"Escort: ordered by a mod — {names} escort {Who(p)}" + (why.Count > 0 ? "; not: " + string.Join(", ", why) : ""));
            return null;
        }

        // A mod ends the escort of the given pawns.
        internal static void EndFor(object pawns)
        {
            List<Agent> list = pawns is Agent one ? new List<Agent> { one }
                : (pawns as System.Collections.IEnumerable)?.OfType<Agent>().ToList() ?? new List<Agent>();
            foreach (var a in list.Where(x => x != null && Of.ContainsKey(x)).ToList())
                End(a, "ended by a mod");
        }

        private static void Join(Agent a, Agent p, bool ordered, double clock)
        {
            if (Of.ContainsKey(a)) Leave(a);
            Of[a] = new Detail { Principal = p, Ordered = ordered, Since = clock, LastThreat = clock };
            if (!Details.TryGetValue(p, out List<Agent> gs)) Details[p] = gs = new List<Agent>();
            gs.Add(a);
        }
        private static void Leave(Agent a)
        {
            if (!Of.TryGetValue(a, out Detail d)) return;
            Of.Remove(a);
            if (Details.TryGetValue(d.Principal, out List<Agent> gs)) { gs.Remove(a); if (gs.Count == 0) Details.Remove(d.Principal); }
        }
        private static void End(Agent a, string why)
        {
            if (!Of.TryGetValue(a, out Detail d)) return;
            Leave(a);
            Ended++;
            string key = string.Join(" ", why.Split(' ').Take(3));
            EndWhy[key] = EndWhy.GetValueOrDefault(key) + 1;
            CombatCoreMod.Log($"Escort: {Who(a)} stops escorting {(d.Principal != null ? Who(d.Principal) : "?")} — {why} (after {Clock - d.Since:0}s)");
            try
            {
                // Hand the man back: an NPC held or walking a station move of
                // ours, a colonist on a task of ours.
                if (a.IsSpawned && !a.IsDeadOrDowned && (a.Group != null
                        ? NpcPosture.IsHeld(a) || ReferenceEquals(a.ActiveTask, d.Move)
                        : CoreTasks.Issued(a.ActiveTask)))
                    a.RefreshActiveTask();
            }
            catch { }
        }

        // A guard's placement is held on its principal's ground, at most
        // 7 m off it.
        internal static void Clamp(Agent a, ref Fight.Placement p)
        {
            if (Off || a == null || !Of.TryGetValue(a, out Detail d) || d.Principal == null) return;
            Vector3 at = d.Principal.PositionWorld;
            p.Slot = new Pos(at.X, a.PositionWorld.Y, at.Z);
            p.MaxFromSlot = 7.0;
        }

        // The enemies in earshot of the principal that this guard could take.
        private static List<(Agent Enemy, Vector3 Pos)> Threats(Agent a, Agent p)
        {
            FactionManager fm = World.Active?.FactionManager;
            return Shelter.LastKnownOf(a.Faction)
                .Where(t => t.Item1 != null && !t.Item1.IsDeadOrDowned && t.Item1.IsSpawned
                    && t.Item1.Faction != null && fm != null
                    && fm.IsRelationshipHostile(a.Faction, t.Item1.Faction)
                    && PlanarM(t.Item2, p.PositionWorld) <= 40)
                .OrderBy(t => PlanarM(t.Item2, p.PositionWorld)).ToList();
        }

        // Where a guard stands: beside its principal, on the side the threat
        // comes from when there is one to be beside of.
        private static Vector3? Station(Agent a, Detail d, List<(Agent Enemy, Vector3 Pos)> threats)
        {
            var p = d.Principal;
            List<Agent> peers = Details.TryGetValue(p, out List<Agent> gs) ? gs : new List<Agent> { a };
            int slot = Math.Max(0, peers.IndexOf(a));
            double? fromThreat = threats.Count > 0
                ? Math.Atan2(threats[0].Pos.Z - p.PositionWorld.Z, threats[0].Pos.X - p.PositionWorld.X) : (double?)null;
            double bearing = EscortRules.Bearing(slot, peers.Count, fromThreat);
            foreach (double r in new[] { 3.0, 2.0, 4.0, 1.5 })
            {
                Vector3 world = new Vector3(
                    p.PositionWorld.X + (float)(Math.Cos(bearing) * r), p.PositionWorld.Y,
                    p.PositionWorld.Z + (float)(Math.Sin(bearing) * r)).ToMapSpace().ToWorldSpace();
                try { if (a.PathFinder.IsPathReachable(world, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent)) return world; }
                catch { }
            }
            return null;
        }

        // Which side of the line from the companion to the enemy a guard
        // stands on — a diagnostic. 0° is straight toward the enemy; 180 is
        // on the far side of the companion.
        private static string SideOfLine(Vector3 esc, Vector3 p, Vector3 enemy)
        {
            double ax = esc.X - p.X, az = esc.Z - p.Z, bx = enemy.X - p.X, bz = enemy.Z - p.Z;
            double la = Math.Sqrt(ax * ax + az * az), lb = Math.Sqrt(bx * bx + bz * bz);
            if (la < 0.3 || lb < 0.3) return "on top of it";
            double deg = Math.Acos(Math.Max(-1, Math.Min(1, (ax * bx + az * bz) / (la * lb)))) * 180 / Math.PI;
            return $"{deg:0}° off the line to it" + (deg <= 60 ? ", in between" : "");
        }

        // == The task the escort wants a man to be ==
        // Null: nothing it can take a step toward right now.
        internal static object Decide(object pawn)
        {
            if (Off || !(pawn is Agent a) || !Of.TryGetValue(a, out Detail d)) return null;
            try
            {
                Agent p = d.Principal;
                string gone = Gone(p, a);
                if (gone != null) { End(a, gone); return null; }
                if (IsColonist(a) && !Superseding.Contains(a) && CoreTasks.PlayersOrder(a)
                    && !ReferenceEquals(a.ActiveTask, d.Move))
                { End(a, "the player's order"); return null; }
                string blocked = NotReady(a);
                if (blocked != null)
                { Why(blocked); return null; }

                var threats = Threats(a, p);
                double clock = Clock;
                if (threats.Count > 0) d.LastThreat = clock;
                Vector3? station = Station(a, d, threats);
                double gap = PlanarM(a.PositionWorld, p.PositionWorld);
                double atStation = station.HasValue ? PlanarM(a.PositionWorld, station.Value) : 0;
                var charging = threats.FirstOrDefault(t => PlanarM(t.Enemy.PositionWorld, p.PositionWorld) <= 10).Enemy;
                var w = a.Inventory?.PrimaryWeapon;
                var fight = a.ActiveTask as TaskFight;
                var target = fight != null ? GuardPost.FightTarget(fight) as Agent : null;
                if (target == null || target.IsDeadOrDowned || !threats.Any(t => ReferenceEquals(t.Enemy, target)))
                    target = threats.Select(t => t.Enemy)
                        .OrderBy(e => e.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                        .FirstOrDefault(e => CanHit(a, e, w));
                bool clear = target != null && CanHit(a, target, w);

                var act = EscortRules.Decide(charging != null, clear, gap, atStation);
                if (act == EscortRules.Act.Station && gap > EscortRules.LeashM && threats.Count > 0) Leashed++;
                switch (act)
                {
                    case EscortRules.Act.Fight:
                        if (IsColonist(a))
                            return CanHit(a, charging, w) || !station.HasValue || atStation <= EscortRules.StationM ? null
                                : MoveTo(a, d, station.Value, "steps between " + Who(p) + " and " + Who(charging));
                        if (fight != null && ReferenceEquals(GuardPost.FightTarget(fight), charging)) return fight;
                        Fights++;
                        Note(a, $"goes for {Who(charging)}, {PlanarM(charging.PositionWorld, p.PositionWorld):0} m from {Who(p)} — on its ground (10 m)");
                        return new TaskFight(a, charging);

                    case EscortRules.Act.Fire:
                        if (IsColonist(a)) return null;
                        if (fight != null && ReferenceEquals(GuardPost.FightTarget(fight), target)) return fight;
                        Fires++;
                        Note(a, $"fires from its station on {Who(target)} ({PlanarM(target.PositionWorld, a.PositionWorld):0} m) — no walking away from {Who(p)}");
                        return new TaskFight(a, target);

                    case EscortRules.Act.Station:
                        if (!station.HasValue) { Why("no station it can reach"); return IsColonist(a) ? null : NpcPosture.HoldTask(a); }
                        return MoveTo(a, d, station.Value, gap > EscortRules.LeashM
                            ? $"past its leash ({gap:0} m from {Who(p)}): back to it" : null);

                    default:
                        if (IsColonist(a)) return null;
                        if (NpcPosture.IsHeld(a)) return a.ActiveTask;
                        Holds++;
                        return NpcPosture.HoldTask(a);
                }
            }
            catch (Exception e) { CombatCoreMod.Log("escort decide failed: " + e.Message); return null; /* never break the guard's decisions */ }
        }

        private static bool CanHit(Agent a, Agent e, Weapon w)
        {
            Vector3 point = default;
            try { return a.Attack != null && e != null && a.Attack.CanAttackTarget(e, ref point, w, true); }
            catch { return false; }
        }

        // Walk the station: one move standing at a time, retargeted only when
        // the station itself moves.
        private static Ascent.AI.Task MoveTo(Agent a, Detail d, Vector3 to, string why)
        {
            if (d.Move != null && ReferenceEquals(a.ActiveTask, d.Move) && PlanarM(d.MoveTo, to) <= 2) return d.Move;
            var move = new TaskMove(a, to, false, false);
            if (!move.CanComplete()) { Why("station move can't complete"); return null; }
            d.Move = move;
            d.MoveTo = to;
            Stations++;
            if (why != null) Note(a, why);
            return move;
        }

        private static void Note(Agent a, string what)
        {
            double now = Clock;
            if (Logged.TryGetValue(a, out double t) && now - t < 10 && now >= t) return;
            if (Logged.Count > 300) Logged.Clear();
            Logged[a] = now;
            CombatCoreMod.Log($"Escort: {Who(a)} " + what);
        }

        // Hand the man the task: an NPC's is set through the standing-order
        // seam while the decision says so — and only then, because the seam
        // consults this class.
        private static void Hand(Agent a)
        {
            try
            {
                if (a.Group != null)
                {
                    var t = Decide(a) as Ascent.AI.Task;
                    // The same walk is a DIFFERENT instance each decision, so
                    // "already walking to the station" is IsEquivalent's job,
                    // not ReferenceEquals alone.
                    if (t == null || (a.ActiveTask != null && (ReferenceEquals(a.ActiveTask, t) || t.IsEquivalent(a.ActiveTask)))) return;
                    NpcHandoff.Set(a, t);
                    try { a.RefreshActiveTask(); }
                    finally { NpcHandoff.Clear(a); }
                    Handed++;
                }
                else if (a.ActiveTask == null || a.ActiveTask is TaskCombatIdle || CoreTasks.Issued(a.ActiveTask))
                    // A colonist's task is theirs unless it is idle or one of ours.
                    a.RefreshActiveTask();
            }
            catch { }
        }

        // == The long clock ==
        internal static void FrameTick()
        {
            if (Off) return;
            try
            {
                double clock = Clock;
                if (clock - _last < 1 && clock >= _last) return;
                _last = clock;
                DevOrder();
                Map map = World.Active?.ActiveMap;
                if (map == null) return;
                AutoDetails(map, clock);
                if (Debug && Of.Count > 0 && (clock - _lastTrace >= 5 || clock < _lastTrace))
                {
                    _lastTrace = clock;
                    CombatCoreMod.Log("Escort trace: " + string.Join("; ", Of.Select(kv =>
                    {
                        Agent g = kv.Key; Detail dt = kv.Value;
                        var ts = Threats(g, dt.Principal);
                        Vector3? st = Station(g, dt, ts);
                        return $"{Who(g)} {PlanarM(g.PositionWorld, dt.Principal.PositionWorld):0.0} m from {Who(dt.Principal)}, {(st.HasValue ? PlanarM(g.PositionWorld, st.Value).ToString("0.0") : "?")} m off station, {ts.Count} known enemy near" + (ts.Count > 0 ? $" (nearest {PlanarM(ts[0].Pos, dt.Principal.PositionWorld):0} m from it, escort {SideOfLine(g.PositionWorld, dt.Principal.PositionWorld, ts[0].Pos)})" : "") + $", task {g.ActiveTask?.GetType().Name ?? "-"}";
                    })));
                }
                foreach (Agent a in Of.Keys.ToList())
                {
                    if (!Of.TryGetValue(a, out Detail d)) continue;
                    if (a == null || !a.IsSpawned || a.IsDeadOrDowned) { End(a, "the escort is down"); continue; }
                    string gone = Gone(d.Principal, a);
                    if (gone != null) { End(a, gone); continue; }
                    if (IsColonist(a) && !a.Combat.IsDrafted) { End(a, "undrafted"); continue; }
                    if (Threats(a, d.Principal).Count > 0) d.LastThreat = clock;
                    if (EscortRules.Over(false, d.Ordered, clock - d.LastThreat))
                    { End(a, "no enemy near for 20s"); continue; }
                    // A station move still under way to a station that has not
                    // moved is left to run.
                    if (d.Move != null && ReferenceEquals(a.ActiveTask, d.Move)
                        && PlanarM(a.PositionWorld, d.MoveTo) > 0.5)
                    {
                        Vector3? now = Station(a, d, Threats(a, d.Principal));
                        if (now.HasValue && PlanarM(now.Value, d.MoveTo) <= 2) continue;
                    }
                    Hand(a);
                }
            }
            catch (Exception e) { CombatCoreMod.Log("escort tick failed: " + e.Message); /* a mod must not break the loop */ }
        }

        // A visiting group's members taking shelter get escorts from the
        // group's free gunmen with ammunition, nearest first; how many each
        // gets is EscortRules.Assign, so it can be proved without a world.
        // This is the walk over a live map.
        private static void AutoDetails(Map map, double clock)
        {
            bool dbg = Debug && (clock - _lastGroupTrace >= 5 || clock < _lastGroupTrace);
            foreach (var grp in map.GetSpawnedEntities<Agent>()
                .Where(x => x.Group != null && !x.IsDeadOrDowned).GroupBy(x => x.Group))
            {
                Side side = Game.SideOf(grp.First());
                if (side != Side.Ally && side != Side.Neutral) continue;
                var sheltering = grp.Where(x => Shelter.Sheltering(x) && !Of.ContainsKey(x)).ToList();
                if (dbg)
                    CombatCoreMod.Log($"Escort trace: {side} group of {grp.Count()} — sheltering {sheltering.Count}; "
                        + string.Join(", ", grp.Select(x => x.ShortNameOrLabel + " "
                            + (x.Inventory?.PrimaryWeapon?.WeaponDec?.DecName ?? "unarmed")
                            + (x.Inventory?.PrimaryWeapon is Weapon ww && ww.WeaponDec.IsRanged ? (ww.HasAmmoAvailable ? " (ammo)" : " (NO ammo)") : "")
                            + (NotReady(x) is string nr ? " [" + nr + "]" : ""))));
                if (sheltering.Count == 0) continue;
                var guns = grp.Where(x => !Of.ContainsKey(x) && !Shelter.Sheltering(x) && NotReady(x) == null
                    && !Details.ContainsKey(x)
                    && x.Inventory?.PrimaryWeapon is Weapon w && w.WeaponDec.IsRanged && w.HasAmmoAvailable).ToList();
                if (guns.Count == 0) { Why("a visiting group: no gunman with ammunition free"); continue; }
                var needy = sheltering.Where(x => !Details.TryGetValue(x, out var gs) || gs.Count < EscortRules.MaxPerPrincipal).ToList();
                if (needy.Count == 0) continue;
                int[] plan = EscortRules.Assign(needy.Count, guns.Count);
                for (int i = 0; i < needy.Count; i++)
                {
                    Agent p = needy[i];
                    int have = Details.TryGetValue(p, out var g) ? g.Count : 0;
                    var mine = guns.OrderBy(f => f.PositionWorld.DistanceSquaredTo(p.PositionWorld))
                        .Take(Math.Max(0, plan[i] - have)).ToList();
                    if (mine.Count == 0) continue;
                    foreach (var a in mine) { guns.Remove(a); Join(a, p, false, clock); Auto++; }
                    CombatCoreMod.Log($"Escort: {string.Join(", ", mine.Select(Who))} escort {Who(p)} — it has no gun and is taking shelter; they keep beside it, fight what comes for it, no chasing past 14 m");
                    foreach (var a in mine) Hand(a);
                }
            }
            if (dbg) _lastGroupTrace = clock;
        }

        // The report the run keeps: how many guards stood with how many
        // companions, and the step not taken when there was nothing to take
        // one toward.
        internal static string Report() => $"escort{(Off ? " (OFF)" : "")}: ordered {Ordered} a side's own {Auto} escorting now {Of.Count} (of {Details.Count} principal(s)) " +
            $"to station {Stations} fought on the ground {Fights} fired from station {Fires} held {Holds} back from the leash {Leashed} handed {Handed} " +
            $"ended {Ended} [{string.Join(", ", EndWhy.Select(kv => kv.Key + " " + kv.Value))}] [not: {string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value))}]";

        // == Dev seam == (same shape as Bubble/Patrol/GuardPost's)
        private static readonly string DevFile = Path.Combine(Path.GetTempPath(), "ashcombatcore.escortdev");
        private static void DevOrder()
        {
            try
            {
                if (!DevFiles.Exists(DevFile)) return;
                string line = File.ReadAllText(DevFile).Trim();
                File.Delete(DevFile);
                if (line == "end") { foreach (var a in Of.Keys.ToList()) End(a, "dev: end"); return; }
                if (line == "visitorgun") { DevVisitorGun(); return; }
                string[] sp = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (sp.Length < 2) { CombatCoreMod.Log("DEV escort: want \"<principal> <escort,escort…>\""); return; }
                var all = World.Active?.ActiveMap?.GetSpawnedEntities<Agent>().ToList() ?? new List<Agent>();
                Agent By(string n) => all.FirstOrDefault(x => string.Equals(x.ShortNameOrLabel, n.Trim(), StringComparison.OrdinalIgnoreCase));
                Agent p = By(sp[0]);
                var who = sp[1].Split(',').Select(By).Where(x => x != null).ToList();
                string err = p == null ? "no principal " + sp[0] : Order(who, p);
                CombatCoreMod.Log("DEV escort " + line + ": " + (err ?? "ordered"));
            }
            catch (Exception e) { CombatCoreMod.Log("DEV escort failed: " + e.Message); }
        }

        // Give a visiting group that has no gun yet a HuntingRifle and
        // ammunition, to test the escort against.
        private static void DevVisitorGun()
        {
            Map map = World.Active?.ActiveMap;
            if (map == null) return;
            var hr = Database<WeaponDec>.Get("HuntingRifle");
            foreach (var grp in map.GetSpawnedEntities<Agent>().Where(x => x.Group != null && !x.IsDeadOrDowned)
                .GroupBy(x => x.Group))
            {
                Side side = Game.SideOf(grp.First());
                if (side != Side.Ally && side != Side.Neutral) continue;
                if (grp.Any(x => x.Inventory?.PrimaryWeapon is Weapon w && w.WeaponDec.IsRanged))
                { CombatCoreMod.Log($"DEV escort: {side} group already has a gun"); continue; }
                Agent a = grp.First();
                if ((hr?.MakeEntity() as Weapon) is not Weapon w2 || !a.Inventory.TryEquipWeapon(w2, WeaponSlot.Primary, false))
                { CombatCoreMod.Log("DEV escort: could not arm " + a.ShortNameOrLabel); continue; }
                w2.FillAmmo();
                if (hr.Ammo?.MakeEntity() is Item ammo) { ammo.StackCount = 20; a.Inventory.TryAddToInventory(ammo, 20, false); }
                CombatCoreMod.Log($"DEV escort: {Who(a)} armed with a HuntingRifle ({w2.HasAmmoAvailable})");
            }
        }

        private static double _last, _lastTrace, _lastGroupTrace;
    }
}
