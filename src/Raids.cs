/*
 * Runs a raid planner for hostile groups on the home map, throttled to run at most every half
 * clock unit. FrameTick turns each hostile group guarding an area a colonist stands in into a
 * Raid, with a plan fixed at the start, then steps its phase each tick until the group pulls out
 * through Leave. Decide is the per-agent side: while a raid is searching or looting, it hands a
 * raider a move, pick-up or loot task, or null to leave the choice to the game. The Active,
 * Requested and Claimed tables and the counters are static and shared by all raids. Other code
 * reads state through small queries such as Raiding, SpreadsOut and Report.
 */
using System.Linq;
using Ascent.Engine;

namespace AshCombatCore;

internal static class Raids
{
    internal const string Id = "core.raid_plans";

    /// <summary>
    /// Read once, when the type is first used: if the marker file exists in the temp folder, every
    /// entry point returns early, so raid planning stays off until restart.
    /// </summary>
    internal static readonly bool Off = System.IO.File.Exists(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.noraids"));

    // Leave an override here and the mod PLANS it: Probe | Assault | LootAndRun | Siege.
    private static readonly RaidRules.Plan? DevPlan = ReadDevPlan();
    /// <summary>
    /// Tallies pull-outs by the text of their reason before any colon, for Report.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, long> LeaveWhy = new();

    /// <summary>
    /// Raid clock values (Game.Now() over 100) of the last throttled tick and of the last dev
    /// trace.
    /// </summary>
    private static double _lastTick, _lastTrace;
    /// <summary>
    /// One-shot flags, so the not-home-map notice and the first-tick log are each written once per
    /// run.
    /// </summary>
    private static bool _toldNotHome, _toldTick;

    private static RaidRules.Plan? ReadDevPlan()
    {
        // A missing file, unreadable text or an unknown name gives null, which leaves the plan to
        // chance.
        try
        {
            var f = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.raidplan");
            // Text is trimmed and matched case-insensitively, so " siege\n" parses as Siege.
            if (DevFiles.Exists(f) && System.Enum.TryParse<RaidRules.Plan>(
                System.IO.File.ReadAllText(f).Trim(), true, out var p))
                return p;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Shared source for the roll that picks a plan when neither a mod nor the dev file chose one.
    /// </summary>
    private static readonly System.Random Roll = new();

    /// <summary>
    /// Per-raid record kept in Active; all times in it are on the raid clock.
    /// </summary>
    class Raid
    {
        public RaidRules.Plan Plan;           // a mod may change this mid-raid
        public RaidRules.Phase Phase;
        /// <summary>
        /// Living count when the raid began; losses are measured against it.
        /// </summary>
        public int Size;
        /// <summary>
        /// Since is the raid's start time; PhaseSince is reset by every Enter and by Leave.
        /// </summary>
        public double Since, PhaseSince;
        /// <summary>
        /// NaN until the group first knows of an enemy; NaN checks below mean "never had contact".
        /// </summary>
        public double FirstContact = double.NaN, LastContact = double.NaN;
        /// <summary>
        /// The guard area the group held when the raid began, taken as the colony's ground even
        /// after a siege moves the objective's bounds.
        /// </summary>
        public Ascent.Engine.AabbI Area;
        /// <summary>
        /// Snapshot of the living members at the start, used only to name who is missing on
        /// pull-out.
        /// </summary>
        public System.Collections.Generic.List<Ascent.Entities.Agent> Roster = new();
        /// <summary>
        /// Search spots visited or found unreachable; never cleared, so a raid does not revisit
        /// them.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<Godot.Vector3I> Searched = new();
        /// <summary>
        /// Each searcher's current move task and the spot it targets; cleared on every phase
        /// change.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<Ascent.Entities.Agent, (Ascent.AI.Task, Godot.Vector3I)> Going = new();
        /// <summary>
        /// Hauls per raider; -1 marks a raider that has stopped looting for good.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<Ascent.Entities.Agent, int> Trips = new();
        // The loot task each raider is on, with what it was carrying when it set off; Hauls
        // counts the runs that ended with more in its inventory.
        public readonly System.Collections.Generic.Dictionary<Ascent.Entities.Agent, (Ascent.AI.Task, int)> LootTask = new();
        /// <summary>
        /// Runs by this raid that ended with the raider carrying more.
        /// </summary>
        public int Hauls;
        // Failed loot runs per raider; enough of them and it stops looting.
        public readonly System.Collections.Generic.Dictionary<Ascent.Entities.Agent, int> Fails = new();
        /// <summary>
        /// True when the plan came from SetPlan, before or during the raid.
        /// </summary>
        public bool SetByMod;
    }

    /// <summary>
    /// Raids in progress, keyed by group; an entry stays through Leaving until the group is gone or
    /// has nobody standing.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Ascent.Maps.AgentGroup, Raid> Active = new();

    // Plans set by a mod for a group that is not a raid yet; taken when it becomes one.
    private static readonly System.Collections.Generic.Dictionary<Ascent.Maps.AgentGroup, RaidRules.Plan> Requested = new();

    // One raider per item or body. A claim lapses after 30 s, or when its holder goes down.
    private static readonly System.Collections.Generic.Dictionary<object, (Ascent.Entities.Agent by, double at)> Claimed = new();

    /// <summary>
    /// Hauls across all raids since start.
    /// </summary>
    internal static long HaulsTotal;

    private static string Name(Ascent.Maps.AgentGroup g)
    {
        // The first non-null agent leads the label; a null list gives "?".
        var lead = g.Agents?.FirstOrDefault(x => x != null);
        // Reads like "faction raid (lead +n)"; with 4 agents that is +3, and a null list counts as
        // 1, giving +0.
        return $"{g.Faction?.DecName ?? "?"} raid ({lead?.ShortNameOrLabel ?? "?"} +{System.Math.Max(0, (g.Agents?.Count ?? 1) - 1)})";
    }

    /// <summary>
    /// Returns null on success, or a message saying why the plan was refused.
    /// </summary>
    internal static string SetPlan(object group, string plan)
    {
        if (group is not Ascent.Maps.AgentGroup g) return "not an AgentGroup";
        if (!System.Enum.TryParse<RaidRules.Plan>(plan, true, out var p))
            return $"no plan '{plan}' (Probe, Assault, LootAndRun, Siege)";
        // A group that is a raid already switches at once; otherwise the plan waits in Requested
        // for Begin.
        if (Active.TryGetValue(g, out var r))
        {
            if (r.Phase == RaidRules.Phase.Leaving) return "already leaving";
            var was = r.Plan;
            r.Plan = p;
            r.SetByMod = true;
            // Off a siege the group goes back to the colony's ground; onto one it digs in out from it.
            if (was == RaidRules.Plan.Siege && p != was && g.Objective is Ascent.AI.Objective_GuardArea post) post.Bounds = r.Area;
            // BeginSiege does not use its colonist list, so null is passed here.
            if (p == RaidRules.Plan.Siege && p != was) BeginSiege(g, r, Ascent.Worlds.World.Active?.ActiveMap, null);
            // If the new start phase equals the current one, Enter does nothing, because its
            // reason is not "start".
            Enter(g, r, StartPhase(p), "plan set by a mod");
        }
        else Requested[g] = p;
        return null;
    }

    /// <summary>
    /// Gives "Plan/Phase", such as "Siege/Siege", or null when the group is no raid.
    /// </summary>
    internal static string PlanOf(object group) =>
        group is Ascent.Maps.AgentGroup g && Active.TryGetValue(g, out var r) ? $"{r.Plan}/{r.Phase}" : null;

    /// <summary>
    /// Siege starts dug in, LootAndRun goes straight to looting, and Probe and Assault both start
    /// in Approach.
    /// </summary>
    private static RaidRules.Phase StartPhase(RaidRules.Plan p) => p switch
    {
        RaidRules.Plan.Siege => RaidRules.Phase.Siege,
        RaidRules.Plan.LootAndRun => RaidRules.Phase.Loot,
        _ => RaidRules.Phase.Approach,
    };

    private static bool HostileToColony(Ascent.Worlds.FactionDec f)
    {
        try
        {
            // Any exception, for instance with no active world, counts as not hostile.
            return f != null && f != Ascent.Worlds.FactionDecOf.Player &&
                Ascent.Worlds.World.Active.FactionManager.IsRelationshipHostile(f, Ascent.Worlds.FactionDecOf.Player);
        }
        catch { return false; }
    }

    /// <summary>
    /// Standing members only: spawned, not dead and not downed; a null list gives none.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Ascent.Entities.Agent> Living(Ascent.Maps.AgentGroup g) =>
        (g.Agents ?? new()).Where(a => a != null && a.IsSpawned && !a.IsDeadOrDowned);

    // Fleeing and routing are already leaving.
    private static bool Routing(Ascent.Entities.Agent a) =>
        Wounded.IsRouting(a) || a.ActiveTask is Ascent.AI.TaskFlee;

    /// <summary>
    /// Counts people by primary weapon: ranged, melee, or none; an exception while reading the
    /// weapon counts as unarmed.
    /// </summary>
    private static (int ranged, int melee, int unarmed) Arms(System.Collections.Generic.IEnumerable<Ascent.Entities.Agent> who)
    {
        int r = 0, m = 0, u = 0;
        foreach (var a in who)
        {
            Ascent.Entities.Weapon w = null;
            try { w = a.Inventory?.PrimaryWeapon; } catch { }
            if (w == null) u++; else if (w.WeaponDec.IsRanged) r++; else m++;
        }
        return (r, m, u);
    }

    /// <summary>
    /// Standing colonists of the player faction, rebuilt on each tick.
    /// </summary>
    private static System.Collections.Generic.List<Ascent.Entities.Human> Colonists(Ascent.Maps.Map map) =>
        map.GetSpawnedEntities<Ascent.Entities.Human>()
           .Where(h => h.Faction == Ascent.Worlds.FactionDecOf.Player && !h.IsDeadOrDowned).ToList();

    // A raid is a hostile group guarding an area that a colonist stands in.
    private static bool IsRaid(Ascent.Maps.AgentGroup g, Ascent.Maps.Map map,
        System.Collections.Generic.List<Ascent.Entities.Human> colonists)
    {
        // Only a guard objective that is not already leaving can start a raid.
        if (g.Objective is not Ascent.AI.Objective_GuardArea area || area.IsLeaving) return false;
        if (!HostileToColony(g.Faction) || colonists.Count == 0) return false;
        // A camp set up outside is not a raid.
        if (GuardPost.WasCamp(g)) return false;
        // A group with no standing Human, only other agents, is never a raid.
        if (!Living(g).Any(a => a is Ascent.Entities.Human)) return false;
        // Colony area widened 5 tiles each way on X and Z; with Flat clamping height, a colonist
        // on any floor above or below still counts.
        var b = Grow(area.Bounds, 5);
        return colonists.Any(c => b.HasPoint(Flat(c.PositionWorld.ToMapSpace(), b)));
    }

    /// <summary>
    /// Widens on X and Z only; position (10,0,10) size (20,4,20) grown by 5 gives (5,0,5) size
    /// (30,4,30).
    /// </summary>
    private static Ascent.Engine.AabbI Grow(Ascent.Engine.AabbI b, int by) =>
        new(b.Position - new Godot.Vector3I(by, 0, by), b.Size + new Godot.Vector3I(2 * by, 0, 2 * by));

    /// <summary>
    /// Clamps Y into the box's levels, from Position.Y to End.Y-1, so only X and Z decide
    /// containment.
    /// </summary>
    private static Godot.Vector3I Flat(Godot.Vector3I p, Ascent.Engine.AabbI b) =>
        new(p.X, System.Math.Max(b.Position.Y, System.Math.Min(b.End.Y - 1, p.Y)), p.Z);

    /// <summary>
    /// Whether a world position lies in the box, widened by grow tiles, ignoring height.
    /// </summary>
    private static bool InArea(Ascent.Engine.AabbI b, Godot.Vector3 w, int grow = 0)
    {
        var m = Grow(b, grow);
        return m.HasPoint(Flat(w.ToMapSpace(), m));
    }

    internal static void FrameTick()
    {
        // Called each frame; everything below is in a try so one bad group cannot stop the loop
        // from being called again.
        if (Off) return;
        try
        {
            var world = Ascent.Worlds.World.Active;
            var map = world?.ActiveMap;
            if (map == null) return;
            if (!_toldTick)
            {
                _toldTick = true;
                CombatCoreMod.Log($"raid plans: first tick, groups {map.AgentGroupManager?.Groups?.Count ?? -1}, home {map == world.HomeMap}");
            }
            // Raids are planned only on the home map; with a dev plan set, the reason is logged
            // once.
            if (map != world.HomeMap)
            {
                if (DevPlan != null && !_toldNotHome)
                {
                    _toldNotHome = true;
                    CombatCoreMod.Log($"Raid trace: the active map is not the home map (home {world.HomeMap?.GetHashCode()}, active {map.GetHashCode()})");
                }
                return;
            }
            var clock = Game.Now() / 100.0;
            // Runs at most every 0.5 clock units; if the clock went backwards, the tick runs and
            // resets _lastTick.
            if (clock - _lastTick < 0.5 && clock >= _lastTick) return;
            _lastTick = clock;

            var colonists = Colonists(map);
            var groups = (map.AgentGroupManager?.Groups?.ToList()) ?? new System.Collections.Generic.List<Ascent.Maps.AgentGroup>();

            // A raid whose group is gone or has nobody left standing is over.
            foreach (var g in Active.Keys.Where(k => !groups.Contains(k) || !Living(k).Any()).ToList())
            {
                var r = Active[g];
                var fled = r.Phase == RaidRules.Phase.Leaving;
                // Only raids that were already leaving count as gone off the map; a wiped-out raid
                // is just dropped.
                if (fled) Gone++;
                CombatCoreMod.Log(fled
                    ? $"Raid: {r.Plan} raid — off the map after {clock - r.PhaseSince:0}s leaving"
                    : $"Raid: {Name(g)} — nobody left standing");
                Active.Remove(g);
            }

            foreach (var g in groups)
            {
                if (!Active.TryGetValue(g, out var r))
                {
                    // Dev-plan trace of every non-player group that is not a raid, at most every
                    // 10 clock units, since _lastTrace is only advanced at the end of the tick.
                    if (DevPlan != null && clock - _lastTrace > 10 && g.Faction != Ascent.Worlds.FactionDecOf.Player)
                        CombatCoreMod.Log($"Raid trace: group {g.Faction?.DecName} objective {g.Objective?.GetType().Name} hostile {HostileToColony(g.Faction)} living {Living(g).Count()} " +
                            $"bounds {(g.Objective != null ? g.Objective.Bounds.Position + "+" + g.Objective.Bounds.Size : "-")} colonists {string.Join(",", colonists.Select(c => c.PositionWorld.ToMapSpace()))} home {map == Ascent.Worlds.World.Active.HomeMap}");
                    // A new raid is stepped on the same tick it begins.
                    if (!IsRaid(g, map, colonists)) continue;
                    r = Begin(g, map, colonists, clock);
                }
                // Leaving is final here.
                if (r.Phase != RaidRules.Phase.Leaving) Step(g, r, map, colonists, clock);
            }
            if (DevPlan != null && clock - _lastTrace > 10)
            {
                _lastTrace = clock;
            }
        }
        catch (System.Exception e) { CombatCoreMod.Log($"raid tick failed: {e.Message}"); }
    }

    private static Raid Begin(Ascent.Maps.AgentGroup g, Ascent.Maps.Map map,
        System.Collections.Generic.List<Ascent.Entities.Human> colonists, double clock)
    {
        // Group and colony are rated by weapon mix; RaidRules turns the two strengths into a ratio
        // used by the plan roll.
        var (ar, am, au) = Arms(Living(g));
        var (cr, cm, cu) = Arms(colonists);
        var ratio = RaidRules.Ratio(RaidRules.Strength(ar, am, au), RaidRules.Strength(cr, cm, cu));
        // The request is taken and dropped here, so it applies to this raid only.
        var requested = Requested.TryGetValue(g, out var asked);
        Requested.Remove(g);
        // A mod's request wins over the dev file, which wins over a roll on the ratio.
        var plan = requested ? asked : (DevPlan ?? RaidRules.Choose(ratio, Roll.NextDouble()));
        // The cast is sound because IsRaid only accepts a guard-area objective.
        var r = new Raid
        {
            Plan = plan, Size = Living(g).Count(), Roster = Living(g).ToList(),
            Since = clock, Area = ((Ascent.AI.Objective_GuardArea)g.Objective).Bounds,
            SetByMod = requested,
        };
        Active[g] = r;
        Begun++;
        switch (plan)
        {
            case RaidRules.Plan.Probe: ProbePlans++; break;
            case RaidRules.Plan.Assault: AssaultPlans++; break;
            case RaidRules.Plan.LootAndRun: LootAndRunPlans++; break;
            // Siege is the only plan left after the three cases above.
            default: SiegePlans++; break;
        }
        CombatCoreMod.Log($"Raid: {Name(g)} on the colony — plan {plan}{(requested ? " (set by a mod)" : DevPlan != null ? " (dev file)" : "")}: {ar} gun(s) {am} blade(s) {au} unarmed vs the colony's {cr}/{cm}/{cu} (strength ratio {ratio:0.00})");
        // "start" makes Enter run even if the default phase equals the start phase, and it keeps
        // the phase change out of the log.
        Enter(g, r, StartPhase(plan), "start");
        // Siege moves the objective's bounds only after the Raid holds the colony area, so r.Area
        // stays the colony's ground.
        if (plan == RaidRules.Plan.Siege) BeginSiege(g, r, map, colonists);
        return r;
    }

    private static void Enter(Ascent.Maps.AgentGroup g, Raid r, RaidRules.Phase p, string why)
    {
        // Re-entering the current phase is a no-op, so a repeated "contact" does not reset
        // PhaseSince.
        if (r.Phase == p && why != "start") return;
        r.Phase = p;
        r.PhaseSince = Game.Now() / 100.0;
        // Dropping Going and LootTask means a search or loot run still under way is neither
        // counted as a haul nor as a failure.
        r.Going.Clear();
        r.LootTask.Clear();
        if (why != "start") CombatCoreMod.Log($"Raid: {Name(g)} ({r.Plan}) → {p} ({why})");
        if (p == RaidRules.Phase.Search) Searches++;
        // Each standing member not in a fight or attack re-chooses its task so it acts on the new
        // phase at once.
        foreach (var a in Living(g))
            try { if (a.ActiveTask is not Ascent.AI.TaskFight && a.Attack?.IsAttacking != true) a.RefreshActiveTask(); }
            catch { }
    }

    private static void Step(Ascent.Maps.AgentGroup g, Raid r, Ascent.Maps.Map map,
        System.Collections.Generic.List<Ascent.Entities.Human> colonists, double clock)
    {
        // Routing members count as lost: with Size 6, two down and one fleeing, alive is 3 and
        // lost is 3.
        var alive = Living(g).Count(a => !Routing(a));
        var lost = System.Math.Max(0, r.Size - alive);
        // Every plan pulls out once its losses are too high.
        if (RaidRules.PullsOut(r.Plan, r.Size, lost))
        {
            PulledOut++;
            // Who is missing, and whether down, gone or running.
            var missing = string.Join(", ", r.Roster.Where(a => a != null &&
                (!a.IsSpawned || a.IsDeadOrDowned || Routing(a)))
                .Select(a => a.ShortNameOrLabel + (a.IsDeadOrDowned ? " down" : !a.IsSpawned ? " gone" : " running")));
            Leave(g, r, map, $"losses mount: {lost} of {r.Size} lost ({missing})");
            return;
        }
        // With nobody standing and losses not enough to pull out, there is nothing to step.
        if (alive == 0) return;

        // Contact means the group knows of an enemy.
        var engaging = false;
        // An exception reading known enemies counts as no contact.
        try { engaging = g.KnownEnemies.Count > 0; } catch { }
        if (engaging)
        {
            if (double.IsNaN(r.FirstContact)) r.FirstContact = clock;
            r.LastContact = clock;
        }
        // Infinity when there was never contact, so the quiet test below passes at once.
        var quiet = double.IsNaN(r.LastContact) ? double.PositiveInfinity : clock - r.LastContact;
        var settled = clock - r.PhaseSince;

        // A raid that never finds a colonist gives up.
        if (double.IsNaN(r.FirstContact) && r.Phase != RaidRules.Phase.Siege &&
            r.Phase != RaidRules.Phase.Loot && clock - r.Since > 300)
        { Leave(g, r, map, "found nobody"); return; }

        switch (r.Plan)
        {
            // Probe always ends in Leave: a set time after first contact, or after the approach
            // time with none.
            case RaidRules.Plan.Probe:
                // Leave a fixed time after first contact, or after a while without any.
                if (!double.IsNaN(r.FirstContact) && clock - r.FirstContact >= RaidRules.ProbeContactS)
                { Leave(g, r, map, "probed the defence for 30s"); return; }
                if (double.IsNaN(r.FirstContact) && clock - r.Since >= RaidRules.ApproachS)
                { Leave(g, r, map, "probed and found nobody"); return; }
                // Otherwise a probe only moves to Fight; it never searches or loots.
                if (engaging) Enter(g, r, RaidRules.Phase.Fight, "contact");
                break;
            case RaidRules.Plan.LootAndRun:
                // Resistance ends it once there is a haul to run with.
                if (engaging && r.Hauls > 0)
                { Leave(g, r, map, $"got {r.Hauls} haul(s) and met resistance — runs with it"); break; }
                if (LootDone(g, r, clock))
                    Leave(g, r, map, r.Hauls > 0 ? $"got what it came for ({r.Hauls} haul(s))" : "nothing worth taking");
                break;
            case RaidRules.Plan.Siege:
                if (r.Phase == RaidRules.Phase.Siege)
                {
                    // The siege holds until SiegeS has passed since it began.
                    if (settled < RaidRules.SiegeS) break;
                    // After the siege: storm the colony, or leave.
                    var colonyDown = map.GetSpawnedEntities<Ascent.Entities.Human>()
                        .Count(h => h.Faction == Ascent.Worlds.FactionDecOf.Player && h.IsDeadOrDowned)
                        + map.GetSpawnedEntities<Ascent.Entities.Corpse>().Count(c => c.Owner?.Faction == Ascent.Worlds.FactionDecOf.Player);
                    if (RaidRules.AfterSiege(colonyDown, lost) == RaidRules.After.Assault)
                    {
                        SiegeAssaults++;
                        // The objective goes back to the colony's area, and from here on the raid
                        // runs as a plain Assault.
                        if (g.Objective is Ascent.AI.Objective_GuardArea sg) sg.Bounds = r.Area;
                        r.Plan = RaidRules.Plan.Assault;
                        Enter(g, r, RaidRules.Phase.Approach, $"siege over, {colonyDown} of the colony down — storms it");
                        break;
                    }
                    Leave(g, r, map, "siege over, the colony held"); break;
                }
                // A siege plan not in its Siege phase steps like Assault.
                goto default;
            default:
                // Any contact drops Approach, Search or Loot back into Fight.
                if (engaging) { Enter(g, r, RaidRules.Phase.Fight, "contact"); break; }
                var inColony = Living(g).Any(a => InArea(r.Area, a.PositionWorld));
                // Search starts only once a member is inside the colony area, quiet has lasted
                // QuietS and the phase is at least 15 units old.
                if ((r.Phase == RaidRules.Phase.Fight || r.Phase == RaidRules.Phase.Approach) && inColony &&
                    quiet >= RaidRules.QuietS && settled >= 15)
                { Enter(g, r, RaidRules.Phase.Search, double.IsInfinity(quiet) ? "in the colony, nobody in sight" : "quiet for 15s"); break; }
                // Search gives way to Loot after SearchS, then Loot ends the raid once LootDone
                // holds.
                if (r.Phase == RaidRules.Phase.Search && settled >= RaidRules.SearchS)
                { Enter(g, r, RaidRules.Phase.Loot, "searched 60s, found nobody"); break; }
                if (r.Phase == RaidRules.Phase.Loot && LootDone(g, r, clock))
                { Leave(g, r, map, r.Hauls > 0 ? $"looted {r.Hauls} haul(s)" : "nothing left to take"); break; }
                break;
        }
    }

    private static bool LootDone(Ascent.Maps.AgentGroup g, Raid r, double clock)
    {
        // Done when LootS has passed since the phase began.
        if (clock - r.PhaseSince >= RaidRules.LootS) return true;
        // Also done once nobody standing has a loot trip left: two trips each, or given up on.
        var standing = Living(g).Where(a => !Routing(a)).ToList();
        // An empty list of standing raiders is never done by this test, only by time.
        return standing.Count > 0 &&
            standing.All(a => r.Trips.GetValueOrDefault(a) >= RaidRules.LootTrips || r.Trips.GetValueOrDefault(a) < 0);
    }

    // Hold a small area out from the colony, on the side the group came from.
    private static void BeginSiege(Ascent.Maps.AgentGroup g, Raid r, Ascent.Maps.Map map,
        System.Collections.Generic.List<Ascent.Entities.Human> colonists)
    {
        // Needs a guard objective to move; otherwise the raid runs the Siege phase in place.
        if (g.Objective is not Ascent.AI.Objective_GuardArea post) return;
        var colony = r.Area.Center.ToWorldSpace();
        var living = Living(g).ToList();
        // Direction from the colony's centre to the group's average position, flattened to the
        // ground plane.
        var from = living.Aggregate(Godot.Vector3.Zero, (s, a) => s + a.PositionWorld) / System.Math.Max(1, living.Count) - colony;
        from.Y = 0;
        // A group standing right on the centre would give a zero vector, so it falls back to +X.
        from = from.LengthSquared() < 0.01f ? new Godot.Vector3(1, 0, 0) : from.Normalized();
        // Example: colony at (50,y,50) and group averaging (50,y,90) gives direction (0,0,1) and a
        // post centred at (50,y,85).
        var at = (colony + from * 35f).ToMapSpace();
        // A 10 by 10 footprint round that point, keeping the colony area's height range.
        post.Bounds = new Ascent.Engine.AabbI(
            new Godot.Vector3I(at.X - 5, r.Area.Position.Y, at.Z - 5),
            new Godot.Vector3I(10, r.Area.Size.Y, 10));
        Sieges++;
        CombatCoreMod.Log($"Raid: {Name(g)} (Siege) digs in 35 m out from the colony for 240s");
    }

    // Every pull-out comes through here: the group gets a leaving objective towards an exit
    // it can reach.
    private static void Leave(Ascent.Maps.AgentGroup g, Raid r, Ascent.Maps.Map map, string why)
    {
        try
        {
            var living = Living(g).ToList();
            // With nobody standing, the exit is sought from the colony's centre.
            var from = living.Count == 0 ? r.Area.Center.ToWorldSpace()
                : living.Aggregate(Godot.Vector3.Zero, (s, a) => s + a.PositionWorld) / living.Count;
            var exit = ExitFor(map, living.FirstOrDefault(), from.ToMapSpace());
            // The current objective's bounds are kept, so a besieging group leaves from its post.
            var bounds = g.Objective?.Bounds ?? r.Area;
            // Replacing the objective is what makes IsRaid false for this group, so it can never
            // start a second raid.
            g.Objective = new Ascent.AI.Objective_VisitBase(bounds, Ascent.Worlds.World.Active.Time.CurrentTime) { IsLeaving = true, LeavePoint = exit, Walk = false };
            r.Phase = RaidRules.Phase.Leaving;
            r.PhaseSince = Game.Now() / 100.0;
            Left++;
            // The tally key is the reason up to its first colon, so "losses mount: 3 of 6 lost
            // (…)" counts under "losses mount".
            LeaveWhy[why.Split(':')[0]] = LeaveWhy.GetValueOrDefault(why.Split(':')[0]) + 1;
            CombatCoreMod.Log($"Raid: {Name(g)} ({r.Plan}) pulls out — {why}; leaving by {exit}");
            // Every member re-chooses at once so it takes up the leaving objective.
            foreach (var a in living)
                try { a.RefreshActiveTask(); } catch { }
        }
        catch (System.Exception e) { CombatCoreMod.Log($"raid leave failed: {e.Message}"); }
    }

    private static Godot.Vector3I ExitFor(Ascent.Maps.Map map, Ascent.Entities.Agent who, Godot.Vector3I from)
    {
        try
        {
            // Map size in tiles; points sit one tile in from each edge.
            var b = map.Data.Bounds;
            // Points every three tiles along each map wall, at the group's height and one
            // either side of it.
            var heights = new System.Collections.Generic.List<Godot.Vector3I>();
            foreach (var dy in new[] { 0, -1, 1 })
            {
                var y = from.Y + dy;
                // Levels outside the map are skipped.
                if (y < 0 || y >= b.Y) continue;
                // On a map 100 wide, x runs 1, 4, … 97, giving 33 points on each of the two Z
                // walls per level.
                for (int x = 1; x < b.X - 1; x += 3) { heights.Add(new Godot.Vector3I(x, y, 1)); heights.Add(new Godot.Vector3I(x, y, b.Z - 2)); }
                for (int z = 1; z < b.Z - 1; z += 3) { heights.Add(new Godot.Vector3I(1, y, z)); heights.Add(new Godot.Vector3I(b.X - 2, y, z)); }
            }
            // The nearest 40 are checked for a path, from the first raider when there is one.
            int tried = 0;
            // Cost is X/Z distance plus 20 per level: a point 3 tiles off on the same level costs
            // 3, one a level up costs at least 20.
            foreach (var h in heights.OrderBy(p => System.Math.Abs(p.X - from.X) + System.Math.Abs(p.Z - from.Z) + 20 * System.Math.Abs(p.Y - from.Y)))
            {
                if (++tried > 40) break;
                if (!map.PositionInBounds(h)) continue;
                // Uses the first standing raider's own pathfinder when there is one, else the
                // map's, from the group's average tile.
                if (who != null ? who.PathFinder.IsPathReachable(h.ToWorldSpace(), Ascent.Maps.Pathfinder.PathEndBehavior.Exact)
                                : map.Pathfinder.Reachable(from, h, Ascent.Maps.Pathfinder.PathEndBehavior.Exact, null)) return h;
            }
        }
        catch (System.Exception e) { CombatCoreMod.Log($"raid exit search failed: {e.Message}"); }
        // Nothing reachable found: the closest border position.
        return Ascent.Engine.MapUtility.GetClosestReachableBorderMapPosition(from);
    }

    // --- per-agent side -----------------------------------------------------

    internal static object Decide(object pawn)
    {
        // Null means "no raid opinion", and the agent's own choice stands.
        if (Off || pawn is not Ascent.Entities.Agent a || a.Group == null || !Active.TryGetValue(a.Group, out var r)) return null;
        try
        {
            // Fleeing is already leaving; a shot-up one is fetching no loot.
            if (r.Phase == RaidRules.Phase.Leaving || Routing(a) || Wounded.HoldsBack(a)) return null;
            // An exception reading known enemies counts as none.
            bool known = false; try { known = a.Group.KnownEnemies.Count > 0; } catch { }
            // Searching stops for a raider as soon as its group knows of an enemy.
            if (r.Phase == RaidRules.Phase.Search && !known) return SearchTask(a, r);
            if (r.Phase == RaidRules.Phase.Loot)
            {
                // With enemies known, only loot-and-run raiders keep looting, and only while no
                // threat is within 15 and it has not been under fire of late.
                if (known && (r.Plan != RaidRules.Plan.LootAndRun || Fight.ThreatsNear(a, 1, 15.0).Count > 0 || Fight.RecentlyUnderFire(a))) return null;
                return LootTaskFor(a, r);
            }
            return null;
        }
        catch (System.Exception e) { CombatCoreMod.Log($"raid decide failed: {e.Message}"); return null; }
    }

    // Walk to a place where someone might be: last-known enemy spots first, then rooms,
    // then a grid over the raid's area.
    private static object SearchTask(Ascent.Entities.Agent a, Raid r)
    {
        // A searcher still on its move task keeps it; once it ends or is replaced, the spot counts
        // as searched.
        if (r.Going.TryGetValue(a, out var went))
        {
            if (a.ActiveTask == went.Item1) return went.Item1;
            r.Searched.Add(went.Item2);
            r.Going.Remove(a);
        }
        var map = a.Map;
        // (place, kind): 0 = last known, 1 = a room, 2 = anywhere.
        var spots = new System.Collections.Generic.List<(Godot.Vector3I p, int kind)>();
        // Last-known enemy positions within 15 tiles of the colony area come first.
        foreach (var (_, pos) in Shelter.LastKnownOf(a.Faction))
            if (InArea(r.Area, pos, 15)) spots.Add((pos.ToMapSpace(), 0));
        try
        {
            var here = a.PositionWorld.ToMapSpace();
            // Indoor rooms on the raider's level, each stood for by its tile nearest the middle
            // entry of its tile list, kept if within 10 tiles of the area.
            foreach (var room in map.RoomManager.Rooms(here.Y).Where(rm => !rm.IsOutdoors))
            {
                var tiles = room.Tiles().ToList();
                if (tiles.Count == 0) continue;
                var c = tiles.OrderBy(t => (t - tiles[tiles.Count / 2]).LengthSquared()).First();
                if (InArea(r.Area, c.ToWorldSpace(), 10)) spots.Add((c, 1));
            }
        }
        catch { }
        // Fallback grid every 8 tiles over the area, at the raider's level.
        for (int x = r.Area.Position.X; x <= r.Area.End.X; x += 8)
            for (int z = r.Area.Position.Z; z <= r.Area.End.Z; z += 8)
                spots.Add((new Godot.Vector3I(x, a.PositionWorld.ToMapSpace().Y, z), 2));

        // Spots another raider is already heading for are left to it.
        var taken = new System.Collections.Generic.HashSet<Godot.Vector3I>(r.Going.Values.Select(v => v.Item2));
        // Rank by kind, then by nearness; up to 10 are tried, and any that cannot be reached or
        // walked to is marked searched.
        foreach (var s in spots.Where(s => !r.Searched.Contains(s.p) && !taken.Contains(s.p)).OrderBy(s => s.kind).ThenBy(s => s.p.ToWorldSpace().DistanceSquaredTo(a.PositionWorld)).Take(10))
        {
            var w = s.p.ToWorldSpace();
            if (!a.PathFinder.IsPathReachable(w, Ascent.Maps.Pathfinder.PathEndBehavior.Exact)) { r.Searched.Add(s.p); continue; }
            var t = new Ascent.AI.TaskMove(a, w, false, false);
            if (!t.CanComplete()) { r.Searched.Add(s.p); continue; }
            r.Going[a] = (t, s.p);
            // Logging stops once the raid-wide search count passes 200.
            if (Searches <= 200) CombatCoreMod.Log($"Raid: {a.ShortNameOrLabel} searches {(s.kind == 0 ? "where an enemy was last seen" : s.kind == 1 ? "a building" : "the ground")}, {System.Math.Sqrt(w.DistanceSquaredTo(a.PositionWorld)):0} m away");
            return t;
        }
        return null;
    }

    // Pick up a loose item, or take an item off an enemy body, in or near the raid's area.
    private static object LootTaskFor(Ascent.Entities.Agent a, Raid r)
    {
        // Score from RaidRules by whether the item is a weapon, ammo, or a treatment item.
        int Worth(Ascent.Entities.Item i) => RaidRules.LootWorth(i is Ascent.Entities.Weapon,
            i.ItemDec is Ascent.Entities.AmmoDec, i.ItemDec.TreatmentQuality > 0f);
        // Only Humans loot; anything else gets no loot task.
        if (a is not Ascent.Entities.Human human) return null;
        // A finished run that left this one holding more is a haul; otherwise it is a
        // failure, and the third one ends its looting.
        if (r.LootTask.TryGetValue(a, out var had))
        {
            // A raider still on its loot task keeps it until that task ends or is replaced.
            if (a.ActiveTask == had.Item1) return had.Item1;
            r.LootTask.Remove(a);
            // Example: setting off holding 4 and ending holding 9 is a haul; ending with 4 is a
            // failure.
            if (Carried(human) > had.Item2) { r.Trips[a] = r.Trips.GetValueOrDefault(a) + 1; r.Hauls++; HaulsTotal++; }
            else if ((r.Fails[a] = r.Fails.GetValueOrDefault(a) + 1) >= 3) r.Trips[a] = -1;
        }
        // A raider at LootTrips hauls, or marked -1, gets nothing more this raid.
        if (r.Trips.GetValueOrDefault(a) >= RaidRules.LootTrips || r.Trips.GetValueOrDefault(a) < 0) return null;
        var clock = Game.Now() / 100.0;
        // The claim table is simply emptied when it grows past 300 entries.
        if (Claimed.Count > 300) Claimed.Clear();
        // Free when unclaimed, held by this raider, older than 30 clock units, or held by someone
        // now down.
        bool Unclaimed(object o) { return !Claimed.TryGetValue(o, out var c) || c.Item1 == a || clock - c.Item2 > 30 || c.Item1.IsDeadOrDowned; }
        // Each candidate is (task, target, worth, distance, label); the task slot stays null until
        // chosen.
        var cand = new System.Collections.Generic.List<(Ascent.AI.Task, object, int, double, string)>();
        try
        {
            // Loose items within 10 tiles of the area that this raider can store some of.
            foreach (var it in a.Map.GetSpawnedEntities<Ascent.Entities.Item>())
                if (it.IsSpawned && it.StackCount > 0 && InArea(r.Area, it.PositionWorld, 10) && Unclaimed(it)
                    && !Ascent.AI.ReservationManager.IsReservedBySomeoneElse(it, a)
                    && human.Inventory.GetStorableQuantity(it.ItemDec) > 0)
                    cand.Add((null, it, Worth(it), System.Math.Sqrt(it.PositionWorld.DistanceSquaredTo(a.PositionWorld)), it.ShortNameOrLabel));
            var bodies = new System.Collections.Generic.List<(Ascent.Entities.Entity, Ascent.Entities.Human)>();
            // Bodies are corpses of Humans of another faction, and downed Humans of another
            // faction.
            foreach (var c in a.Map.GetSpawnedEntities<Ascent.Entities.Corpse>())
                if (c.Owner is Ascent.Entities.Human h && h.Faction != a.Faction) bodies.Add((c, h));
            // A downed enemy that is guarded is kept off the loot list.
            foreach (var h in a.Map.GetSpawnedEntities<Ascent.Entities.Human>())
                if (h.IsDeadOrDowned && h.Faction != a.Faction)
                {
                    if (CoverDowned.Guarded(h)) CoverDowned.KeptOffLoot(a, h);
                    else bodies.Add((h, h));
                }
            // A body is worth its best storable item, and is skipped when it holds nothing this
            // raider can take.
            foreach (var (ent, who) in bodies)
                if (InArea(r.Area, ent.PositionWorld, 10) && Unclaimed(ent)
                    && !Ascent.AI.ReservationManager.IsReservedBySomeoneElse(ent, a))
                {
                    Ascent.Entities.Item li = null;
                    try
                    {
                        li = who.Inventory?.StoredItems
                            .Where(i => i.StackCount > 0 && human.Inventory.GetStorableQuantity(i.ItemDec) > 0)
                            .OrderByDescending(i => Worth(i)).FirstOrDefault();
                    }
                    catch { }
                    if (li == null) continue;
                    cand.Add((null, ent, Worth(li), System.Math.Sqrt(ent.PositionWorld.DistanceSquaredTo(a.PositionWorld)), li.ShortNameOrLabel + " off " + who.ShortNameOrLabel));
                }
        }
        catch (System.Exception e) { CombatCoreMod.Log($"raid loot scan failed: {e.Message}"); }
        // Most worth first, then nearest.
        foreach (var cc in cand.OrderByDescending(o => o.Item3).ThenBy(o => o.Item4).Take(8))
        {
            Ascent.AI.Task t = null;
            if (cc.Item2 is Ascent.Entities.Item solo)
            {
                // Takes as much of the stack as fits: a stack of 20 with room for 12 gives 12.
                var qq = System.Math.Min(solo.StackCount, human.Inventory.GetStorableQuantity(solo.ItemDec));
                if (qq <= 0 || !a.PathFinder.IsPathReachable(solo.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Touches)) continue;
                t = new Ascent.AI.TaskPickUp(a, solo, qq);
                if (t.CanComplete()) PickedUp++;
            }
            else if (cc.Item2 is Ascent.Entities.Entity where)
            {
                var who = (where as Ascent.Entities.Corpse)?.Owner as Ascent.Entities.Human ?? where as Ascent.Entities.Human;
                // The item is chosen again here, since the body's inventory may have changed since
                // the scan.
                var pick = who?.Inventory?.StoredItems
                    .Where(i => i.StackCount > 0 && human.Inventory.GetStorableQuantity(i.ItemDec) > 0)
                    .OrderByDescending(i => Worth(i)).FirstOrDefault();
                if (pick == null || !a.PathFinder.IsPathReachable(where.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Touches)) continue;
                t = new Ascent.AI.TaskLootToInventory(human, where, who, pick, System.Math.Min(pick.StackCount, human.Inventory.GetStorableQuantity(pick.ItemDec)));
                if (t.CanComplete()) Looted++;
            }
            if (t == null || !t.CanComplete()) continue;
            // Claims the target so other raiders skip it, and notes what this raider carried at
            // the start of the run.
            Claimed[cc.Item2] = (a, clock);
            r.LootTask[a] = (t, Carried(human));
            CombatCoreMod.Log($"Raid: {a.ShortNameOrLabel} ({r.Plan}) goes to take {cc.Item5}, {cc.Item4:0} m away");
            return t;
        }
        // No usable candidate ends this raider's looting for the rest of the raid.
        r.Trips[a] = -1;
        return null;
    }

    // What someone is holding: the stack counts, plus 1000 for a primary weapon.
    private static int Carried(Ascent.Entities.Human h)
    {
        try
        {
            // Example: 5 rounds and 2 bandages with a rifle held gives 1007, so picking up a
            // weapon always reads as a haul.
            return (h.Inventory?.StoredItems?.Sum(i => i.StackCount) ?? 0) + (h.Inventory?.PrimaryWeapon != null ? 1000 : 0);
        }
        catch { return 0; }
    }

    internal static void Started() => CombatCoreMod.Log($"raid plans: on{(DevPlan != null ? $", dev plan {DevPlan}" : "")} (temp {System.IO.Path.GetTempPath()})");

    /// <summary>
    /// True for a raider whose raid is not yet leaving.
    /// </summary>
    internal static bool Raiding(Ascent.Entities.Agent a) =>
        !Off && a?.Group != null && Active.TryGetValue(a.Group, out var r) && r.Phase != RaidRules.Phase.Leaving;

    // Loot-and-run raids, and raids that are searching, looting or leaving, spread out.
    internal static bool SpreadsOut(Ascent.Entities.Agent a) =>
        !Off && a?.Group != null && Active.TryGetValue(a.Group, out var r) &&
        (r.Plan == RaidRules.Plan.LootAndRun ||
            r.Phase == RaidRules.Phase.Search || r.Phase == RaidRules.Phase.Loot || r.Phase == RaidRules.Phase.Leaving);

    // Whether a raid group is holding a siege; null when the group is no raid.
    internal static bool? SiegeRing(Ascent.Maps.AgentGroup g)
    {
        // Null, not false, when planning is off or the group is no raid.
        if (Off || g == null || !Active.TryGetValue(g, out var r)) return null;
        return r.Phase == RaidRules.Phase.Siege;
    }

    /// <summary>
    /// Only Approach and Fight count, and never for a loot-and-run raid.
    /// </summary>
    internal static bool Assaulting(Ascent.Maps.AgentGroup g) =>
        !Off && g != null && Active.TryGetValue(g, out var r) &&
        r.Plan != RaidRules.Plan.LootAndRun && (r.Phase == RaidRules.Phase.Approach || r.Phase == RaidRules.Phase.Fight);

    /// <summary>
    /// Checks the live raid conditions, not Active, and ignores Off.
    /// </summary>
    internal static bool OnTheColony(Ascent.Maps.AgentGroup g, Ascent.Maps.Map map) =>
        g != null && map != null && IsRaid(g, map, Colonists(map));

    /// <summary>
    /// Drops the raid record without logging or counting it.
    /// </summary>
    internal static void Forget(Ascent.Maps.AgentGroup g) { if (g != null) Active.Remove(g); }

    // Whether the agent's group has a leaving objective.
    internal static bool Leaving(Ascent.Entities.Agent a)
    {
        // Any exception counts as not leaving.
        try { return a?.Group?.Objective != null && a.Group.Objective.IsLeaving; }
        catch { return false; }
    }

    /// <summary>
    /// Running totals since start, read only by Report.
    /// </summary>
    internal static long Gone, Begun, ProbePlans, AssaultPlans, LootAndRunPlans, SiegePlans, Searches, Looted, PickedUp, Left, PulledOut, Sieges, SiegeAssaults;

    /// <summary>
    /// "active now" leaves out raids already leaving.
    /// </summary>
    internal static string Report() =>
        $"raids{(Off ? " (OFF)" : "")}: {Begun} (probe {ProbePlans}, assault {AssaultPlans}, loot and run {LootAndRunPlans}, siege {SiegePlans}) " +
        $"searches {Searches} loot trips {PickedUp} (off bodies {Looted}) hauls carried {HaulsTotal} sieges {Sieges} (then stormed {SiegeAssaults}) left {Left} (pulled out on losses {PulledOut}; off the map {Gone}) " +
        $"[{string.Join(", ", LeaveWhy.Select(kv => $"{kv.Key} {kv.Value}"))}] active now {Active.Count(kv => kv.Value.Phase != RaidRules.Phase.Leaving)}";
}
