using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshCombatCore;

/// <summary>
/// Seek cover: a fighter the enemy can see runs for the best cover cell within reach of him and
/// of his placement's slot, or goes prone where he stands when that hides him or he is under fire;
/// one caught in the open under fire takes the morale shock of it. A fighter already in cover holds
/// it for the cover dwell, then looks again: his cover seen, blind (no line to any threat even
/// standing) or his line blocked by a squadmate sends him on, as does a cell better by the margin.
/// The rising and firing from cover is Peek's. Colonists (drafted, outside a group) get the move
/// and otherwise keep their own idle; NPCs get the move, or a hold on their cover.
/// </summary>
internal static class SeekCover
{
    internal const string Id = "core.seek_cover";

    /// Flipped by the dev command and the surface's SetCoverDebug: every decision is logged.
    internal static bool Debug;

    /// Threats asked for, and how far; the surface's CoverTiles and SeenStandingAt ask the same.
    internal const int MaxThreats = 3;
    internal const double ThreatM = 80.0;
    /// Within this of his cover cell he is in it.
    internal const double ArriveM = 0.8;
    /// A cell a friend holds, or is running to, within this is taken.
    internal const double TakenM = 0.8;
    /// How long a "behind cover" reading is kept before it is looked at again.
    internal const double RecheckS = 0.5;
    /// The reachable cells tried, best first.
    internal const int MaxTries = 6;
    private const long LogFirst = 150;

    internal static long NpcMoves, Moves, FiringMarked, HighGroundMoves, BetterMoves, BetterStayed, BlindMoves,
        LaneMoves, LaneBlockedTiles, SpacedPicks, WentProne, Caught;

    private sealed class Cover
    {
        public Pos At;
        /// When he took it (the last run for cover), and when cover was last sought from it.
        public double Since, SoughtAt;
        public Task Move;
        public double CheckedAt = double.NegativeInfinity;
        public bool Hidden;
    }

    private static readonly Dictionary<Agent, Cover> Taken = new Dictionary<Agent, Cover>();
    private static readonly Dictionary<Agent, double> CaughtAt = new Dictionary<Agent, double>();
    private static readonly Dictionary<string, long> NpcWhy = new Dictionary<string, long>();
    private static readonly Dictionary<string, long> LaneWhy = new Dictionary<string, long>();

    private static double Clock => Game.Now() / 100.0;

    private static string Who(Agent a) => a.Group == null ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    private static void Tally(Dictionary<string, long> d, string k) => d[k] = d.GetValueOrDefault(k) + 1;

    private static string Tallies(Dictionary<string, long> d, string none) => d.Count == 0 ? none
        : string.Join(", ", d.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value));

    // ----- what other modules ask ------------------------------------------------------------

    /// <summary>He has taken cover at this cell (a run for cover, a reload in cover, going prone
    /// where he is): the cover dwell runs from now.</summary>
    internal static void TookCover(Agent a, Pos at)
    {
        if (a == null) return;
        double now = Clock;
        Taken[a] = new Cover { At = at, Since = now, SoughtAt = now };
    }

    /// <summary>Standing on the cover cell he took, alive, and (a colonist) still drafted.</summary>
    internal static bool IsInCover(Agent a)
    {
        if (a == null || !Taken.TryGetValue(a, out var c)) return false;
        try
        {
            if (a.IsDeadOrDowned || a.Combat == null) return false;
            if (a.Group == null && !a.Combat.IsDrafted) return false;
            var p = Fight.PosOf(a);
            return p.PlanarDistanceSq(c.At) <= ArriveM * ArriveM && Math.Abs(p.Y - c.At.Y) < CoverScorer.LevelHeightM / 2;
        }
        catch { return false; }
    }

    /// <summary>In his cover, down (not up to peek), and hidden there from the threats near him
    /// in the posture he holds it in. Read afresh at most every half second.</summary>
    internal static bool IsBehindCover(Agent a)
    {
        if (!IsInCover(a) || Peek.IsUp(a)) return false;
        var c = Taken[a];
        double now = Clock;
        if (now - c.CheckedAt >= RecheckS || now < c.CheckedAt)
        {
            c.CheckedAt = now;
            try
            {
                var threats = Fight.ThreatsNear(a, MaxThreats, ThreatM);
                var posture = a.Combat?.DesiredPosture ?? a.Posture?.GetCurrentPosture() ?? PostureTypeOf.Crouching;
                c.Hidden = threats.Count > 0 && !Fight.SeenAt(a, threats, a.PositionWorld, posture);
            }
            catch { c.Hidden = false; }
        }
        return c.Hidden;
    }

    /// <summary>Pairs of one side's fighters in cover closer than either of them wants to be.</summary>
    internal static int ClumpedPairs()
    {
        var inCover = Taken.Keys.Where(IsInCover).ToList();
        int pairs = 0;
        for (int i = 0; i < inCover.Count; i++)
            for (int j = i + 1; j < inCover.Count; j++)
            {
                Agent x = inCover[i], y = inCover[j];
                if (x.Faction != y.Faction) continue;
                double want = Math.Max(Spacing.WantTiles(CombatCoreMod.TrainingOf(x).Tier), Spacing.WantTiles(CombatCoreMod.TrainingOf(y).Tier));
                if (want > 0 && Fight.PosOf(x).PlanarDistanceSq(Fight.PosOf(y)) < want * want) pairs++;
            }
        return pairs;
    }

    internal static string LaneWhyReport() => Tallies(LaneWhy, "none");

    internal static string NpcWhyReport() => Tallies(NpcWhy, "never asked");

    // ----- the decision ----------------------------------------------------------------------

    internal static object Decide(object pawn) => DecideFor(pawn, false);

    internal static object DecideNpc(object pawn) => DecideFor(pawn, true);

    /// <summary>Why this man is not ours to send to cover, or null.</summary>
    private static string NotOurs(Agent a)
    {
        if (Surrender.Out(a)) return "surrendered";
        if (Wounded.HoldsBack(a)) return "held back wounded or routing";
        if (MeleeBreak.Has(a)) return "breaking off a melee";
        if (Withdrawal.Has(a)) return "withdrawing or advancing";
        if (a.Group != null && Raids.Leaving(a)) return "its group is leaving";
        // The jobs that move him by their own plan; those that hold him near a slot (guard, choke,
        // escort, search, covering the downed) clamp his placement instead, and cover is sought
        // within it.
        if (Flanking.Has(a)) return "flanking";
        if (Suppressive.Has(a)) return "laying down suppressive fire";
        if (Regroup.Has(a)) return "regrouping";
        if (Pursuit.Has(a)) return "chasing";
        if (Drag.Has(a)) return "dragging a friend";
        if (CombatMedic.Has(a)) return "a medic at work";
        if (BleedHalt.Has(a)) return "bleeding";
        if (FireDiscipline.Holding(a)) return "holding fire (an ambush stays put)";
        return null;
    }

    private static object DecideFor(object pawn, bool npc)
    {
        if (!(pawn is Agent a) || a.Combat == null || a.IsDeadOrDowned) return null;
        if (npc ? a.Group == null : !a.Combat.IsDrafted || a.Group != null) return null;
        try
        {
            double now = Clock;
            Taken.TryGetValue(a, out var rec);
            // Still running for the cover he chose.
            if (rec != null && rec.Move != null && ReferenceEquals(a.ActiveTask, rec.Move) && !IsInCover(a))
                return Verdict(a, npc, "runs on to its cover", rec.Move);
            if (!npc && CoreTasks.PlayersOrder(a)) return Verdict(a, npc, "the player's order", null);
            var not = NotOurs(a);
            if (not != null) return Verdict(a, npc, not, null);

            var threats = Fight.ThreatsNear(a, MaxThreats, ThreatM);
            if (threats.Count == 0)
            {
                if (rec != null) Taken.Remove(a);
                return Verdict(a, npc, "no threat near", null);
            }
            var place = Fight.PlacementOf(a);
            double w = place.CoverWeight;
            if (!(w > 0.0)) return Verdict(a, npc, "its placement wants no cover", null);
            var training = CombatCoreMod.TrainingOf(a);
            var me = Fight.PosOf(a);
            bool seen = Fight.SeenNow(a, threats);
            if (seen) Flank.Check(a, threats, training, Who(a));

            if (IsInCover(a))
            {
                // A cover his slot has moved away from is given up; the job that moved the slot
                // takes him on.
                if (!double.IsNaN(place.MaxFromSlot) && rec.At.PlanarDistanceSq(place.Slot) > place.MaxFromSlot * place.MaxFromSlot)
                {
                    Taken.Remove(a);
                    return Verdict(a, npc, "its slot has moved on: leaves its cover", null);
                }
                return InCover(a, npc, rec, threats, place, training, me, now);
            }
            return InTheOpen(a, npc, threats, place, training, me, seen, now);
        }
        catch (Exception e) { CombatCoreMod.Log("seek cover decide failed: " + e.Message); return null; }
    }

    /// <summary>Every decision ends here: tallied for NPCs, logged when Debug is on.</summary>
    private static object Verdict(Agent a, bool npc, string what, object task)
    {
        if (npc) Tally(NpcWhy, what);
        if (Debug) CombatCoreMod.Log($"Seek cover (debug): {Who(a)} — {what}{(task != null ? " [" + task.GetType().Name + "]" : "")}");
        return task;
    }

    /// <summary>Holding where he is: an NPC gets (or keeps) a hold, a colonist keeps his own idle.</summary>
    private static object Hold(Agent a, bool npc, string what)
    {
        if (!npc) return Verdict(a, npc, what, null);
        return Verdict(a, npc, what, NpcPosture.IsHeld(a) ? a.ActiveTask : NpcPosture.HoldTask(a));
    }

    private static CoverCandidate Here(Agent a, List<Agent> threats, Pos me)
    {
        var at = a.PositionWorld;
        bool prone = !Fight.SeenAt(a, threats, at, PostureTypeOf.Prone);
        bool crouched = prone && !Fight.SeenAt(a, threats, at, PostureTypeOf.Crouching);
        bool standing = crouched && !Fight.SeenAt(a, threats, at, PostureTypeOf.Standing);
        return new CoverCandidate(me, standing, crouched, prone);
    }

    private static PostureType PostureOf(CoverPosture p) =>
        p == CoverPosture.Stand ? PostureTypeOf.Standing : p == CoverPosture.Crouch ? PostureTypeOf.Crouching : PostureTypeOf.Prone;

    private static void Lower(Agent a, PostureType p)
    {
        if (a.Combat.DesiredPosture != p) a.Combat.DesiredPosture = p;
    }

    /// <summary>Why the rule keeps a man in the cover he has, in the rule's own order.</summary>
    private static string Stays(double sinceRun, TrainingTier tier, SuppressionLevel level) =>
        sinceRun < CoverScorer.CoverDwellSeconds ? "cover dwell"
        : tier == TrainingTier.Recruit ? "a Recruit stays put"
        : level == SuppressionLevel.Pinned ? "pinned"
        : "discipline under 0.5";

    private static object InCover(Agent a, bool npc, Cover rec, List<Agent> threats, Fight.Placement place, Training training,
        Pos me, double now)
    {
        if (Peek.IsUp(a)) return Hold(a, npc, "up to peek");
        var here = Here(a, threats, me);
        // Down in the tallest posture the cell still hides; flat when nothing does.
        Lower(a, here.HiddenProne ? PostureOf(CoverScorer.PostureFor(here)) : PostureTypeOf.Prone);
        // The tallest posture the cell hides is the one he now holds: behind cover exactly when it hides him at all.
        rec.CheckedAt = now; rec.Hidden = here.HiddenProne;

        // A fire-lane hold in cover is ours to settle (fire lanes leaves a man in cover alone).
        double held = FireLanes.HeldFor(a, now);
        bool holding = held > 0.0;
        bool lane = false;
        if (holding)
        {
            if (!FireLanes.LaneBlockedToAll(a, a.PositionWorld, threats)) Tally(LaneWhy, "a clear line to another threat");
            else if (held < FireLanes.ShiftAfterSeconds) Tally(LaneWhy, "not held long enough yet");
            else lane = true;
        }
        bool blind = here.HiddenStanding;
        string reason = !here.HiddenProne ? "its cover is seen"
            : lane ? "its line is blocked by a squadmate"
            : blind ? "blind in its cover (no line to any threat even standing)"
            : null;
        if (reason == null && now - rec.SoughtAt < CoverScorer.CoverDwellSeconds && now >= rec.SoughtAt)
            return Hold(a, npc, "holds its cover");

        var tier = training.Tier;
        var level = Fight.LevelOf(a);
        if (!CoverScorer.MayRunForCover(true, now - rec.Since, tier, level, training.Discipline))
        {
            var why = Stays(now - rec.Since, tier, level);
            if (lane) Tally(LaneWhy, why);
            return Hold(a, npc, $"holds its cover ({reason ?? "no reason to move"}; {why})");
        }
        rec.SoughtAt = now;
        var friends = Friends(a);
        var ranked = Ranked(a, threats, place, tier, place.CoverWeight, friends, out var spaced);
        double hereScore = CoverScorer.Score(Marked(a, here, threats), me, place.Slot, place.CoverWeight)
                           - Spacing.Penalty(me, friends, Spacing.WantTiles(tier), place.CoverWeight);
        if (ranked.Count == 0 || !CoverScorer.Beats(ranked[0].Score, hereScore, place.CoverWeight))
        {
            BetterStayed++;
            var why = ranked.Count == 0 ? "no other cover in reach" : "nothing better by the margin";
            if (lane) Tally(LaneWhy, why);
            return Hold(a, npc, $"holds its cover ({reason ?? "looked again"}; {why})");
        }
        var move = Take(a, npc, ranked, spaced, training, me, now, reason ?? "better cover", out var picked);
        if (move == null)
        {
            BetterStayed++;
            if (lane) Tally(LaneWhy, "no way to the better cover");
            return Hold(a, npc, $"holds its cover ({reason ?? "looked again"}; no way to the better cover)");
        }
        if (lane) { LaneMoves++; BlindMoves++; }
        else if (blind) BlindMoves++;
        else BetterMoves++;
        return Verdict(a, npc, $"leaves its cover: {reason ?? "better cover"}", move);
    }

    private static object InTheOpen(Agent a, bool npc, List<Agent> threats, Fight.Placement place, Training training, Pos me,
        bool seen, double now)
    {
        if (!seen) return Verdict(a, npc, "not seen", null);
        var tier = training.Tier;
        bool underFire = Fight.RecentlyUnderFire(a) || Fight.Suppression.ValueOf(a) > 0.0;
        var friends = Friends(a);
        var ranked = Ranked(a, threats, place, tier, place.CoverWeight, friends, out var spaced);
        bool proneHides = !Fight.SeenAt(a, threats, a.PositionWorld, PostureTypeOf.Prone);
        double bestTiles = ranked.Count > 0 ? Math.Sqrt(ranked[0].C.At.PlanarDistanceSq(me)) : double.NaN;
        var act = CoverScorer.Decide(true, place.CoverWeight, proneHides, ranked.Count > 0, bestTiles, underFire, place.MaxRunTiles);
        if (act == CoverAction.Move)
        {
            var move = Take(a, npc, ranked, spaced, training, me, now, "seen by " + Nearest(a, threats), out _);
            if (move != null) return Verdict(a, npc, "runs for cover", move);
            act = proneHides || underFire ? CoverAction.GoProneHere : CoverAction.None;
        }
        if (act == CoverAction.None)
            return Verdict(a, npc, ranked.Count == 0 ? "seen, no cover in reach" : "seen, no cover worth the run", null);

        // Flat where he is: it hides him, or he is under fire with nowhere to go.
        a.Combat.DesiredPosture = PostureTypeOf.Prone;
        TookCover(a, me);
        WentProne++;
        string who = Who(a);
        if (proneHides)
        {
            if (WentProne <= LogFirst)
                CombatCoreMod.Log($"Seek cover: {who} ({tier}) seen by {Nearest(a, threats)} — no cover within {place.MaxRunTiles:0} tiles: goes prone where it is, which hides it");
            return Hold(a, npc, "goes prone where it is (hidden)");
        }
        CaughtInTheOpen(a, training, threats, now);
        return Hold(a, npc, "caught in the open: goes prone under fire");
    }

    /// <summary>The morale shock of being caught in the open under fire, at most once per
    /// exposure cooldown; the surface's OnCaughtInOpen listeners hear of it with the shock dealt
    /// and the suppression he is under.</summary>
    private static void CaughtInTheOpen(Agent a, Training t, List<Agent> threats, double now)
    {
        if (CaughtAt.TryGetValue(a, out var last) && now - last < ExposurePolicy.CooldownSeconds && now >= last) return;
        CaughtAt[a] = now;
        double shock = ExposurePolicy.ShockFor(t.EffectiveResilience, t.VeteranUnit, t.Drilled, t.FireAndCover, t.Mood);
        double total = Fight.Shock.Add(a, shock);
        double suppression = Fight.Suppression.ValueOf(a);
        Caught++;
        foreach (var l in Fight.CaughtListeners.ToArray())
            try { l(a, shock, suppression); } catch { /* a listener never breaks the decision */ }
        if (Caught <= LogFirst)
            CombatCoreMod.Log($"Seek cover: {Who(a)} ({t.Tier}) caught in the open by {Nearest(a, threats)} under fire, no cover within reach — goes prone; morale shock {shock:0.00} (now {total:0.00}), suppression {suppression:0} ({Fight.LevelOf(a)})");
    }

    private static string Nearest(Agent a, List<Agent> threats)
    {
        var t = threats.OrderBy(e => e.PositionWorld.DistanceSquaredTo(a.PositionWorld)).First();
        return $"{t.ShortNameOrLabel}, {Math.Sqrt(t.PositionWorld.DistanceSquaredTo(a.PositionWorld)):0} m";
    }

    // ----- the cells -------------------------------------------------------------------------

    /// <summary>Where his side stands, or is running to: the friends spacing keeps him from.</summary>
    private static List<Pos> Friends(Agent a)
    {
        var list = new List<Pos>();
        foreach (var f in a.Map.GetSpawnedEntities<Agent>())
        {
            if (f == a || f.IsDeadOrDowned || f.Faction != a.Faction) continue;
            list.Add(Taken.TryGetValue(f, out var c) && c.Move != null && ReferenceEquals(f.ActiveTask, c.Move) ? c.At : Fight.PosOf(f));
        }
        return list;
    }

    /// <summary>A cell he can fire from: hidden crouched but not standing, so he rises over it to
    /// shoot, unless every line from it runs through a squadmate.</summary>
    private static CoverCandidate Marked(Agent a, CoverCandidate c, List<Agent> threats)
    {
        if (!c.HiddenCrouched || c.HiddenStanding) return c;
        if (FireLanes.LaneBlockedToAll(a, Fight.Vec(c.At), threats)) { LaneBlockedTiles++; return c; }
        c.CanFire = true;
        return c;
    }

    private struct Ranking
    {
        public CoverCandidate C;
        public double Score;
    }

    /// <summary>The cover cells within his run and his slot's reach, not taken by a friend, best
    /// first by the scorer less the spacing penalty. spaced: the spacing changed the top pick.</summary>
    private static List<Ranking> Ranked(Agent a, List<Agent> threats, Fight.Placement place, TrainingTier tier, double w,
        List<Pos> friends, out bool spaced)
    {
        spaced = false;
        var me = Fight.PosOf(a);
        bool slotted = !double.IsNaN(place.MaxFromSlot);
        double run = Math.Max(1.0, place.MaxRunTiles);
        int radius = (int)Math.Ceiling(slotted ? Math.Max(1.0, Math.Min(place.MaxFromSlot, run)) : run);
        var around = slotted ? Fight.Vec(place.Slot) : (Vector3?)null;
        var cells = new List<CoverCandidate>();
        foreach (var raw in Fight.CoverCandidatesNear(a, threats, radius, around))
        {
            if (raw.At.PlanarDistanceSq(me) > run * run) continue;
            if (slotted && raw.At.PlanarDistanceSq(place.Slot) > place.MaxFromSlot * place.MaxFromSlot) continue;
            if (friends.Any(f => f.PlanarDistanceSq(raw.At) < TakenM * TakenM)) continue;
            var c = Marked(a, raw, threats);
            if (c.CanFire) FiringMarked++;
            cells.Add(c);
        }
        bool havePlain = CoverScorer.TryBest(me, place.Slot, cells, w, out var plain);
        double want = Spacing.WantTiles(tier);
        var ranked = cells.Where(c => c.BreaksLos)
            .Select(c => new Ranking { C = c, Score = CoverScorer.Score(c, me, place.Slot, w) - Spacing.Penalty(c.At, friends, want, w) })
            .OrderByDescending(r => r.Score).ToList();
        spaced = havePlain && ranked.Count > 0 && ranked[0].C.At.PlanarDistanceSq(plain.At) > 0.01;
        return ranked;
    }

    /// <summary>The first of the best cells he can get to: the run for it, his cover taken there.</summary>
    private static Task Take(Agent a, bool npc, List<Ranking> ranked, bool spaced, Training training, Pos me, double now,
        string why, out CoverCandidate picked)
    {
        picked = default;
        int tried = 0;
        foreach (var r in ranked)
        {
            if (++tried > MaxTries) break;
            double tiles = Math.Sqrt(r.C.At.PlanarDistanceSq(me));
            if (tiles < 0.75) continue;
            var to = Fight.Vec(r.C.At);
            if (!a.PathFinder.IsPathReachable(to)) continue;
            var move = new TaskMove(a, to, false, false);
            if (!move.CanComplete()) continue;
            picked = r.C;
            // Crouched on the run; down to the cell's posture when he is in it.
            a.Combat.DesiredPosture = PostureTypeOf.Crouching;
            TookCover(a, r.C.At);
            Taken[a].Move = move;
            int up = CoverScorer.LevelsAbove(r.C.At, me);
            if (up > 0) HighGroundMoves++;
            bool spacedPick = spaced && tried == 1;
            if (spacedPick) SpacedPicks++;
            Moves++;
            if (npc) NpcMoves++;
            if (Moves <= LogFirst)
            {
                var hides = r.C.HiddenStanding ? "standing" : r.C.HiddenCrouched ? "crouched" : "prone";
                CombatCoreMod.Log($"Seek cover: {Who(a)} ({training.Tier}) {why} — runs {tiles:0.0} tiles to cover (hidden {hides}"
                    + $"{(r.C.CanFire ? ", can fire over it" : "")}{(up > 0 ? $", {up} level(s) up" : "")}{(spacedPick ? ", spaced from its friends" : "")})");
            }
            return move;
        }
        return null;
    }
}
